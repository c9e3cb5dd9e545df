/*
 * Declares option enums and callback interfaces shared by the UI controls. Most enums attach
 * display-name, localized-description or embedded-image attributes to their values. In several of
 * them the numeric value carries meaning of its own, such as a message count, a day count or a bit
 * flag. The interfaces are contracts that controls implement so other code can call into them. The
 * sync manager, for example, moves values between ILanralinSyncable controls through GetSyncValue
 * and SetSyncValue, and reports removed links through NotifyUpdate.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;
using System.Web;
using Lanralin;
using Lanralin.Message;
using Lanralin.Core;
using System.Runtime.Serialization;

/// <summary>
/// Declared outside any namespace, as is RelatedItemsOptions. True is zero, so default(TresValues)
/// and an uninitialized field mean True, not Default. The values also do not follow a bool-to-int
/// cast, which gives 1 for true.
/// </summary>
public enum TresValues
{
	True = 0,

	False = 1,

	Default = 2
}

public enum RelatedItemsOptions
{
	/// <summary>
	/// Uses the System.ComponentModel Description attribute rather than the Ace
	/// GlobalizedDescription attribute used by most enums below.
	/// </summary>
	[Description("תמיד")]
	Always = 0,

	[Description("לא")]
	Never,

	[Description("שאל")]
	Ask
}

namespace Solvelin.Ace.UI
{
	public enum Language
	{
		/// <summary>
		/// The values start at 0x1, so default(Language), which is 0, matches no named member. Each
		/// image attribute names an embedded resource path followed by a ";Mzi" suffix, and every
		/// image attribute in this namespace keeps the same form.
		/// </summary>
		[Solvelin.Ace.EnumDisplayName("En"),
		Solvelin.Ace.GlobalizedDescription("En"),
		Solvelin.Ace.AceObjectImage("Solvelin.Ace.UI.Resources.En.png;Mzi")]
		English = 0x1,

		[Solvelin.Ace.EnumDisplayName("He"),
		Solvelin.Ace.GlobalizedDescription("He"),
		Solvelin.Ace.AceObjectImage("Solvelin.Ace.UI.Resources.He.png;Mzi")]
		Hebrew = 0x2
	}

	/// <summary>
	/// Each value is the number of messages to show, and AllMessages uses int.MaxValue so that any
	/// count comparison lets every message through. Members are not declared in numeric order, and
	/// 0 matches no member.
	/// </summary>
	public enum TopMessages
	{
		[Solvelin.Ace.EnumDisplayName("כל ההודעות"),
		Solvelin.Ace.GlobalizedDescription("כל ההודעות"),
		Solvelin.Ace.AceObjectImage("Solvelin.Ace.UI.Resources.allMsg.png;Mzi")]
		AllMessages = int.MaxValue,

		[Solvelin.Ace.EnumDisplayName("הודעה אחת"),
		Solvelin.Ace.GlobalizedDescription("1 הודעות"),
		Solvelin.Ace.AceObjectImage("Solvelin.Ace.UI.Resources.1Msg.png;Mzi")]
		OneMessage = 1,

		[Solvelin.Ace.EnumDisplayName("3 הודעות"),
		Solvelin.Ace.GlobalizedDescription("3 הודעות"),
		Solvelin.Ace.AceObjectImage("Solvelin.Ace.UI.Resources.3Msg.png;Mzi")]
		ThreeMessages = 3,
		
		[Solvelin.Ace.EnumDisplayName("5 הודעות"),
		Solvelin.Ace.GlobalizedDescription("5 הודעות"),
		Solvelin.Ace.AceObjectImage("Solvelin.Ace.UI.Resources.5Msg.png;Mzi")]
		FiveMessages = 5,
		
		[Solvelin.Ace.EnumDisplayName("10 הודעות"),
		Solvelin.Ace.GlobalizedDescription("10 הודעות"),
		Solvelin.Ace.AceObjectImage("Solvelin.Ace.UI.Resources.10Msg.png;Mzi")]
		TenMessages = 10,

		/// <summary>
		/// The image resource name for this member contains a space, unlike the other message-count
		/// images.
		/// </summary>
		[Solvelin.Ace.EnumDisplayName("20 הודעות"),
		Solvelin.Ace.GlobalizedDescription("20 הודעות"),
		Solvelin.Ace.AceObjectImage("Solvelin.Ace.UI.Resources.20 msg.png;Mzi")]
		TwentyMessages = 20

	};

	/// <summary>
	/// Each value is a day count: Week is 7, TwoWeeks is 14 and Month is 30. All uses int.MaxValue
	/// as the unbounded case. Month is the only member without an image attribute.
	/// </summary>
	public enum LastDays
	{
		[Solvelin.Ace.EnumDisplayName("כל הימים"),
		Solvelin.Ace.GlobalizedDescription("כל הימים"),
		Solvelin.Ace.AceObjectImage("Solvelin.Ace.UI.Resources.allDays.png;Mzi")]
		All = int.MaxValue,

		[Solvelin.Ace.EnumDisplayName("היום"),
		Solvelin.Ace.GlobalizedDescription("היום"),
		Solvelin.Ace.AceObjectImage("Solvelin.Ace.UI.Resources.today.png;Mzi")]
		Today = 1,

		[Solvelin.Ace.EnumDisplayName("יומיים"),
		Solvelin.Ace.GlobalizedDescription("2 ימים אחרונים"),
		Solvelin.Ace.AceObjectImage("Solvelin.Ace.UI.Resources.2Days.png;Mzi")]
		TwoDays = 2,

		[Solvelin.Ace.EnumDisplayName("3 ימים"),
		Solvelin.Ace.GlobalizedDescription("3 ימים"),
		Solvelin.Ace.AceObjectImage("Solvelin.Ace.UI.Resources.3Days.png;Mzi")]
		ThreeDays = 3,
		
		[Solvelin.Ace.EnumDisplayName("4 ימים"),
		Solvelin.Ace.GlobalizedDescription("4 ימים"),
		Solvelin.Ace.AceObjectImage("Solvelin.Ace.UI.Resources.4Days.png;Mzi")]
		FourDays = 4,
		
		[Solvelin.Ace.EnumDisplayName("5 ימים"),
		Solvelin.Ace.GlobalizedDescription("5 ימים"),
		Solvelin.Ace.AceObjectImage("Solvelin.Ace.UI.Resources.5Days.png;Mzi")]
		FiveDays = 5,

		[Solvelin.Ace.EnumDisplayName("6 ימים"),
		Solvelin.Ace.GlobalizedDescription("6 ימים"),
		Solvelin.Ace.AceObjectImage("Solvelin.Ace.UI.Resources.6Days.png;Mzi")]
		SixDays = 6,

		[Solvelin.Ace.EnumDisplayName("שבוע"),
		Solvelin.Ace.GlobalizedDescription("שבוע"),
		Solvelin.Ace.AceObjectImage("Solvelin.Ace.UI.Resources.1Week.png;Mzi")]
		Week = 7,

		[Solvelin.Ace.EnumDisplayName("שבועיים"),
		Solvelin.Ace.GlobalizedDescription("שבועיים"),
		Solvelin.Ace.AceObjectImage("Solvelin.Ace.UI.Resources.2Weeks.png;Mzi")]
		TwoWeeks = 14,

		[Solvelin.Ace.EnumDisplayName("חודש"),
		Solvelin.Ace.GlobalizedDescription("חודש")]
		Month = 30
	};

	public enum ReadFilter
	{
		[Solvelin.Ace.EnumDisplayName("נקראו + לא נקראו"),
		Solvelin.Ace.GlobalizedDescription("נקראו + לא נקראו"),
		Solvelin.Ace.AceObjectImage("Solvelin.Ace.UI.Resources.msgReadUnread.png;Mzi")]
		All = 0,

		/// <summary>
		/// Here the short localized description and the longer display name differ, for example
		/// "read" against "messages that were read".
		/// </summary>
		[Solvelin.Ace.GlobalizedDescription("נקראו"),
		Solvelin.Ace.EnumDisplayName("הודעות שנקראו"),
		Solvelin.Ace.AceObjectImage("Solvelin.Ace.UI.Resources.read.png;Mzi")]
		Read,

		[Solvelin.Ace.GlobalizedDescription("לא נקראו"),
		Solvelin.Ace.EnumDisplayName("הודעות שלא נקראו"),
		Solvelin.Ace.AceObjectImage("Solvelin.Ace.UI.Resources.unread.png;Mzi")]
		Unread
	};

	public enum TradingModeOptions
	{
		[Solvelin.Ace.GlobalizedDescription("ללא מסחר")]
		NoTrading = 0,
		/// <summary>
		/// None shares the value 0 with NoTrading. Enum.ToString and Enum.GetName on 0 may return
		/// either name, so code should compare by value.
		/// </summary>
		None = NoTrading,

		[Solvelin.Ace.GlobalizedDescription("מערכת מסחר")]
		Trading,
	}

	public enum LinkAccountsOptions
	{
		[Solvelin.Ace.GlobalizedDescription("לא מקושר")]
		NoLink = 0,

		[Solvelin.Ace.GlobalizedDescription("קשר חשבון לדף")]
		LinkToPage,

		[Solvelin.Ace.GlobalizedDescription("קשר חשבון לאזור")]
		LinkToZone
	}

	public enum ContextClusterType
	{
		/// <summary>
		/// HoldingsInCluster and PortfolioOnly use the same account image, and only ClusterOnly
		/// uses the no-account image.
		/// </summary>
		[EnumDisplayName("אחזקות בענף"), AceObjectImage("Solvelin.Ace.UI.Resources.account.png;Mzi")]
		HoldingsInCluster = 0,

		[EnumDisplayName("אחזקות - תיק"), AceObjectImage("Solvelin.Ace.UI.Resources.account.png;Mzi")]
		PortfolioOnly,

		[EnumDisplayName("הניירות בענף"), AceObjectImage("Solvelin.Ace.UI.Resources.NoAccount.png;Mzi")]
		ClusterOnly
	}

	/// <summary>
	/// Values are implicit positions, so inserting a member shifts every later value; any stored
	/// numbers would then map to other formats. If the display names are read as .NET custom format
	/// patterns, "#" drops trailing zeros and "0" keeps them, so 1.5 gives "1.5" under ##.## and
	/// "1.50" under ##.00. In such a pattern "%" multiplies by 100, and "+" is a literal.
	/// </summary>
	public enum PredefinedFormat
	{
		[Solvelin.Ace.EnumDisplayName("כללי")]
		General=0,

		[Solvelin.Ace.EnumDisplayName("##.##")]
		Number2,
		
		[Solvelin.Ace.EnumDisplayName("##.#")]
		Number1,
		
		[Solvelin.Ace.EnumDisplayName("##")]
		Number,

		[Solvelin.Ace.EnumDisplayName("##.####")]
		Number4,

		[Solvelin.Ace.EnumDisplayName("##.0000")]
		Number4Z,

		[Solvelin.Ace.EnumDisplayName("##.00")]
		Number2Z,

		[Solvelin.Ace.EnumDisplayName("##.0")]
		Number1Z,

		[Solvelin.Ace.EnumDisplayName("+##.##%")]
		PercentS2,
		
		[Solvelin.Ace.EnumDisplayName("+##.#%")]
		PercentS1,
		
		[Solvelin.Ace.EnumDisplayName("+##%")]
		PercentS,

		[Solvelin.Ace.EnumDisplayName("+##.00%")]
		PercentS2Z,

		[Solvelin.Ace.EnumDisplayName("+##.0%")]
		PercentS1Z,

		[Solvelin.Ace.EnumDisplayName("##.##%")]
		Percent2,
		
		[Solvelin.Ace.EnumDisplayName("##.#%")]
		Percent1,
		
		[Solvelin.Ace.EnumDisplayName("##%")]
		Percent,

		[Solvelin.Ace.EnumDisplayName("##.00%")]
		Percent2Z,

		[Solvelin.Ace.EnumDisplayName("##.0%")]
		Percent1Z,

		[Solvelin.Ace.EnumDisplayName("+##.####")]
		NumberS4,
		
		[Solvelin.Ace.EnumDisplayName("+##.0000")]
		NumberS4Z,
		
		[Solvelin.Ace.EnumDisplayName("+##.##")]
		NumberS2,
		
		[Solvelin.Ace.EnumDisplayName("+##.#")]
		NumberS1,
		
		[Solvelin.Ace.EnumDisplayName("+##")]
		NumberS,

		[Solvelin.Ace.EnumDisplayName("+##.00")]
		NumberS2Z,

		[Solvelin.Ace.EnumDisplayName("+##.0")]
		NumberS1Z,

		[Solvelin.Ace.EnumDisplayName("dd/MM/yy hh:mm:ss")]
		DateTime,

		[Solvelin.Ace.EnumDisplayName("dd/MM/yy")]
		Date,

		[Solvelin.Ace.EnumDisplayName("dd/MM/yyyy")]
		Date1,

		[Solvelin.Ace.EnumDisplayName("hh:mm:ss")]
		Time

	}

	/// <summary>
	/// Internal to this assembly, unlike the enums around it.
	/// </summary>
	internal enum UpdateMode 
	{
		EveryTick = 0,
		Smart = 1
	};

	/// <summary>
	/// Select message source display control: MessageBox or MessagesList
	/// </summary>
	public enum AlertDefaultDisplayControl
	{
		[Description("רשימה")]

		List = 0,

		[Description("חלונות קופצים")]

		MessageBox = 1
	}

	/// <summary>
	/// Hidden details behaviour when try to bring to focus
	/// </summary>
	public enum HiddenDetailsClose
	{
		/// <summary>
		/// Close and CloseAll are aliases with the value 1.
		/// </summary>
		Default = 0,

		Close = 1,
		CloseAll = Close,

		DoNothing = 2,
	}

	/// <summary>
	/// Unlike TresValues, the neutral Default member is zero here, so an unset value means Default.
	/// </summary>
	public enum OpenWithBridge
	{
		Default = 0,

		Yes = 1,

		No = 2,
	}

	/// <summary>
	/// DefaultDealer Connection
	/// </summary>
	public enum DealerConnection
	{
		Auto = 0,

		Internet = 1,

		Local = 2,

		Lite = 3,

		Custom = 4,
	}

	/// <summary>
	/// A bit set in which days are combined with |. Bit 0x01 is not used. Each day's bit equals 2
	/// shifted left by its DayOfWeek number: Sunday, 0, gives 0x02, and Saturday, 6, gives 0x80.
	/// All is therefore 0xFE, and Sunday|Friday is 0x42.
	/// </summary>
	[Flags]
	public enum AutoSaveDay
	{
		None = 0,

		[EnumMember]
		Sunday = 0x00000002,

		[EnumMember]
		Monday = 0x00000004,

		[EnumMember]
		Tuesday = 0x00000008,

		[EnumMember]
		Wednesday = 0x00000010,

		[EnumMember]
		Thursday = 0x00000020,

		[EnumMember]
		Friday = 0x00000040,

		[EnumMember]
		Saturday = 0x00000080,

		[EnumMember]
		All = Sunday | Monday | Tuesday | Wednesday | Thursday | Friday | Saturday
	}

	/// <summary>
	/// What to do with ExportToExcel - Refresh action
	/// </summary>

	public enum ExportToExcelAction
	{
		/// <summary>
		/// Each value has several alias names: 0 is Floating, OpenFloatingSpread and Clipboard, 1
		/// is EditWithExcel and Application, and 2 is AutoSaveToFile and File. ToString may return
		/// any alias.
		/// </summary>
		Floating = 0,
		OpenFloatingSpread = Floating,
		Clipboard = Floating,

		EditWithExcel = 1,
		Application = EditWithExcel,

		AutoSaveToFile = 2,
		File = AutoSaveToFile,
	}


	/// <summary>
	/// The bit values match the WinForms DragEventArgs.KeyState bits for the mouse buttons, Shift,
	/// Ctrl and Alt. The enum has no Flags attribute, so combinations are precomputed below; for
	/// example, ControlShiftLeft is 0x08|0x04|0x01, which is 0x0D.
	/// </summary>
	public enum KeyState
	{
		Left = 0x0001,
		Right = 0x0002,
		Shift = 0x0004,
		Control = 0x0008,
		Middle = 0x0010,
		Alt = 0x0020,

		ControlLeft = Control | Left,
		ShiftLeft = Shift | Left,
		AltLeft = Alt | Left,
		ControlShiftLeft = Control | Shift | Left,
		AltShiftLeft = Alt | Shift | Left,
		ControlAltLeft = Control | Alt | Left,
		ControlAltShiftLeft = Control | Alt | Shift | Left
	}

	public enum MessagePreviewLocation
	{
		[EnumDisplayName("למטה"), AceObjectImage("Solvelin.Ace.UI.Resources.MPLDown.png;Mzi")]
		Down = 0,

		[EnumDisplayName("משמאל"), AceObjectImage("Solvelin.Ace.UI.Resources.MPLSide.png;Mzi")]
		Left,

		[EnumDisplayName("ללא"), AceObjectImage("Solvelin.Ace.UI.Resources.MPLNone.png;Mzi")]
		None
	}

	/// <summary>
	/// Numbering starts at 1, so 0 matches no mode.
	/// </summary>
	public enum ItemChooserMode
	{
		DetailsMode = 1,
		GridChainMode,
		FindMode,
		SelectMode
	}

	public enum DoubleClickBehaviour
	{
		[EnumDisplayName("טאב חדש"), AceObjectImage("Solvelin.Ace.UI.Resources.NewTab2.png;Mzi")]
		NewTab = 0,

		[EnumDisplayName("טאב קיים"), AceObjectImage("Solvelin.Ace.UI.Resources.SameTab.png;Mzi")]
		SameTab,

		[EnumDisplayName("חלון צף"), AceObjectImage("Solvelin.Ace.UI.Resources.PopUp.png;Mzi")]
		PopUp,

		/// <summary>
		/// PreviewPanel is the only member without a display name or an image.
		/// </summary>
		PreviewPanel,

		[EnumDisplayName("דפדפן חיצוני"), AceObjectImage("Solvelin.Ace.UI.Resources.Browser.png;Mzi")]
		ExternBrowser
	}


	public enum BrowserOptions
	{
		IExplorer = 0,
		Chrome = 1,
		Automatic = 2
	}

	/// <summary>
	/// Numbering starts at 1, with the later members at 2 to 6.
	/// </summary>
	public enum ViewMode
	{
		Recent = 1,
		Percent,
		Yield,
		Calc,
		OptionCalcData,
		ViewWithGraph
	}

	/// <summary>
	/// זהו טיפוס תאריך שמשמש מחלקת AceGridStyle וקריאותיה
	/// </summary>
	internal enum DateTimeFormatMode
	{
		/// <summary>
		/// None is an alias of Unknown, and both have the value 0.
		/// </summary>
		Unknown = 0,
		None = Unknown,
		OnlyTime = 1,
		OnlyDate,
		Both,
		UserDefine
	}

    /// <summary>
    /// Interface for comunicating with the messagesList ctrls
    /// </summary>
    public interface IAceMessagesListener
	{
		string MessagesRequestId { get; set; }
		void OnMessagesRefresh(List<LanralinMessage> messages);
		void OnMessageHtmlTextReceived(LanralinMessage message, string text);

		bool TotalRefreshRequest { get; set; }
	}

	public interface IAceMessageSourceListener
	{
		void OnSourceInfoChanged(AceMessageSource src);
	}

	public interface IParamTreeListener
	{
		void RefreshParamsTree(bool totalRefresh);
	}

	public interface IFieldChooserListener
	{
		void Refresh(bool totalRefresh);
	}

	public interface IChoosableControl
	{
		/// <summary>
		/// Both methods take the same chooser, the previous data and the new data, and return a
		/// bool.
		/// </summary>
		bool SetChooserData(ChooserBase chooser, object previousData, object newData);
		bool ExamineSetChooserData(ChooserBase chooser, object previousData, object newData);
	}

	public interface ITradeHelper
	{
		bool Connected { get; }

		string SubmitOrder(Context context, Item item, OrderParams op);

		string SubmitOrder(int accountId, string op, string subop, string symbol, decimal amount, decimal rate, string instructions);

		string CancelOrder(int accountId, int orderId, string symbol);

		string UpdateOrder(int accountId, int orderId, string op, string subop, string symbol, decimal amount, decimal rate, string instructions);

		object GetAccountRecordFieldValue(string account, string source, string fld);

		TorenAccount GetAccount(string id);

		System.Xml.Linq.XElement GetAllAccountsXml();
	}

	/// <summary>
	/// The two save methods return a bool for a given file name, and OnBeforeAutoSave is a separate
	/// hook with no arguments.
	/// </summary>
	public interface IAutoSaveControl
	{
		bool SaveToCSVFile(string fname);

		bool SaveToXLSXFile(string fname);

		void OnBeforeAutoSave();
	}

	public interface IAutoSaveOptionsUser
	{
		void OnOptionChanged();
	}

	public enum AceMessagesManagerState
	{
		Disconnected = 0,

		Active = 1,

		NonFuctional = 2
	}

	public interface ILanralinMessageSourcesConfigurable
	{
		AceMessagesControlProperties Props { get; set; }
	}

	public delegate void PropertChangedEventHandler(object sender, PropertyEventArgs e);

	public delegate void SourcesCollectionChangedEventHandler(object sender, SourcesCollectionChangedEventArgs e);

	public delegate void MessagesReadChangedEventHandler(object sender, MessagesReadChangedEventArgs e);

	public delegate void LanralinMessageSourceRemovedHandler(object sender, AceMessageSourceRemovedEventArgs e);

	public delegate void LanralinMessageSourceAfterEditHandler(object sender, AceMessageSourceAfterEditEventArgs e);

	public delegate void GroupsCollectionChangedEventHandler(object sender, GroupsCollectionChangedEventArgs e);

	public interface IExcelExportControl
	{
		string ProcessDragDropError { get; }

		/// <summary>
		/// Do dragDrop from Excel
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		/// <param name="doAfterExport"></param>
		/// <param name="args"></param>
		void PerformDragDrop(Object sender, DragEventArgs e, ExportToExcelAction doAfterExport, params string[] args);

		/// <summary>
		/// Get the start point of the dragdrop source
		/// </summary>
		object DragDropSource { get; }

		void ResetDragDropData();
	}

	/// <summary>
	/// SyncManager uses implementations as keys in hash sets, so their Equals and GetHashCode
	/// decide identity. DoSync reads GetSyncValue from the source and passes a non-null value to
	/// SetSyncValue on every control reachable through the links, and it logs any exceptions from
	/// either call. NotifyUpdate receives "Removed" when a link is removed or cleared. For the
	/// article kind, ReSyncMe copies only from sources whose SyncToArticle and IsSyncable are both
	/// true.
	/// </summary>
	public interface ILanralinSyncable
	{
		/// <summary>
		/// האם מחוברים וסנכרון פעיל
		/// </summary>
		bool IsSyncable { get; }
		
		/// <summary>
		/// האם רוצה סינכרון לכתבות
		/// </summary>
		bool SyncToArticle { get; set; }
		
		/// <summary>
		/// הגדרת ערך סינכרון לפי סוג
		/// </summary>
		/// <param name="kind">איזה סינכרון. צריך לקבל את הקינד שקיבלו במתודת הסינכרון הממשק</param>
		/// <param name="val">הערך</param>
		void SetSyncValue(string kind, object val);

		/// <summary>
		/// קבלת הערך המסתנכרן כרגע
		/// </summary>
		/// <param name="kind">סוג סינכרון</param>
		/// <returns></returns>
		object GetSyncValue(string kind);

		/// <summary>
		/// קבלת וכנון הודעה עם שינוי בסינכרון
		/// </summary>
		/// <param name="notification">מה שינוי</param>
		void NotifyUpdate(string notification);
	}

	public interface IFieldObjPropertiesControl
	{
		void SetFormat(FieldInfo fi, string format);
		void SetContext(FieldInfo fi, string context);
	}
}

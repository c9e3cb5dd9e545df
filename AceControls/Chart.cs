/*
 * Part of a chart control that shows intraday and historical data for a cluster of items. Most
 * menu and toolbar handlers here do one thing: they set a single property such as period, data
 * cycle, graph type, scale or hist data kind, or they flip a boolean. The item list changes
 * through SetSelectedAsMainItem, SetActiveItem and SetDecreasedItemListToCluster, and each of
 * these rebuilds a list and passes it to ReplaceItemCluster. AddItem and RemoveItem keep ItemList,
 * the intraday manager and the hist manager in step. The static constructor runs shared setup once
 * for the type, and Initialize wires the chart events before it calls the Init methods.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Forms;
using System.Xml;
using Lanralin;
using Lanralin.Core;
using FensaVio;
using Lanralin.UI;
using Easychart.Finance;
using Easychart.Finance.Objects;
using Easychart.Finance.Win;
using Janus.Windows.GridEX;
using static System.Math;
using Keys = System.Windows.Forms.Keys;
using Point = System.Drawing.Point;
using RadioButton = System.Windows.Forms.RadioButton;

namespace Solvelin.Ace.UI
{
	[NeededTool("Solvelin.Ace.UI.ItemChooser")]
	[NeededTool("Solvelin.Ace.UI.ParamChooser")]
	[NeededTool("Solvelin.Ace.UI.StudyChooser")]
	[NeededTool("Solvelin.Ace.UI.DrawToolChooser")]
	[MziControl("גרף", "גרף תוך-יומי והיסטורי כולל ניתוחים טכניים", "__chart.png",
		MziControlUsage.All,
		"כלים",
		true
	)]
	[TypeConverter(typeof(MziControlTypeConverter))]
	[AceBridge(AceBridgeType.Hot)]
	public partial class Chart : AceRTControlBase, Lanralin.CoreClient.ILanralinHistUpdatee
	{
		private static readonly string AppPath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;

		public static string DefaultSkinName = "AceSkin";
		/// <summary>
		/// Shared by every Chart instance. SetSkinPath fills it once, and later calls leave any
		/// non-empty value as it is.
		/// </summary>
		public static string SkinPath;

		/// <summary>
		/// Initialize copies this into m_ChartDataCycle, and also parses it by name into the
		/// chart's current data cycle.
		/// </summary>
		private ChartDataCycle m_DefaultDataCycle = ChartDataCycle.MINUTE5;
		private ChartPeriodOption m_DefaultChartPeriodOption = ChartPeriodOption.Days5;

		private string m_ErrorBackGroundString = "אין גישה לנתונים היסטוריים";
		private string m_GetDataBackGroundString = "... מביא נתונים";
		private string m_TimeOutMsg = "גישה איטית לנתונים היסטוריים";
		private string m_LastTimeoutBackGroundText = "גישה איטית לנתונים היסטוריים";
		private string m_SmartMonyPerm = "sm";

		private string m_CustomIntradayDataCycle = "MINUTE1";
		private string m_CustomHistDataCycle = "DAY";

		private int m_MouseWheelCandels = 10;
		private int m_ChartMinWidth = 60;
		private int m_ChartMinHeight = 60;
		private FormulaPenDictionary m_SpecialFormulaColors = new FormulaPenDictionary();
		private Color m_ToolDrawColor = Color.Empty;
		private int m_ToolDrawWidth = 1;
		private bool m_ToolDrawColorDirty;
		private bool m_ToolDrawWidthDirty;
		private bool m_ToolDrawDashStyleDirty;
		private DashStyle m_ToolDrawDashStyle;
		private bool m_AutoDataKind = true;
		private bool m_ShowDividends = true;

		private string m_NonSelectStudyString = "בחר ניתוח";
		private string m_StudySplitter = "-";

		private ShowStatisticType m_ShowStatisticWindowType = ShowStatisticType.Show;
		private StockRenderType m_GraphType = StockRenderType.CANDLE_RENDER;
		private bool m_ShowFixedTime = true;
		public bool m_ShowBaseRateLine = true;
		private string m_SkinName = string.Empty;

		private ItemInfoList m_ItemList;
		private HistDataKindDisplay m_HistDataKind;
		private HistSqlDataKind m_DisplayedDataKind;
		/// <summary>
		/// The next three maps are lookups from a setting to an index. IsIntervalAvailable treats a
		/// cycle as offered only if DataCycleToIndex has an entry for it.
		/// </summary>
		private Dictionary<StockRenderType, int> m_StockRenderTypeToIndex = new Dictionary<StockRenderType, int>();
		private Dictionary<ChartDataCycle, int> DataCycleToIndex = new Dictionary<ChartDataCycle, int>();
		private Dictionary<ShowStatisticType, int> m_ShowStatisticToIndex = new Dictionary<ShowStatisticType, int>();
		private Dictionary<ChartPeriodOption, ToolStripButton> m_FixedPeriodToolStrips = new Dictionary<ChartPeriodOption, ToolStripButton>();

		private StudiesManager m_StudiesManager;
		private IChartDataManager m_ChartDataManager;
		private ChartPeriodManager m_ChartPeriodManager;
		private IChartDataManager m_HistManager;
		private IChartDataManager m_IntradayManager;

		private MouseEventsDispatcher m_dispatcher;
		private MouseZoomMode m_DefaultZoomMode;

		private bool m_ShowAsPercent;
		private bool m_ShowStidiesTools;
		private bool m_BaseRateIsFirstBar;
		private bool m_ShowOneAxisX;
		private MainTransformType m_MainAreaNormalTransform;

		private ChartDataCycle m_ChartDataCycle;
		private TheoreticPointDisplay m_ShowTheoreticPoints;
		private FormulaSkin m_FormulaSkin;
		private ObjectManager m_Manager;
		private ObjectToolPanel m_ToolPanel;
		private ObjectTree m_ObjectTree;
		private PropertyGrid m_PropGrid;
		private BaseStudy m_SelectedStudy;
		private string m_SavedSelectedFormulaName;
		private int m_SavedSelectedFormulaIndex;
		private int m_SavedAreaIndex;
		private UserView m_LastUserView;
		private string m_LayoutStudiesPens;
		private XmlElement m_LayoutObjectsXmlElements;
		private Item m_ClickedItem;
		private bool m_DataChanged;
		private bool m_FirstDataChanged;
		private bool m_WaitingforFirstDataToRebind = true;
		private bool m_TimeoutData;
		private bool m_NeedSetBaseRate;
		private bool m_NeedUpdateStatisticWindowShow;
		private bool m_SuspendGuiTimer;
		/// <summary>
		/// Lets Initialize return early on later calls. It holds the result of base.Initialize, so
		/// a false result lets the next call run setup again.
		/// </summary>
		private bool IsInitialized = false;
		/// <summary>
		/// Is true only while SetDecreasedItemListToCluster runs ReplaceItemCluster. If that call
		/// throws, the flag is not reset.
		/// </summary>
		private bool m_OnSetDecreasedItemListToCluster = false;

		/// <summary>
		/// Sets curent symbol as the first symbol of the cluseter and puts the 
		/// rest of the cluster symbols below it
		/// </summary>

		private void SetSelectedAsMainItem()
		{
			// Moves the selected item to the front and keeps the order of the rest. For example,
			// [A,B,C] with C selected becomes [C,A,B]. With nothing selected the cluster stays
			// unchanged.
			ItemInfo selected = GetSelectedItem();
			if (selected == null)
				return;

			ItemInfoList list = new ItemInfoList();
			list.AddRange(ItemList);
			list.Remove(selected);
			list.Insert(0, selected);
			ReplaceItemCluster(list);
		}

		/// <summary>
		/// The next command handlers each map one menu choice to one property value and do nothing
		/// else.
		/// </summary>
		private void ShowTheoreticAutoCommandClick()
		{
			ShowTheoreticPoints = TheoreticPointDisplay.Auto;
		}

		private void ShowTheoreticAllCommandClick()
		{
			ShowTheoreticPoints = TheoreticPointDisplay.All;
		}

		private void ShowTheoreticNoCommandClick()
		{
			ShowTheoreticPoints = TheoreticPointDisplay.NoTheoretic;
		}

		private void CandleGraphTypeCommandClick()
		{
			GraphType = StockRenderType.CANDLE_RENDER;
		}

		private void LineGraphTypeCommandClick()
		{
			GraphType = StockRenderType.LINE_RENDER;
		}

		/// <summary>
		/// The toggle handlers below invert the current value, so a second click restores the first
		/// state.
		/// </summary>
		private void AutoDataKindCommandClick()
		{
			AutoDataKind = !AutoDataKind;
		}

		private void AShowOneAxisXCommandClick()
		{
			ShowOneAxisX = !ShowOneAxisX;
		}

		private void FixedTimeCommandClick()
		{
			ShowFixedTime = !ShowFixedTime;
		}

		private void FixedBarsNumberCommandClick()
		{
			FixedBarsNumber = !FixedBarsNumber;
		}

		private void ShowBaseRateLineCommandClick()
		{
			ShowBaseRateLine = !ShowBaseRateLine;
		}

		private void BaseRateIsFirstBarCommandClick()
		{
			BaseRateIsFirstBar = !BaseRateIsFirstBar;
		}

		private void ShowDividendCommandClick()
		{
			ShowDividends = !ShowDividends;
		}

		private void ShowCrossCursorCommandClick()
		{
			ShowCrossCursor = !ShowCrossCursor;
		}

		private void ScaleTypeNormalCommandClick()
		{
			ScaleType = ScaleType.Normal;
		}

		private void ScaleTypeLogCommandClick()
		{
			ScaleType = ScaleType.Logarithmic;
		}

		private void ScaleTypeSquareRootCommandClick()
		{
			ScaleType = ScaleType.SquareRoot;
		}

		private void StickRenderTypeColumnCommandClick()
		{
			StickRenderType = StickRenderType.Column;
		}

		private void StickRenderTypeThickColumnCommandClick()
		{
			StickRenderType = StickRenderType.ThickColumn;
		}

		private void StickRenderTypeSingleLineCommandClick()
		{
			StickRenderType = StickRenderType.SingleLine;
		}

		private void StickRenderTypeThickLineCommandClick()
		{
			StickRenderType = StickRenderType.ThickLine;
		}

		private void GraphColorEditorCommandClick()
		{
			// IndexOf gives -1 when no area is selected, so the code falls back to the first area.
			int areaIndex = m_Chart.Chart.Areas.IndexOf(m_Chart.Chart.SelectedArea);
			if (areaIndex < 0)
				areaIndex = 0;

			BaseStudyArea studyArea = null;
			// The upper bound matters when the studies manager holds fewer areas than the chart.
			// For example, with Count 0 no editor opens.
			if (areaIndex >= 0 && areaIndex < m_StudiesManager.Count)
				studyArea = m_StudiesManager[areaIndex];

			if (studyArea != null)
			{
				ChartPenEditor CPenEditor = new ChartPenEditor(studyArea,
					m_FormulaSkin);
				// Item pens are reset only when the dialog returns OK. The chart's pens are copied
				// back from the studies manager on either result.
				if (CPenEditor.ShowDialog(this) == DialogResult.OK)
					m_StudiesManager.ResetItemPens();

				m_Chart.AreasPens = m_StudiesManager.GetPens();
			}
		}

		private void HourPeriodCommandClick()
		{
			ChartPeriodOption = ChartPeriodOption.Hour;
		}

		private void Hour2PeriodCommandClick()
		{
			ChartPeriodOption = ChartPeriodOption.Hour2;
		}

		private void Hour4PeriodCommandClick()
		{
			ChartPeriodOption = ChartPeriodOption.Hour4;
		}

		private void StartDayToNowPeriodCommandClick()
		{
			ChartPeriodOption = ChartPeriodOption.StartDayToNow;
		}

		private void StartDayToTradeEndPeriodCommandClick()
		{
			ChartPeriodOption = ChartPeriodOption.StartDayToTradeEnd;
		}

		private void Days3PeriodCommandClick()
		{
			ChartPeriodOption = ChartPeriodOption.Days3;
		}

		private void Days5PeriodCommandClick()
		{
			ChartPeriodOption = ChartPeriodOption.Days5;
		}

		private void MonthPeriodCommandClick()
		{
			ChartPeriodOption = ChartPeriodOption.Month;
		}

		private void Month3PeriodCommandClick()
		{
			ChartPeriodOption = ChartPeriodOption.Month3;
		}

		private void Month6PeriodCommandClick()
		{
			ChartPeriodOption = ChartPeriodOption.Month6;
		}

		private void YearStartPeriodCommandClick()
		{
			ChartPeriodOption = ChartPeriodOption.YearStart;
		}

		private void YearPeriodCommandClick()
		{
			ChartPeriodOption = ChartPeriodOption.Year;
		}

		private void AllYearPeriodCommandClick()
		{
			ChartPeriodOption = ChartPeriodOption.AllYear;
		}

		private void TickIntervalCommand()
		{
			DataCycle = ChartDataCycle.TICK;
		}

		private void MinuteIntervalCommand()
		{
			DataCycle = ChartDataCycle.MINUTE;
		}

		private void Minute5IntervalCommand()
		{
			DataCycle = ChartDataCycle.MINUTE5;
		}

		private void Minute10IntervalCommand()
		{
			DataCycle = ChartDataCycle.MINUTE10;
		}

		private void Minute15IntervalCommand()
		{
			DataCycle = ChartDataCycle.MINUTE15;
		}

		private void Minute30IntervalCommand()
		{
			DataCycle = ChartDataCycle.MINUTE30;
		}

		private void HourIntervalCommand()
		{
			DataCycle = ChartDataCycle.HOUR;
		}

		private void DayIntervalCommand()
		{
			DataCycle = ChartDataCycle.DAY;
		}

		private void WeekIntervalCommand()
		{
			DataCycle = ChartDataCycle.WEEK;
		}

		private void Week2IntervalCommand()
		{
			DataCycle = ChartDataCycle.WEEK2;
		}

		private void MonthIntervalCommand()
		{
			DataCycle = ChartDataCycle.MONTH;
		}

		private void Month3IntervalCommand()
		{
			DataCycle = ChartDataCycle.MONTH3;
		}

		private void Month6IntervalCommand()
		{
			DataCycle = ChartDataCycle.MONTH6;
		}

		private void YearIntervalCommand()
		{
			DataCycle = ChartDataCycle.YEAR;
		}

		private void CustomIntervalCommand()
		{
			DataCycle = ChartDataCycle.Custom;
		}

		/// <summary>
		/// A cycle counts as available only when DataCycleToIndex has a key for it.
		/// </summary>
		private bool IsIntervalAvailable(ChartDataCycle cycle)
		{
			return DataCycleToIndex.ContainsKey(cycle);
		}

		private void StatisticWindowCommandClick()
		{
			// Hide becomes Show, and any other value becomes Hide, so repeated clicks alternate
			// between the two.
			ShowStatisticType type = ShowStatisticWindowType;
			if (type == ShowStatisticType.Hide)
				type = ShowStatisticType.Show;
			else
				type = ShowStatisticType.Hide;
			ShowStatisticWindowType = type;
		}
		private void ExcelExportCommandClick()
		{
			ExportToExcel();
		}

		private void ImageExportCommandClick()
		{
			ExportToBitmap();
		}

		private void CopyImageExportCommandClick()
		{
			CopyBitmapToClipboard();
		}

		private void OpenDrawToolsPanel()
		{
			// Opens the drawing tool panel through the control manager and points it at this
			// chart, so its drawing choices apply here.
			var tool = MziControlHelper.OpenTool(this, MziGui.Application.AceControlsManager.GetMziControlDescription(typeof(DrawToolChooser))) as DrawToolChooser;
			Trace.Assert(tool != null, "Chart.Commands: toolChooser != null");
			tool.ActiveChart = this;
		}

		private void OpenStudyChooserPanel()
		{
			// Opens the study chooser in the same way and binds it to this chart.
			var tool = MziControlHelper.OpenTool(this, MziGui.Application.AceControlsManager.GetMziControlDescription(typeof(StudyChooser))) as StudyChooser;
			Trace.Assert(tool != null, "Chart.Commands: toolChooser != null");
			tool.ActiveChart = this;
		}

		private void HistDataKindAutoCommand()
		{
			HistDataKind = HistDataKindDisplay.Auto;
		}

		// Symbol Hist Kinds
		private void HistDataKindYieldsCommand()
		{
			HistDataKind = HistDataKindDisplay.Yields;
		}

		private void HistDataKindRatesCommand()
		{
			HistDataKind = HistDataKindDisplay.Rates;
		}

		private void HistDataKindSigmaCommand()
		{
			HistDataKind = HistDataKindDisplay.Sigma;
		}

		private void HistDataKindOriginalRatesCommand()
		{
			HistDataKind = HistDataKindDisplay.OriginalRates;
		}

		private void HistDataKindDurationCommand()
		{
			HistDataKind = HistDataKindDisplay.Duration;
		}

		private void HistDataKindHistSpreadCommand()
		{
			HistDataKind = HistDataKindDisplay.HistSpread;
		}

		private void HistDataKindShortWeekBalanceNisKCommand()
		{
			HistDataKind = HistDataKindDisplay.ShortWeekBalanceNisK;
		}

		// Smart Money Hist Kinds
		private void HistDataKindSmartMoneyTCommand()
		{
			// Without the smart money permission, each smart money command below selects Auto
			// instead of the requested kind.
			HistDataKind = IsSMPerm ? HistDataKindDisplay.SmartMoneyT : HistDataKindDisplay.Auto;
		}

		private void HistDataKindSmartMoneyMCommand()
		{
			HistDataKind = IsSMPerm ? HistDataKindDisplay.SmartMoneyM : HistDataKindDisplay.Auto;
		}

		private void HistDataKindSmartMoneyFCommand()
		{
			HistDataKind = IsSMPerm ? HistDataKindDisplay.SmartMoneyF : HistDataKindDisplay.Auto;
		}

		private void HistDataKindSmartMoneyPCommand()
		{
			HistDataKind = IsSMPerm ? HistDataKindDisplay.SmartMoneyP : HistDataKindDisplay.Auto;
		}

		private void HistDataKindSmartMoneyECommand()
		{
			HistDataKind = IsSMPerm ? HistDataKindDisplay.SmartMoneyE : HistDataKindDisplay.Auto;
		}

		private void HistDataKindSmartMoneyNCommand()
		{
			HistDataKind = IsSMPerm ? HistDataKindDisplay.SmartMoneyN : HistDataKindDisplay.Auto;
		}

		// Fund Hist Kinds
		private void HistDataKindMarketValueCommand()
		{
			HistDataKind = HistDataKindDisplay.MarketValue;
		}

		private void HistDataKindPERatioCommand()
		{
			HistDataKind = HistDataKindDisplay.PERatio;
		}

		private void HistDataKindPBVRatioCommand()
		{
			HistDataKind = HistDataKindDisplay.PBVRatio;
		}

		private void HistDataKindNavCommand()
		{
			HistDataKind = HistDataKindDisplay.NavRate;
		}

		private void HistDataKindRedemptionRateCommand()
		{
			HistDataKind = HistDataKindDisplay.RedemptionRate;
		}

		private static string m_ChartAutoSaveDir = "_Chart";

		static bool IsLoadPlugins = false;

		/// <summary>
		/// Runs once, before the first use of Chart. It loads plugins, sets the dividend image,
		/// finds the skin folder and initializes the holidays manager, in that order.
		/// </summary>
		static Chart()
		{
			LoadPlugins();
			SetDividendImage();
			SetSkinPath();
			HolidaysManager.Instance.Initialize();
		}

		private static void SetSkinPath()
		{
			// The early return keeps repeat calls from Initialize from creating the folder again.
			// If creation yields an empty path, SkinRoot is left as it was, and the next call
			// tries again.
			if (!String.IsNullOrEmpty(SkinPath))
				return;
			SkinPath = AceFile.Instance.CreateUserFolder(null, Path.Combine("Skins", "Chart"));
			if (!String.IsNullOrEmpty(SkinPath))
				FormulaHelper.SkinRoot = SkinPath;
		}

		/// <summary>
		/// The dispatcher is created after InitializeComponent because it is built around m_Chart
		/// and asked to handle all of its mouse events.
		/// </summary>
		public Chart()
		{
			InitializeComponent();
			InitToolBarsVisibility();

			m_dispatcher = new MouseEventsDispatcher(m_Chart, this, MouseEventsDispatcher.Events.All);
			m_SupportAccount = false;
		}

		/// <summary>
		/// An inactive control loads nothing and reports false. Otherwise, after the base load, the
		/// stored pen string is parsed into the studies manager before GetPens copies those pens to
		/// the chart. Then the theoretic points setting is applied and OnAfterInitialize runs.
		/// </summary>
		protected override bool InternalLoadFromElement()
		{
			if (!ActiveStatus)
				return false;

			if (!base.InternalLoadFromElement())
				return false;

			SetSpecialFormulaColors(m_SpecialFormulaColors);
			m_StudiesManager.StringToAreasPens(m_LayoutStudiesPens);
			m_Chart.AreasPens = m_StudiesManager.GetPens();
			SetManagerTheoreticPointsProperty(m_ShowTheoreticPoints);
			OnAfterInitialize();
			return true;
		}

		public override XmlElement GetXmlElement(XmlDocument doc, SaveableOption saveableOption)
		{
			// An inactive control never loaded its layout, so it returns a copy of the stored
			// element in the target document. Building a new element here would replace that
			// layout with an empty state.
			if (!ActiveStatus && XmlElement != null)
				return FensaVio.Misc.CopyXmlElement(XmlElement, doc);
			return base.GetXmlElement(doc, saveableOption);
		}

		#region Control Bases Overrides and Public Members

		public override bool Initialize()
		{
			if (IsInitialized)
				return true;

			// The setup below runs whatever base.Initialize returned, and the method returns that
			// base result.
			IsInitialized = base.Initialize();

			m_Chart.BackgroundText = m_ErrorBackGroundString;

			DefaultDragDropEffect = System.Windows.Forms.DragDropEffects.Scroll;

			m_ChartDataCycle = m_DefaultDataCycle;

			m_Chart.FixedTime = m_ShowFixedTime;

			// The value is in milliseconds.
			this.TimerInterval = 500; // 1/2 second
			SetSkinPath();

			m_Chart.MouseWheelMode = Easychart.Finance.Win.MouseWheelMode.Zoom;
			m_Chart.MouseZoomMode = Easychart.Finance.Win.MouseZoomMode.BothSides;
			// Keeps the zoom mode set just above.
			m_DefaultZoomMode = m_Chart.MouseZoomMode;

			m_Chart.IntradayInfo = ChartPeriodManager.GetExchangeIntraday(null);

			// The chart's cycle is found by parsing the enum name. For example, MINUTE5 becomes
			// the text "MINUTE5", so each cycle name must match one the chart library can parse.
			m_Chart.CurrentDataCycle = Easychart.Finance.DataCycle.Parse(m_ChartDataCycle.ToString());

			m_Chart.NativePaint += new Easychart.Finance.NativePaintHandler(HandleChartNativePaint);
			m_Chart.ViewChanged += m_Chart_ViewChanged;
			m_Chart.StatisticClosed += m_Chart_StatisticClosed;
			m_Chart.OnSaveChartProperties += m_Chart_OnSaveChartProperties;

			m_Chart.MouseDown += m_Chart_MouseDown;

			m_Chart.AfterMoveChartXBars += new EventHandler(m_Chart_AfterMoveChartXBars);
			m_Chart.MouseWheel += new System.Windows.Forms.MouseEventHandler(m_Chart_MouseWheel);
			m_Chart.AfterMouseMove += new AfterMouseMove(m_Chart_AfterMouseMove);
			m_Chart.Chart.ThickBars = true;

			// A fresh, empty item list is created before the Init calls that follow.
			m_ItemList = new ItemInfoList();

			m_DatesToolBar.VisibleChanged += HandleToolBarVisibleChanged;
			m_PeriodToolBar.VisibleChanged += HandleToolBarVisibleChanged;

			InitChartObjects();
			InitStudiesManager();
			InitChartDataManager();
			InitChartPeriodManager();
			InitToolBars();
			SetCursorWindowHebrewCaptions();
			SetDividendImage();

			return IsInitialized;
		}

		#endregion Control Bases Overrides and Public Members

		#region General Chart Manager Functions

		/// <summary>
		/// Puts a dividend study for the first item into area 0 at position 1, named as the
		/// dividend study name followed by the symbol in parentheses. An empty item list adds
		/// nothing.
		/// </summary>
		private void InsertMainItemDividendStudy()
		{
			if (ItemList.Count == 0)
				return;
			ItemInfo item = ItemList[0];
			m_StudiesManager.InsertStudyAtArea(0, 1, StudiesManager.DividendStudyName + "(" + item.Symbol + ")");
		}

		/// <summary>
		/// Only the first area is searched. After a removal the later studies shift down one place,
		/// so i is stepped back to check the study that moved into slot i.
		/// </summary>
		private void RemoveDividendStudies()
		{
			if (m_StudiesManager.Count == 0)
				return;
			BaseStudyArea area = m_StudiesManager[0];
			for (int i = 0; i < area.Count; i++)
			{
				if (area[i].Name == StudiesManager.DividendStudyName)
				{
					area.RemoveStudy(i);
					i--;
				}
			}
		}

		/// <summary>
		/// The item is removed from both managers even when ItemList does not hold it.
		/// </summary>
		private void RemoveItem(ItemInfo item)
		{
			if (ItemList.Contains(item))
				ItemList.Remove(item);
			m_IntradayManager.RemoveItem(item);
			m_HistManager.RemoveItem(item);
		}

		/// <summary>
		/// A duplicate returns false and leaves ItemList and both managers untouched.
		/// </summary>
		private bool AddItem(ItemInfo item)
		{
			if (ItemList.Contains(item))
				return false;
			ItemList.Add(item);
			m_IntradayManager.AddItem(item);
			m_HistManager.AddItem(item);
			return true;
		}

		/// <summary>
		/// Returns true only if every item was newly added. AddItem is called before the &amp;&amp;
		/// test, so every item is tried even after a duplicate. For example, [A, A] adds A once and
		/// returns false.
		/// </summary>
		private bool AddItems(ItemInfoList items, bool append)
		{
			// if not append all symbols are removed first
			if (!append)
			{
				m_HistManager.ClearItems();
				m_IntradayManager.ClearItems();
				ItemList.Clear();
			}

			// A null list after a replace (append false) leaves everything cleared and counts as
			// success.
			if (items == null)
				return true;

			bool anyItemNotFound = true;
			for (int i = 0; i < items.Count; i++)
			{
				anyItemNotFound = AddItem(items[i]) && anyItemNotFound;
			}
			return anyItemNotFound;
		}

		private bool m_OnPeriodManagerDataChanged;

		/// <summary>
		/// A null list is turned into an empty one, so the cluster is cleared rather than left
		/// unchanged.
		/// </summary>
		private void SetDecreasedItemListToCluster(ItemInfoList list)
		{
			m_OnSetDecreasedItemListToCluster = true;
			if (list == null)
				list = new ItemInfoList();
			ReplaceItemCluster(list);
			m_OnSetDecreasedItemListToCluster = false;
		}

		#endregion General Chart Manager Functions

		#region

		private Lanralin.Core.FieldInfo m_BaseField;
		private bool m_FullPriceLabelFormat;

		#endregion

		#region Item Cluster Chahanged Event handling

		/// <summary>
		/// Builds an item list from column 0 of a cluster update. A zero-row update gives null
		/// rather than an empty list. Row 0, header and footer items, and symbols with no item info
		/// are skipped.
		/// </summary>
		private ItemInfoList GetItemInfoList(Lanralin.CoreClient.ClusterUpdates updates)
		{
			if (updates.RowsCount == 0)
				return null;
			ItemInfoList items = new ItemInfoList();
			foreach (Lanralin.CoreClient.ClusterCellUpdate cell in updates.Cells)
			{
				if (cell.RowIndex == 0)
					continue;

				if (cell.ColumnIndex != 0)
					continue;

				if (cell.Item == null)
					continue;

				Item item = cell.Item;
				if (item is ItemHeader || item is ItemFooter)
					continue;

				ItemInfo itemInfo = CoreClient.GetItemInfo(item.Symbol, "");
				if ((itemInfo == null) || string.IsNullOrEmpty(itemInfo.Symbol))
					continue;

				items.Add(itemInfo);
				// The check comes after the add, so at most 11 items are collected. The 11th add
				// makes Count 11, which is greater than 10 and stops the loop.
				if (items.Count > 10)
					break;
			}
			return items;
		}

		protected override void OnClusterChanged()
		{
			base.OnClusterChanged();
		}

		protected override bool SetActiveItem(Item item)
		{
			List<ClusterElement> list = Cluster.Elements;
			// Activating the symbol already at the head of the cluster changes nothing and returns
			// false.
			if (list != null && list.Count >= 1 && list[0].Symbol == item.Symbol)
				return false; // it is the same item

			ItemInfoList newCluster = new ItemInfoList();

			newCluster.AddRange(ItemList);
			// The new item replaces the current first item, and the rest keep their places. For
			// example, [A,B,C] with D activated becomes [D,B,C].
			if (newCluster.Count > 0)
				newCluster.RemoveAt(0);
			ItemInfo itemInfo = CoreClient.GetItemInfo(item.Symbol, "");
			// A symbol with no item info still gets an entry that uses the symbol as both of its
			// values.
			if ((itemInfo == null || string.IsNullOrEmpty(itemInfo.Symbol)))
				itemInfo = new ItemInfo(item.Symbol, item.Symbol);
			newCluster.Insert(0, itemInfo);
			AceBase.SetLastActiveItem(item);

			ReplaceItemCluster(newCluster);

			return true;
		}

		/// <summary>
		/// Fields dropped onto the chart are ignored.
		/// </summary>
		protected override void DropFields(System.Windows.Forms.IDataObject data, bool replace, int columnIndex)
		{
		}

		#endregion Item Cluster Chahanged Event handling

		#region Miscelenious Functions

		/// <summary>
		/// Clears the cluster and refills it from the list while Enabled is false. Afterward it
		/// restores the earlier Enabled value rather than setting true, so a cluster that was
		/// disabled stays disabled. The caption is then refreshed.
		/// </summary>
		private void ReplaceItemCluster(ItemInfoList list0)
		{
			bool enabled = Cluster.Enabled;
			Cluster.Enabled = false;
			Cluster.Clear();
			Cluster.AddRange(list0);
			Cluster.Enabled = enabled;
			OnCaptionChanged();
		}

		#endregion	//	Miscelenious Functions

		private bool onParamsFirstSet = false;
	}
}

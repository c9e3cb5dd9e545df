/*
 * Holds the application-wide user options as properties with defaults and stores them in an XML
 * options file. Setters follow a few patterns: skip an equal value and call OnPropertyChanged,
 * store without notifying, or reject or clamp values outside a range. SaveOptions builds an
 * element with GetXmlElement, appends the recently active items kept in AceBase, and writes only
 * when the text differs from the last build; SavingFile guards against re-entry. LoadOptions
 * reverses this with LoadFromElement, restores the recent items, moves an old remote core address
 * into OverrideServices, parses the overrides, and applies the core and hub DNS entries. Loading
 * throws while a save is running, so the two must not overlap.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using System.Xml;


using Lanralin;
using Lanralin.Core;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// Options root shown with the tools image. It derives from MziApplicationOptions and overrides
    /// that base's SavingFile, Caption and CloseHiddenDetails members.
    /// </summary>
    [AceObjectImage("Solvelin.Ace.UI.Resources.tools.png;Ace")]
    public class AceApplicationOptions : MziApplicationOptions
    {
        /// <summary>
        /// Unlike OnPropertyChanged, this passes the property name and its new value to handlers;
        /// only GridLines raises it in this class.
        /// </summary>
        public PropertChangedEventHandler PropertyChangedWithInfo;
        /// <summary>
        /// Invokes the public delegate field directly after a null check, so nothing happens when
        /// no handler is attached. Because it is a field rather than an event, outside code can
        /// also replace or clear the whole handler list by assigning to it.
        /// </summary>
        private void OnPropertyChangedWithInfo(string prop, object val) {
            if (null != PropertyChangedWithInfo) {
                PropertyChangedWithInfo(this, new PropertyEventArgs(prop, val));
            }
        }


        /// <summary>
        /// The base constructor runs first. UserId then starts as an empty string rather than null,
        /// so its getter's placeholder check and any string use see a value before the options file
        /// is loaded.
        /// </summary>
        public AceApplicationOptions()
            : base()
        {
            m_UserId = string.Empty;
        }

        public string GetLocalIP()
        {// Use TCP/IP version 4.
            string localIP = "0.0.0.0";
            string myHost = System.Net.Dns.GetHostName();
            System.Net.IPHostEntry myIPDet = System.Net.Dns.GetHostEntry(myHost);
            foreach (System.Net.IPAddress myIPAdd in myIPDet.AddressList)
            {
                if (myIPAdd.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    localIP = myIPAdd.ToString();
                    return localIP;
                }
            }
            return localIP;
        }

        /// <summary>
        /// Has no Saveable attribute and no setter logic, so setting it raises no change
        /// notification.
        /// </summary>
        public bool IgnoreHelper { get; set; }

        #region ShowSplash
        /// <summary>
        /// Backs the ShowLoader property even though the field and property names differ. It starts
        /// true to match the DefaultValue attribute.
        /// </summary>
        private bool m_ShowSplash = true;
        [GlobalizedDisplayName("הראה מסך פתיחה")]
        [GlobalizedCategory("Properties")]
        [Saveable]
        [DefaultValue(true)]
        [AceObjectImage("2020.png")]
        public bool ShowLoader
        {
            get { return m_ShowSplash; }
            set
            {
                if (m_ShowSplash == value) //אם אין שינוי
                    return;
                m_ShowSplash = value;
                OnPropertyChanged();
            }
        }

        #endregion

        #region AllowExtensions
        /// <summary>
        /// No initializer, so it starts false, which matches its DefaultValue. Unlike the options
        /// around it, it has no display name or category attribute.
        /// </summary>
        private bool m_AllowExtensions;
        [Saveable]
        [DefaultValue(false)]
        public bool AllowExtensions
        {
            get { return m_AllowExtensions; }
            set
            {
                if (m_AllowExtensions == value) return;
                m_AllowExtensions = value;
                OnPropertyChanged();
            }
        }

        #endregion


        #region ShowPopupMessages
        private bool m_ShowPopupMessages = true;
        [GlobalizedDisplayName("הצג הודעות מתפרצות")]
        [GlobalizedCategory("Properties")]
        [Saveable]
        [DefaultValue(true)]
        public bool ShowPopupMessages
        {
            get { return m_ShowPopupMessages; }
            set
            {
                // No equality check here, so PropertyChanged is raised even when the value does
                // not change.
                m_ShowPopupMessages = value;
                OnPropertyChanged();
            }
        }

        #endregion


        #region ShowInfsetMessage
        private bool m_ShowInfsetMessage = true;
        [GlobalizedDisplayName("הצג הודעת שינוי אינפלציה")]
        [GlobalizedCategory("Properties")]
        [Saveable]
        [DefaultValue(true)]
        public bool ShowInfsetMessage
        {
            get { return m_ShowInfsetMessage; }
            set
            {
                // Like ShowPopupMessages, this setter has no equality check, so every assignment
                // raises PropertyChanged even when the value is unchanged.
                m_ShowInfsetMessage = value;
                OnPropertyChanged();
            }
        }

        #endregion


        #region DesktopAlerts (+ displayNumber)
        private bool m_ShowDesktopAlerts = true;

        [GlobalizedDisplayName("הצג הודעות בלון")]
        [GlobalizedCategory("Properties")]
        [Saveable]
        [DefaultValue(true)]
        public bool ShowDesktopAlerts
        {
            get { return m_ShowDesktopAlerts; }
            set
            {
                if (m_ShowDesktopAlerts == value)
                    return;
                m_ShowDesktopAlerts = value;
                OnPropertyChanged();
            }
        }

        #endregion
        #region SmartClear
        private bool m_SmartClearPlace = true;
        [GlobalizedDisplayName("פינוי מקום חכם")]
        [GlobalizedCategory("Properties")]
        [Saveable]
        [DefaultValue(true)]
        public bool SmartClearPlace
        {
            get { return m_SmartClearPlace; }
            set
            {
                if (m_SmartClearPlace == value)
                    return;
                m_SmartClearPlace = value;
                OnPropertyChanged();
            }
        }
        #endregion
        #region ExcelAddinAutoRegister
        private bool m_ExcelAddinAutoRegister = true;

        [GlobalizedDisplayName("רישום תוסף אקסל בכל הפעלה")]
        [GlobalizedCategory("Properties")]
        [Saveable]
        [DefaultValue(true)]
        public bool ExcelAddinAutoRegister
        {
            get { return m_ExcelAddinAutoRegister; }
            set
            {
                if (m_ExcelAddinAutoRegister == value) return;
                m_ExcelAddinAutoRegister = value;
                OnPropertyChanged();
            }
        }
        #endregion
        #region MaintainGraphBarWidth

        public event EventHandler HistGraphConnectionStringChanged;

        /// <summary>
        /// Raised only by the MaintainGraphBarWidth setter, with empty event args, and only when
        /// the value actually changes.
        /// </summary>
        public event EventHandler MaintainGraphBarWidthChanged;

        private bool m_MaintainGraphBarWidth = true;
        [GlobalizedDisplayName("שמר רוחב באר בגרף")]
        [GlobalizedCategory("Properties")]
        [Saveable]
        [DefaultValue(true)]
        public bool MaintainGraphBarWidth
        {
            get { return m_MaintainGraphBarWidth; }
            set
            {
                if (m_MaintainGraphBarWidth == value) return;
                m_MaintainGraphBarWidth = value;
                // The dedicated event is raised before the general property change notification.
                if (null != MaintainGraphBarWidthChanged)
                    MaintainGraphBarWidthChanged(this, EventArgs.Empty);
                OnPropertyChanged();
            }
        }
        #endregion
        /// <summary>
        /// The initializer writes 2 directly to the field, so the default bypasses the setter's
        /// range check. That check applies only to later assignments.
        /// </summary>
        private int m_AlertsScreenId = 2;
        [GlobalizedDisplayName("מסך להצגת התראות")]
        [GlobalizedCategory("Properties")]
        [Saveable]
        [DefaultValue(2)]
        public int AlertsScreenId
        {
            get { return m_AlertsScreenId; }
            set
            {
                if (m_AlertsScreenId == value)
                    return;
                // Out-of-range screen numbers are ignored, not clamped. The range is 1-based and
                // checked against the screens attached when the value is set, so on a one-screen
                // machine the default 2 can only be kept, not set again.
                if (value < 1 || value > Screen.AllScreens.Length)
                    return;
                m_AlertsScreenId = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Any string is stored, null included, with no format check. An equal value returns early
        /// without notification.
        /// </summary>
        private string m_EmailAlertsAddr = string.Empty;
        [GlobalizedDisplayName("כתובת להתראות דוא''ל")]
        [GlobalizedCategory("Properties")]
        [Saveable]
        [DefaultValue("")]
        public string EmailAlertsAddr
        {
            get { return m_EmailAlertsAddr; }
            set
            {
                if (m_EmailAlertsAddr == value)
                    return;
                m_EmailAlertsAddr = value;
                OnPropertyChanged();
            }
        }

        #region RelatedItems
        private RelatedItemsOptions m_RelatedItemsOptions = RelatedItemsOptions.Ask;
        
        [GlobalizedDisplayName("אפשר לקשור ניירות")]
        [GlobalizedCategory("Properties")]
        [Saveable]
        [DefaultValue(RelatedItemsOptions.Ask)]
        public RelatedItemsOptions RelateItemsOptions
        {
            get { return m_RelatedItemsOptions; }
            set
            {
                if (m_RelatedItemsOptions == value)
                    return;
                    m_RelatedItemsOptions = value;
                OnPropertyChanged();
            }
        }
        #endregion
        #region SmartResizeDetailsWindow
        private bool m_SmartResizeDetailsWindow = true;
        [GlobalizedDisplayName("חלון פרטים משנה גודל בחוכמה")]
        [GlobalizedCategory("Properties")]
        [Saveable]
        [DefaultValue(true)]
        public bool SmartResizeDetailsWindow
        {
            get { return m_SmartResizeDetailsWindow; }
            set
            {
                if (m_SmartResizeDetailsWindow == value) return;
                m_SmartResizeDetailsWindow = value;
                OnPropertyChanged();
            }
        }
        #endregion


        #region OpenDetailsWithBridge
        /// <summary>
        /// No initializer, so it starts false, as the DefaultValue states.
        /// </summary>
        private bool m_OpenDetailsWithBridge;
        [GlobalizedDisplayName("חלון פרטים מקושר לטבלה")]
        [GlobalizedCategory("Properties")]
        [Saveable]
        [DefaultValue(false)]
        public bool OpenDetailsWithBridge
        {
            get { return m_OpenDetailsWithBridge; }
            set
            {
                // Stored without a comparison or OnPropertyChanged, so handlers listening for
                // property changes are not told when this option changes.
                m_OpenDetailsWithBridge = value;
            }
        }        
        #endregion


        #region CloseHiddenDetails
        /// <summary>
        /// Starts at DoNothing. This one enum field backs both DetailsClose and the bool
        /// CloseHiddenDetails view below.
        /// </summary>
        private HiddenDetailsClose m_DetailsClose = HiddenDetailsClose.DoNothing;

        [GlobalizedDisplayName("סגור חלונות פרטים מוסתרים")]
        [Saveable]
        [DefaultValue(HiddenDetailsClose.DoNothing)]
        public HiddenDetailsClose DetailsClose
        {
            get { return m_DetailsClose; }
            set
            {
                if (m_DetailsClose == value)
                    return;
                // Assignments through CloseHiddenDetails also land here, so the equality guard and
                // notification apply to both views.
                m_DetailsClose = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Bool view over DetailsClose: true maps to CloseAll, and any value other than DoNothing
        /// reads as true.
        /// </summary>
        public override bool CloseHiddenDetails
        {
            get { return DetailsClose != HiddenDetailsClose.DoNothing; }
            // The round trip through the bool is lossy: a DetailsClose other than DoNothing or
            // CloseAll reads as true, and writing that true back stores CloseAll.
            set { DetailsClose = value ? HiddenDetailsClose.CloseAll : HiddenDetailsClose.DoNothing; }
        }
        #endregion


        #region SkinFileName
        /// <summary>
        /// Raised by both SetSkinFileName and the SkinImagesName setter, each time after the new
        /// value has been stored.
        /// </summary>
        public event EventHandler SkinFileChanged;

        /// <summary>
        /// Initialized from the static default name. Static fields are set before any instance
        /// exists, so a new object starts on the current default skin.
        /// </summary>
        private string m_SkinFileName = m_DefaultSkinFileName;
        [Saveable]
        [DefaultValue("2020.skin")]
        public string SkinFileName
        {
            get { return m_SkinFileName; }
            set
            {
                // The old default skin name is mapped to the current default, so files saved with
                // the old name load the new skin.
                if (value == m_OldDefaultSkinFileName) value = m_DefaultSkinFileName;
                // Example: when the current value is "2020.skin", assigning "default.skin" is
                // rewritten to "2020.skin" above and stops here with no events.
                if (m_SkinFileName == value) return;
                SetSkinFileName(value);
            }
        }

        /// <summary>
        /// Sets the value without the equality and old-name checks in the property setter, so it
        /// always raises SkinFileChanged and PropertyChanged.
        /// </summary>
        public void SetSkinFileName(string fileName)
        {
            // The field is written before either event fires, so handlers that read SkinFileName
            // already see the new name. No null or empty check is made.
            m_SkinFileName = fileName;
            if (null != SkinFileChanged) SkinFileChanged(this, EventArgs.Empty);
            OnPropertyChanged();
        }
        #endregion

        #region SkinImagesName
        private string m_SkinImagesName = "רגיל";
        [Saveable]
        [DefaultValue("רגיל")]
        public string SkinImagesName
        {
            get { return m_SkinImagesName; }
            set
            {
                if (m_SkinImagesName == value) return;
                m_SkinImagesName = value;
                // Image set changes raise the same SkinFileChanged event as a skin file change, so
                // one handler covers both.
                if (null != SkinFileChanged) SkinFileChanged(this, EventArgs.Empty);
                OnPropertyChanged();
            }
        }
        #endregion

        /// <summary>
        /// Static and shared by every instance. The SkinFileName setter rewrites the first name to
        /// the second, and m_SkinFileName's initializer reads the second.
        /// </summary>
        static string m_OldDefaultSkinFileName = "default.skin";
        static string m_DefaultSkinFileName = "2020.skin";

        #region CurrentSkin

        [GlobalizedDisplayName("קובץ הסגנונות")]
        [GlobalizedCategory("Properties")]
        public string CurrentSkin
        {
            // Reads the skin manager's current skin rather than SkinFileName and carries no
            // Saveable attribute. Setting it changes SkinFileName, which raises that property's
            // events.
            get { return AceSkinManager.Instance.CurrentSkin.Name; }
            set
            {
                if (string.Compare(value, CurrentSkin, true) == 0)
                    return;
                // Only a name that resolves to an existing file under Skins is applied; an unknown
                // name is ignored. The comparison above ignores case.
                var file = AceFile.Instance.GetFile(null,"Skins",value + ".skin");
                // Path.GetFileName strips the folder, so SkinFileName holds only a name like
                // "name.skin", the same form as its default.
                if (file != null)
                    SkinFileName = Path.GetFileName(file);
            }
        }
        #endregion

        /// <summary>
        /// Null until LoadOptions fills it from the root element's ConfigAppType attribute.
        /// XmlElement.GetAttribute returns an empty string when the attribute is absent, so after a
        /// load it is never null.
        /// </summary>
        public string OldAppType {get; private set;}

        #region PopUpMessageOnError
        private bool m_PopUpMessageOnError = true;

        [GlobalizedDisplayName("הודעה בזמן שגיאה")]
        [GlobalizedCategory("Properties")]
        [Saveable]
        [DefaultValue(true)]
        public bool PopUpMessageOnError
        {
            get { return m_PopUpMessageOnError; }
            set
            {
                if (m_PopUpMessageOnError == value)
                    return;
                m_PopUpMessageOnError = value;
                OnPropertyChanged();
            }
        }
        #endregion

       #region MessagesCenterOptions
        /// <summary>
        /// Created with this instance, so it is not null unless an internal caller assigns null.
        /// The setter is internal, so code outside the assembly changes these options only through
        /// the object's own members.
        /// </summary>
        private MessagesCenterOptions m_MessagesCenterOptions = new MessagesCenterOptions();

        [Saveable]
        [AceObject]
        [GlobalizedDisplayName("מרכז הודעות")]
        public MessagesCenterOptions MessagesCenterOptions
        {
            get { return m_MessagesCenterOptions; }
            internal set {
                if (m_MessagesCenterOptions == value)return;
                m_MessagesCenterOptions = value;
                OnPropertyChanged();
            }
        }
        #endregion

        #region HomePage
        /// <summary>
        /// Setter stores any value, null included, without comparing or raising PropertyChanged.
        /// </summary>
        private string m_HomePage = "http://www.tase.co.il";

        [Saveable]
        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("דף הבית")]
        [DefaultValue("http://www.tase.co.il")]
        public string HomePage
        {
            get { return m_HomePage; }
            set { m_HomePage = value; }
        }

        #endregion

        #region MailServerOptions
        /// <summary>
        /// Same shape as MessagesCenterOptions: created up front, with an internal setter that
        /// notifies only when a different object is assigned.
        /// </summary>
        private MailServerOptions m_MailServerOptions = new MailServerOptions();

        [Saveable]
        [AceObject]
        [GlobalizedDisplayName("שרת דואר")]
        public MailServerOptions MailServerOptions
        {
            get { return m_MailServerOptions; }
            internal set {
                if (m_MailServerOptions == value) return;
                                m_MailServerOptions = value;
                OnPropertyChanged();
            }
        }
        #endregion

        #region LoggerOptions
        /// <summary>
        /// Created up front like the other sub-options. SetRestoreLogVerbosityTime reads its
        /// restore-time text at the end of LoadOptions.
        /// </summary>
        private AceLoggerOptions m_LoggerOptions = new AceLoggerOptions();

        [Saveable]
        [AceObject]
        [GlobalizedDisplayName("כתיבה ללוג")]
        public AceLoggerOptions LoggerOptions
        {
            get { return m_LoggerOptions; }
            internal set {
                if (m_LoggerOptions == value) return;
                m_LoggerOptions = value;
                OnPropertyChanged();
            }
        }
        #endregion

        #region NewControlsPanel

        [AceObject]
        [GlobalizedDisplayName("אפשרויות פאנל ריק")]
        public NewControlsPanel NewControlsPanel
        {
            // Exposes the shared panel options from MziSplitterPanel, so it is the same instance
            // for every options object and is not saved through this property.
            get { return MziSplitterPanel.NewControlsPanel; }
        }
        #endregion

        #region Bull
        /// <summary>
        /// Same pattern as the other sub-options objects: created with the instance and replaced
        /// only through the internal setter.
        /// </summary>
        private BullOptions m_Bull = new BullOptions();

        [Saveable]
        [AceObject]
        [GlobalizedDisplayName("אתר בול")]
        public BullOptions Bull
        {
            get { return m_Bull; }
            internal set
            {
                if (m_Bull == value) return;
                m_Bull = value;
                OnPropertyChanged();
            }
        }

        #endregion Bull

        /// <summary>
        /// Fixed caption for this options object; no setting changes it.
        /// </summary>
        public override string Caption
        {
            get { return "אפשרויות"; }
        }

        #region SpreadOptions
        /// <summary>
        /// Created up front; the internal setter notifies only when a different object is assigned.
        /// </summary>
        private SpreadOptions m_SpreadOptions = new SpreadOptions();

        [Saveable]
        [AceObject]
        [GlobalizedDisplayName("אפשרויות גליון אלקטרוני")]
        public SpreadOptions SpreadOptions
        {
            get { return m_SpreadOptions; }
            internal set
            {
                if (m_SpreadOptions == value) return;
                m_SpreadOptions = value;
                OnPropertyChanged();
            }
        }
        #endregion

        #region FastOrderOptions
        /// <summary>
        /// Created up front; the getter returns the same object every time until the internal
        /// setter replaces it.
        /// </summary>
        private FastOrderOptions m_FastOrderOptions = new FastOrderOptions();

        [Saveable]
        [AceObject]
        [GlobalizedDisplayName("אפשרויות מסחר - פקודה מהירה")]
        public FastOrderOptions FastOrderOptions
        {
            get
            {
                return m_FastOrderOptions;
            }
            internal set
            {
                if (m_FastOrderOptions == value)
                    return;
                m_FastOrderOptions = value;
                OnPropertyChanged();
            }
        }
        #endregion
        #region LinkAccountsMode
        /// <summary>
        /// LinkToZone is set both here and in the DefaultValue attribute, so changing the default
        /// means changing both.
        /// </summary>
        private LinkAccountsOptions m_LinkAccountsMode = LinkAccountsOptions.LinkToZone;
        [Saveable]
        [GlobalizedDisplayName("קישור חשבונות")]
        [GlobalizedCategory("Properties")]
        [DefaultValue(LinkAccountsOptions.LinkToZone)]
        public LinkAccountsOptions LinkAccountsMode
        {
            get { return m_LinkAccountsMode; }
            set
            {
                if (m_LinkAccountsMode == value)
                    return;
                m_LinkAccountsMode = value;
                OnPropertyChanged();
            }
        }
        #endregion

        #region TradingMode
        /// <summary>
        /// No initializer, so a new object holds the enum member whose numeric value is zero.
        /// </summary>
        private TradingModeOptions m_TradingMode;

        [Saveable]
        [GlobalizedDisplayName("מסחר")]
        [GlobalizedCategory("Properties")]
        [DefaultValue(TradingModeOptions.NoTrading)]
        public TradingModeOptions TradingMode
        {
            get { return m_TradingMode; }
            set
            {
                if (m_TradingMode == value)
                    return;
                m_TradingMode = value;
                OnPropertyChanged();
            }
        }

        #endregion

        #region HighlightTime
        /// <summary>
        /// Any double is accepted, including zero, negative or NaN. Because NaN never compares
        /// equal, assigning NaN twice notifies both times.
        /// </summary>
        private double m_HighlightTime = 5d;

        [GlobalizedDisplayName("זמן הבהוב עדכונים")]
        [GlobalizedCategory("Properties")]
        [Saveable]
        [DefaultValue(5d)]
        public double HighlightTime
        {
            get { return m_HighlightTime; }
            set
            {
                if (m_HighlightTime == value)
                    return;
                m_HighlightTime = value;
                OnPropertyChanged();
            }
        }
        #endregion
        #region NoHighlightForFrozenColumns
        /// <summary>
        /// Starts true. Its setter stores without comparing or notifying.
        /// </summary>
        private bool m_NoHighlightForFrozenColumns = true;
        [Saveable]
        [GlobalizedDisplayName("ללא היבהובים בעמודות קפואות")]
        [GlobalizedCategory("Properties")]
        [DefaultValue(true)]
        public bool NoHighlightForFrozenColumns
        {
            get { return m_NoHighlightForFrozenColumns; }
            set
            {
                m_NoHighlightForFrozenColumns = value;
            }
        }
        #endregion


        #region GridLines
        /// <summary>
        /// Three-state value that ShowGridLines turns into a bool.
        /// </summary>
        private TresValues m_GridLines = TresValues.Default;

        [Saveable]
        [GlobalizedDisplayName("הצג קווי טבלה")]
        [GlobalizedCategory("Properties")]
        [DefaultValue(TresValues.Default)]
        public TresValues GridLines
        {
            get { return m_GridLines; }
            set
            {
                
                if (m_GridLines == value) return;
                m_GridLines = value;
                // Raises the general notification and a second one that carries the new value.
                OnPropertyChanged(); OnPropertyChangedWithInfo("GridLines", value);
            }
        }

        /// <summary>
        /// With Default, grid lines follow the skin: they show only when the skin file name
        /// contains the marker text; a null or empty name means no lines.
        /// </summary>
        public bool ShowGridLines()
        {
            switch (GridLines)
            {
                case TresValues.Default:
                    string skins = SkinFileName;
                    return (String.IsNullOrEmpty(skins)) ? false : (skins.IndexOf("ישן") >= 0);
                case TresValues.False: return false;
                case TresValues.True: return true;
            }
            // Reached only for a numeric value outside the three named members, for example one
            // cast from an int. Such a value reads as no grid lines.
            return false;
        }
        #endregion




        #region SearchItemFlashCount
        /// <summary>
        /// The default of 3 lies inside the accepted range of 0 to 12.
        /// </summary>
        private int m_SearchItemFlashCount = 3;

        [GlobalizedDisplayName("מספר הבהובים בחיפוש נייר")]
        [GlobalizedCategory("Properties")]
        [Saveable]
        [DefaultValue(3)]
        public int SearchItemFlashCount
        {
            get { return m_SearchItemFlashCount; }
            set
            {
                // Values outside 0..12 are ignored and the previous count is kept.
                if (value < 0 || value > 12)
                    return;
                // Stored without OnPropertyChanged, unlike AlertsScreenId and GridRowsSpacing,
                // whose range checks are followed by a notification.
                m_SearchItemFlashCount = value;
            }
        }
        #endregion

        #region RestartTime
        /// <summary>
        /// Starts at 05:00, the same value the setter uses for negative input.
        /// </summary>
        private TimeSpan m_RestartTime = new TimeSpan(5, 0, 0);

        [Saveable]
        public TimeSpan RestartTime
        {
            get
            {
                return m_RestartTime;
            }
            // Values are clamped to a single day: negative times fall back to 05:00, and anything
            // past 23:59 becomes 23:59. Example: 25:00 is stored as 23:59.
            set
            {
                // The equality check compares the raw input, not the clamped result. Assigning
                // 25:00 twice clamps to 23:59 each time and raises PropertyChanged each time, even
                // though the stored value is already 23:59.
                if (m_RestartTime == value)
                    return;
                TimeSpan timeSpan = value;
                // The clamp compares in minutes, so seconds between 23:59:00 and 23:59:59 are
                // still accepted.
                TimeSpan timeSpan2 = new TimeSpan(23, 59, 0);
                if (value.TotalMinutes < 0.0)
                    timeSpan = new TimeSpan(5, 0, 0);
                else if (value.TotalMinutes > timeSpan2.TotalMinutes)
                    timeSpan = timeSpan2;
                m_RestartTime = timeSpan;
                OnPropertyChanged();
            }
        }
        #endregion

        #region Core


        /// <summary>
        /// Not Saveable. LoadOptions fills it from the "core" entry of the override list when there
        /// is one; otherwise it keeps its value.
        /// </summary>
        private string m_CoreUrl = "";

        public string CoreUrl
        {
            get
            {
                return m_CoreUrl;
            }
            set
            {
                m_CoreUrl = value;
            }
        }

        #endregion Core

        #region RemoteCore

        /// <summary>
        /// Saveable flag that is stored without a notification on change.
        /// </summary>
        private bool m_RemoteCoreOnly = false;

        [Saveable]
        [DefaultValue(false)]
        public bool RemoteCoreOnly
        {
            get
            {
                return m_RemoteCoreOnly;
            }
            set
            {
                m_RemoteCoreOnly = value;
            }
        }

        //JSUT FOR BACKWARD
        private string m_RemoteCoreUrl = "";

        /// <summary>
        /// Not Saveable itself. LoadOptions reads it after restoring properties and, when
        /// OverrideServices is empty, moves it into that list as a core entry and clears it.
        /// </summary>
        public string RemoteCoreUrl
        {
            get { return m_RemoteCoreUrl; }
            set { m_RemoteCoreUrl = value; }
        }

        /// <summary>
        /// Text form of the service overrides, a comma-separated list of name:value pairs.
        /// LoadOptions parses it into OverridSecvicesList and clears it on a parse error.
        /// </summary>
        private string m_OverrideServices = "";
        [Saveable]
        [DefaultValue("")]
        public string OverrideServices
        {
            get
            {
                return m_OverrideServices;
            }
            set
            {
                m_OverrideServices = value;
            }
	    }

        /// <summary>
        /// Parsed form of OverrideServices; not Saveable. LoadOptions replaces it wholesale, and
        /// after a failed parse it becomes a new empty dictionary rather than null.
        /// </summary>
        private Dictionary<string, string> m_OverridSecvicesList = new Dictionary<string, string>();
        public Dictionary<string, string> OverridSecvicesList
        {
            get { return m_OverridSecvicesList; }
            set { m_OverridSecvicesList = value; }
        }

        /// <summary>
        /// Returns the name-to-value map for a comma-separated list and sets err to null on
        /// success; null or empty input gives an empty map. Example: "a:1, b:2:3, a:" gives three
        /// entries. a becomes "1", and b becomes "2:3" because only the first colon splits. The
        /// final "a:" has an empty value that removes a, leaving only b. Any bad entry ends the
        /// whole parse.
        /// </summary>
        public static Dictionary<string, string> ParseOverrideServices(string urls, out string err)
        {
            err = null;
            Dictionary<string, string> res = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(urls)) return res;
            // Splits on every comma, so a value cannot itself contain a comma. An empty piece,
            // such as one left by a trailing comma, matches neither pattern below and fails the
            // parse.
            string[] aurls = urls.Split(',');
            foreach (string s in aurls)
            {
                string u = s.Trim();
                // An entry that starts with a scheme has no service name in front of it, which
                // would otherwise be split at the scheme's colon; it is rejected instead.
                if (u == (rx_i)"^(http(s)?|net.tcp)://")
                {
                    // On failure the method returns null and sets err to a marker followed by the
                    // offending entry, so callers must check err before using the result.
                    err = string.Format("!error!svcname!{0}", u);
                    return null;
                }

                // Splits at the first colon only, so the value may itself contain colons, as URLs
                // do.
                if (u == (rx_i)"^\\s*([^:]+)\\s*:\\s*(.*)$")
                {
                    string svcName = rx.D1;
                    string val = rx.D2;
                    // A later entry with the same name overwrites an earlier one; an empty value
                    // removes the name, so "core:" cancels a previous core override.
                    res[svcName] = val;
                    if (string.IsNullOrEmpty(val))
                    {
                        res.Remove(svcName);
                    }
                }
                else
                {
                    err = string.Format("!error!parse failed!{0}", u);
                    return null;
                }
            }
            return res;
        }

        /// <summary>
        /// Inverse of ParseOverrideServices: entries with empty values are left out, so a round
        /// trip drops them. Null gives an empty string.
        /// </summary>
        public static string OverrideServicesToString(Dictionary<string, string> svs)
        {
            string res = "";
            if (svs == null)return res;
            // Example: a map holding a:"1" and b:"" gives "a:1". A comma is written only between
            // kept entries.
            foreach (string key in svs.Keys)
            {
                string v = svs[key];
                if (!string.IsNullOrEmpty(v))
                {
                    if (!string.IsNullOrEmpty(res))
                        res += ",";
                    res += key + ":" + v;
                }
            }
            return res;
        } 


        private string m_RemoteCoreDescription = "";
        [Saveable]
        [DefaultValue("")]
        public string RemoteCoreDescription
        {
            get
            {
                return m_RemoteCoreDescription;
            }
            set
            {
                m_RemoteCoreDescription = value;
            }
        }

        private string m_IISUrl = "";
        [Saveable]
        [DefaultValue("")]
        public string IISUrl
        {
            get
            {
                return m_IISUrl;
            }
            set
            {
                m_IISUrl = value;
            }
        }

        private bool m_IsInternetCore = false;
        [Saveable]
        [DefaultValue(false)]
        public bool IsInternetCore
        {
            get
            {
                return m_IsInternetCore;
            }
            set
            {
                m_IsInternetCore = value;
            }
        }

        /// <summary>
        /// Auto in both the field and the attribute; stored without notification.
        /// </summary>
        private DealerConnection m_DealerConnection = DealerConnection.Auto;
        [Saveable]
        [DefaultValue(DealerConnection.Auto)]
        public DealerConnection DealerConnection
        {
            get { return m_DealerConnection; }
            set { m_DealerConnection = value; }
        }


        #endregion
        #region UserId

        /// <summary>
        /// Starts empty from the constructor. The getter below may replace a loaded placeholder on
        /// first read.
        /// </summary>
        private string m_UserId;
        [Saveable]
        public string UserId
        {
            get
            {
                // "$user" is resolved to the Windows user name on first read and the result is
                // stored, so later saves write the real name instead of the placeholder.
                if(m_UserId == "$user")
                    m_UserId = Environment.UserName; 
                return m_UserId;
            }
            set
            {
                m_UserId = value;
            }
        }

        private string m_Password = string.Empty;
        [Saveable]
        public string Password
        {
            get
            {
                return m_Password;
            }
            set
            {
                m_Password = value;
            }
        }

        private string m_RecoveryPhone = string.Empty;
        [Saveable]
        public string RecoveryPhone
        {
            get
            {
                return m_RecoveryPhone;
            }
            set
            {
                m_RecoveryPhone = value;
            }
        }
        #endregion UserId

        #region ProxyUrl

        private string m_ProxyUrl = string.Empty;
        [Saveable]
        public string ProxyUrl
        {
            get
            {
                return m_ProxyUrl;
            }
            set
            {
                m_ProxyUrl = value;
            }
        }
        #endregion ProxyUrl

        #region WriteConnInfoToReg

        /// <summary>
        /// Starts true; stored without notification.
        /// </summary>
        private bool m_WriteConnInfoToReg = true;
        [Saveable]
        public bool WriteConnInfoToReg
        {
            get
            {
                return m_WriteConnInfoToReg;
            }
            set
            {
                m_WriteConnInfoToReg = value;
            }
        }
        #endregion WriteConnInfoToReg

        #region DataUpdateInterval

        private int m_LocalDataUpdateInterval = 200;
        [Saveable]
        [DefaultValue(200)]
        public int LocalDataUpdateInterval
        {
            get
            {
                return m_LocalDataUpdateInterval;
            }
            set
            {
                // Floor of 50 for every update interval; smaller or negative values are raised to
                // 50. The RSS interval below uses a floor of 0 instead.
                m_LocalDataUpdateInterval = Math.Max(50, value);
            }
        }

        /// <summary>
        /// Uses the same floor of 50 as the local interval. Example: setting 20 stores 50, while
        /// the default of 350 is kept as is.
        /// </summary>
        private int m_RemoteDataUpdateInterval = 350;
        [Saveable]
        [DefaultValue(350)]
        public int RemoteDataUpdateInterval
        {
            get
            {
                return m_RemoteDataUpdateInterval;
            }
            set
            {
                m_RemoteDataUpdateInterval = Math.Max(50, value);
            }
        }

        /// <summary>
        /// Uses the same floor of 50; the default is 500.
        /// </summary>
        private int m_InternetDataUpdateInterval = 500;
        [Saveable]
        [DefaultValue(500)]
        public int InternetDataUpdateInterval
        {
            get
            {
                return m_InternetDataUpdateInterval;
            }
            set
            {
                m_InternetDataUpdateInterval = Math.Max(50, value);
            }
        }

        #endregion RssUpdateInterval

        #region RssUpdateInterval

        /// <summary>
        /// No initializer, so it starts at 0, matching the DefaultValue. Negative input becomes 0,
        /// so setting -5 stores 0.
        /// </summary>
        private int m_RssUpdateInterval;
        [Saveable]
        [DefaultValue(0)]
        public int RssUpdateInterval
        {
            get
            {
                return m_RssUpdateInterval;
            }
            set
            {
                m_RssUpdateInterval = Math.Max(0, value);
            }
        }
        #endregion RssUpdateInterval


        #region WebProxyMode

        /// <summary>
        /// Saveable with no initializer, so it stays null until it is set or loaded.
        /// </summary>
        [Saveable]
        public string WebProxyMode {get;set;}
        #endregion CoreUrl

        #region NoSslCert

        /// <summary>
        /// Starts false because an auto-property bool has no initializer.
        /// </summary>
        [Saveable]
        public bool NoSslCert {get;set;}
        #endregion
        #region Html Pages

        /// <summary>
        /// Each HTML page option below holds a page file name with its own default. Setters that
        /// compare raise PropertyChanged only on a real change, while the chat, infset control,
        /// props and OTC page options store without notifying.
        /// </summary>
        private string m_HtmlDetailsPage = "app.ace.details.htm";
        [Saveable]
        [GlobalizedDisplayName("HTML page for details")]
        [DefaultValue("app.ace.details.htm")]
        public string HtmlDetailsPageNew
        {
            get { return m_HtmlDetailsPage; }
            set
            {
                if (m_HtmlDetailsPage == value)
                    return;
                m_HtmlDetailsPage = value;
                OnPropertyChanged();
            }
        }

        private string m_LeketGeneralPage = "app.ace.details.htm";
        [Saveable]
        [GlobalizedDisplayName("HTML page for LeketGeneral")]
        [DefaultValue("app.ace.details.htm")]
        public string LeketGeneralPageNew
        {
            get { return m_LeketGeneralPage; }
            set
            {
                if (m_LeketGeneralPage == value)
                    return;
                m_LeketGeneralPage = value;
                OnPropertyChanged();
            }
        }
        
        private string m_LeketBalancePage = "app.ace.details.htm";
        [Saveable]
        [GlobalizedDisplayName("HTML page for LeketBalance")]
        [DefaultValue("app.ace.details.htm")]
        public string LeketBalancePageNew
        {
            get { return m_LeketBalancePage; }
            set
            {
                if (m_LeketBalancePage == value)
                    return;
                m_LeketBalancePage = value;
                OnPropertyChanged();
            }
        }

        private string m_LeketHolderPage = "app.ace.details.htm";
        [Saveable]
        [GlobalizedDisplayName("HTML page for LeketHolder")]
        [DefaultValue("app.ace.details.htm")]
        public string LeketHolderPageNew
        {
            get { return m_LeketHolderPage; }
            set
            {
                if (m_LeketHolderPage == value)
                    return;
                m_LeketHolderPage = value;
                OnPropertyChanged();
            }
        }

        private string m_HistoricDataPage = "app.ace.details.htm";
        [Saveable]
        [GlobalizedDisplayName("HTML page for HistoricData")]
        [DefaultValue("app.ace.details.htm")]
        public string HistoricDataPageNew
        {
            get { return m_HistoricDataPage; }
            set
            {
                if (m_HistoricDataPage == value)
                    return;
                m_HistoricDataPage = value;
                OnPropertyChanged();
            }
        }

       

        private string m_HeatmapChartPage = "app.ace.heatmapchart.htm";
        [Saveable]
        [GlobalizedDisplayName("HTML page for HistoricData")]
        [DefaultValue("app.ace.heatmapchart.htm")]
        public string HeatmapChartPage
        {
            get { return m_HeatmapChartPage; }
            set
            {
                if (m_HeatmapChartPage == value)
                    return;
                m_HeatmapChartPage = value;
                OnPropertyChanged();
            }
        }

        private string m_RepFieldChartPage = "app.ace.repfieldchart.htm";
        [Saveable]
        [GlobalizedDisplayName("HTML page for Report field Chart")]
        [DefaultValue("app.ace.repfieldchart.htm")]
        public string RepFieldChartPage
        {
            get { return m_RepFieldChartPage; }
            set
            {
                if (m_RepFieldChartPage == value)
                    return;
                m_RepFieldChartPage = value;
                OnPropertyChanged();
            }
        }

        private string m_YieldCurvePage = "app.ace.yieldcurve.htm";
        [Saveable]
        [GlobalizedDisplayName("HTML page for Nelson-Siegel Yield Curve")]
        [DefaultValue("app.ace.yieldcurve.htm")]
        public string YieldCurvePage
        {
            get { return m_YieldCurvePage; }
            set
            {
                if (m_YieldCurvePage == value)
                    return;
                m_YieldCurvePage = value;
                OnPropertyChanged();
            }
        }

        private string m_FundGeneralPage = "app.ace.details.htm";
        [Saveable]
        [GlobalizedDisplayName("HTML page for FundGeneral")]
        [DefaultValue("app.ace.details.htm")]
        public string FundGeneralPageNew
        {
            get { return m_FundGeneralPage; }
            set
            {
                if (m_FundGeneralPage == value)
                    return;
                m_FundGeneralPage = value;
                OnPropertyChanged();
            }
        }
               
        private string m_FundCompositionPage = "app.ace.details.htm";
        [Saveable]
        [GlobalizedDisplayName("HTML page for FundComposition")]
        [DefaultValue("app.ace.details.htm")]
        public string FundCompositionPageNew
        {
            get { return m_FundCompositionPage; }
            set
            {
                if (m_FundCompositionPage == value)
                    return;
                m_FundCompositionPage = value;
                OnPropertyChanged();
            }
        }

        private string m_FundDisclosurePage = "app.ace.details.htm";
        [Saveable]
        [GlobalizedDisplayName("HTML page for FundDisclosure")]
        [DefaultValue("app.ace.details.htm")]
        public string FundDisclosurePageNew
        {
            get { return m_FundDisclosurePage; }
            set
            {
                if (m_FundDisclosurePage == value)
                    return;
                m_FundDisclosurePage = value;
                OnPropertyChanged();
            }
        }

        private string m_AssetFundsPage = "app.ace.details.htm";
        [Saveable]
        [GlobalizedDisplayName("HTML page for AssetFunds")]
        [DefaultValue("app.ace.details.htm")]
        public string AssetFundsPageNew
        {
            get { return m_AssetFundsPage; }
            set
            {
                if (m_AssetFundsPage == value)
                    return;
                m_AssetFundsPage = value;
                OnPropertyChanged();
            }
        }

        private string m_AssetFundsManagersPage = "app.ace.details.htm";
        [Saveable]
        [GlobalizedDisplayName("HTML page for AssetFundsManagers")]
        [DefaultValue("app.ace.details.htm")]
        public string AssetFundsManagersPageNew
        {
            get { return m_AssetFundsManagersPage; }
            set
            {
                if (m_AssetFundsManagersPage == value)
                    return;
                m_AssetFundsManagersPage = value;
                OnPropertyChanged();
            }
        }
        
        private string m_ProvidentFundCompositionPage = "app.ace.details.htm";
        [Saveable]
        [GlobalizedDisplayName("HTML page for FundComposition")]
        [DefaultValue("app.ace.details.htm")]
        public string ProvidentFundCompositionPageNew
        {
            get { return m_ProvidentFundCompositionPage; }
            set
            {
                if (m_ProvidentFundCompositionPage == value)
                    return;
                m_ProvidentFundCompositionPage = value;
                OnPropertyChanged();
            }
        }


        private string m_AssetProvidentFundsPage = "app.ace.details.htm";
        [Saveable]
        [GlobalizedDisplayName("HTML page for AssetFunds")]
        [DefaultValue("app.ace.details.htm")]
        public string AssetProvidentFundsPageNew
        {
            get { return m_AssetProvidentFundsPage; }
            set
            {
                if (m_AssetProvidentFundsPage == value)
                    return;
                m_AssetProvidentFundsPage = value;
                OnPropertyChanged();
            }
        }

        private string m_AssetProvidentFundsManagersPage = "app.ace.details.htm";
        [Saveable]
        [GlobalizedDisplayName("HTML page for AssetFundsManagers")]
        [DefaultValue("app.ace.details.htm")]
        public string AssetProvidentFundsManagersPageNew
        {
            get { return m_AssetProvidentFundsManagersPage; }
            set
            {
                if (m_AssetProvidentFundsManagersPage == value)
                    return;
                m_AssetProvidentFundsManagersPage = value;
                OnPropertyChanged();
            }
        }

        private string m_AccountStatusPage = "app.ace.details.htm";
        [Saveable]
        [GlobalizedDisplayName("HTML page for Account Status")]
        [DefaultValue("app.ace.details.htm")]
        public string AccountStatusPage
        {
            get { return m_AccountStatusPage; }
            set
            {
                if (m_AccountStatusPage == value)
                    return;
                m_AccountStatusPage = value;
                OnPropertyChanged();
            }
        }

        private string m_GreeksPage = "app.ace.greeks.htm";
        [Saveable]
        [GlobalizedDisplayName("HTML page for Greeks")]
        [DefaultValue("app.ace.greeks.htm")]
        public string GreeksPage
        {
            get { return m_GreeksPage; }
            set
            {
                if (m_GreeksPage == value)
                    return;
                m_GreeksPage = value;
                OnPropertyChanged();
            }
        }

        private string m_HodekPage = "hodek.htm";
        [Saveable]
        [GlobalizedDisplayName("HTML page for Hodek")]
        [DefaultValue("hodek.htm")]
        public string HodekPage
        {
            get { return m_HodekPage; }
            set
            {
                if (m_HodekPage == value) return;
                m_HodekPage = value;
                OnPropertyChanged();
            }
        }

        private string m_SensivityChart = "sensitivityChart.htm";
        [Saveable]
        [GlobalizedDisplayName("HTML page for Sensivity Chart of portfolio")]
        [DefaultValue("sensitivityChart.htm")]
        public string SensivityChart
        {
            get { return m_SensivityChart; }
            set
            {
                if (m_SensivityChart == value) return;
                m_SensivityChart = value;
                OnPropertyChanged();
            }
        }

        private string m_InfSetPage = "setinflation.html";
        [Saveable]
        [DefaultValue("setinflation.html")]
        public string InfSetPage
        {
            get { return m_InfSetPage; }
            set
            {
                if (m_InfSetPage == value)
                    return;
                m_InfSetPage = value;
                OnPropertyChanged();
            }
        }

        private string m_JackGridPage = "JackGrid.html";
        [Saveable]
        [DefaultValue("JackGrid.html")]
        public string JackGrid
        {
            get { return m_JackGridPage; }
            set
            {
                if (m_JackGridPage == value)
                    return;
                m_JackGridPage = value;
                OnPropertyChanged();
            }
        }

        private string m_FieldsChartdPage = "FieldsChart.html";
        [Saveable]
        [DefaultValue("FieldsChart.html")]
        public string FieldsChart
        {
            get { return m_FieldsChartdPage; }
            set
            {
                if (m_FieldsChartdPage == value)
                    return;
                m_FieldsChartdPage = value;
                OnPropertyChanged();
            }
        }

        private string m_ChatControlPage = "app.ace.chat.htm";
        [Saveable]
        [DefaultValue("app.ace.chat.htm")]
        public string ChatControlPage
        {
            get { return m_ChatControlPage; }
            set { m_ChatControlPage = value; }
        }

        private string m_InfSettControlPage = "app.ace.infset.htm";
        [Saveable]
        [DefaultValue("app.ace.infset.htm")]
        public string InfSetControlPage
        {
            get { return m_InfSettControlPage; }
            set { m_InfSettControlPage = value; }
        }

        /// <summary>
        /// Unlike the page options around it, this one has no Saveable attribute and no default
        /// attribute.
        /// </summary>
        private string m_PropsControl = "app.ace.ctrprops.htm";
        public string PropsControl
        {
            get { return m_PropsControl; }
            set { m_PropsControl = value; }
        }

        private string m_OtcTodayControlPage = "app.ace.details.htm";
        [Saveable]
        [DefaultValue("app.ace.details.htm")]
        public string OtcTodayControlPage
        {
            get { return m_OtcTodayControlPage; }
            set { m_OtcTodayControlPage = value; }
        }

        private string m_OrdersPage = "TorenOrdersGrid.html";
        [Saveable]
        [DefaultValue("TorenOrdersGrid.html")]
        public string OrdersPage
        {
            get
            {
                return m_OrdersPage;
            }
            set
            {
                if (m_OrdersPage == value)
                    return;
                m_OrdersPage = value;
                OnPropertyChanged();
            }
        }

        private string m_TradesPage = "TorenTradesGrid.html";
        [Saveable]
        [DefaultValue("TorenTradesGrid.html")]
        public string TradesPage
        {
            get
            {
                return m_TradesPage;
            }
            set
            {
                if (m_TradesPage == value)
                    return;
                m_TradesPage = value;
                OnPropertyChanged();
            }
        }

        private string m_TorenOrderPage = "app.ace.torenorder.htm";
        [Saveable]
        [DefaultValue("app.ace.torenorder.htm")]
        public string TorenOrderPageNew
        {
            get { return m_TorenOrderPage; }
            set
            {
                if (m_TorenOrderPage == value) return;
                m_TorenOrderPage = value;
                OnPropertyChanged();
            }
        }
        #endregion Html Pages

        string m_DefaultItem = "662577";
        /// <summary>
        /// Read-only and not saveable; always the value set in the field.
        /// </summary>
        public string DefaultItem { get { return m_DefaultItem; } }

        #region DefaultAccount

        /// <summary>
        /// No initializer, so it is null until loaded. SaveOptions overwrites it with the last
        /// account used in the session before building the XML.
        /// </summary>
        private string m_DefaultAccount;
        [GlobalizedDisplayName("Default Account")]
        [Saveable]
        public string DefaultAccount
        {
            get
            {
                return m_DefaultAccount;
            }
            set
            {
                if (m_DefaultAccount == value)
                    return;
                m_DefaultAccount = value;
                OnPropertyChanged();
            }
        }
        #endregion Account

        #region DisplayErrors

        /// <summary>
        /// Stored without a comparison or notification.
        /// </summary>
        private bool m_DisplayErrors;
        [GlobalizedDisplayName("הצג שגיאות")]
        [GlobalizedCategory("Properties")]
        [Saveable]
        [DefaultValue(false)]
        public bool DisplayErrors
        {
            get { return m_DisplayErrors; }
            set
            {
                
                m_DisplayErrors = value;
            }
        }
        #endregion

        #region BrowserOptions

        /// <summary>
        /// Automatic by default; stored without notification.
        /// </summary>
        private BrowserOptions m_BrowserOptions = Solvelin.Ace.UI.BrowserOptions.Automatic;
        [GlobalizedDisplayName("HTML Browser Options")]
        [Saveable]
        [DefaultValue(Solvelin.Ace.UI.BrowserOptions.Automatic)]
        public BrowserOptions BrowserOptions 
        { 
            get { return m_BrowserOptions; } 
            set { 
                
                m_BrowserOptions = value; } }



        #endregion
        #region GridRowsSpacing

        private int m_GridRowsSpacing = 1;
        [GlobalizedDisplayName("Grid Rows Extra Spacing")]
        [Saveable]
        [DefaultValue(1)]
        public int GridRowsSpacing
        {
            get { return m_GridRowsSpacing; }
            set
            {
                // Values below 1 are ignored, so at least one extra pixel row of spacing always
                // remains.
                if (m_GridRowsSpacing == value || value < 1)
                    return;
                m_GridRowsSpacing = value;
                OnPropertyChanged();
            }
        }
        #endregion

        #region HelpUrl

        /// <summary>
        /// Setter stores any text, null included, without notification.
        /// </summary>
        string m_HelpUrl = "http://help.example/help/index.htm";
        [GlobalizedDisplayName("F1 Url")]
        [Saveable]
        [DefaultValue("http://help.example/help/index.htm")]
        public string HelpUrl
        {
            get { return m_HelpUrl; }
            set
            {
             
                m_HelpUrl = value;
            }
        }
        #endregion

        #region HookKeys

        /// <summary>
        /// Starts true; stored without notification.
        /// </summary>
        private bool m_HookKeys = true;
        [GlobalizedDisplayName("Hook Windows Keyboard")]
        [Saveable]
        [DefaultValue(true)]
        public bool HookKeys
        {
            get { return m_HookKeys; }
            set
            {
               
                m_HookKeys = value;
            }
        }

        #endregion

        #region TokenDuration

        /// <summary>
        /// Five minutes by default and not Saveable. Example: assigning 3 seconds is ignored, while
        /// exactly 5 seconds is accepted because the check is strictly less than 5.
        /// </summary>
        private TimeSpan m_TokenDuration = new TimeSpan(0, 5, 0);
        public TimeSpan TokenDuration
        {
            get { return m_TokenDuration; }
            set
            {
                // Durations under five seconds are ignored.
                if (m_TokenDuration == value || value.TotalSeconds < 5)
                    return;
                m_TokenDuration = value;
                OnPropertyChanged();
            }
        }
        #endregion TokenDuration

        #region BondDetailsYieldTypes

        private string m_BondDetailsYieldTypes = "bruto spread neto";
        [GlobalizedDisplayName("סוגי תשואות אגח בפרטי נייר")]
        [Saveable]
        [DefaultValue("bruto spread neto")]
        public string BondDetailsYieldTypes
        {
            get { return m_BondDetailsYieldTypes; }
            set
            {
                // Null or empty is ignored, so the yield type list is never blank.
                if (m_BondDetailsYieldTypes == value || string.IsNullOrEmpty(value))
                    return;
                m_BondDetailsYieldTypes = value;
                OnPropertyChanged();
            }
        }
        #endregion
        #region StyleSelectedColumn

        private bool m_StyleSelectedColumn = true;
        [GlobalizedDisplayName("סמן את כל העמודה הנבחרת")]
        [GlobalizedCategory("Properties")]
        [Saveable]
        [DefaultValue(true)]
        public bool StyleSelectedColumn
        {
            get { return m_StyleSelectedColumn; }
            set
            {
                if (m_StyleSelectedColumn == value) return;
                m_StyleSelectedColumn = value;
                OnPropertyChanged();
            }
        }
        #endregion
        #region Print
        /// <summary>
        /// Both print options compare and notify. By default the print dialog is off and
        /// black-and-white printing is on.
        /// </summary>
        bool m_UsePrintDialog = false;
        [Saveable]
        [DefaultValue(false)]
        public bool UsePrintDialog
        {
            get
            {
                return m_UsePrintDialog;
            }
            set
            {
                if (m_UsePrintDialog == value)
                    return;
                m_UsePrintDialog = value;
                OnPropertyChanged();
            }
        }

        bool m_PrintInBW = true;
        [Saveable]
        [DefaultValue(true)]
        public bool PrintInBW
        {
            get
            {
                return m_PrintInBW;
            }
            set
            {
                if (m_PrintInBW == value)
                    return;
                m_PrintInBW = value;
                OnPropertyChanged();
            }
        }
        #endregion
        #region AutoSaveOptions

        /// <summary>
        /// These three sub-options objects have public setters that store any object, null
        /// included, without comparing or notifying, unlike the internal setters of the earlier
        /// sub-options.
        /// </summary>
        AutoSaveOptions m_AutoSaveOptions = new AutoSaveOptions();
        [Saveable]
        [AceObject]
        [GlobalizedDisplayName("אפשרויות שמירה אוטומטית")]
        public AutoSaveOptions AutoSaveOptions { get { return m_AutoSaveOptions; } set { m_AutoSaveOptions = value; } }
        #endregion

        #region SearchOptions

        AceSearchOptions m_SearchOptions = new AceSearchOptions();
        [Saveable]
        [AceObject]
        [GlobalizedDisplayName("אפשרויות חיפוש")]
        public AceSearchOptions SearchOptions { get { return m_SearchOptions; } set { m_SearchOptions = value; } }
        #endregion
        #region FileCleanupOptions

        AceFileCleanupOptions m_FileCleanupOptions = new AceFileCleanupOptions();
        [Saveable]
        [AceObject]
        [GlobalizedDisplayName("אפשרויות מחיקת קבצים ישנים")]
        public AceFileCleanupOptions FileCleanupOptions { get { return m_FileCleanupOptions; } set { m_FileCleanupOptions = value; } }
        #endregion

        #region ProvidentFunds

        /// <summary>
        /// Starts true; stored without notification.
        /// </summary>
        bool m_ProvidentFunds = true;
        [Saveable]
        [DefaultValue(true)]
        public bool ProvidentFunds
        {
            get { return m_ProvidentFunds; }
            set {  m_ProvidentFunds = value; }
        }
        #endregion

        /// <summary>
        /// Forwards both reads and writes to the base. SaveOptions sets it for the length of a
        /// save, and LoadOptions throws while it is set.
        /// </summary>
        public override bool SavingFile
        {
            get
            {
                return base.SavingFile;
            }
            set
            {
                base.SavingFile = value;
            }
        }

        /// <summary>
        /// The options are written and read under this one file name through AceFile by both
        /// SaveOptions and LoadOptions.
        /// </summary>
        string m_OptionsFileName = "options.ace";
        /// <summary>
        /// Text of the last element built by a save that went on to write. Because it starts empty,
        /// the first save always writes, since the built element's text always includes its tags.
        /// </summary>
        string m_LastSavedContent = "";
        /// <summary>
        /// Returns true when the file was written or the content was unchanged, and false when the
        /// write failed; it rethrows any exception. Called while a save is running, it returns true
        /// at once.
        /// </summary>
        public bool SaveOptions()
        {
            // Re-entry guard: a save already in progress reports success instead of starting a
            // second write. LoadOptions refuses to run while this flag is set.
            if (SavingFile) return true;
            SavingFile = true;
            try
            {
                #region create doc
                // The last account used in the session becomes the saved default, so it is copied
                // in before the XML is built.
                if (AceBase.LastAccountUsed != null)
                    DefaultAccount = AceBase.LastAccountUsed;
                XmlDocument doc = new XmlDocument();
                XmlElement elem = GetXmlElement(doc);
                XmlElement last = doc.CreateElement("LastActiveItems");
                // Each entry maps an item type to a pair of an item and a time, so one Item
                // element is written per type.
                foreach (var di in AceBase.m_LastActiveItems)
                {
                    var itm = di.Value.Item1;
                    var create = di.Value.Item2;
                    XmlElement ele = doc.CreateElement("Item");
                    // The type is written as its enum name, which LoadOptions parses back with
                    // Enum.TryParse, so renaming an ItemType member drops saved entries of that
                    // type.
                    ele.SetAttribute("Type", di.Key.ToString());
                    ele.SetAttribute("Symbol", itm.Symbol);
                    // Two-digit year, day-first format; LoadOptions reads this back through
                    // DateTimeParser.TryParseExact, so the two formats must stay in step.
                    ele.SetAttribute("Time", create.ToString("dd-MM-yy HH:mm:ss"));
                    last.AppendChild(ele);
                }
                elem.AppendChild(last);
                // Skips the write when the serialized options plus recent items match the last
                // successful build, so repeated saves with no change touch no file. The cached
                // text is updated before the write and cleared again if the write fails.
                if (elem.OuterXml == m_LastSavedContent)
                    return true;
                m_LastSavedContent = elem.OuterXml;
                // The root is attached only after the comparison so an unchanged document is never
                // built into a full XmlDocument for writing.
                doc.AppendChild(elem);
                #endregion
                // A write failure returns false and clears the cached content, so the next save
                // writes the same content again.
                if (!AceFile.Instance.TryWriteUserXmlFile(null, doc, m_OptionsFileName, SaveOptionsBackups))
                {
                    m_LastSavedContent = "";
                    return false;
                }
                return true;
            }
            catch
            {
                // An exception also clears the cached text before rethrowing, so the next save
                // does not skip the write as unchanged.
                m_LastSavedContent = "";
                throw;
            }
            finally
            {
                // Cleared in finally so an exception from serialization or the write never leaves
                // the object stuck in the saving state, which would make every later save a silent
                // no-op and every load throw.
                SavingFile = false;
            }
            
        }

        /// <summary>
        /// Returns true only when the file existed, was read and was applied without an exception.
        /// A false result means defaults or partly applied values remain, because properties set
        /// before an exception are not rolled back. Throws AceException if a save is in progress.
        /// </summary>
        public bool LoadOptions()
        {
            if (SavingFile)
                throw new AceException("Cant load options while saving them!");
            // A missing file is logged as information rather than an error, and every property
            // keeps its current value.
            if (!AceFile.Instance.FileExists(null, m_OptionsFileName))
            {
                Logger.WriteInfo("Missing options file. Using defaults");
                return false;
            }
            var doc = new XmlDocument();
            // A read failure is logged as an error and also returns false before any property is
            // touched.
            if (!AceFile.Instance.TryReadUserXmlFile(null, doc, m_OptionsFileName))
            {
                AceLogger.WriteError("Failed to load XML options file {0}.", m_OptionsFileName);
                return false;
            }
            try
            {
                // Saveable properties are restored first; the migration and override parsing below
                // depend on OverrideServices and RemoteCoreUrl already holding their loaded
                // values.
                LoadFromElement(doc.DocumentElement);
                // Read after the properties are restored; it only records the attribute and
                // changes no other option.
                OldAppType = doc.DocumentElement.GetAttribute("ConfigAppType");
                #region ActiveItems
                var nodes = doc.DocumentElement.SelectNodes("LastActiveItems/Item");
                foreach(var node in nodes)
                {
                    var elem = node as XmlElement;
                    ItemType type;
                    // Entries with an unknown type name are skipped rather than failing the whole
                    // load.
                    if(elem == null || !Enum.TryParse<ItemType>(elem.GetAttribute("Type"), out type))
                        continue;
                    var symUni = elem.GetAttribute("Symbol");
                    // Entries with an empty or missing Symbol are skipped without logging.
                    if (!string.IsNullOrEmpty(symUni))
                    {
                        var itm = new Item(symUni);
                        DateTime lastUpdate;
                        string time = elem.GetAttribute("Time");
                        // Items whose time cannot be parsed are dropped; a valid entry replaces
                        // any existing one of the same type.
                        if (DateTimeParser.TryParseExact(time, out lastUpdate))
                        {
                            AceBase.m_LastActiveItems[type] = Tuple.Create(itm, lastUpdate);
                        }
                    }
                }
                #endregion
                // Example: with OverrideServices empty and RemoteCoreUrl "X", this sets
                // OverrideServices to "core:X" and clears RemoteCoreUrl. The parse below then
                // yields core "X", which becomes CoreUrl. When OverrideServices already has text,
                // it wins and RemoteCoreUrl is left as it is.
                if (string.IsNullOrEmpty(OverrideServices) &&
                    !string.IsNullOrEmpty(RemoteCoreUrl))
                {
                    OverrideServices = "core:" + RemoteCoreUrl;
                    RemoteCoreUrl = "";
                }

                string err = null;

                // A parse error discards every override, not just the bad entry, and clears the
                // saved string so the bad text is not written back on the next save.
                OverridSecvicesList = ParseOverrideServices(OverrideServices,out err);
                if (!string.IsNullOrEmpty(err))
                {
                    AceLogger.WriteError("failed to load Load OverrideServices: {0}", err);
                    OverrideServices = "";
                    OverridSecvicesList = new Dictionary<string, string>();
                }

                
                string n;

                // The "core" override, if present, replaces CoreUrl; otherwise CoreUrl keeps its
                // current value.
                if(OverridSecvicesList.TryGetValue("core", out n))
                    CoreUrl = n;

                var coreHubDns = "";
                // The hub DNS name is looked up under the key FensaVio.Misc.CoreHubDnsName and
                // passed to SetCoreHubDns only when present. TryGetValue overwrites the initial
                // empty string either way.
                if (OverridSecvicesList.TryGetValue(FensaVio.Misc.CoreHubDnsName, out coreHubDns))
                {
                    FensaVio.Misc.SetCoreHubDns(coreHubDns);
                }


                // Runs last so it sees LoggerOptions as loaded from the file.
                SetRestoreLogVerbosityTime();
            }
            catch(Exception ex)
            {
                // Any exception from the steps above is logged with its message and becomes a
                // false result instead of propagating.
                AceLogger.WriteException(ex, string.Format("Failed to load XML options file {0}. {1}. Using defaults.", m_OptionsFileName, ex.Message));
                return false;
            }
            return true;
        }

        /// <summary>
        /// The restore time is either "&lt;N&gt;days", meaning N days from now at load time, or an
        /// absolute time accepted by DateTimeParser. Example: "3days" loaded at 10:00 on a Monday
        /// sets 10:00 on Thursday. Anything else leaves RestoreVerbosityTime unchanged.
        /// </summary>
        private void SetRestoreLogVerbosityTime()
        {
            // Reads the text form from the loaded logger options. Null or empty leaves
            // RestoreVerbosityTime unchanged.
            var trv = LoggerOptions.RestoreVerbosityTimeString;
            if (string.IsNullOrEmpty(trv))
                return;
            DateTime dt;
            if (trv == (rx_i)"^(\\d+)days$") //has timeout
            {
                // The pattern guarantees digits only, but a count too large for int makes
                // int.Parse throw; LoadOptions catches that as a failed load.
                var days = int.Parse(rx.D1);
                // Uses local time at the moment of loading, so the same "3days" text gives a later
                // time each time the file is loaded.
                dt = DateTime.Now.AddDays(days);
            }
            else if (!DateTimeParser.TryParseExact(trv, out dt))
                return;
            LoggerOptions.RestoreVerbosityTime = dt;
        }
        
        
    }
}

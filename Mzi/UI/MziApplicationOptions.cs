/*
 * Holds the application-wide UI options as properties backed by private fields with built-in
 * defaults. Most are marked Saveable and carry a DefaultValue that matches the field's starting
 * value. Most setters return early when the value is unchanged and otherwise call
 * OnPropertyChanged. The setters for CommandsDisplayStyle and SplitterBarWidth also push the new
 * value into the pages and controls of the running MziGui.Application.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Solvelin.Ace.Util;

namespace Solvelin.Ace.UI;

[AceObjectImage("Solvelin.Ace.UI.Resources.tools.png;Mzi")]
public class MziApplicationOptions : MziObjectNoId
{
    /// <summary>
    /// Marked volatile so that a write from one thread is seen by reads on other threads without
    /// locking; the SavingFile property only wraps it.
    /// </summary>
    private volatile bool m_SavingFile;

    private bool m_LazyLoading = true;

    private bool m_AllowDeleteDrawnPanel;

    private FadeOnExit m_FadeOnExit = FadeOnExit.None;

    /// <summary>
    /// Created once here and exposed through a getter only, so the saved messages live in this one
    /// instance rather than being replaced.
    /// </summary>
    private AceMessageBoxHashCodes m_AnnoyingMessages = new AceMessageBoxHashCodes();

    private bool m_AnimateDrawnPanelOpening;

    private bool m_CloseAllDetailsOnEsc;

    private AllowWindowClose m_AllowWindowClose = AllowWindowClose.Prompt;

    private ToolStripItemDisplayStyle m_CommandsDisplayStyle = ToolStripItemDisplayStyle.Image;

    private bool m_MenuUseLargeIcons;

    private int m_MaxFrameWindows = 12;

    /// <summary>
    /// The starting value must equal the DefaultValue on NewPanelDefaultControl so that the default
    /// is not shown as a change.
    /// </summary>
    private string m_NewPanelDefaultControl = "Solvelin.Ace.UI.HtmlDetails";

    private bool m_ButtonClosesAllArticle;

    private bool m_LinkOpensInNewArticle;

    private SplitterBarWidth m_SplitterBarWidth;

    /// <summary>
    /// MinimalWindowSize has no DefaultValue attribute, so this 100 by 100 start is not declared as
    /// a default anywhere else.
    /// </summary>
    private Size m_MinimalWindowSize = new Size(100, 100);

    private const int DefaultMinimalPanelWidth = 60;

    /// <summary>
    /// This must stay equal to DefaultMinimalPanelWidth and the DefaultValue attribute, or the
    /// grid shows the default as changed.
    /// </summary>
    private int m_MinimalPanelWidth = DefaultMinimalPanelWidth;

    private bool m_ToolsOpenUponCreation;

    private LayoutOptions m_LayoutOptions = new LayoutOptions();

    private bool m_SaveOptionsBackups;

    private bool m_DisplayMemStatInTray;

    /// <summary>
    /// Returns a localized label from Locale rather than a type name, so grids and lists show a
    /// readable caption.
    /// </summary>
    public override string ToString()
    {
        return Locale.GetString("אפשרויות");
    }

    public virtual bool SavingFile
    {
        get => m_SavingFile;
        set => m_SavingFile = value;
    }

    [GlobalizedDisplayName("טעינה עצלה")]
    [GlobalizedCategory("Properties")]
    [Saveable]
    [DefaultValue(true)]
    public bool LazyLoading
    {
        get => m_LazyLoading;
        // The equality guard keeps repeated assignments of the same value from raising
        // OnPropertyChanged again; the other guarded setters follow the same pattern.
        set
        {
            if (m_LazyLoading == value)
                return;
            m_LazyLoading = value;
            OnPropertyChanged();
        }
    }

    [GlobalizedDisplayName("דימר בסיום")]
    [GlobalizedCategory("Properties")]
    [Saveable]
    [DefaultValue(FadeOnExit.None)]
    public FadeOnExit FadeOnExit
    {
        get => m_FadeOnExit;
        set
        {
            if (m_FadeOnExit == value)
                return;
            m_FadeOnExit = value;
            OnPropertyChanged();
        }
    }

    [GlobalizedDisplayName("אפשר מחיקת פאנלים צידיים")]
    [GlobalizedCategory("Properties")]
    [Saveable]
    [DefaultValue(false)]
    public bool AllowDeleteDrawnPanel
    {
        get => m_AllowDeleteDrawnPanel;
        set
        {
            if (m_AllowDeleteDrawnPanel == value)
                return;
            m_AllowDeleteDrawnPanel = value;
            OnPropertyChanged();
        }
    }

    [Saveable]
    [DefaultValue(false)]
    public bool AnimateDrawnPanelOpening
    {
        get => m_AnimateDrawnPanelOpening;
        // Unlike its neighbours, this setter has no equality guard and raises no change
        // notification.
        set => m_AnimateDrawnPanelOpening = value;
    }

    [Saveable]
    public AceMessageBoxHashCodes AnnoyingMessages => m_AnnoyingMessages;

    [GlobalizedDisplayName("ESC סוגר את כל חלונות הפרטים")]
    [GlobalizedCategory("Properties")]
    [Saveable]
    [DefaultValue(false)]
    public bool CloseAllDetailsOnEsc
    {
        get => m_CloseAllDetailsOnEsc;
        set
        {
            if (m_CloseAllDetailsOnEsc == value)
                return;
            m_CloseAllDetailsOnEsc = value;
            OnPropertyChanged();
        }
    }

    [GlobalizedDisplayName("אפשר סגירת חלון")]
    [GlobalizedCategory("Properties")]
    [Saveable]
    [DefaultValue(AllowWindowClose.Prompt)]
    public AllowWindowClose AllowWindowClose
    {
        get => m_AllowWindowClose;
        set
        {
            if (m_AllowWindowClose == value)
                return;
            m_AllowWindowClose = value;
            OnPropertyChanged();
        }
    }

    [GlobalizedDisplayName("סגנון כפתורי פקודות")]
    [GlobalizedCategory("Properties")]
    [Saveable]
    [DefaultValue(ToolStripItemDisplayStyle.Image)]
    public ToolStripItemDisplayStyle CommandsDisplayStyle
    {
        get => m_CommandsDisplayStyle;
        set
        {
            // ToolStripItemDisplayStyle.None is rejected together with an unchanged value, so the
            // command items can never be set to show nothing.
            if (value == m_CommandsDisplayStyle || value == ToolStripItemDisplayStyle.None)
                return;
            m_CommandsDisplayStyle = value;
            // With no running application the new value is stored, but the method returns before
            // updating any page and before OnPropertyChanged.
            if (MziGui.Application == null)
                return;
            foreach (var page in MziGui.Application.PageCollection)
                page.SetDisplayStyle(value);
            // Controls with no MziControlView, or whose view has no ToolBarsManager, are skipped;
            // for the others, every item in CommandMapping gets the new style.
            foreach (var control in MziGui.Application.AceControlsManager.LoadedControls)
            {
                var mziControlView = MziControlView.GetMziControlView(control);
                if (mziControlView?.ToolBarsManager != null)
                {
                    foreach (var toolStripItem in mziControlView.ToolBarsManager.CommandMapping.Values)
                        toolStripItem.DisplayStyle = value;
                }
            }
            OnPropertyChanged();
        }
    }

    [GlobalizedDisplayName("תמונות גדולות בתפריט הראשי")]
    [GlobalizedCategory("Properties")]
    [Saveable]
    [DefaultValue(false)]
    public bool MenuUseLargeIcons
    {
        get => m_MenuUseLargeIcons;
        set
        {
            if (m_MenuUseLargeIcons == value)
                return;
            m_MenuUseLargeIcons = value;
            OnPropertyChanged();
        }
    }

    [GlobalizedDisplayName("מספר המרבי של חלונות צפים")]
    [GlobalizedCategory("Properties")]
    [Saveable]
    [DefaultValue(12)]
    public int MaxFrameWindows
    {
        get => m_MaxFrameWindows;
        set
        {
            // Values outside 0 to 100 inclusive are dropped silently; for example, setting 150
            // leaves the field at 12 and raises no notification.
            if (value < 0 || value > 100)
                return;
            if (m_MaxFrameWindows == value)
                return;
            m_MaxFrameWindows = value;
            OnPropertyChanged();
        }
    }

    [GlobalizedDisplayName("כתבת ברירת מחדל בשטח ריק")]
    [Saveable]
    [DefaultValue("Solvelin.Ace.UI.HtmlDetails")]
    public string NewPanelDefaultControl
    {
        get => m_NewPanelDefaultControl;
        set
        {
            if (m_NewPanelDefaultControl == value)
                return;
            m_NewPanelDefaultControl = value;
            OnPropertyChanged();
        }
    }

    [GlobalizedDisplayName("כפתור הסגירה סוגר הכל")]
    [GlobalizedCategory("Properties")]
    [Saveable]
    [DefaultValue(false)]
    [GlobalizedDescription("כפתור הסגירה שמופיע בפינה ימנית העליונה סוגר את כל הכתבות של המאמר")]
    public bool ButtonClosesAllArticle
    {
        get => m_ButtonClosesAllArticle;
        set
        {
            if (m_ButtonClosesAllArticle == value)
                return;
            m_ButtonClosesAllArticle = value;
            OnPropertyChanged();
        }
    }

    [GlobalizedDisplayName("קישורים בחלונות חדשים")]
    [Saveable]
    [DefaultValue(false)]
    public bool LinkOpensInNewArticle
    {
        get => m_LinkOpensInNewArticle;
        set
        {
            if (m_LinkOpensInNewArticle == value)
                return;
            m_LinkOpensInNewArticle = value;
            OnPropertyChanged();
        }
    }

    [GlobalizedDisplayName("רוחב חוצץ")]
    [GlobalizedCategory("Properties")]
    [Saveable]
    [DefaultValue(SplitterBarWidth.Thick)]
    public SplitterBarWidth SplitterBarWidth
    {
        get => m_SplitterBarWidth;
        set
        {
            if (m_SplitterBarWidth == value)
                return;
            m_SplitterBarWidth = value;
            // As with CommandsDisplayStyle, the value is stored before this check, and the root
            // panel of each page is updated only while an application is running.
            if (MziGui.Application == null)
                return;
            foreach (var page in MziGui.Application.PageCollection)
                page.MziMesh.RootPanel.SetBarWidth(value);
            OnPropertyChanged();
        }
    }

    [Saveable]
    [GlobalizedCategory("Properties")]
    [GlobalizedDisplayName("גודל חלון מינימלי")]
    public Size MinimalWindowSize
    {
        get => m_MinimalWindowSize;
        set
        {
            if (m_MinimalWindowSize == value)
                return;
            m_MinimalWindowSize = value;
            OnPropertyChanged();
        }
    }

    [GlobalizedDisplayName("רוחב וגובה מינימליים למאמר")]
    [GlobalizedCategory("Properties")]
    [Saveable]
    [DefaultValue(DefaultMinimalPanelWidth)]
    public int MinimalPanelWidth
    {
        get => m_MinimalPanelWidth;
        set
        {
            if (m_MinimalPanelWidth == value)
                return;
            m_MinimalPanelWidth = value;
            OnPropertyChanged();
        }
    }

    [GlobalizedDisplayName("הראה כלים בעת יצירת כתבה")]
    [GlobalizedCategory("Properties")]
    [Saveable]
    [DefaultValue(false)]
    public bool ToolsOpenUponCreation
    {
        get => m_ToolsOpenUponCreation;
        set
        {
            if (m_ToolsOpenUponCreation == value)
                return;
            m_ToolsOpenUponCreation = value;
            OnPropertyChanged();
        }
    }

    [Saveable]
    [AceObject]
    [GlobalizedDisplayName("אפשרויות פרישה")]
    public LayoutOptions LayoutOptions
    {
        get => m_LayoutOptions;
        // The setter is internal, so outside code can change the options only through the existing
        // LayoutOptions object, not by swapping it for another.
        internal set
        {
            // The comparison uses ==, so only a different object, as that operator judges it,
            // causes a replacement and a notification.
            if (m_LayoutOptions == value)
                return;
            m_LayoutOptions = value;
            OnPropertyChanged();
        }
    }

    [GlobalizedDisplayName("גיבויים לאפשרויות")]
    [GlobalizedCategory("Properties")]
    [Saveable]
    [DefaultValue(false)]
    public bool SaveOptionsBackups
    {
        get => m_SaveOptionsBackups;
        set
        {
            if (m_SaveOptionsBackups == value)
                return;
            m_SaveOptionsBackups = value;
            OnPropertyChanged();
        }
    }

    [Saveable]
    [DefaultValue(false)]
    public bool DisplayMemStatInTray
    {
        get => m_DisplayMemStatInTray;
        set
        {
            if (m_DisplayMemStatInTray == value)
                return;
            m_DisplayMemStatInTray = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// This property carries no Saveable attribute, unlike most of its neighbours.
    /// </summary>
    public virtual bool CloseHiddenDetails { get; set; }

    [Saveable]
    [DefaultValue(30)]
    public int XCascade
    {
        // XCascade and YCascade are plain stored values with no guard or notification; their
        // fields start at 30, which matches the DefaultValue.
        get => m_XCascade;
        set => m_XCascade = value;
    }

    [Saveable]
    [DefaultValue(30)]
    public int YCascade
    {
        get => m_YCascade;
        set => m_YCascade = value;
    }

    /// <summary>
    /// Raised only by the SkinFileName setter, which uses this event instead of OnPropertyChanged.
    /// </summary>
    public event EventHandler SkinFileChanged;

    public string SkinFileName
    {
        get => m_SkinFileName;
        set
        {
            if (m_SkinFileName == value)
                return;
            m_SkinFileName = value;
            // When nothing has subscribed, the new name is stored and no event is raised.
            if (SkinFileChanged == null)
                return;
            SkinFileChanged(this, EventArgs.Empty);
        }
    }

    [Saveable]
    [DefaultValue(false)]
    public bool NoteBookFocusOnMouseEnter
    {
        // The guard skips unchanged values, but unlike the other guarded setters this one raises
        // no notification when the value changes.
        get => m_NoteBookFocusOnMouseEnter;
        set
        {
            if (m_NoteBookFocusOnMouseEnter == value)
                return;
            m_NoteBookFocusOnMouseEnter = value;
        }
    }

    private int m_XCascade = 30;

    private int m_YCascade = 30;

    /// <summary>
    /// Gives the skin file name a starting value, although SkinFileName has no Saveable or
    /// DefaultValue attribute.
    /// </summary>
    private string m_SkinFileName = "mzi.skin";

    private bool m_NoteBookFocusOnMouseEnter;
}

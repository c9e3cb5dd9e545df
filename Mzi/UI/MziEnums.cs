using System;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// What happened, for AceApplicationEventArgs: the application, its layout, zones, windows,
    /// pages, articles and controls.
    /// </summary>
    public enum AceApplicationEventType
    {
        AppInit,
        Initialized,
        StartupInitialized,
        AppFinishInit,
        Started,
        ApplicationExit,
        AppOptionsChanged,
        OptionPropertyChanged,
        ThemeChange,
        DllLoaded,
        AceDailyUpdate,
        LayoutLoadBegin,
        LayoutLoadEnd,
        LayoutLoaded,
        LayoutSaveBegin,
        LayoutSaveEnd,
        SelectedZoneChanged,
        ZoneViewSelected,
        ZoneViewRemoved,
        WindowCreated,
        WindowActivated,
        WindowAddedToZone,
        WindowRemovingFromZone,
        WindowRemovedFromZone,
        PageCreated,
        PageAddedToWindow,
        PageRemovedFromWindow,
        PageViewSelected,
        PageViewRemoved,
        ArticleAddedToPage,
        FloatingArticleCreated,
        FloatingPanelShown,
        DrawnPanelOpened,
        ControlCreated,
        ControlCreatedByUser,
        ControlAddedToPage,
        ControlAddedToArticle,
        ControlRemovedFromArticle,
        ControlDockChanged,
        SavingControlTemplate,
        LinkNavigated,
        ActiveItemChanged,
        ViewChange,
        MouseDown,
        AdvancedOrder,
        TitleBarLeftClick,
        TitleBarLeftDragDrop,
        TitleBarCaptionLinkClicked,
        TitleBarCaptionStartDrag,
    }

    public enum TileDirection
    {
        Horizontal,
        Vertical,
    }

    /// <summary>
    /// Where a maximized control goes: its frame window grows over the mesh, or it moves into a new
    /// notebook (on the same screen, on the other screen, sized to the control, at the left).
    /// </summary>
    public enum MaximizeType
    {
        MaximizeToParent,
        NewNotebook,
        NewNotebookInOtherScreen,
        AutoSize,
        Left,
    }

    /// <summary>
    /// The kind of details window a notebook is; None for a regular notebook.
    /// </summary>
    public enum DetailsWindowType
    {
        None,
        Details,
        Instrument,
        Instrumentless,
        Item,
        NotPinned,
        Portfolio,
        DW_VIRTUAL,
    }

    /// <summary>
    /// Where a control kind is offered.
    /// </summary>
    [Flags]
    public enum MziControlUsage
    {
        None = 0,
        Normal = 0x1,
        Chooser = 0x2,
        Dock = 0x4,
        General = 0x8,
        Layout = 0x10,
        DataControl = 0x20,
        RTControl = 0x40,
        Public = 0x80,
        PublicDeployment = 0x100,
        Never = 0x200,
        Default = Normal,
        RTAll = RTControl | DataControl,
        All = Normal | Chooser | Dock | General | Layout | DataControl | RTControl | Public | PublicDeployment,
        _ANY = All,
    }

    /// <summary>
    /// The edge of a page or window a toolbar or drawn panel sits on.
    /// </summary>
    public enum Edge
    {
        Top,
        Bottom,
        Left,
        Right,
    }

    public enum DrawnPanelStatus
    {
        Closed,
        Opening,
        Open,
    }

    /// <summary>
    /// How TileFrameWindows places a frame window: tiled with the others, along the bottom, on top,
    /// or left where it is.
    /// </summary>
    public enum FrameWinTilePos
    {
        Regular,
        Tile,
        Bottom,
        OnTop,
    }

    public enum SplitterBarWidth
    {
        Thick,
        Thin,
    }

    public enum AllowWindowClose
    {
        Yes,
        No,
        Prompt,
    }

    public enum FadeOnExit
    {
        None,
    }

    /// <summary>
    /// Where a followed link opens its control.
    /// </summary>
    public enum NavigateOptions
    {
        Default,
        SameArticle,
        NewArticle,
    }

    /// <summary>
    /// Where a multi-tab control shows its tabs, as the tab control's orientation; None hides them.
    /// </summary>
    public enum MultiTabMziControlOrientation
    {
        None = Infragistics.Win.UltraWinTabs.TabOrientation.Default,
        Top = Infragistics.Win.UltraWinTabs.TabOrientation.TopLeft,
    }
}

/*
 * Draws an article window's title bar with small image buttons for close, maximize, dock, pin,
 * tools and back/forward navigation, and turns their clicks into public events. The buttons are
 * kept in lists: m_NormalList for the full set, m_SmallList for what stays in small mode,
 * m_NavList for navigation and m_ExtraList for controls the caller supplies. Methods move these in
 * and out of LTControls, the base control list. State properties such as Maximized, Docked,
 * ToolsVisible and AutoHide swap button images taken from one shared static strip and change their
 * tooltips. Colors come from the current skin and are applied again when the skin changes, and a
 * timer animates the icon while BusyIndicator is on.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Lanralin;

namespace Solvelin.Ace.UI
{
  public class ArticleTitle : TitleBarLT
  {
    #region image indexes

    /// <summary>
    /// Each value is the position of an image in the strip loaded into m_ImageList, so this order
    /// must match the image file.
    /// </summary>
    private enum ImageIndex
    {
      Close = 0,
      ToolsHidden = 1,
      ToolsVisible = 2,
      AutoHide = 3,
      AutoShow = 4,
      Forward = 5,
      Back = 6,
      Maximize = 7,
      Restore = 8,
      Dock = 9,
      Undock = 10,
    }

    #endregion

    #region member fields

    /// <summary>
    /// Size of one frame in the caption strip; AddStrip cuts the strip into frames of this size.
    /// </summary>
    private const int m_ImageWidth = 12;
    private const int m_ImageHeight = 11;
    /// <summary>
    /// Height used while ShowTitle is true; hiding the title sets Height to 0.
    /// </summary>
    private const int m_TitleHeight = 20;

    /// <summary>
    /// Shared by every instance and loaded once in the static constructor.
    /// </summary>
    private static ImageList m_ImageList;
    private LTExButton m_CloseButton;
    private LTExButton m_MaximizeButton;
    private LTExButton m_DockButton;
    private LTExButton m_PinButton;
    private LTExButton m_ToolButton;
    private LTExButton m_ForwardButton;
    private LTExButton m_BackButton;
    private bool m_ToolsVisible;
    private bool m_Maximized;
    private bool m_Docked;
    #region busy indicator

    /// <summary>
    /// Last value requested through BusyIndicator; when it is set from another thread the animation
    /// follows later.
    /// </summary>
    private bool m_BusyIndicator;
    /// <summary>
    /// Icon shown before the animation started, put back when it stops.
    /// </summary>
    private Image m_SavedIcon;
    private SetBusyIndicatorDelegate m_BusyIndicatorDelegate;

    private static ImageList m_BusyImageList;
    private static ImageList m_BusyOkImageList;

    private bool m_UseOkBusyIndicator = false;


    private delegate void SetBusyIndicatorDelegate(bool value);

    #endregion


    private string m_DockTooltipText = "עגן חלון - במידה והחלון מהבהב, אין מקום לעגינה";

    #endregion

    #region static members

    /// <summary>
    /// Cuts the loaded bitmap into frames of imageSize. For example, eleven 12x11 frames side by
    /// side, one per ImageIndex value, need a strip 132 pixels wide. Returns null when the loader
    /// returns no image.
    /// </summary>
    private static ImageList LoadImageList(string fullname, Size imageSize, bool makeTransparent)
    {
      ImageList imageList = new ImageList();
      imageList.ImageSize = imageSize;

      Bitmap stateImages  = (Bitmap)Solvelin.Ace.Util.ImageLoader.Load(fullname, makeTransparent);
      if (stateImages == null)
      {
        return null;
      }
      imageList.Images.AddStrip(stateImages);

      return imageList;
    }

    static ArticleTitle()
    {
      m_ImageList = LoadImageList("ImagesCaptionIDE.png", new Size(m_ImageWidth, m_ImageHeight), false);

      m_BusyImageList = LoadImageList("loading.png", new Size(18,18), false);
      m_BusyOkImageList = LoadImageList("loading.png", new Size(18,18), false);
    }

    #endregion

    #region constructor

    /// <summary>
    /// Builds each button, with Alignment putting navigation on the left and the rest on the right,
    /// adds them to the button lists and hooks each Click to a handler that raises the matching
    /// event. Back and Forward start disabled and the pin starts hidden.
    /// </summary>
    public ArticleTitle()
    {
      this.Height = m_TitleHeight;
      this.Text = "Empty Article";
      base.TextAlignment = StringAlignment.Far;

      m_CloseButton = new LTExButton("BtnClose");
      m_CloseButton.Alignment = ContentAlignment.MiddleRight;
      m_CloseButton.Image = m_ImageList.Images[(int)ImageIndex.Close];

      m_MaximizeButton = new LTExButton("BtnMax");
      m_MaximizeButton.Alignment = ContentAlignment.MiddleRight;
      m_MaximizeButton.Image = m_ImageList.Images[(int)ImageIndex.Maximize];

      m_DockButton = new LTExButton("BtnDock");
      m_DockButton.Alignment = ContentAlignment.MiddleRight;
      m_DockButton.Image = m_ImageList.Images[(int)ImageIndex.Dock];

      m_PinButton = new LTExButton("BtnPin");
      m_PinButton.Visible = false;
      m_PinButton.Alignment = ContentAlignment.MiddleRight;
      m_PinButton.Image = m_ImageList.Images[(int)ImageIndex.AutoShow];

      m_ToolButton = new LTExButton("BtnTool");
      m_ToolButton.Alignment = ContentAlignment.MiddleRight;
      m_ToolButton.Image = m_ImageList.Images[(int)ImageIndex.ToolsHidden];
      
      m_ForwardButton = new LTExButton("BtnFwd");
      m_ForwardButton.Alignment = ContentAlignment.MiddleLeft;
      m_ForwardButton.Image = m_ImageList.Images[(int)ImageIndex.Forward];

      m_BackButton = new LTExButton("BtnBack");
      m_BackButton.Alignment = ContentAlignment.MiddleLeft;
      m_BackButton.Image = m_ImageList.Images[(int)ImageIndex.Back];

      m_ToolsVisible = false;


      m_NormalList.Add(m_ToolButton);
      m_NormalList.Add(m_PinButton);
      m_NormalList.Add(m_DockButton);
      m_NormalList.Add(m_MaximizeButton);
      m_NormalList.Add(m_CloseButton);

      m_NavList.Add(m_ForwardButton);
      m_NavList.Add(m_BackButton);

      // In small mode only the close button is kept.
      m_SmallList.Add(m_CloseButton);

      m_CloseButton.ToolTipText = "סגור חלון";
      m_CloseButton.Click += HandleCloseButtonClick;

      m_MaximizeButton.ToolTipText = "הגדל חלון";
      m_MaximizeButton.Click += new System.EventHandler(HandleMaximizeButtonClick);

      m_DockButton.ToolTipText = m_DockTooltipText;
      m_DockButton.Click += new System.EventHandler(HandleDockButtonClick);

      m_PinButton.ToolTipText = "נעץ מאמר נשלף";
      m_PinButton.Click += new System.EventHandler(HandlePinButtonClick);

      m_ToolButton.ToolTipText = "הראה כלים";
      m_ToolButton.Click += new System.EventHandler(HandleToolButtonClick);

      m_BackButton.ToolTipText = "חזור";
      m_BackButton.Click += new System.EventHandler(HandleBackButtonClick);
      m_BackButton.Enabled = false;

      m_ForwardButton.ToolTipText = "קדימה";
      m_ForwardButton.Click += new System.EventHandler(HandleForwardButtonClick);
      m_ForwardButton.Enabled = false;

      this.CaptionTipText = "לחץ על אוכלוסיה/חשבון להוספה/החלפה";

      PositionButtons();

      // Created once so BusyIndicator can pass it to BeginInvoke when called off the UI thread.
      m_BusyIndicatorDelegate = new SetBusyIndicatorDelegate(InternalSetBusyIndicator);
      ApplySkin();
    }
    /// <summary>
    /// Drops close, maximize and dock from m_NormalList only, so OnSmallModeChanged no longer adds
    /// them back when leaving small mode; LTControls is not changed here.
    /// </summary>
    internal void SetJumpoutMode() 
    {
      if (m_NormalList.Contains(m_CloseButton))
        m_NormalList.Remove(m_CloseButton);
      if (m_NormalList.Contains(m_MaximizeButton))
        m_NormalList.Remove(m_MaximizeButton);
      if (m_NormalList.Contains(m_DockButton))
        m_NormalList.Remove(m_DockButton);

      Invalidate();
    }
    /// <summary>
    /// Applies the new extra controls as a difference. Previous extras missing from the new list
    /// are removed, new controls not yet in LTControls are inserted at position 0, and controls in
    /// both stay where they are. For example, previous [A,B] and new [B,C] remove A, insert C and
    /// keep B. Null removes every previous extra. Changes are collected first so LTControls is not
    /// modified during the loop over it.
    /// </summary>
    internal void SetExtraControls(List<ILTControl> controls)
    {
      List<ILTControl> remove = new List<ILTControl>();
      List<ILTControl> add = new List<ILTControl>();

      foreach (ILTControl ctrl in LTControls)
      {
        if (m_ExtraList != null && m_ExtraList.Contains(ctrl))
        {
          if (controls == null || !controls.Contains(ctrl))
            remove.Add(ctrl);
        }
      }
      if (controls != null)
      {
        foreach (ILTControl ctrl in controls)
        {
          if (!LTControls.Contains(ctrl))
            add.Add(ctrl);
        }
      }

      m_ExtraList = controls;
      foreach (ILTControl ctrl in remove)
      {
        LTControls.Remove(ctrl);
      }
      foreach (ILTControl ctrl in add)
      {
        LTControls.Insert(ctrl, 0);
      }
    }
    /// <summary>
    /// Shows or hides back and forward by adding them to or removing them from LTControls; the
    /// Contains checks make repeated calls with the same value have no further effect.
    /// </summary>
    internal void SetNavigationControls(bool set)
    {
      foreach (ILTControl ctrl in m_NavList)
      {
        if (set)
        {
          if (!LTControls.Contains(ctrl))
            LTControls.Add(ctrl);
        }
        else
        {
          if (LTControls.Contains(ctrl))
            LTControls.Remove(ctrl);
        }
      }
    }

    #endregion

    #region Events

    /// <summary>
    /// The button handlers raise these with this title bar as sender; TitleDoubleClick comes from
    /// double-clicks on empty title space.
    /// </summary>
    public event EventHandler CloseButtonClick, MaximizeButtonClick, DockButtonClick, ToolButtonClick, PinButtonClick, ForwardButtonClick, BackButtonClick, TitleDoubleClick;

    #endregion

    #region properties

    internal bool ShowTitle
    {
      get { return m_ShowTitle; }
      set
      {
        // Skips when unchanged; otherwise the height toggles between m_TitleHeight and 0, which
        // hides the bar.
        if (m_ShowTitle == value)
          return;
        m_ShowTitle = value;
        this.Height = m_ShowTitle ? m_TitleHeight : 0;
      }
    }
    public int TitleHeight
    {
      get { return this.Height; }
      // Writes Height directly, so the value is replaced the next time ShowTitle changes.
      set { this.Height = value; }
    }
    internal bool ShowPin
    {
      get { return m_PinButton.Visible; }
      set
      {
        if (value == ShowPin)
          return;
        m_PinButton.Visible = value;
      }
    }
    internal bool ShowMaximizeButton
    {
      get { return m_MaximizeButton.Visible; }
      set { m_MaximizeButton.Visible = value; }
    }
    internal bool MaximizeButtonEnabled
    {
      get { return m_MaximizeButton.Enabled; }
      set { m_MaximizeButton.Enabled = value; }
    }
    internal bool ShowDockButton
    {
      get { return m_DockButton.Visible; }
      set { m_DockButton.Visible = value; }
    }
    internal bool DockButtonEnabled
    {
      get { return m_DockButton.Enabled; }
      set { m_DockButton.Enabled = value; }
    }
    public Color TitleBackColor
    {
      get { return this.BackColor; }
      set { this.BackColor = value; }
    }
    public bool ToolButtonEnabled
    {
      get { return m_ToolButton.Enabled; }
      internal set { m_ToolButton.Enabled = value; }
    }
    public bool ToolButtonVisible
    {
      get { return m_ToolButton.Visible; }
      internal set { m_ToolButton.Visible = value; }
    }
    public bool BackButtonEnabled
    {
      get { return m_BackButton.Enabled; }
      internal set { m_BackButton.Enabled = value; }
    }
    public bool ForwardButtonEnabled
    {
      get { return m_ForwardButton.Enabled; }
      internal set { m_ForwardButton.Enabled = value; }
    }
    public bool Maximized
    {
      get { return m_Maximized; }
      set 
      {
        // Swaps between the maximize and restore images, hides close while maximized, and
        // repositions the buttons, keeping the returned rectangle in the base field.
        m_Maximized = value;
        ImageIndex index = m_Maximized ? ImageIndex.Restore : ImageIndex.Maximize;
        m_MaximizeButton.Image = m_ImageList.Images[(int)index];
        m_MaximizeButton.ToolTipText = m_Maximized ? "שחזר חלון" : "הגדל חלון";
        m_CloseButton.Visible = !m_Maximized;

        base.mm_LTControlsUpdRect = this.PositionButtons();
      }
    }
    public bool Docked
    {
      get { return m_Docked; }
      set 
      {
        // Like Maximized, this setter has no equality guard, so setting the same value still
        // refreshes the image and tooltip.
        m_Docked = value;
        ImageIndex index = m_Docked ? ImageIndex.Undock : ImageIndex.Dock;
        m_DockButton.Image = m_ImageList.Images[(int)index];
        m_DockButton.ToolTipText = m_Docked ? "שחרר חלון" : this.m_DockTooltipText;
      }
    }
    public bool ToolsVisible
    {
      get { return m_ToolsVisible; }
      set
      {
        // HandleToolButtonClick flips this before raising ToolButtonClick; the image is
        // ToolsVisible when shown and ToolsHidden otherwise.
        if (m_ToolsVisible == value)
          return;
        m_ToolsVisible = value;
        ImageIndex index = ImageIndex.ToolsHidden;
        if (m_ToolsVisible)
        {
          index = ImageIndex.ToolsVisible;
        }
        m_ToolButton.Image = m_ImageList.Images[(int)index];
        m_ToolButton.ToolTipText = this.ToolsVisible ? "הסתר כלים" : "הראה כלים";
      }
    }

    private bool m_ShowTitle = true;
    private bool m_AutoHide = true;
    public bool AutoHide
    {
      get { return m_AutoHide; }
      set 
      {
        if (m_AutoHide == value)
          return;

        m_AutoHide = value;
        // While AutoHide is true the pin shows the AutoShow image, and it shows the AutoHide image
        // once pinned. The field starts true, which matches the AutoShow image the constructor
        // picks.
        ImageIndex index = ImageIndex.AutoHide;
        if (m_AutoHide)
        {
          index = ImageIndex.AutoShow;
        }
        m_PinButton.Image = m_ImageList.Images[(int)index];
        m_PinButton.ToolTipText = this.AutoHide ? "נעץ מאמר נשלף" : "בטל נעיצה";
      }
    }

    public bool BusyIndicator
    {
      get 
      {
        return m_BusyIndicator;
      }
      set
      {
        // Compares with the last requested value. Off the UI thread the change is queued with
        // BeginInvoke while the field updates at once, so the getter can report the new value
        // before the animation has started or stopped.
        if (value == m_BusyIndicator)
          return;

        if (this.InvokeRequired)
        {
          this.BeginInvoke(this.m_BusyIndicatorDelegate, new object[] { value });
        }
        else
        {
          this.InternalSetBusyIndicator(value);
        }
        m_BusyIndicator = value;
      }
    }

    public bool UseOkBusyIndicator
    {
      get { return m_UseOkBusyIndicator; }
      set
      {
        if (m_UseOkBusyIndicator == value)
          return;

        m_UseOkBusyIndicator = value;
      }
    }
    #endregion

    private bool InTopLeftCornertBound(Point p)
    {
      // Rectangle.Contains leaves out the right and bottom edges, so this covers points 1 through
      // 16 on each axis.
      Rectangle rc = new Rectangle(1, 1, 16, 16);
      return rc.Contains(p);
    }
    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
      // A double-click in that corner raises CloseButtonClick directly, even while the close
      // button is hidden.
      if (InTopLeftCornertBound(e.Location))
      {
        HandleCloseButtonClick(this, e);
        return;
      }

      bool cap = false;
      // Otherwise TitleDoubleClick fires only over no control or over the title panel, so a
      // double-click on a button is not reported as a title double-click.
      LTControlWithEvents ctrl = base.GetControlMouseOn(e.Location, out cap);
      if (ctrl == null ||
          ctrl as LTTitlePanel != null)
      {
        if (this.TitleDoubleClick != null)
        {
          this.TitleDoubleClick(this, e);
        }
      }
    }

    #region busy indicator

    /// <summary>
    /// Starting saves the current icon, replaces any earlier tick handler so each tick is handled
    /// once, and shows the next frame every 50 ms. CurrIndex is captured by the lambda, so each
    /// start begins at frame 0 and wraps when it reaches the image count.
    /// </summary>
    private void InternalSetBusyIndicator(bool value)
    {
      if (value)
      {
        m_SavedIcon = this.Icon;

        int CurrIndex = 0;
        BusyAnimTimer.Interval = 50;
        BusyAnimTimer.Start();
        if (m_BusyAnimTick != null)
          BusyAnimTimer.Tick -= m_BusyAnimTick;
        m_BusyAnimTick = new EventHandler((object se, EventArgs ea) =>
          {
            // The list is picked on each tick, so changing UseOkBusyIndicator during the animation
            // switches frames without a restart.
            ImageList imList = m_UseOkBusyIndicator == true ? m_BusyOkImageList : m_BusyImageList;
            if (CurrIndex >= imList.Images.Count)
              CurrIndex = 0;

            Icon = (Bitmap)imList.Images[CurrIndex++];
          });
        BusyAnimTimer.Tick += m_BusyAnimTick;
      }
      else
      {
        // Stopping leaves the tick handler attached; the next start replaces it.
        BusyAnimTimer.Stop();
        this.Icon = m_SavedIcon;
      }
    }
    System.Windows.Forms.Timer BusyAnimTimer = new System.Windows.Forms.Timer();
    private EventHandler m_BusyAnimTick;

    #endregion

    #region event handlers
    private void HandleCloseButtonClick(object sender, EventArgs e)
    {
      if (this.CloseButtonClick != null)
      {
        this.CloseButtonClick(this, e);
      }
    }
    private void HandleMaximizeButtonClick(object sender, EventArgs e)
    {
      if (this.MaximizeButtonClick != null)
      {
        this.MaximizeButtonClick(this, e);
      }
    }
    private void HandleDockButtonClick(object sender, EventArgs e)
    {
      if (this.DockButtonClick != null)
      {
        this.DockButtonClick(this, e);
      }
    }
    private void HandleToolButtonClick(object sender, EventArgs e)
    {
      this.ToolsVisible = !this.ToolsVisible;
      if (this.ToolButtonClick != null)
      {
        this.ToolButtonClick(this, e);
      }
    }
    private void HandlePinButtonClick(object sender, EventArgs e)
    {
      this.AutoHide = !this.AutoHide;
      if (this.PinButtonClick != null)
      {
        this.PinButtonClick(this, e);
      }
    }
    private void HandleBackButtonClick(object sender, EventArgs e)
    {
      if (this.BackButtonClick != null)
      {
        this.BackButtonClick(this, EventArgs.Empty);
      }     
    }
    private void HandleForwardButtonClick(object sender, EventArgs e)
    {
      if (this.ForwardButtonClick != null)
      {
        this.ForwardButtonClick(this, EventArgs.Empty);
      }     
    }
    #endregion

    #region skin

    private List<ILTControl> m_NormalList = new List<ILTControl>();
    private List<ILTControl> m_SmallList = new List<ILTControl>();
    private List<ILTControl> m_NavList = new List<ILTControl>();
    private List<ILTControl> m_ExtraList = new List<ILTControl>();
    /// <summary>
    /// Copies colors and the font from four named draw styles. The handler is removed before it is
    /// added, so repeated calls, including those from HandleCurrentSkinChanged, keep one
    /// subscription.
    /// </summary>
    private void ApplySkin()
    {
      DrawStyle style = MziGui.Application.GetDrawStyle("ArticleTitle");
      this.BackColor = style.BackColor;
      this.ForeColor = style.ForeColor;
      this.Font = style.Font;

      DrawStyle inactiveStyle = MziGui.Application.GetDrawStyle("InactiveArticleTitle");
      this.InactiveBackColor = inactiveStyle.BackColor;
      this.InactiveForeColor = inactiveStyle.ForeColor;

      DrawStyle toolTipStyle = MziGui.Application.GetDrawStyle("ArticleToolBar/Tooltip");
      this.ToolTipBackColor = toolTipStyle.BackColor;
      this.ToolTipForeColor = toolTipStyle.ForeColor;

      DrawStyle selectedStyle = MziGui.Application.GetDrawStyle("ArticleToolBar/SelectedIcon");
      this.LightColor = selectedStyle.BackColor;
      this.LightBorderColor = selectedStyle.ForeColor;

      MziGui.Application.CurrentSkinChanged -= new SkinEventHandler(HandleCurrentSkinChanged);
      MziGui.Application.CurrentSkinChanged += new SkinEventHandler(HandleCurrentSkinChanged);
    }
    private void HandleCurrentSkinChanged(object sender, EventArgs e)
    {
      ApplySkin();
    }

    #endregion

    protected override void  Dispose(bool disposing)
    {
      if (disposing)
      {
        // Unsubscribes so skin changes no longer reach this bar, clears the lists, stops the
        // timer, then detaches and disposes every button.
        MziGui.Application.CurrentSkinChanged -= new SkinEventHandler(HandleCurrentSkinChanged);
        m_NormalList.Clear();
        m_SmallList.Clear();
        m_NavList.Clear();
        LTControls.Clear();

        if (BusyAnimTimer != null)
          BusyAnimTimer.Stop();
        BusyAnimTimer = null;

        m_CloseButton.Click -= new EventHandler(this.HandleCloseButtonClick);
        m_CloseButton.Dispose();

        m_MaximizeButton.Click -= new EventHandler(this.HandleMaximizeButtonClick);
        m_MaximizeButton.Dispose();

        m_DockButton.Click -= new EventHandler(this.HandleDockButtonClick);
        m_DockButton.Dispose();

        m_PinButton.Click -= new EventHandler(this.HandlePinButtonClick);
        m_PinButton.Dispose();

        m_ToolButton.Click -= new EventHandler(this.HandleToolButtonClick);
        m_ToolButton.Dispose();

        m_BackButton.Click -= new EventHandler(this.HandleBackButtonClick);
        m_BackButton.Dispose();

        m_ForwardButton.Click -= new EventHandler(this.HandleForwardButtonClick);
        m_ForwardButton.Dispose();
      }

      base.Dispose(disposing);
    }

    public event EventHandler SmallModeChanged;


    /// <summary>
    /// Entering small mode removes from LTControls each normal-list control that is not in
    /// m_SmallList. Leaving it removes and re-adds each normal-list control, so they end up last in
    /// LTControls in list order: tool, pin, dock, maximize, close, minus any that SetJumpoutMode
    /// dropped.
    /// </summary>
    protected override void OnSmallModeChanged()
    {
      foreach (ILTControl ctrl in m_NormalList)
      {
        if (this.SmallMode)
        {
          if (LTControls.Contains(ctrl))
          {
            if (!m_SmallList.Contains(ctrl))
              LTControls.Remove(ctrl);
          }
        }
        else
        {
          if (LTControls.Contains(ctrl))
            LTControls.Remove(ctrl);
          LTControls.Add(ctrl);
        }
      }
      if (this.SmallModeChanged != null)
        this.SmallModeChanged(this, EventArgs.Empty);
    }
  }
}

/*
 * Implements a ToolStrip that saves itself, which records which edge panel of a ToolStripContainer
 * it sits in, where it sits, whether it is visible and how its items are ordered. While the user
 * drags it, HandleBeginDrag records the starting panel and location and clips the cursor to the
 * control panel's screen area. HandleEndDrag then either records an undoable edge change or puts
 * the toolbar back where it was. The Edge getter reads the live parent and falls back to a cached
 * edge when the toolbar is not docked. Properties marked Saveable go through SaveableHelper when
 * saving, loading and, with MziObject, when cloning.
 */
namespace Solvelin.Ace.UI
{
  using System;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.Drawing;
  using System.Xml;
  using System.Windows.Forms;
  using System.Runtime.InteropServices;
  using System.Media;

  using Lanralin;
  using static Lanralin.Windows.Win32;


  [AceObjectImage("Solvelin.Ace.UI.Resources.toolbar.png;Mzi")]
  public class AceToolBar : ToolStrip, IMziObject, ISaveable, ICloneable
  {
    #region imports

    [DllImport("User32.dll", CharSet = CharSet.Auto)]
    public static extern bool GetClientRect(IntPtr hWnd, ref RECT rect);

    [DllImport("user32.dll")]
    public static extern bool ClipCursor(ref RECT lpRect);

    #endregion


    /// <summary>
    /// Panel the toolbar was in when a drag began; it is set in HandleBeginDrag and cleared after
    /// HandleEndDrag has used it.
    /// </summary>
    private ToolStripPanel m_Panel;
    private Point m_SavedLocation = Point.Empty;
    /// <summary>
    /// Location at drag start, used both as the undo command's old location and as the rejoin point
    /// when a drop is rejected.
    /// </summary>
    private Point m_LastLocation;
    private Point m_LayoutLocation = Point.Empty;
    /// <summary>
    /// Visibility the user chose, kept apart from Visible, which also turns false when a parent is
    /// hidden.
    /// </summary>
    private bool m_ToolBarVisible = true;


    private bool m_UserDefined;
    private string m_Id;
    /// <summary>
    /// Cached edge that Edge returns while the toolbar is not inside a ToolStripContainer panel.
    /// </summary>
    private Edge m_Edge = Edge.Top;


    public AceToolBar()
    {
      this.AutoSize = true;

      this.Renderer = new MziToolStripRenderer();

      this.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
      this.Name = Ace.Util.Locale.GetString(@"לא ידוע");
      this.RightToLeft = RightToLeft.No;
      this.BeginDrag += this.HandleBeginDrag;
      this.EndDrag += this.HandleEndDrag;
      this.MouseHover += this.HandleMouseHover;
    }


    /// <summary>
    /// Clears the custom renderer that the constructor set before the base class disposes.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        this.Renderer = null;
      }

      base.Dispose(disposing);
    }


    public override string ToString()
    {
      return this.Name;
    }


    /// <summary>
    /// Moves focus to the page that holds this toolbar when the mouse rests on it, and does nothing
    /// if there is no such page.
    /// </summary>
    void HandleMouseHover(object sender, EventArgs e)
    {
      MziPage page = MziPage.GetPage(this);

      if (page != null)
        page.Focus();
    }



    /// <summary>
    /// Matches Name case-insensitively, or ToString() when Name is empty, and returns the first
    /// match among the top-level items.
    /// </summary>
    private ToolStripItem FindItem(string name)
    {
      //search only in toplevel items
      foreach (ToolStripItem item in this.Items)
      {
        string vname = item.Name;
        if (String.IsNullOrEmpty(vname))
        {
          vname = item.ToString();
        }

        if (String.Equals(name, vname, StringComparison.OrdinalIgnoreCase))
        {
          return item;
        }
      }

      return null;
    }

    /// <summary>
    /// Moves the items named by ToolStripItem children of el to the front, in the order the XML
    /// lists them, and leaves the other items after them in their old order. Example: with items A,
    /// B, C and XML listing C then A, both are removed, leaving B, and are then inserted at 0 and
    /// 1, which gives C, A, B.
    /// </summary>
    public void ArrangeToolItems (XmlElement el)
    {
      List<ToolStripItem> items = new List<ToolStripItem>(this.Items.Count);

      for (int childIndex = 0; childIndex < el.ChildNodes.Count; childIndex++)
      {
        XmlElement child = el.ChildNodes[childIndex] as XmlElement;
        if (child == null)
        {
          continue;
        }

        if (child.Name != "ToolStripItem")
        {
          string.Format("Error in {0}, in {1} {2}, 'ToolStripItem' expected instead of '{3}'", ToolBarsManager.ToolbarsLayoutFilename, el.Name, el.GetAttribute("name"), child.Name);
          continue;
        }

        // A name written in quotes, such as "Save", has its outer quotes removed before the
        // lookup.
        string toolStripItemName = child.InnerText;
        if (toolStripItemName.StartsWith("\"") && toolStripItemName.EndsWith("\""))
        {
          toolStripItemName = toolStripItemName.Substring(1, toolStripItemName.Length - 2);
        }

        // A name listed twice is moved only once, because the item is no longer in Items on the
        // second lookup.
        ToolStripItem it = FindItem(toolStripItemName);
        if (it != null)
        {
          Items.Remove(it);
          items.Add(it);

          continue;
        }
      }

      // Inserting at increasing indices keeps the XML order ahead of every item that was not
      // listed.
      for (int i = 0; i < items.Count; i++) Items.Insert(i, items[i]);
    }


    private void HandleBeginDrag(object sender, System.EventArgs e)
    {
      // If the toolbar is not in a ToolStripPanel, m_Panel stays null and HandleEndDrag will only
      // release the cursor.
      this.m_Panel = this.Parent as ToolStripPanel;
      if (this.m_Panel == null)
      {
        return;
      }

      this.m_LastLocation = this.Location;

      MziControlPanel mzicontrolPanel = MziControlPanel.GetMziControlPanel(this.m_Panel);
      if (mzicontrolPanel == null)
      {
        return;
      }

      Rectangle mzicontrolPanelScreenRectangle = mzicontrolPanel.RectangleToScreen(mzicontrolPanel.ClientRectangle);

      RECT rect = new RECT();
      rect.left = mzicontrolPanelScreenRectangle.Left;
      rect.top = mzicontrolPanelScreenRectangle.Top;
      rect.bottom = mzicontrolPanelScreenRectangle.Bottom;
      rect.right = mzicontrolPanelScreenRectangle.Right;
      // Win32 ClipCursor keeps the pointer inside this screen rectangle until Cursor.Clip is reset
      // in HandleEndDrag.
      ClipCursor(ref rect);
    }


    private void HandleEndDrag(object sender, System.EventArgs e)
    {
      // Releases the cursor limit set in
      // HandleBeginDrag. This runs before the early returns so the cursor is never left clipped.
      System.Windows.Forms.Cursor.Clip = Rectangle.Empty;

      if (this.Parent == null || this.m_Panel == null)
      {
        return;
      }

      Control p;
      ToolStripContainer tsc;

      p = this.Parent;
      tsc = this.m_Panel.Parent as ToolStripContainer;

      if (tsc == null)
        return;

      // A drop onto any of the four edge panels of the original container is accepted.
      if (p == tsc.TopToolStripPanel || p == tsc.LeftToolStripPanel || p == tsc.RightToolStripPanel || p == tsc.BottomToolStripPanel)
      {
        // Old edge comes from the starting panel, new edge from the current parent through Edge.
        var command = new ChangeToolStripEdgeCommand(this, EdgeFromPanel(this.m_Panel), this.m_LastLocation, this.Edge, this.Location);
        MziGui.Application.AceCommandManager.AddToUndoList(command, false);
        MziGui.Dirty = true;
        this.m_Panel = null;

        return;
      }
      
      // Any other drop target gives an audible warning, and the toolbar rejoins its starting panel
      // at its starting location.
      SystemSounds.Exclamation.Play();
      
      this.m_Panel.Join(this, this.m_LastLocation);
      this.m_Panel = null;
    }

    #region properties

    [GlobalizedCategory(@"Properties")]
    [GlobalizedDisplayName(@"מיקום")]
    [Saveable]
    public Point ToolBarLocation
    {
      get { return this.Location; }

      // Raises PropertyChanged only when the location actually changes.
      set
      {
        if (value == this.Location)
          return;

        this.Location = value;
        OnPropertyChanged();
      }
    }


    /// <summary>
    /// Caches the current live edge so that Edge still reports it after the toolbar leaves its
    /// panel.
    /// </summary>
    internal void UpdateLocation()
    {
      this.m_Edge = this.Edge;
    }


    /// <summary>
    /// Used to save the location temporarily, 
    /// before changing it to a new location
    /// This used when processing a command change
    /// </summary>
    public void SaveLocation()
    {
      this.m_SavedLocation = this.Location;
    }



    /// <summary>
    /// Without an earlier SaveLocation call, this moves the toolbar to Point.Empty.
    /// </summary>
    public void RestoreLocation()
    {
      this.Location = this.m_SavedLocation;
    }



    /// <summary>
    /// Location set from the position that is loaded from the layout.
    /// To apply this position use SetLayoutLocation
    /// </summary>
    public Point LayoutLocation
    {
      get { return m_LayoutLocation; }
      set { m_LayoutLocation = value; }
    }


    /// <summary>
    /// A layout location of Point.Empty counts as unset, so a stored (0,0) is never applied.
    /// </summary>
    public void SetLayoutLocation()
    {
      if (!this.LayoutLocation.IsEmpty)
      {
        this.Location = this.LayoutLocation;
      }
    }


    [GlobalizedCategory(@"Properties")]
    [GlobalizedDisplayName(@"שם")]
    [Saveable]
    public new string Name
    {
      get
      {
        return base.Name;
      }

      set
      {
        if (value == this.Name)
        {
          return;
        }

        base.Name = value;
      }
    }


    [GlobalizedCategory(@"Properties")]
    [GlobalizedDisplayName(@"נראה לעין")]
    [Saveable]
    [DefaultValue(true)]
    public bool ToolBarVisible
    {
      get
      {
        return m_ToolBarVisible;
      }

      // Sets Visible and the backing field together, then raises PropertyChanged and
      // VisibleChanged.
      set
      {
        if (value == this.ToolBarVisible)
          return;

        this.Visible = value;
        this.m_ToolBarVisible = value;
        OnPropertyChanged();
        OnVisibleChanged();
      }
    }


    /// <summary>
    /// Maps an edge to the container's matching panel; any value outside the four edges throws.
    /// </summary>
    internal static ToolStripPanel InternalPanelFromEdge(ToolStripContainer toolStripContainer, Edge edge)
    {
      switch (edge)
      {
        case Edge.Left:
          return toolStripContainer.LeftToolStripPanel;
        case Edge.Right:
          return toolStripContainer.RightToolStripPanel;
        case Edge.Top:
          return toolStripContainer.TopToolStripPanel;
        case Edge.Bottom:
          return toolStripContainer.BottomToolStripPanel;
        default:
          throw new AceException("Unexpected. Code should never reach this point");
      }
    }


    /// <summary>
    /// Returns null when the toolbar is not in a panel, and throws when its panel is not inside a
    /// ToolStripContainer.
    /// </summary>
    public ToolStripPanel PanelFromEdge(Edge edge)
    {
      var currentPanel = this.Parent as ToolStripPanel;
      if (currentPanel == null)
      {
        return null;
      }

      var toolStripContainer = currentPanel.Parent as ToolStripContainer;
      if (toolStripContainer == null)
      {
        throw new AceException("toolStripPanel does not have a parent.");
      }

      return InternalPanelFromEdge(toolStripContainer, edge);
    }


    /// <summary>
    /// Reverse of InternalPanelFromEdge; it throws when the panel has no container parent or is not
    /// one of the container's four edge panels.
    /// </summary>
    public static Edge EdgeFromPanel(ToolStripPanel toolStripPanel)
    {
      var toolStripContainer = toolStripPanel.Parent as ToolStripContainer;
      if (toolStripContainer == null)
      {
        throw new AceException("toolStripPanel does not have a parent.");
      }

      if (toolStripPanel == toolStripContainer.TopToolStripPanel)
      {
        return Edge.Top;
      }
      if (toolStripPanel == toolStripContainer.LeftToolStripPanel)
      {
        return Edge.Left;
      }
      if (toolStripPanel == toolStripContainer.BottomToolStripPanel)
      {
        return Edge.Bottom;
      }
      if (toolStripPanel == toolStripContainer.RightToolStripPanel)
      {
        return Edge.Right;
      }

      throw new AceException("Unexpected. Code should never reach this point");
    }


    /// <summary>
    /// UserDefined אם המציין שהסרגלי כלים הוא מוגדר ע"י המשתמש
    /// </summary>
    public bool UserDefined
    {
      get { return this.m_UserDefined; }
      internal set { this.m_UserDefined = value; }
    }


    [GlobalizedCategory(@"Properties")]
    [GlobalizedDisplayName(@"צמוד לצד")]
    [Saveable]
    [DefaultValue(Edge.Top)]
    public Edge Edge
    {
      // The getter reflects the real parent panel when the toolbar is docked, so the cached value
      // matters only while it is undocked.
      get
      {
        ToolStripPanel toolStripPanel = this.Parent as ToolStripPanel;
        if (toolStripPanel == null)
        {
          return this.m_Edge;
        }

        ToolStripContainer toolStripContainer = toolStripPanel.Parent as ToolStripContainer;

        if (toolStripContainer == null)
        {
          return this.m_Edge;
        }

        if (toolStripPanel == toolStripContainer.TopToolStripPanel)
        {
          return Edge.Top;
        }
        if (toolStripPanel == toolStripContainer.LeftToolStripPanel)
        {
          return Edge.Left;
        }
        if (toolStripPanel == toolStripContainer.RightToolStripPanel)
        {
          return Edge.Right;
        }
        if (toolStripPanel == toolStripContainer.BottomToolStripPanel)
        {
          return Edge.Bottom;
        }

        throw new AceException("Unexpected. Code should never reach this point");
      }

      // The setter only updates the cache and does not move the toolbar; a value equal to the live
      // edge is ignored.
      set
      {
        if (value == this.Edge)
          return;

        this.m_Edge = value;
      }
    }


    #endregion


    internal void SetDisplayStyle(ToolStripItemDisplayStyle displayStyle)
    {
      foreach (ToolStripItem toolStripItem in this.Items)
      {
        toolStripItem.DisplayStyle = displayStyle;
      }
    }



    #region IMziObject Members

    /// <summary>
    /// Generated lazily from the type's full name and the hash code, then cached; for example, a
    /// hash code of 42 gives "Solvelin.Ace.UI.AceToolBar.42".
    /// </summary>
    public string Id
    {
      get
      {
        if (String.IsNullOrEmpty(this.m_Id))
        {
          this.m_Id = String.Format(@"{0}.{1}", this.GetType().FullName, this.GetHashCode());
        }
        return this.m_Id;
      }
      protected internal set { this.m_Id = value; }
    }


    public virtual event EventHandler PropertyChanged;
    public virtual event EventHandler VisibleChanged;
    public event EventHandler Serializing;


    protected void OnPropertyChanged()
    {
      if (this.PropertyChanged != null)
        this.PropertyChanged(this, EventArgs.Empty);
    }


    protected void OnVisibleChanged()
    {
      if (this.VisibleChanged != null)
        this.VisibleChanged(this, EventArgs.Empty);
    }


    #endregion


    #region ICommandUser Members

    public virtual List<ICommand> GetCurrentCommands(object caller)
    {
      return null;
    }

    #endregion

    #region IHelpCaptionable Members

    /// <summary>
    /// The getter adds a fixed prefix to Name; any value assigned is discarded.
    /// </summary>
    public string Caption
    {
      get { return "סרגל כלים " + this.Name; }
      set { }
    }

    #endregion



    #region ISaveable

    public bool DoSave
    {
      get { return true; }
    }


    /// <summary>
    /// Delegates serialization to a SaveableHelper built around this toolbar.
    /// </summary>
    public XmlElement GetXmlElement(XmlDocument doc, SaveableOption saveableOption)
    {
      return new SaveableHelper(this).GetXmlElement(doc);
    }

    public XmlElement GetXmlElement(XmlDocument doc)
    {
      return this.GetXmlElement(doc, SaveableOption.Default);
    }


    /// <summary>
    /// Serializing is raised before any property is loaded, so handlers still see the values from
    /// before the load.
    /// </summary>
    public void LoadFromElement(XmlElement xmlElement)
    {
      SaveableHelper oa = new SaveableHelper(this);

      if (this.Serializing != null)
        this.Serializing(this, EventArgs.Empty);

      oa.LoadProperties(xmlElement);
    }

    #endregion

    #region ICloneable Members

    /// <summary>
    /// Returns a deep copy made by MziObject.DeepCopy.
    /// </summary>
    public object Clone()
    {
      return MziObject.DeepCopy(this);
    }

    #endregion

  }
}

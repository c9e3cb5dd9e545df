/*
 * Keeps a tab strip in step with the tabs of an IMultiTabMziControl, and ends the strip with an
 * extra "+" tab that adds a new tab when selected. Sync runs both ways. Selection and reordering
 * in the strip are written back to the control, and the control's SelectedIndexChanged, TabAdded
 * and TabRemoved events update the strip. Each tab's data object carries a PropertyChanged handler
 * that copies captions into the strip. BuildTabControl, TabRemoved and Dispose must detach that
 * handler again so that no tab holds it twice. AdjustPanelWidth reports the strip's thickness to
 * the content panel, and the class also handles drops onto the "+" tab and a per-tab context menu.
 */
namespace Solvelin.Ace.UI
{
   using System;
   using System.Windows.Forms;
   using System.Drawing;
   using System.Collections.Generic;
   using Infragistics.Win.UltraWinTabControl;
   using Solvelin.Ace.Util;
   using System.Reflection;
   using Lanralin;

   /// <summary>
   /// A control that used by the TabControl to show and manipulate tabs
   /// </summary>
   public class UltraTabSelectionControl: StdTabControl
   {
      /// <summary>
      /// Exact parameter types used to find the AddTab(bool, FieldList, string) and
      /// AddTabs(NamedFieldListCollection) methods by reflection in HandleDragDrop; they must match
      /// those signatures.
      /// </summary>
      static readonly Type[] addTabParameters, addTabsParameters;
      /// <summary>
      /// Shared by every instance; image 0 is the hot-track image of the "+" tab.
      /// </summary>
      static ImageList TabImageList;
      MTContentPanel m_ContentPanel;
      IMultiTabMziControl m_MziControl;
      PropertyInfo m_PropertyInfo;
      /// <summary>
      /// Filled by SetFromDrawStyles; while menuDs is null, the context menu items keep their
      /// default look.
      /// </summary>
      private DrawStyle menuDs = null;
      private DrawStyle menuCheckDs = null;
      private DrawStyle menuSelectedDs = null;
      private DrawStyle menuBorderDs = null;

      /// <summary>
      /// Used as a data format key: HandleDragDrop asks the dropped data for this type.
      /// </summary>
      public class NamedFieldListCollection : List<object>
      {
      }

      public class FieldList : List<object>
      {
      }

      /// <summary>
      /// The two parameter arrays must be ready before any drop is handled, so they are built once
      /// here together with the shared image list.
      /// </summary>
      static UltraTabSelectionControl()
      {
         addTabParameters = new Type[] { typeof(bool), typeof(FieldList), typeof(string) };
         addTabsParameters = new Type[] { typeof(NamedFieldListCollection) };
         TabImageList = new ImageList();
         TabImageList.Images.Add(ImageLoader.GetImageFromString("Solvelin.Ace.UI.Resources.newtab.png;Mzi"));
      }

      /// <summary>
      /// Constructor
      /// </summary>
      public UltraTabSelectionControl(IMultiTabMziControl c, MTContentPanel contentPanel)
      {
         TabMoved += new TabMovedEventHandler(UltraTabSelectionControl_TabMoved);
         this.ViewStyle = Infragistics.Win.UltraWinTabControl.ViewStyle.Office2007;
         this.Style = Infragistics.Win.UltraWinTabControl.UltraTabControlStyle.Excel;
         this.InterTabSpacing = 3;
         this.AllowTabMoving = true;
         m_ContentPanel = contentPanel;
         m_MziControl = c;
         m_PropertyInfo = c.GetType().GetProperty("SelectedIndex");
         SelectedTabChanged += new SelectedTabChangedEventHandler(UltraTabSelectionControl_SelectedTabChanged);
         // These four subscriptions are removed again in Dispose.
         m_MziControl.SelectedIndexChanged += new EventHandler(m_MziControl_SelectedIndexChanged);
         m_MziControl.TabAdded += new TabChangeEventHandler(m_MziControl_TabAdded);
         m_MziControl.TabRemoved += new TabChangeEventHandler(m_MziControl_TabRemoved);
         m_MziControl.LockedChanged += new EventHandler(m_MziControl_LockedChanged);
         ImageList = TabImageList;
         TabOrientation = Infragistics.Win.UltraWinTabs.TabOrientation.BottomRight;
         // Runs after m_MziControl, the image list and orientation are set, because it reads the
         // control's tabs and selection.
         BuildTabControl();
         ShowToolTips = true;
         AllowDrop = true;
         DragDrop += new DragEventHandler(HandleDragDrop);
         DragOver += new DragEventHandler(HandleDragOver);
         VisibleChanged += new EventHandler(UltraTabSelectionControl_VisibleChanged);
         // The menu starts empty; ContextMenuStrip_Opening refills it each time it opens.
         ContextMenuStrip = new ContextMenuStripExt();
         this.ContextMenuStrip.RightToLeft = RightToLeft.Yes;
         this.ContextMenuStrip.Opening += new System.ComponentModel.CancelEventHandler(ContextMenuStrip_Opening);
      }

      /// <summary>
      /// After the base styling, fetches the four menu draw styles from the application and gives
      /// the context menu a renderer built from them.
      /// </summary>
      public override void SetFromDrawStyles(string name)
      {
         base.SetFromDrawStyles(name);
         IApplication app = MziGui.Application;
         this.menuDs = app.GetMenuDrawStyle("");
         this.menuCheckDs = app.GetMenuDrawStyle("Checked");
         this.menuSelectedDs = app.GetMenuDrawStyle("Selected");
         this.menuBorderDs = app.GetMenuDrawStyle("Border");
         this.ContextMenuStrip.Renderer = new MenuToolStripRenderer(this.menuCheckDs, this.menuSelectedDs, this.menuDs, this.menuBorderDs);
      }

      /// <summary>
      /// Unsubscribes with new delegates, which compare equal to the ones added because they share
      /// target and method. The fields are nulled even when disposing is false, and
      /// AdjustPanelWidth checks m_MziControl for null.
      /// </summary>
      protected override void Dispose(bool disposing)
      {
         if (disposing && m_MziControl != null)
         {
            m_MziControl.SelectedIndexChanged -= new EventHandler(m_MziControl_SelectedIndexChanged);
            m_MziControl.TabAdded -= new TabChangeEventHandler(m_MziControl_TabAdded);
            m_MziControl.TabRemoved -= new TabChangeEventHandler(m_MziControl_TabRemoved);
            m_MziControl.LockedChanged -= new EventHandler(m_MziControl_LockedChanged);
            if (m_MziControl.TabsData != null)
               for (int i = 0; i < m_MziControl.TabsData.Count; i++)
                  m_MziControl.TabsData[i].PropertyChanged -= new EventHandler(TabData_PropertyChanged);
         }
         m_MziControl = null;
         m_ContentPanel = null;
         base.Dispose(disposing);
      }

      void m_MziControl_LockedChanged(object sender, EventArgs e)
      {
         // A locked control allows neither reordering tabs nor dropping onto the strip.
         AllowTabMoving = AllowDrop = !m_MziControl.Locked;
      }

      /// <summary>
      /// Returns false here, so both drag handlers do nothing unless a derived class accepts the
      /// data.
      /// </summary>
      public virtual bool CanAcceptDragDrop(IDataObject data)
      {
         return false;
      }

      /// <summary>
      /// Accepts a drag only over the "+" tab. For example, with three data tabs the strip has
      /// TabCount 4, and only index 3 can show the Move effect.
      /// </summary>
      private void HandleDragOver(object sender, DragEventArgs e)
      {
         Point controlPoint = PointToClient(new Point(e.X, e.Y));
         UltraTab tab = this.TabFromPoint(controlPoint);
         e.Effect = DragDropEffects.None;
         if (tab == null)
            return;
         if (tab.Index != this.TabCount - 1) // We can only accept drop on the last tab
            return;
         IDataObject data = e.Data;
         if (!this.CanAcceptDragDrop(data))
            return;
         e.Effect = DragDropEffects.Move;
      }

      /// <summary>
      /// Does not check the drop position again; it relies on HandleDragOver having allowed Move
      /// only over the "+" tab.
      /// </summary>
      private void HandleDragDrop(object sender, DragEventArgs e)
      {
         IDataObject data = e.Data;
         if (!CanAcceptDragDrop(data))
            return;
         // The target is the only view of the parent article, or the article's selected view when
         // there are several.
         MziControlViewCollection views = MziArticle.GetArticle(this.Parent).ControlViewCollection;
         IMziControl mc = null;
         if (views.Count == 1)
            mc = views[0].MziControl;
         else
            mc = views.SelectedView.MziControl;
         // A non-empty NamedFieldListCollection takes priority and goes to AddTabs; a non-empty
         // FieldList is only tried when no such collection is present.
         NamedFieldListCollection nfl = data.GetData(typeof(NamedFieldListCollection)) as NamedFieldListCollection;
         if (nfl != null && nfl.Count > 0)
         {
            mc.GetType().GetMethod("AddTabs", addTabsParameters).Invoke(mc, new object[] { nfl });
            return;
         }
         FieldList fl = data.GetData(typeof(FieldList)) as FieldList;
         if (fl != null && fl.Count > 0)
         {
            mc.GetType().GetMethod("AddTab", addTabParameters).Invoke(mc, new object[] { true, fl, "" });
            return;
         }
      }


      /// <summary>
      /// Cancels the menu when the mouse is not over a visible data tab. Otherwise it selects that
      /// tab first and fills the menu with commands for it.
      /// </summary>
      void ContextMenuStrip_Opening(object sender, System.ComponentModel.CancelEventArgs e)
      {
         e.Cancel = false;
         Point controlPoint = PointToClient(Control.MousePosition);
         UltraTab tab = this.TabFromPoint(controlPoint);
         if (tab == null)
         {
            e.Cancel = true;
            return;
         }
         int index = tab.VisibleIndex;
         if (index < 0)
         {
            e.Cancel = true;
            return;
         }
         ContextMenuStrip cms = this.ContextMenuStrip;
         // Cleared before the "+" check, so an old menu never shows on the "+" tab.
         cms.Items.Clear();

         if (index == TabCount - 1) // Last tab "+"
         {
            e.Cancel = true;
            return;
         }
         string tabText = m_MziControl.TabsData[index].Caption;
         if (m_MziControl.TabCount > 0)
         {
            this.SelectedIndex = tab.Index;
            // Rename, delete and paste are disabled while the control is locked, and paste also
            // needs CanPasteTab. Copy stays enabled.
            RenameObjectCommand rc = new RenameObjectCommand(m_MziControl.TabsData[index], "Caption", null, "שנה שם");
            rc.Image = Solvelin.Ace.Util.ImageLoader.Load("edit.png");
            rc.Enabled = !m_MziControl.Locked;
            cms.Items.Add(new CommandToolStripMenuItem(rc));

            // The visible index is passed as the tab's position in the control's data.
            AceSimpleCommand cDelTab = new AceSimpleCommand(string.Format("{0} {1}", "מחק לשונית", tabText), "delete.png", m_MziControl, "RemoveTab", new object[] { index });
            cDelTab.Enabled = !m_MziControl.Locked;
            cms.Items.Add(new CommandToolStripMenuItem(cDelTab));

            AceSimpleCommand cCopyTab = new AceSimpleCommand(string.Format("{0} {1}", "העתק לשונית", tabText), "copy.png", m_MziControl, "CopyTab", new object[] { index });
            cms.Items.Add(new CommandToolStripMenuItem(cCopyTab));

            AceSimpleCommand cPasteTab = new AceSimpleCommand("הדבק לשונית", "paste.png", m_MziControl, "PasteTab", new object[] { index });
            cPasteTab.Enabled = (!m_MziControl.Locked && m_MziControl.CanPasteTab());
            cms.Items.Add(new CommandToolStripMenuItem(cPasteTab));
         }

         ShowStyleEditorCommand cTabProps = new ShowStyleEditorCommand(MziGui.Application.AceBar, "סגנון לשוניות");
         cTabProps.Image = Solvelin.Ace.Util.ImageLoader.Load("skin.png");
         cms.Items.Add(new CommandToolStripMenuItem(cTabProps));

         ShowPropertiesCommand cProps = new ShowPropertiesCommand ("מאפייני לשונית " + tabText, m_MziControl.TabsData[index]);
         cProps.Image = Solvelin.Ace.Util.ImageLoader.Load("viewObjects.png");
         cms.Items.Add(new CommandToolStripMenuItem(cProps));

         cms.Width += 1; // Ensure no shadow

         // The items are styled only after SetFromDrawStyles has run.
         if (this.menuDs == null)
            return;
         foreach (ToolStripItem item in cms.Items)
         {
            item.ImageScaling = ToolStripItemImageScaling.None;
            item.BackColor = this.menuDs.BackColor;
            item.ForeColor = this.menuDs.ForeColor;
            item.Font = this.menuDs.Font;
         }
      }

      void UltraTabSelectionControl_VisibleChanged(object sender, EventArgs e)
      {
         // AdjustPanelWidth does nothing before the control is created, so the width is measured
         // again whenever the strip becomes visible.
         if (this.Visible)
            AdjustPanelWidth();
      }

      /// <summary>
      /// Ignores the change when there is no new tab or no previous selection. Choosing the "+" tab
      /// asks the control for a new tab, unless it is locked. Choosing any other tab passes its
      /// visible index to the control.
      /// </summary>
      void UltraTabSelectionControl_SelectedTabChanged(object sender, SelectedTabChangedEventArgs e)
      {
         if (e.Tab == null)
            return;
         if (e.PreviousSelectedTab == null)
            return;
         int index = e.Tab.VisibleIndex;
         if (index < 0)
            return; // not-visible tab
         if (index == this.Tabs.Count - 1) // the "+" tab was selected - add a new tab
         {
            if (!m_MziControl.Locked)
               m_MziControl.AddTab(true, null, null);
         }
         else
         {
            m_MziControl.SelectedIndex = index;
         }
      }

      void m_MziControl_SelectedIndexChanged(object sender, EventArgs e)
      {
         // The change can raise SelectedTabChanged, which sets the same index back on the control.
         this.SelectedIndex = m_MziControl.SelectedIndex;
      }

      /// <summary>
      /// Removes the strip tab at the same index and keeps the selection on a data tab. For
      /// example, with four data tabs plus "+", one removal leaves 4 strip tabs. If the control had
      /// index 3 selected, both sides move to Tabs.Count - 2 = 2.
      /// </summary>
      void m_MziControl_TabRemoved(object sender, TabChangeEventArgs e)
      {
         e.TabData.PropertyChanged -= new EventHandler(TabData_PropertyChanged);
         this.Tabs.RemoveAt(e.TabIndex);
         if (m_MziControl.SelectedIndex > this.Tabs.Count - 2)
         {
            this.SelectedIndex = this.Tabs.Count - 2;
            m_MziControl.SelectedIndex = this.SelectedIndex;
         }
         else
            this.SelectedIndex = m_MziControl.SelectedIndex;
         AdjustPanelWidth();
      }

      /// <summary>
      /// The position is capped so the new tab always lands before "+". For example, with 2 data
      /// tabs the strip has 3 tabs, and TabIndex 5 becomes pos 2. Reading Handle forces the window
      /// to be created before inserting.
      /// </summary>
      void m_MziControl_TabAdded(object sender, TabChangeEventArgs e)
      {
         int pos = Math.Min(e.TabIndex, this.Tabs.Count - 1);
         IntPtr handle = this.Handle; // Create handle, thus a smooth appearance
         this.InsertTab(e.TabData, pos);
         // The control's selection is copied only when it points at a data tab.
         if (m_MziControl.SelectedIndex < this.Tabs.Count - 1)
            this.SelectedIndex = m_MziControl.SelectedIndex;
         AdjustPanelWidth();
      }

      /// <summary>
      /// The control's selected index is taken as the moved tab's old position. Selection is
      /// cleared on both sides before the data list is reordered, then the strip is rebuilt from
      /// the data and the selection restored.
      /// </summary>
      void UltraTabSelectionControl_TabMoved(object sender, TabMovedEventArgs e)
      {
         if (m_MziControl.Locked)
            return;
         int oldIndex = m_MziControl.SelectedIndex;
         this.SelectedTab = null;
         m_MziControl.TabsData.SelectedTabData = null;
         m_MziControl.TabsData.SelectedIndex = -1;
         int newIndex = e.Tab.VisibleIndex;
         // For example, with three data tabs, a drop at visible index 3 lands on the "+" slot and
         // becomes index 2.
         if (newIndex == m_MziControl.TabsData.Count) // Meaning drop on the plus sign tabs at the end
            newIndex--;
         if (newIndex < 0 || newIndex  >= m_MziControl.TabsData.Count)
            throw new AceException("Tab move - out of range ({0} out of {1})", newIndex, m_MziControl.TabsData.Count);
         // Arrange the tabs
         MziControlTabData movedObj = m_MziControl.TabsData[oldIndex];
         m_MziControl.TabsData.RemoveAt(oldIndex);
         m_MziControl.TabsData.Insert(newIndex, movedObj);
         // Select the new pos
         BuildTabControl();
         this.SelectedTab = e.Tab;
         m_MziControl.TabsData.SelectedIndex = newIndex;
         m_MziControl.TabsData.SelectedTabData = m_MziControl.TabsData[newIndex];
      }

      /// <summary>
      /// Returns the first tab whose text matches exactly, or null.
      /// </summary>
      UltraTab GetTab(string text)
      {
         foreach (UltraTab tab in this.Tabs)
            if (tab.Text == text)
               return tab;
         return null;
      }

      /// <summary>
      /// A negative index appends. Each call subscribes the tab data's PropertyChanged, so callers
      /// must detach it before adding the same data again.
      /// </summary>
      void InsertTab(MziControlTabData tabData, int index)
      {
         if (index >= 0)
            this.Tabs.Insert(index, "", tabData.Caption);
         else
            this.Tabs.Add("", tabData.Caption);
         tabData.PropertyChanged += new EventHandler(TabData_PropertyChanged);
      }

      void AddTab(MziControlTabData tabData)
      {
         this.InsertTab(tabData, -1);
      }

      /// <summary>
      /// Rebuilds the strip from the control's data: all data tabs, then the "+" tab, then the
      /// control's selection. When TabsData is null, the strip stays empty without a "+" tab.
      /// </summary>
      public void BuildTabControl()
      {
         this.Tabs.Clear();
         if (m_MziControl.TabsData == null)
            return;
         // Handlers are detached first, so the AddTab calls below leave exactly one subscription
         // per tab.
         for (int i = 0; i < m_MziControl.TabsData.Count; i++)
            m_MziControl.TabsData[i].PropertyChanged -= new EventHandler(TabData_PropertyChanged);
         for (int i = 0; i < m_MziControl.TabsData.Count; i++)
            AddTab(m_MziControl.TabsData[i]);
         UltraTab plusTab = new UltraTab();
         plusTab.ToolTipText = "לשונית חדשה";
         plusTab.HotTrackAppearance.Image = 0;
         this.Tabs.Add(plusTab);
         this.SelectedIndex = m_MziControl.SelectedIndex;
         AdjustPanelWidth();
      }
            
      /// <summary>
      /// Ignores the sender and compares every caption by position, rewriting only the texts that
      /// differ.
      /// </summary>
      void TabData_PropertyChanged(object sender, EventArgs e)
      {
         for (int i = 0; i < m_MziControl.TabCount; i++)
            if (this.Tabs[i].Text != m_MziControl.TabsData[i].Caption)
               this.Tabs[i].Text = m_MziControl.TabsData[i].Caption;
      }

      /// <summary>
      /// Stops when the control is not created, is disposed, or has been detached by Dispose. With
      /// orientation None the tabs panel gets width 0.
      /// </summary>
      internal void AdjustPanelWidth()
      {
         if (!this.Created || this.IsDisposed)
            return;
         if (m_MziControl == null)
            return;
         if (m_MziControl.Orientation == MultiTabMziControlOrientation.None)
         {
            m_ContentPanel.SetTabsPanelWidth(0);
            return;
         }
         Size s = this.Size;
         Size pS = this.TabPageSize;
         // The orientation value is cast directly, so the two enums are expected to share numeric
         // values.
         this.TabOrientation = (Infragistics.Win.UltraWinTabs.TabOrientation)m_MziControl.Orientation;
         // The thickness of the tab area is the larger gap between control size and page size. For
         // example, size 300x200 with page 300x176 gives 24, and size 200x300 with page 170x300
         // gives 30.
         int newW = Math.Max(s.Height - pS.Height, s.Width - pS.Width);
         m_ContentPanel.SetTabsPanelWidth(newW);
      }
   }
}

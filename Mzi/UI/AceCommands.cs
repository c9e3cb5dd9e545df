/*
 * Undoable layout commands: adding controls, drawn panels, pages, windows and zones, removing
 * them, splitting panels, and opening property and style editors. Most are BasicCommand subclasses
 * that take what they need in the constructor. Execute stores the object it creates or removes in
 * a field, so UnExecute can reverse it and a later Execute can reuse the same object instead of
 * building a new one. The commands work through the Internal* methods of panels, notebooks and
 * zones, and several set the application's Dirty flag themselves.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using Solvelin.Ace.Util;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// Puts a control into a splitter panel. The source can be a control description, an object
    /// template or an existing IMziControl. The actual control is resolved on the first Execute
    /// that succeeds and is then kept, so redo adds the same instance again.
    /// </summary>
    public class NewControlCommand : BasicCommand
    {
        MziSplitterPanel m_MziSplitterPanel;
        IMziControl m_MziControl;
        /// <summary>
        /// Holds an MziControlDescription, an MziObjectTemplate or an IMziControl; its type decides
        /// how Execute gets m_MziControl.
        /// </summary>
        object m_Source;

        public object Source
        {
            get { return m_Source; }
        }

        public NewControlCommand(MziSplitterPanel aceSplitterPanel, MziControlDescription aceControlDescription)
        {
            Caption = aceControlDescription.Name;
            Image = aceControlDescription.Image;
            m_MziSplitterPanel = aceSplitterPanel;
            m_Source = aceControlDescription;
        }
        
        public NewControlCommand(MziSplitterPanel aceSplitterPanel, MziControlDescription aceControlDescription, string caption)
        {
            Caption = caption;
            Image = aceControlDescription.Image;
            m_MziSplitterPanel = aceSplitterPanel;
            m_Source = aceControlDescription;
        }



        /// <summary>
        /// A null template throws. A template with no ObjectType, or one whose type is not a
        /// control, leaves m_Source null, so Execute later logs and adds nothing. Caption and panel
        /// are set only when the template is accepted.
        /// </summary>
        public NewControlCommand(MziSplitterPanel aceSplitterPanel, MziObjectTemplate template)
        {
            if (template == null)
            {
                throw new AceNullParameterException("template");
            }
            if (template.ObjectType == null)
            {
                return;
            }
            if (!AceControlsManager.IsMziControl(template.ObjectType))
            {
                Lanralin.Logger.WriteInfo("NewControlCommand. {0} is not a control", template.ObjectType.FullName);
                return;
            }
            Caption = template.Name;
            m_MziSplitterPanel = aceSplitterPanel;
            m_Source = template;
        }

        /// <summary>
        /// No caption or image is set when wrapping an existing control.
        /// </summary>
        public NewControlCommand(MziSplitterPanel aceSplitterPanel, IMziControl aceControl)
        {
            m_MziSplitterPanel = aceSplitterPanel;
            m_Source = aceControl;
        }


        public override void Execute()
        {
            // Uses the panel stored at construction and no drag data.
            Execute(null, null);
        }

        /// <summary>
        /// A non-null panel replaces the stored one and is kept for UnExecute. Non-null data is
        /// replayed to the new control as a drop.
        /// </summary>
        public void Execute(MziSplitterPanel aceSplitterPanel, System.Windows.Forms.IDataObject data)
        {
            if (m_MziControl == null)
            {
                if (m_Source == null)
                {
                    Lanralin.Logger.WriteInfo("m_Source is null, no new control will be added");
                    return;
                }
                // Each cast is tried in turn, so a source matching more than one type ends up with
                // the last match.
                IMziControl aceControl = m_Source as IMziControl;
                if (aceControl != null)
                {
                    m_MziControl = aceControl;
                }
                MziControlDescription aceControlDescription = m_Source as MziControlDescription;
                if (aceControlDescription != null)
                {
                    m_MziControl = aceControlDescription.CreateControl();
                }
                MziObjectTemplate template = m_Source as MziObjectTemplate;
                if (template != null)
                {
                    // CreateInstance gets null, and its result is cast. A result that is not a
                    // control leaves m_MziControl null, which the check below catches.
                    m_MziControl = template.CreateInstance(null) as IMziControl;
                }
                // Reached only when the source gave no control. m_MziControl stays null, so the
                // next Execute tries again.
                if (m_MziControl == null)
                {
                    Lanralin.Logger.WriteInfo("m_MziControl is null, no new control will be added");
                    return;
                }
            }
            if (aceSplitterPanel != null)
            {
                m_MziSplitterPanel = aceSplitterPanel;
            }
            if (m_MziSplitterPanel == null)
            {
                Lanralin.Logger.WriteInfo("Cant execute, m_MziSplitterPanel is null");
                return;
            }
			// Holding Shift over a panel that already shows a control opens the new control in a
			// floating frame instead of adding it to the panel.
			if (m_MziSplitterPanel.Status == MziSplitterPanel.PanelStatus.ContainsControl && (System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Shift) != 0)
            {
                OpenFloatingControl();
            }
            else
            {
                m_MziSplitterPanel.InternalAddControl(m_MziControl);
                m_MziControl.ActiveStatus = true;
                m_MziControl.NotifyEvent(new AceApplicationEventArgs(AceApplicationEventType.ControlCreatedByUser));
            }
            if (data != null)
            {
                // OnDragDrop is looked up by name as a non-public instance method. It is called
                // with a made-up DragEventArgs at point (0,0) that allows all effects. A control
                // without such a method just ignores the data.
                MethodInfo mi = m_MziControl.GetType().GetMethod("OnDragDrop", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (mi == null)
                {
                    return;
                }
                System.Windows.Forms.DragEventArgs dragEvent = new System.Windows.Forms.DragEventArgs(data, 0, 0, 0, System.Windows.Forms.DragDropEffects.All, System.Windows.Forms.DragDropEffects.None);
                mi.Invoke(m_MziControl, new object[] { dragEvent });
            }

        }

        /// <summary>
        /// Does nothing unless the control resolves to a mesh that allows frame windows.
        /// </summary>
        void OpenFloatingControl()
        {
            MziMesh aceMesh = MziMesh.GetMesh(m_MziControl as System.Windows.Forms.Control);
            if (aceMesh == null)
            {
                return;
            }
            if (!aceMesh.IsFrameWindowsAllowed)
            {
                return;
            }

            MziFrameWin frame = new MziFrameWin();


            if (m_MziControl is System.Windows.Forms.Control)
            {
                // The frame's border and caption size is the difference between its outer and
                // client sizes. Adding it makes the client area fit the control: a 300x200 control
                // with 16 px of horizontal and 39 px of vertical border gives a 316x239 frame.
                int deltaWidth = frame.Width - frame.ClientRectangle.Width;
                int deltaHeight = frame.Height - frame.ClientRectangle.Height;
                System.Windows.Forms.Control control = m_MziControl as System.Windows.Forms.Control; 
                frame.Size = new System.Drawing.Size(control.Size.Width + deltaWidth, control.Size.Height + deltaHeight);
            }

            aceMesh.Controls.Add(frame);
            frame.MziSplitterPanel.InternalAddControl(m_MziControl);
            frame.BringToFront();
            aceMesh.AssureZOrder();
        }

        /// <summary>
        /// Works only while the stored panel still holds an MziArticle. It then removes the view
        /// wrapping this control and clears the article's splitter panel. If the panel holds
        /// something else, it logs and returns.
        /// </summary>
        public override void UnExecute()
        {
            MziArticle aceArticle = m_MziSplitterPanel.Control as MziArticle;
            if (aceArticle == null)
            {
                Lanralin.Logger.WriteInfo("NewControlCommand.UnExecute: aceControl is null. Probably control was moved to another location");
                return;
            }
            MziControlView aceControlView = null;
            // Matches by reference to find the view that wraps this command's control.
            foreach(MziControlView item in aceArticle.ControlViewCollection)
            {
                if (item.MziControl == m_MziControl)
                {
                    aceControlView = item;
                    break;
                }
            }
            if (aceControlView != null)
            {
                aceArticle.ControlViewCollection.Remove(aceControlView);
            }
            // The panel is looked up again from the article rather than taken from
            // m_MziSplitterPanel.
            MziSplitterPanel aceSplitterPanel = MziSplitterPanel.GetMziSplitterPanel(aceArticle);
            if (aceSplitterPanel != null)
            {
                aceSplitterPanel.InternalClearAll();
            }
        }
    }

    /// <summary>
    /// Adds a drawn panel through the tool strip. Execute passes back the panel from the previous
    /// run (null the first time) and keeps whatever InternalNewDrawnPanel returns.
    /// </summary>
    public class NewDrawnPanelCommand : BasicCommand
    {
        DrawnPanelsToolStrip m_DrawnPanelsToolStrip;
        DrawnPanel m_DrawnPanel;

        public NewDrawnPanelCommand(DrawnPanelsToolStrip drawnPanelsToolStrip)
            : base("מאמר נשלף חדש", Util.ImageLoader.Load("Solvelin.Ace.UI.Resources.drawnpanel.png;Mzi"))
        {
            m_DrawnPanelsToolStrip = drawnPanelsToolStrip;
        }

        public override void Execute()
        {
            m_DrawnPanel = m_DrawnPanelsToolStrip.InternalNewDrawnPanel(m_DrawnPanel);
        }

        public DrawnPanel DrawnPanel
        {
            get { return m_DrawnPanel; }
        }

        /// <summary>
        /// Removes the stored panel from the strip's collection. Does nothing if Execute has not
        /// run.
        /// </summary>
        public override void UnExecute()
        {
            if (m_DrawnPanel == null)
            {
                Lanralin.Logger.WriteInfo("Note: m_DrawnPanel is null. Probably Execute was never called");
                return;
            }
            else
            {
                m_DrawnPanelsToolStrip.DrawnPanelCollection.Remove(m_DrawnPanel);
            }
        }

    }

    public class NewPageCommand : BasicCommand
    {
        MziPage m_NewPage;
        MziNotebook m_MziNotebook;
        MziPageView m_NewPageView;
        IApplication m_Application;
        int m_Index;

        /// <summary>
        /// A null page means a new MziPage is created on the first Execute and then kept for
        /// Redo. The index is the insertion position in the notebook.
        /// </summary>
        public NewPageCommand(MziNotebook aceWindow, MziPage acePage, int index)
            : base(Locale.GetString("דף חדש"))
        {
            m_Index = index;
            m_MziNotebook = aceWindow;
            m_NewPage = acePage;
            m_Application = MziGui.Application;
        }

        /// <summary>
        /// Keeps both the page and the view returned by InternalAddPage, since UnExecute removes
        /// the page through that view.
        /// </summary>
        public override void Execute()
        {
            if (m_NewPage == null)
            {
                m_NewPage = new MziPage();
            }
            m_NewPageView = m_MziNotebook.InternalAddPage(m_NewPage, m_Index);
        }

        /// <summary>
        /// Undo before any Execute throws instead of being ignored.
        /// </summary>
        public override void UnExecute()
        {
            if (m_NewPageView == null)
            {
                throw new Lanralin.AceException("NewPageCommand.UnExecute cannot be called unless NewPageCommand.Execute was called first");
            }
            m_NewPageView.PerformRemove();
        }
    }

    /// <summary>
    /// Adds a notebook window to a zone. The view from the previous Execute (null at first) is
    /// passed back to InternalAddWindow, and the tab orientation is set again on every run.
    /// </summary>
    public class NewWindowCommand : BasicCommand
    {
        MziZone m_MziZone;
        MziNotebookView m_MziNotebookView;
        Infragistics.Win.UltraWinTabs.TabOrientation m_TabOrientation;

        public NewWindowCommand(MziZone aceZone, Infragistics.Win.UltraWinTabs.TabOrientation tabs)
            : base(Locale.GetString("הוסף חלון"))
        {
            m_MziZone = aceZone;
            m_TabOrientation = tabs;
            
        }

        public override void Execute()
        {
            m_MziNotebookView = m_MziZone.InternalAddWindow(m_MziNotebookView);
            m_MziNotebookView.TabOrientation = m_TabOrientation;
        }

        /// <summary>
        /// Removes the view from the zone's collection and hides it. The object is kept, so redo
        /// can hand it back to InternalAddWindow.
        /// </summary>
        public override void UnExecute()
        {
            m_MziZone.WindowViewCollection.Remove(m_MziNotebookView);
            m_MziNotebookView.Hide();
        }
    }


    public class NewZoneCommand : BasicCommand
    {
        MziZone m_PreviousZone;
        MziZone m_NewZone;
        IApplication m_Application;

        public NewZoneCommand()
            : base(Locale.GetString("אזור חדש"))
        {
            m_Application = MziGui.Application;
        }

        /// <summary>
        /// The selected zone is saved on each run so that undo can select it again. The zone object
        /// is created once, and only the first run gives it its first window.
        /// </summary>
        public override void Execute()
        {
            m_PreviousZone = m_Application.ZoneCollection.SelectedZone;
            bool created = m_NewZone == null;
            if (created)
            {
                m_NewZone = new MziZone();
            }
            m_Application.ZoneCollection.Add(m_NewZone);
            // A zone shows in its windows (their menus lead to the other zones): a new one opens
            // with a window of one empty page.
            if (created)
            {
                m_NewZone.InternalAddWindow(null);
            }
            m_Application.Dirty = true;
            // The new zone is selected only after it is in the collection.
            m_Application.ZoneCollection.InternalSetZone(m_NewZone);
        }

        /// <summary>
        /// Removes the zone and selects again the zone that was selected before Execute.
        /// </summary>
        public override void UnExecute()
        {
            m_NewZone.InternalRemove();
            m_Application.Dirty = true;
            m_Application.ZoneCollection.InternalSetZone(m_PreviousZone);
        }
    }

    /// <summary>
    /// Execute removes the given panel from the strip's collection. UnExecute puts it back with
    /// Add, since no position is recorded.
    /// </summary>
    public class RemoveDrawnPanelCommand : BasicCommand
    {
        DrawnPanelsToolStrip m_DrawnPanelsToolStrip;
        DrawnPanel m_DrawnPanel;

        public RemoveDrawnPanelCommand(DrawnPanelsToolStrip drawnPanelsToolStrip, DrawnPanel drawnPanel)
            : base("מחק מאמר נשלף", Util.ImageLoader.Load("Solvelin.Ace.UI.Resources.delete.png;Mzi"))
        {
            m_DrawnPanelsToolStrip = drawnPanelsToolStrip;
            m_DrawnPanel = drawnPanel;
        }

        public override void Execute()
        {
            m_DrawnPanelsToolStrip.DrawnPanelCollection.Remove(m_DrawnPanel);
        }

        public override void UnExecute()
        {
            m_DrawnPanelsToolStrip.DrawnPanelCollection.Add(m_DrawnPanel);
        }
    }

    public class RemovePageCommand : BasicCommand
    {
        MziNotebook m_MziNotebook;
        MziPageView m_AcePageView;
        /// <summary>
        /// Stays -1 if Execute doesn't find the view in the collection, and that value is then
        /// passed to InternalAddPage on undo.
        /// </summary>
        int m_Index = -1;

        public RemovePageCommand(MziPageView acePageView)
            : base(Locale.GetString("סגור דף"))
        {
            m_AcePageView = acePageView;
        }

        // if remove page is clicked and Execute is called,
        // RemovePageCommand keeps the MziPageView and it's index in MziNotebook.PageViewCollection
        
        public override void Execute()
        {
            // The notebook is stored here, not in the constructor. UnExecute checks it to know
            // that Execute has run.
            m_MziNotebook = m_AcePageView.MziNotebook;

            for (int page = 0; page < m_MziNotebook.PageViewCollection.Count; page++)
            {
                if (m_MziNotebook.PageViewCollection[page] == m_AcePageView)
                {
                    m_Index = page;
                    break;
                }
            }
            m_AcePageView.PerformRemove();
            MziGui.Application.Dirty = true;
        }

        public override void UnExecute()
        {
            if (m_MziNotebook == null)
            {
                throw new Lanralin.AceException("RemovePageCommand.UnExecute cannot be called unless RemovePageCommand.Execute was called first");
            }
            // Adds back the page model, not the old view, at the saved index. The new view
            // returned by InternalAddPage is not kept.
            m_MziNotebook.InternalAddPage(m_AcePageView.MziPage, m_Index);
            MziGui.Application.Dirty = true;
        }
    }

    public class RemoveWindowViewCommand : BasicCommand
    {
        MziNotebookView m_MziNotebookView;

        public RemoveWindowViewCommand(MziNotebookView aceWindowView)
            : base(Locale.GetString("סגור חלון"))
        {
            m_MziNotebookView = aceWindowView;
        }

        public override void Execute()
        {
            m_MziNotebookView.InternalRemoveWindowView();
            MziGui.Dirty = true;
        }

        public override void UnExecute()
        {
            // Adds the window back through the zone reached from the view's own collection.
            m_MziNotebookView.MziNotebookViewCollection.MziZone.InternalAddWindow(m_MziNotebookView);
            MziGui.Dirty = true;
        }
    }

    public class RemoveZoneCommand : BasicCommand
    {
        MziZone m_Zone;
        IApplication m_Application;
        int m_Index;

        /// <summary>
        /// index is where undo puts the zone back. The caption is built around the zone's caption.
        /// </summary>
        public RemoveZoneCommand(MziZone aceZone, int index)
        {
            m_Zone = aceZone;
            m_Index = index;
            Caption = string.Format("מחק את-{0}", aceZone.Caption);
            m_Application = MziGui.Application;
        }

        public override void Execute()
        {
            m_Application.Dirty = true;
            m_Zone.InternalRemove();
        }

        public override void UnExecute()
        {
            // Indexes from 0 to Count go to Insert. Any other value, such as 5 when three zones
            // remain, adds the zone at the end with Add.
            if (m_Index >= 0 && m_Index <= m_Application.ZoneCollection.Count)
            {
                m_Application.ZoneCollection.Insert(m_Index, m_Zone);
            }
            else
            {
                m_Application.ZoneCollection.Add(m_Zone);
            }
            // The restored zone becomes the selected one.
            m_Application.ZoneCollection.InternalSetZone(m_Zone);
        }
    }

    /// <summary>
    /// Every constructor passes to AceSimpleCommand the application as target, the method name
    /// ShowPropertiesForObject and the object as argument. They differ only in caption and image.
    /// </summary>
    public class ShowPropertiesCommand : AceSimpleCommand
    {
        public ShowPropertiesCommand(object obj)
            : base(Locale.GetString("Properties"), Util.ImageLoader.Load("Solvelin.Ace.UI.Resources.properties.png;Mzi"), MziGui.Application, "ShowPropertiesForObject", obj)
        {
        }

        public ShowPropertiesCommand(string caption, object obj)
            : base(caption, Util.ImageLoader.Load("Solvelin.Ace.UI.Resources.properties.png;Mzi"), MziGui.Application, "ShowPropertiesForObject", obj)
        {
        }

        public ShowPropertiesCommand(string caption, object obj, System.Drawing.Image image)
            : base(caption, image, MziGui.Application, "ShowPropertiesForObject", obj)
        {
        }
    }

    /// <summary>
    /// Works like ShowPropertiesCommand but calls ShowStyleDialog on the application. The caption
    /// goes through Locale.GetString.
    /// </summary>
    public class ShowStyleEditorCommand : AceSimpleCommand
    {
        public ShowStyleEditorCommand(object obj, string caption)
            : base(Locale.GetString(caption), Util.ImageLoader.Load("Solvelin.Ace.UI.Resources.skin.png;Mzi"), MziGui.Application, "ShowStyleDialog", obj)
        {
        }

        /// <summary>
        /// The default caption adds the object's display name, or a fixed word when obj is null, to
        /// a fixed prefix.
        /// </summary>
        public ShowStyleEditorCommand(object obj)
            : this(obj, "סגנון " + (obj == null ? "מערכת" : MziGui.GetDisplayName(obj.GetType())))
        {
        }
    }


    public class SplitAtPointCommand : BasicCommand
    {
        MziSplitterPanel m_MziSplitterPanel;
        System.Drawing.Point m_Pt;
        System.Windows.Forms.Orientation m_Orientation;
        IMziObject m_InnerControl;

        public SplitAtPointCommand(MziSplitterPanel aceSplitterPanel, System.Drawing.Point pt, System.Windows.Forms.Orientation orientation)
        {
            m_MziSplitterPanel = aceSplitterPanel;
            m_Pt = pt;
            m_Orientation = orientation;
            Caption = m_Orientation == System.Windows.Forms.Orientation.Horizontal ?
                Locale.GetString("חתוך אופקית") : Locale.GetString("חתוך אנכית");
        }


        /// <summary>
        /// The first run splits at the stored point. After an undo, redo puts back the control
        /// saved by UnExecute instead of splitting again.
        /// </summary>
        public override void Execute()
        {
            if (m_InnerControl == null)
            {
				m_MziSplitterPanel.InternalSplitAtPoint(m_Pt, m_Orientation);
            }
            else
            {
                m_MziSplitterPanel.Control = m_InnerControl;
            }
            MziGui.Application.Dirty = true;
        }

        /// <summary>
        /// Saves whatever the panel holds before clearing it; redo assigns this back.
        /// </summary>
        public override void UnExecute()
        {
            m_InnerControl = m_MziSplitterPanel.Control;
            m_MziSplitterPanel.InternalClearAll();
            MziGui.Application.Dirty = true;
        }
    }


    public class TopLevelSplitCommand : BasicCommand
    {
        MziSplitterPanel m_MziSplitterPanel;
		MziSplitterPanel.TopLevelSplitDirection m_Direction;
        IMziObject m_Control;
        MziSplitterPanel m_NewPanel;
        int m_Distance = -1;
		
		public TopLevelSplitCommand(MziSplitterPanel aceSplitterPanel, MziSplitterPanel.TopLevelSplitDirection direction, int distance)
        {
            m_MziSplitterPanel = aceSplitterPanel;
            m_Direction = direction;
            m_Distance = distance;
            // The caption is a prefix plus a word for the direction. A direction not listed leaves
            // only the prefix.
            Caption = "צמצם ";
            switch (m_Direction)
            {
                case MziSplitterPanel.TopLevelSplitDirection.Bottom:
                    Caption += "מלמטה";
                    break;
                case MziSplitterPanel.TopLevelSplitDirection.Top:
                    Caption += "מלמעלה";
                    break;
                case MziSplitterPanel.TopLevelSplitDirection.Left:
                    Caption += "משמאל";
                    break;
                case MziSplitterPanel.TopLevelSplitDirection.Right:
                    Caption += "מימין";
                    break;
            }

        }


        /// <summary>
        /// Saves the panel's control before splitting so that undo can restore it. The panel
        /// created by the split is exposed through NewPanel.
        /// </summary>
        public override void Execute()
        {
			m_Control = m_MziSplitterPanel.Control;
            m_NewPanel = m_MziSplitterPanel.InternalTopLevelSplit(m_Direction, m_Distance);
        }

        public MziSplitterPanel NewPanel
        {
            get { return m_NewPanel; }
        }

        /// <summary>
        /// Clears the split panel, then assigns the saved control back to it.
        /// </summary>
        public override void UnExecute()
        {
            m_MziSplitterPanel.InternalClearAll();
            m_MziSplitterPanel.Control = m_Control;
        }

    }
}

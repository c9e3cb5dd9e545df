/*
 * A right-to-left, wrapping, scrolling panel of NewControlTool buttons that also implements
 * IMziObject. The buttons come from the user XML file MziPanelMenu.ace: each item element under
 * the buttonmenu element gives a component name, a type and an optional visible expression.
 * LoadItems rebuilds the buttons at construction and on each AceDailyUpdate application event.
 * Drag events are forwarded to the enclosing MziSplitterPanel through DragEventsDispatcher, and a
 * right click opens that panel's menu via a short timer. Saving, cloning and PropertyChanged
 * subscription throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using Solvelin.Ace.UI;

namespace Solvelin.Ace.UI
{
    using Solvelin.Ace;
    using Solvelin.Ace.Util;
    
    [AceObjectImage("Solvelin.Ace.UI.Resources.emptyPanel.png;Mzi")]
    [DisplayName("תפריט כתבות ריקות")]
    public class NewControlsPanel : System.Windows.Forms.FlowLayoutPanel, IMziObject, ISaveable, System.ICloneable
    {
        /// <summary>
        /// Cached id; it stays empty until IMziObject.Id is first read.
        /// </summary>
        private string m_Id;

		public NewControlsPanel()
		{
            this.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.WrapContents = true;
            this.AutoScroll = true;
            this.AutoSize = true;
            this.BackColor = Color.Transparent;

            this.AllowDrop = true;
			this.DragEnter += new System.Windows.Forms.DragEventHandler(this.HandleDragEnter);
			this.DragDrop += new System.Windows.Forms.DragEventHandler(this.HandleDragDrop);
			this.DragLeave += new System.EventHandler(this.HandleDragLeave);
			// The application holds a delegate to this panel through this subscription until
			// Dispose removes it.
			MziGui.Application.AceApplicationEvent += new AceApplicationEventHandler(this.Application_AceApplicationEvent);
            this.HScroll = false;
            this.VScroll = false;
            // The tools a window cannot show at once are scrolled to.
            this.AutoScroll = true;
            // Items load during construction, so the user XML file is read each time a panel is
            // created.
            LoadItems(); 
		}

        /// <summary>
        /// Only the daily-update event reloads the buttons; every other application event is
        /// ignored.
        /// </summary>
        private void Application_AceApplicationEvent(object sender, AceApplicationEventArgs e)
        {
            if (e.EventType != AceApplicationEventType.AceDailyUpdate)
                return;

            this.LoadItems();
            this.Refresh();
        }

        public override string ToString()
        {
            return "תפריט בכתבות ריקות";
        }

        /// <summary>
        /// Existing buttons are removed first, so when TryReadUserXmlFile fails the panel ends up
        /// empty rather than showing old buttons. Only direct children of the document node are
        /// checked, so buttonmenu (matched case-insensitively) must be the document element. Each
        /// of its children that yields a visible ToolStrip becomes one tool.
        /// </summary>
        public void LoadItems()
        {
            this.Controls.Clear();
            XmlDocument xmlDoc = new XmlDocument();
            if (!Lanralin.AceFile.Instance.TryReadUserXmlFile(null, xmlDoc, "MziPanelMenu.ace"))
            {
                return;
            }
            for (int i = 0; i < xmlDoc.ChildNodes.Count; i++)
            {
                XmlNode nodeList = xmlDoc.ChildNodes[i];
                if (nodeList.Name.ToLower() != "buttonmenu") 
                    continue;

                for (int j = 0; j < nodeList.ChildNodes.Count; j++)
                {
                    // GetItemComponent returns a temporary ToolStrip that only carries the parsed
                    // name, visibility and type; only Name and Tag are passed on to AddTool.
                    System.Windows.Forms.ToolStrip component = this.GetItemComponent(nodeList.ChildNodes[j]);
                    if (component != null && component.Visible)
                        this.AddTool(component.Name, (component.Tag) as string);
                }
            }
        }

        /// <summary>
        /// Parses one element named item (case-insensitive) into a ToolStrip: component becomes
        /// Name, type becomes Tag, and visible is evaluated against the application. It returns
        /// null for any other element or when no non-empty component is given. For example, an item
        /// with component="X" and no type gives Name "X" and a null Tag.
        /// </summary>
        private System.Windows.Forms.ToolStrip GetItemComponent(XmlNode node)
        {
            if (node.Name.ToLower() != "item")
                return null;

            System.Windows.Forms.ToolStrip toolStrip = new System.Windows.Forms.ToolStrip();
            toolStrip.Name = "";
            for (int i = 0; i < node.Attributes.Count; i++)
            {
                XmlAttribute attribute = node.Attributes[i];
                string lowerCaseValue = attribute.Name.ToLower();
                switch (lowerCaseValue)
                {
                    case "component":
                        toolStrip.Name = attribute.Value;
                        break;
                    case "visible":
                        bool visible;
                        // A visible value that cannot be evaluated is skipped, so the ToolStrip
                        // keeps its default visibility and the item is still added.
                        if (!LanralinMenuManager.TryEvalBoolProperty(MziGui.Application, attribute.Value, out visible))
                            break;
                        toolStrip.Visible = visible;
                        break;
                    case "type":
                        toolStrip.Tag = attribute.Value;
                        break;
                }
            }

            if (!string.IsNullOrEmpty(toolStrip.Name))
                return toolStrip;

            return null;
       }

        /// <summary>
        /// Empty component names are skipped. A tool whose Available is false after construction is
        /// not added and gets no click handler.
        /// </summary>
        private void AddTool(string component, string type)
        {
            if (component == "")
                return;
            
            NewControlTool tool = new NewControlTool(component, type);
            if (!tool.Available)
                return;

            tool.Click += new System.EventHandler(this.HandleToolClick);
            this.Controls.Add(tool);
        }

        /// <summary>
        /// First closes any open split-button drop-down on the tools. Without an enclosing
        /// MziSplitterPanel the drag is refused with DragDropEffects.None; otherwise the event goes
        /// to DragEventsDispatcher with that panel.
        /// </summary>
        private void HandleDragEnter(object sender, DragEventArgs e)
        {
            foreach (Control control in this.Controls)
                if (control as NewControlTool != null)
                    (control as NewControlTool).SplitButton.HideDropDown();

            MziSplitterPanel panel = MziSplitterPanel.GetMziSplitterPanel(this);
            if (panel == null)
            {
                e.Effect = DragDropEffects.None;
                return;
            }

            DragEventsDispatcher.DispatchDragEnter(this, panel, e);
        }

        private void HandleDragLeave(object sender, EventArgs e)
        {
            MziSplitterPanel panel = MziSplitterPanel.GetMziSplitterPanel(this);
            if (panel != null)
            {
                DragEventsDispatcher.DispatchDragLeave(this, panel, e);
            }
        }

        /// <summary>
        /// After the dispatcher handles the drop, if the panel still has no control, a control of
        /// the type named by the NewPanelDefaultControl option is created and added. Nothing is
        /// added when that option is empty, when AceControlsManager has no such description (a
        /// warning is logged), or when CreateControl returns null.
        /// </summary>
        private void HandleDragDrop(object sender, DragEventArgs e)
        {
            MziSplitterPanel panel = MziSplitterPanel.GetMziSplitterPanel(this);
            if (panel == null)
            {
                return;
            }

            DragEventsDispatcher.DispatchDragDrop(this, panel, e);

            if (panel != null && panel.Control == null)
            {
                var defControlNmae = MziGui.Application.Options.NewPanelDefaultControl;
                if (string.IsNullOrEmpty(defControlNmae))
                    return;

                var ixnelixControlDesc = AceControlsManager.Instance.GetMziControlDescription(defControlNmae);
                if (ixnelixControlDesc == null)
                {
                    Lanralin.Logger.WriteWarning("Cannot create a control of type {0}", defControlNmae);
                    return;
                }

                IMziControl MziControl = ixnelixControlDesc.CreateControl();
                if (MziControl == null)
                    return;

                panel.AddControl(MziControl);
            }
        }

        private void HandleToolClick(object sender, EventArgs e)
        {
        }

        public event NewControlClickEventHandler NewControlClick;

        /// <summary>
        /// Raises NewControlClick only when at least one handler is attached.
        /// </summary>
        protected void OnNewControlClick(NewControlClickEventArgs e)
        {
            if (this.NewControlClick != null)
                this.NewControlClick(this, e);
        }

        #region 1VM implementation of IMziObject, ISaveable

        /// <summary>
        /// The id is built lazily from type name and hash code, e.g.
        /// "Solvelin.Ace.UI.NewControlsPanel.12345", and kept once set.
        /// </summary>
        string IMziObject.Id
        {
            get
            {
                if (string.IsNullOrEmpty(m_Id))
                    m_Id = string.Format("{0}.{1}", this.GetType().FullName, this.GetHashCode());
                return m_Id;
            }
        }

        /// <summary>
        /// PropertyChanged cannot be used: both add and remove throw, so code that subscribes to
        /// IMziObject events must not attach to this object.
        /// </summary>
        event EventHandler IMziObject.PropertyChanged
        {
            add { throw new NotSupportedException(); }
            remove { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Returns null, which AceCommandsLoader.GetCommands treats as no special commands.
        /// </summary>
        List<ICommand> IMziObject.GetCurrentCommands(object caller)
        {
            return null;
        }

        /// <summary>
        /// The caption is fixed; assignments are ignored.
        /// </summary>
        public string Caption { get => "אזור פתיחה מהירה"; set {} }

        /// <summary>
        /// DoSave is always true, while the XML members of ISaveable below all throw
        /// NotSupportedException.
        /// </summary>
        public bool DoSave => true;

        XmlElement ISaveable.GetXmlElement(XmlDocument doc, SaveableOption saveableOption)
        {
            throw new NotSupportedException();
        }

        XmlElement ISaveable.GetXmlElement(XmlDocument doc)
        {
            throw new NotSupportedException();
        }

        event EventHandler ISaveable.Serializing
        {
            add
            {
                throw new NotSupportedException();
            }

            remove
            {
                throw new NotSupportedException();
            }
        }

        void ISaveable.LoadFromElement(XmlElement xmlElement)
        {
            throw new NotSupportedException();
        }

        #endregion 1VM implementation of IMziObject, ISaveable

        #region implementation of ICloneable

        object ICloneable.Clone()
        {
            throw new NotSupportedException();
        }

        #endregion implementation of ICloneable

        /// <summary>
        /// Runs once: the timer stops and disposes itself on its first tick. The menu opens at the
        /// cursor position at tick time, converted to client coordinates, not where the click
        /// happened.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            var timer = sender as Timer;
            if (timer != null)
            {
                timer.Stop();
                timer.Dispose();
            }

            MziSplitterPanel panel = MziSplitterPanel.GetMziSplitterPanel(this);
            // The menu is shown only when the splitter panel is empty.
            if (panel == null || panel.Status != MziSplitterPanel.PanelStatus.Empty)
                return;

            panel.ShowMenu(this, this.PointToClient(Cursor.Position));
        }

        /// <summary>
        /// A right click starts a 10 ms WinForms timer instead of opening the menu directly. The
        /// menu is then shown from a later UI message, after this handler and the base click
        /// handling have returned.
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (e.Button != MouseButtons.Right)
                return;

            Timer timer = new Timer();
            timer.Tick += Timer_Tick;
            timer.Interval = 10;
            timer.Start();
        }

        /// <summary>
        /// The new delegate equals the one added in the constructor because it wraps the same
        /// method on the same instance, so the application's reference to the panel is released.
        /// Tool click handlers are also detached from each NewControlTool still in Controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                MziGui.Application.AceApplicationEvent -= new AceApplicationEventHandler(this.Application_AceApplicationEvent);

                foreach (Control control in this.Controls)
                {
                    NewControlTool control1 = control as NewControlTool;

                    if (control1 != null)
                        control1.Click -= this.HandleToolClick;
                }
            }

            base.Dispose(disposing);
        }
    }
}

/*
 * Builds and rebuilds the toolbar items for a control object and places each one on a named
 * toolbar in a shared AceToolBarCollection. Commands become buttons, and properties marked with
 * MziPropertyAttribute become bound items. The constructor resolves views to their base object,
 * makes sure the optional XML layout file is loaded once per process through the static
 * Initialize, and runs Refresh. Refresh gathers toolbar layouts from class attributes and from
 * toolbars placed on the control, removes the items it generated before, then adds command items
 * and, when allowed, property items, creating missing toolbars with the gathered visibility and
 * edge. ArrangeToolbars orders toolbars by the layout file's entry for the object's type.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.ComponentModel;
using System.Drawing.Design;
using System.Xml;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using Solvelin.Ace;
using Solvelin.Ace.Util;
using Lanralin;


namespace Solvelin.Ace.UI
{
    public class ToolBarsManager
    {
        /// <summary>
        /// Localized once when the type loads; a property uses this toolbar only when
        /// MziPropertyAttribute.GetAttribute returns null for it.
        /// </summary>
        public static readonly string DefaultToolbarName = Locale.GetString("כללי");

        #region Private Fields

        private IMziObject m_AceObject;
        /// <summary>
        /// Entries are overwritten by key on each property pass and are not cleared, so a property
        /// maps to its latest item.
        /// </summary>
        private Dictionary<PropertyInfo, ToolStripItem> m_PropertyMapping = new Dictionary<PropertyInfo, ToolStripItem>();
        /// <summary>
        /// Cleared at the start of every command pass and then refilled.
        /// </summary>
        private Dictionary<ICommand, ToolStripItem> m_CommandMapping = new Dictionary<ICommand, ToolStripItem>();
        private AceToolBarCollection m_ToolBars;
        /// <summary>
        /// Starts true and is cleared only after a full build; Refresh(true) sets it again.
        /// </summary>
        private bool m_NeedsRefresh = true;
        /// <summary>
        /// Items added by this manager; at the start of each Refresh they are removed from
        /// whichever toolbar owns them.
        /// </summary>
        private List<ToolStripItem> m_GeneratedItems = new List<ToolStripItem>();

        #endregion


        #region xml layout

        /// <summary>
        /// The layout state is static and shared by all managers, so the file is read at most once
        /// for all of them.
        /// </summary>
        private static bool m_Initialized = false;
        private static XmlDocument m_XmlDocument = null;
        private static string m_LayoutFilename = string.Empty;

        public static XmlDocument XmlDocument
        {
            get { return ToolBarsManager.m_XmlDocument; }
            set { ToolBarsManager.m_XmlDocument = value; }
        }

        public static string ToolbarsLayoutFilename
        {
            get
            {
                // An empty string marks the path as not yet computed; it is then built in the run
                // directory and cached.
                if (m_LayoutFilename == string.Empty)
                {
                    m_LayoutFilename = Path.Combine(AceFile.Instance.RunDir, "toolbars.layout.ace");
                }
                return m_LayoutFilename;
            }
        }


        /// <summary>
        /// A missing file or an XmlException leaves XmlDocument null but still marks the state
        /// initialized, so the load is not retried. Other exceptions propagate before the flag is
        /// set, so a later call tries again.
        /// </summary>
        public static void Initialize()
        {
            if (m_Initialized)
            {
                return;
            }
            // Drops any document assigned through the setter before this load attempt.
            m_XmlDocument = null;
            XmlDocument doc = new XmlDocument();
            if (!File.Exists(ToolbarsLayoutFilename))
            {
                Logger.WriteInfo("Toolbars layout file ({0}) not found", ToolbarsLayoutFilename);
                m_Initialized = true;
                return;
            }

            try
            {
                doc.Load(ToolbarsLayoutFilename);
            }
            catch (XmlException ex)
            {
                Logger.WriteInfo("Error {0} reading {1}", ex.Message, ToolbarsLayoutFilename);
                m_Initialized = true;
                return;
            }
            m_XmlDocument = doc;
            m_Initialized = true;
        }

        #endregion

        public Dictionary<PropertyInfo, ToolStripItem> PropertyMapping
        {
            get { return m_PropertyMapping; }
        }

        public Dictionary<ICommand, ToolStripItem> CommandMapping
        {
            get { return m_CommandMapping; }
        }


        public ToolBarsManager(IMziObject aceObject, AceToolBarCollection toolBarCollection)
        {
            if (aceObject == null)
            {
                throw new AceNullParameterException("aceObject");
            }

            if (toolBarCollection == null)
            {
                throw new AceNullParameterException("toolBarCollection");
            }
            // Makes sure the layout document is loaded; every call after the first returns at
            // once.
            Initialize();
            m_ToolBars = toolBarCollection;

            if (AceViewAttribute.IsView(aceObject.GetType()))
            {
                // A view is replaced by its base object, so attributes, commands and properties
                // are read from that object; the assert fires if the base object is not an
                // IMziObject.
                m_AceObject = AceViewAttribute.GetBaseObject(aceObject) as IMziObject;
                System.Diagnostics.Trace.Assert(m_AceObject != null);
            }
            else
            {
                m_AceObject = aceObject;
            }


            // m_NeedsRefresh starts true, so items are built right away.
            Refresh();
        }

        #region Static Non Public Members

        /// <summary>
        /// Per-type cache shared by all managers, filled on first request and never emptied.
        /// </summary>
        private static Dictionary<Type, List<PropertyInfo>> m_AcePropertiesForType = new Dictionary<Type, List<PropertyInfo>>();

        /// <summary>
        /// Gets the ace properties.
        /// </summary>
        /// <param name="aceObject">The ace object.</param>
        /// <returns></returns>
        internal static List<PropertyInfo> GetAceProperties(IMziObject aceObject)
        {
            // A view is unwrapped to its control, so properties come from the control's type; a
            // view with no control returns null.
            MziControlView view = aceObject as MziControlView;
            if (view != null)
            {
                aceObject = view.MziControl;
            }

            if (aceObject == null)
            {
                return null;
            }
            Type type = aceObject.GetType();

            List<PropertyInfo> list = null;
            // The cached list instance itself is returned, so all callers share one list per type.
            if (m_AcePropertiesForType.TryGetValue(type, out list))
            {
                return list;
            }
            list = new List<PropertyInfo>();
            PropertyInfo[] properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (PropertyInfo pi in properties)
            {
                // Only public instance properties carrying MziPropertyAttribute are kept, in the
                // order GetProperties returns them.
                if (Reflection.GetAttribute(typeof(MziPropertyAttribute), pi) != null)
                {
                    list.Add(pi);
                }
            }

            m_AcePropertiesForType[type] = list;
            return list;
        }

        #endregion


        /// <summary>
        /// Left, Right and Bottom map directly; Top, Fill and None all become Edge.Top.
        /// </summary>
        private static Edge EdgeFromDockStyle(DockStyle dockStyle)
        {
            switch (dockStyle)
            {
                case DockStyle.Left:
                    return Edge.Left;
                case DockStyle.Right:
                    return Edge.Right;
                case DockStyle.Bottom:
                    return Edge.Bottom;
                default:
                    return Edge.Top;
            }
        }

        public List<AceToolBar> ArrangeToolbars(AceToolBarCollection toolbars)
        {
            List<AceToolBar> arrangedToolbars = new List<AceToolBar>(toolbars.Count);
            foreach (AceToolBar toolBar in toolbars)
            {
                arrangedToolbars.Add(toolBar);
            }

            // Collection order is returned unchanged when there is no layout document, the object
            // is not an IMziControl, the document has no root, or the type has no entry.
            if (XmlDocument == null)
            {
                return arrangedToolbars;
            }

            if (!(m_AceObject is IMziControl))
            {
                return arrangedToolbars;
            }

            XmlElement rootElement = XmlDocument.DocumentElement;
            if (rootElement == null)
            {
                return arrangedToolbars;
            }
            XmlElement aceElement = null;
            try
            {
                // The type's full name is used as an XPath child path, so for "Ns.MyControl" this
                // selects the root's child element of that name; a name XPath rejects throws
                // XPathException and counts as having no entry.
                aceElement = rootElement.SelectSingleNode(m_AceObject.GetType().FullName) as XmlElement;
            }
            catch (System.Xml.XPath.XPathException)
            {
                aceElement = null;
            }

            if (aceElement == null)
            {
                return arrangedToolbars;
            }

            List<AceToolBar> layoutList = new List<AceToolBar>(toolbars.Count);

            // AceToolBar children with a name that matches an existing toolbar move to the front
            // in document order, and each has its items arranged from its element. With toolbars
            // A, B, C and a layout listing C then A, the result is C, A, B.
            for (int i = 0; i < aceElement.ChildNodes.Count; i++)
            {
                XmlElement childElement = aceElement.ChildNodes[i] as XmlElement;
                if (childElement == null || childElement.Name != "AceToolBar")
                {
                    continue;
                }

                string name = childElement.GetAttribute("name");
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }

                // avoid KeyNotFound exception when we remove a toolbar from the registry
                // but didn't updated the layout file.
                if (!toolbars.ContainsKey(name))
                {
                    continue;
                }

                AceToolBar toolbar = toolbars[name];
                toolbar.ArrangeToolItems(childElement);
                arrangedToolbars.Remove(toolbar);
                layoutList.Add(toolbar);
            }

            // Toolbars not named in the layout follow in their original collection order.
            foreach (AceToolBar tlb in arrangedToolbars)
            {
                layoutList.Add(tlb);
            }

            return layoutList;
        }


        public void Refresh(bool force_refresh = false)
        {
            // A forced refresh rebuilds even when the last build completed.
            if (force_refresh)
            {
                m_NeedsRefresh = true;
            }
            if (!m_NeedsRefresh)
            {
                return;
            }

            IMziControl ctrl = m_AceObject as IMziControl;

            Dictionary<string, ToolBarLayoutAttribute> toolbarDictionary = new Dictionary<string, ToolBarLayoutAttribute>();
            // Inherited attributes are included; a later attribute with the same toolbar name
            // replaces an earlier one.
            object[] atts = m_AceObject.GetType().GetCustomAttributes(typeof(ToolBarLayoutAttribute), true);
            foreach (ToolBarLayoutAttribute att in atts)
            {
                if (!toolbarDictionary.ContainsKey(att.ToolbarName))
                {
                    toolbarDictionary.Add(att.ToolbarName, att);
                }
                else
                {
                    toolbarDictionary[att.ToolbarName] = att;
                }
            }

            // Create ToolBars that were defined on the Ace panel
            Control control = m_AceObject as Control;
            if (control != null)
            {
                // Toolbars placed on the control override attribute layouts that have the same
                // name.
                SetToolbarDictionary(toolbarDictionary, control);
            }

            // remove all toolbar items
            foreach (ToolStripItem item in m_GeneratedItems)
            {
                if (item.Owner != null)
                {
                    item.Owner.Items.Remove(item);
                }
            }
            m_GeneratedItems.Clear();
            foreach (AceToolBar tb in m_ToolBars)
            {
                // User-defined toolbars keep their designer items; only generated ones are emptied and
                // rebuilt.
                if (!tb.UserDefined)
                {
                    tb.Items.Clear();
                }
            }

            string generalToolbarName = DefaultToolbarName;

            // An object that is not a control, or is inactive, is left with emptied generated
            // toolbars, and m_NeedsRefresh stays true, so the next Refresh call rebuilds.
            if (ctrl == null || !ctrl.ActiveStatus)
            {
                return;
            }

            // set toolbars commands
            List<ICommand> commands = AceCommandsLoader.GetCommands(m_AceObject);
            // Commands are added before properties, so on a shared toolbar the command items come
            // first.
            SetToolbarsCommands(toolbarDictionary, commands);

            // Property items are added only when the control allows the default toolbar; the
            // refresh still counts as complete when it does not.
            if (ctrl.AllowDefaultToolbar)
            {
                // set toolbar properties
                List<PropertyInfo> aceProperties = GetAceProperties(m_AceObject);
                if (aceProperties != null && aceProperties.Count > 0)
                {
                    SetToolbarProperties(toolbarDictionary, generalToolbarName, aceProperties);
                }
            }

            m_NeedsRefresh = false;
        }

        private void SetToolbarProperties(Dictionary<string, ToolBarLayoutAttribute> toolbarDictionary, string generalToolbarName, List<PropertyInfo> aceProperties)
        {
            foreach (PropertyInfo pi in aceProperties)
            {
                string toolbarName = generalToolbarName;

                // get toolbar name from MziPropertyAttribute
                MziPropertyAttribute atr = MziPropertyAttribute.GetAttribute(pi);
                if (atr != null)
                {
                    toolbarName = atr.ToolBarName;
                }

                // A missing toolbar is created with the layout gathered for its name, or made
                // visible at the top edge when none was gathered.
                if (!m_ToolBars.ContainsKey(toolbarName))
                {
                    AceToolBar tb = new AceToolBar();
                    tb.Name = toolbarName;
                    if (toolbarDictionary.ContainsKey(toolbarName))
                    {
                        ToolBarLayoutAttribute attributes = toolbarDictionary[toolbarName];
                        tb.ToolBarVisible = attributes.Visible;
                        tb.Edge = attributes.Edge;
                    }
                    else
                    {
                        tb.ToolBarVisible = true;
                        tb.Edge = Edge.Top;
                    }
                    m_ToolBars.Add(tb);
                }

                // A property whose item cannot be built is logged and skipped, and it gets no
                // mapping.
                ToolStripItem toolStripItem = AceToolStripItem.GetToolStripItem(m_AceObject, pi);

                if (toolStripItem == null)
                {
                    Logger.WriteInfo("toolStripItem is null. Property {0} will not be added to a toolbar (Note that this is not supposed to happen)", pi.Name);
                    continue;
                }
                toolStripItem.ImageScaling = ToolStripItemImageScaling.None;
                // Each key names a property of the tool strip item, which is set from its string
                // value through reflection.
                Dictionary<string, string> properties = atr.NamedProperties;
                if (properties != null && properties.Count > 0)
                {
                    foreach (string propName in properties.Keys)
                    {
                        Reflection.SetProperty(toolStripItem, propName, properties[propName]);
                    }
                }

                // The tooltip is the DisplayName when there is one, otherwise the raw property
                // name.
                Attribute att = Reflection.GetAttribute(typeof(DisplayNameAttribute), pi);
                DisplayNameAttribute displayname = att as DisplayNameAttribute;

                if (displayname != null)
                {
                    toolStripItem.ToolTipText = displayname.DisplayName;
                }
                else
                {
                    toolStripItem.ToolTipText = pi.Name;
                }

                m_ToolBars[toolbarName].Items.Add(toolStripItem);
                m_GeneratedItems.Add(toolStripItem);
                // Overwriting by key makes a rebuilt item replace the stale one for the same
                // property.
                m_PropertyMapping[pi] = toolStripItem;

            }
        }

        private void SetToolbarsCommands(Dictionary<string, ToolBarLayoutAttribute> toolbarDictionary, List<ICommand> commands)
        {
            m_CommandMapping.Clear();
            foreach (ICommand command in commands)
            {
                // Null commands and commands with no toolbar name produce no item.
                if (command == null)
                {
                    continue;
                }
                string toolbarName = command.ToolbarName;

                if (string.IsNullOrEmpty(toolbarName))
                {
                    continue;
                }

                // Toolbars are created here the same way as for properties: from the gathered
                // layout, or visible at the top edge.
                if (!m_ToolBars.ContainsKey(toolbarName))
                {
                    AceToolBar tb = new AceToolBar();
                    tb.Name = toolbarName;
                    if (toolbarDictionary.ContainsKey(toolbarName))
                    {
                        ToolBarLayoutAttribute attributes = toolbarDictionary[toolbarName];
                        tb.ToolBarVisible = attributes.Visible;
                        tb.Edge = attributes.Edge;
                    }
                    else
                    {
                        tb.ToolBarVisible = true;
                        tb.Edge = Edge.Top;
                    }

                    m_ToolBars.Add(tb);
                }

                // Separators are tracked for removal but get no command mapping.
                if (command is AceSeparatorCommand)
                {
                    ToolStripSeparator separator = new ToolStripSeparator();
                    m_ToolBars[toolbarName].Items.Add(separator);
                    m_GeneratedItems.Add(separator);
                    continue;
                }
                AceLinkCommand alc = command as AceLinkCommand;
                AceColorPickerCommand colorCommand = command as AceColorPickerCommand;
                AceSimpleBoolCommand sbCommand = command as AceSimpleBoolCommand;

                ToolStripItem tsi = null;

                // The first matching type wins: link, color picker, simple bool, then a drop-down
                // for any command with sub-commands, else a plain button. A link command with
                // sub-commands therefore still becomes a link button.
                if (alc != null)
                {
                    tsi = new AceLinkToolStripButton(alc);
                }
                else if (colorCommand != null)
                {
                    tsi = new ToolStripColorPicker(command);
                }
                else if (sbCommand != null)
                {
                    tsi = new AceToolStripCommandCheckBox(sbCommand);
                }
                else if (command.SubCommands != null && command.SubCommands.Count > 0)
                {
                    tsi = new CommandToolStripDropDownButton(command);
                }
                else
                {
                    tsi = new CommandToolStripButton(command);
                }
                tsi.ImageScaling = ToolStripItemImageScaling.None;
                m_ToolBars[toolbarName].Items.Add(tsi);
                m_GeneratedItems.Add(tsi);
                // Dictionary.Add throws ArgumentException if an equal command appears twice in the
                // list.
                m_CommandMapping.Add(command, tsi);
            }
        }

        /// <summary>
        /// Adds the toolbars placed on the control to the toolbar collection and the toolbar dictionary,
        /// then removes them from the control.
        /// </summary>
        /// <param name="toolbarDictionary">The toolbar layouts by toolbar name.</param>
        /// <param name="c">The control holding the toolbars.</param>
        private void SetToolbarDictionary(Dictionary<string, ToolBarLayoutAttribute> toolbarDictionary, Control c)
        {
            List<AceToolBar> toolbars = new List<AceToolBar>();
            // Toolbars are collected first and detached in a second loop, so c.Controls is not
            // changed while it is being enumerated.
            foreach (Control child in c.Controls)
            {
                AceToolBar tlbr = child as AceToolBar;
                if (tlbr != null)
                {
                    toolbars.Add(tlbr);

                    if (!m_ToolBars.Contains(tlbr))
                    {
                        m_ToolBars.Add(tlbr);
                    }

                    // The edge comes from Dock; for example, Left gives Edge.Left and Fill gives
                    // Edge.Top.
                    ToolBarLayoutAttribute att = new ToolBarLayoutAttribute(tlbr.Name, tlbr.ToolBarVisible, EdgeFromDockStyle(tlbr.Dock));

                    if (!toolbarDictionary.ContainsKey(att.ToolbarName))
                    {
                        toolbarDictionary.Add(att.ToolbarName, att);
                    }
                    else
                    {
                        toolbarDictionary[att.ToolbarName] = att;
                    }
                }
            }

            foreach (AceToolBar tlbr in toolbars)
            {
                // Marked user-defined so Refresh keeps their designer items; once removed, they
                // are no longer among c's children, so a later Refresh does not find them here
                // unless they are put back.
                tlbr.UserDefined = true;
                c.Controls.Remove(tlbr);
                tlbr.Edge = EdgeFromDockStyle(tlbr.Dock);
            }
        }

        public AceToolBarCollection ToolBars
        {
            get { return m_ToolBars; }
        }

        /// <summary>
        /// Returns the toolbar collection of the MziControlPanel found for c, or null when there is
        /// none.
        /// </summary>
        public static AceToolBarCollection GetToolBars(Control c)
        {
            MziControlPanel panel = MziControlPanel.GetMziControlPanel(c);
            if (panel == null)
            {
                return null;
            }
            return panel.ToolBarCollection;
        }
    }
}

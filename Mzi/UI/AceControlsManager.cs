/*
 * Keeps one process-wide registry of the control types that reflection finds in loaded assemblies,
 * of the controls currently loaded and of per-control view data, and reacts to application events.
 * LoadFrom scans an assembly's types through IsMziControl, which caches its answer per type, and
 * stores a description for each match. AvailableControlTypes then narrows that list by the
 * semicolon-separated ExcludeList, and ControlsByCategory groups it. When a page is added, or a
 * control is added to a page's ordinary panel, the tools named by NeededToolAttribute are found or
 * created in the page's drawn panels. Templates and per-type defaults go to and come from XML
 * files in the user's Templates folder, and NotifyEvent moves event delivery onto a control's
 * owning thread when needed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Solvelin.Ace;
using Solvelin.Ace.Util;
using Lanralin;
using System.Diagnostics;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// The constructor is private, so instances come from Instance; the type cache below is static
    /// and shared whatever instance is used.
    /// </summary>
    [AceObjectImageAttribute("Solvelin.Ace.UI.Resources.control.png;Mzi")]
    [SaveAsElementAttribute]
    public class AceControlsManager : MziObjectNoId
    {

        /// <summary>
        /// Signature used with BeginInvoke in NotifyEvent so that a notification can be delivered
        /// on the thread that owns the control.
        /// </summary>
        private delegate void NotifyEventDelegate(IMziControl c, AceApplicationEventArgs args);
        /// <summary>
        /// Built once in the constructor and reused by every BeginInvoke call.
        /// </summary>
        private NotifyEventDelegate m_NotifyEventHandler;
        /// <summary>
        /// Backing field for Instance, filled on first read.
        /// </summary>
        static AceControlsManager m_MziControlManager = null;
        /// <summary>
        /// Holds every description LoadFrom has added, until a read of AvailableControlTypes
        /// replaces it with a filtered copy. After that, an excluded type stays out even if
        /// ExcludeList later changes.
        /// </summary>
        private MziControlDescriptionCollection m_AvailableControlTypes = new MziControlDescriptionCollection();

        /// <summary>
        /// Remembers both true and false IsMziControl answers per type, so the reflection checks
        /// run once for each type.
        /// </summary>
        static Dictionary<Type, bool> m_IsAceControlsDictionary = new Dictionary<Type, bool>();
        /// <summary>
        /// Short type names (Type.Name, not full names) separated by semicolons; empty means
        /// nothing is excluded.
        /// </summary>
        private string m_ExcludeList = "";
        /// <summary>
        /// The constructor hooks its insert and remove events to the collection object held at
        /// construction time.
        /// </summary>
        private MziControlCollection m_LoadedControls = new MziControlCollection();

        /// <summary>
        /// One MziControlData per loaded control, created on insert and dropped on remove.
        /// </summary>
        Dictionary<IMziControl, MziControlData> m_MziControlDataDictionary = new Dictionary<IMziControl, MziControlData>();

        private AceControlsManager()
        {
            LoadedControls.AfterInsert += new EventHandler<CollectionEventArgs<IMziControl>>(HandleControlInsert);
            LoadedControls.AfterRemove += new EventHandler<CollectionEventArgs<IMziControl>>(HandleControlRemove);

            // Page, control and skin events are only handled if an application object already
            // exists when the instance is built.
            if (MziGui.Application != null)
            {
                MziGui.Application.AceApplicationEvent += new AceApplicationEventHandler(Application_AceApplicationEvent);
                MziGui.Application.CurrentSkinChanged += new SkinEventHandler(Application_CurrentSkinChanged);
            }

            // Created here so NotifyEvent always has a non-null delegate to pass to BeginInvoke.
            m_NotifyEventHandler = new NotifyEventDelegate(NotifyEventHandler);
        }

        /// <summary>
        /// Forwards a skin change to each description currently held, without applying ExcludeList
        /// first.
        /// </summary>
        void Application_CurrentSkinChanged(object sender, EventArgs e)
        {
            foreach (MziControlDescription acd in m_AvailableControlTypes)
            {
                acd.OnSkinChanged();
            }
        }

        /// <summary>
        /// Walks everything under the page's root panel. Items that are not splitter panels, or
        /// whose control is not an article, are skipped, and each view of each article adds its
        /// control. A null page throws.
        /// </summary>
        MziControlCollection GetPageControls(MziPage page)
        {
            if (page == null)
            {
                throw new AceNullParameterException("page");
            }

            MziControlCollection controls = new MziControlCollection();

            System.Collections.IEnumerator ie = page.MziMesh.RootPanel.GetEnumerator();
            while (ie.MoveNext())
            {
                MziSplitterPanel panel = ie.Current as MziSplitterPanel;
                if (panel != null)
                {
                    MziArticle article = panel.Control as MziArticle;
                    if (article != null)
                    {
                        foreach (MziControlView mcv in article.ControlViewCollection)
                        {
                            controls.Add(mcv.MziControl);
                        }

                    }
                }
            }

            return controls;
        }

        /// <summary>
        /// Reacts to only two event types and ignores everything while the application is loading.
        /// EventData that is a page means a page was added. Otherwise EventData must be a control
        /// and EventData1 its page.
        /// </summary>
        private void Application_AceApplicationEvent(object sender, AceApplicationEventArgs e)
        {
            if (MziGui.Application.IsLoading) return;

            if ((e.EventType != AceApplicationEventType.ControlAddedToPage) &&
                (e.EventType != AceApplicationEventType.PageAddedToWindow))
                return;

            // Search for a new page being added, and add the tools views accordingly.
            // Search for a control being added to the page with requires other control views.
            // Add the required control view.

            MziPage page = null;
            page = e.EventData as MziPage;
            if (page != null)
            {
                // Every tool an added page needs is ensured on the page's drawn panels.
                MziControlDescription[] toolTypes =
                    NeededToolAttribute.GetNeededTools(page);
                // A page with no needed tools leaves its drawn panels untouched.
                if (toolTypes == null || toolTypes.Length == 0) return;

                MziControlDescription toolDescription = null;
                // The chosen description is discarded here; for a new page, only the presence of
                // the tools matters.
                DrawnPanelByNeededTools(toolTypes, page.DrawnPanelCollection, ref toolDescription);
                return;
            }

            IMziControl control;
            control = e.EventData as IMziControl;
            page = e.EventData1 as MziPage;
            if (control == null || page == null) return;

            MziSplitterPanel panel;
            // Controls outside any splitter panel, or inside a drawn panel where tools themselves
            // are placed, do not request tools.
            panel = MziSplitterPanel.GetMziSplitterPanel(control as System.Windows.Forms.Control);
            if (panel == null || panel.Mode == MziSplitterPanel.PanelMode.DrawnPanel) return;

            // Skipped while the page itself is loading, so tools are only added for controls
            // placed after the load.
            if (page.IsLoading) return;

            ShowNeededTools(control, page);
        }

        /// <summary>
        /// Makes sure the object's needed tools exist on the page, then selects, in the returned
        /// drawn panel's article, the first view whose control matches the chosen description.
        /// Example: needed tools [A, B] both already present gives B's panel and description,
        /// because the last one processed wins, so B's view is selected.
        /// </summary>
        public void ShowNeededTools(IMziObject aceObject, MziPage acePage)
        {
            MziControlDescription[] toolTypes =
                NeededToolAttribute.GetNeededTools(aceObject);
            if (toolTypes == null || toolTypes.Length == 0) return;

            DrawnPanelCollection drawnPanelCollection = acePage.DrawnPanelCollection;
            // Trace.Assert reports a failure but does not stop execution.
            Trace.Assert(drawnPanelCollection != null);

            DrawnPanel drawnPanel = null;
            MziControlDescription toolDescription = null;

            drawnPanel = DrawnPanelByNeededTools(toolTypes, drawnPanelCollection, ref toolDescription);

            if (drawnPanel == null) 
                return;

            MziArticle article = drawnPanel.AceArticle;

            // An index loop is used because SelectedIndex takes a position, not a view.
            for(int i=0; i<article.ControlViewCollection.Count; ++i)
            {
                IMziControl control = article.ControlViewCollection[i].MziControl;
                if (control != null && GetMziControlDescription(control) == toolDescription)
                {
                    article.ControlViewCollection.SelectedIndex = i;
                    return;
                }
            }
        }

        /// <summary>
        /// Each non-null description either reuses a drawn panel that already holds a control of
        /// that type, or gets a new control in a new article and drawn panel, added to the
        /// collection and notified. The returned panel comes from the last description only.
        /// Example: [A, B] where A exists and B's CreateControl returns null gives null, while
        /// toolDescription stays A.
        /// </summary>
        DrawnPanel DrawnPanelByNeededTools(MziControlDescription[] neededTools, DrawnPanelCollection drawnPanelCollection, ref MziControlDescription toolDescription)
        {
            DrawnPanel dp = null;
            IMziControl foundControl = null;

            foreach (MziControlDescription acd in neededTools)
            {
                if (acd == null)
                    continue;

                dp = GetDrawnPanel(drawnPanelCollection, acd, ref foundControl);
                if (dp != null)
                {
                    toolDescription = acd;
                    continue;
                }  
                
                // The article is created before knowing whether CreateControl succeeds; if the
                // control is null, the article is simply not used.
                MziArticle myArticle = new MziArticle();
                IMziControl control = acd.CreateControl();
                if (control != null)
                {
                    dp = new DrawnPanel();
                    dp.AceArticle = myArticle;
                    myArticle.AddMziControl(control, 0);
                    drawnPanelCollection.Add(dp);
                    // The new control is told it was added to a page, with itself as EventData and
                    // no page as EventData1.
                    control.NotifyEvent(new AceApplicationEventArgs(AceApplicationEventType.ControlAddedToPage, control));
                    toolDescription = acd;
                }
            }

            return dp;
        }

        /// <summary>
        /// Linear search over every view of every drawn panel. It returns the first panel holding a
        /// control whose description equals the one given and sets aceControl to that control.
        /// Returns null if no panel matches.
        /// </summary>
        internal static DrawnPanel GetDrawnPanel(DrawnPanelCollection drawnPanelCollection, MziControlDescription aceControlDescription, ref IMziControl aceControl)
        {
            // Uses the application's manager, not Instance, so MziGui.Application must be set when
            // this runs.
            AceControlsManager acm = MziGui.Application.AceControlsManager;

            foreach (DrawnPanel dp in drawnPanelCollection)
            {
                MziArticle ma = dp.AceArticle;
                if (ma != null)
                {
                    foreach (MziControlView mcv in ma.ControlViewCollection)
                    {
                        IMziControl mc = mcv.MziControl;
                        if (mc != null)
                        {
                            if (acm.GetMziControlDescription(mc) == aceControlDescription)
                            {
                                aceControl = mc;
                                return dp;
                            }
                        }
                    }
                }
            }

            return null;
        }



        /// <summary>
        /// A repeated insert of the same control keeps its existing data. ControlCreated is raised
        /// application-wide on every insert.
        /// </summary>
        void HandleControlInsert(object sender, CollectionEventArgs<IMziControl> e)
        {
            IMziControl control = e.Item;
            Trace.Assert(control != null);

            if (!m_MziControlDataDictionary.ContainsKey(control))
            {
                m_MziControlDataDictionary[control] = new MziControlData();
            }
            MziGui.OnAceApplicationEvent(AceApplicationEventType.ControlCreated, control);
        }

        /// <summary>
        /// Dictionary.Remove on a key that is absent just returns false, so removing an unknown
        /// control is harmless.
        /// </summary>
        void HandleControlRemove(object sender, CollectionEventArgs<IMziControl> e)
        {
            IMziControl control = e.Item;
            Trace.Assert(control != null);
            m_MziControlDataDictionary.Remove(control);
        }

        public override string ToString()
        {
            // The display text comes from the locale lookup keyed by this string.
            return Util.Locale.GetString("כתבות");
        }

        /// <summary>
        /// The constructor, with its event hooks, runs only when this is first read.
        /// </summary>
        public static AceControlsManager Instance
        {
            get
            {
                if (m_MziControlManager == null)
                {
                    m_MziControlManager = new AceControlsManager();
                }
                return m_MziControlManager;
            }
        }

        /// <summary>
        /// Returns the number of control types added. A missing file or an exception from
        /// Assembly.LoadFrom is logged and gives 0 instead of being rethrown.
        /// </summary>
        public int LoadFrom(string path)
        {
            Logger.WriteInfo("LoadFrom: {0}", path);

            if (!System.IO.File.Exists(path))
            {
                Logger.WriteInfo("Unable to load file {0}. File does not exist", path);
                return 0;
            }

            Assembly assembly = null;

            try
            {
                assembly = System.Reflection.Assembly.LoadFrom(path);
            }
            catch (Exception e)
            {
                Logger.WriteInfo("Failed to load {0}. {1}", path, e.Message);
                return 0;
            }
            
            return LoadFrom(assembly);
        }

        /// <summary>
        /// Assemblies that AceAssembly does not accept give 0. Otherwise each type passing
        /// IsMziControl adds a new description, with no check for one already in the list.
        /// </summary>
        public int LoadFrom(Assembly assembly)
        {
            if (!AceAssembly.IsAceAssembly(assembly))
                return 0;

            Type[] types = assembly.GetTypes();
            int controlCount = 0;

            foreach (System.Type type in types)
            {

                if (IsMziControl(type))
                {
                    MziControlDescription acd = new MziControlDescription(type);
                    m_AvailableControlTypes.Add(acd);
                    controlCount++;
                }
            }

            if (controlCount > 0)
            {
                Logger.WriteInfo("{0} Ace controls found", controlCount);
            }

            return controlCount;
        }

        /// <summary>
        /// Persisted as a property; a change takes effect the next time AvailableControlTypes is
        /// read.
        /// </summary>
        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("כתבות מוחרמות")]
        [Saveable]
        public string ExcludeList
        {
            get
            {
                return m_ExcludeList;
            }
            set
            {
                m_ExcludeList = value;
            }
        }

        /// <summary>
        /// Example: ExcludeList "Chart;Grid" removes descriptions whose Type.Name is exactly
        /// "Chart" or "Grid". String matching in List.Contains is case-sensitive, and namespaces
        /// are not considered.
        /// </summary>
        private void FilterAvailableType()
        {
            List<string> list = new List<string>();
            string[] names = new string[0];

            // With an empty list, names stays empty, so every description is kept.
            if (!string.IsNullOrEmpty(m_ExcludeList)) names=m_ExcludeList.Split(';');
            foreach (string i in names) list.Add(i);
            MziControlDescriptionCollection availableControlTypes = new MziControlDescriptionCollection();

            foreach (MziControlDescription cd in m_AvailableControlTypes)
                if (!list.Contains(cd.Type.Name)) availableControlTypes.Add(cd);

            m_AvailableControlTypes = availableControlTypes;
        }


        /// <summary>
        /// Each read filters again and replaces the stored list.
        /// </summary>
        [AceObject]
        public MziControlDescriptionCollection AvailableControlTypes
        {
            get
            {
                FilterAvailableType();
                return m_AvailableControlTypes;
            }
        }

        /// <summary>
        /// Builds a new dictionary on each read. The empty-string key is always present, even when
        /// empty, and collects descriptions with a null or empty category. Example: categories
        /// "Charts", "", "Charts" give {"": [second], "Charts": [first, third]}.
        /// </summary>
        public Dictionary<string, MziControlDescriptionCollection> ControlsByCategory
        {
            get
            {
                Dictionary<string, MziControlDescriptionCollection> dict = new Dictionary<string, MziControlDescriptionCollection>();
                dict.Add(string.Empty, new MziControlDescriptionCollection());

                foreach(MziControlDescription acd in AvailableControlTypes)
                {
                    string category = acd.Category;

                    if (string.IsNullOrEmpty(category))
                    {
                        dict[string.Empty].Add(acd);
                        continue;
                    }

                    if (!dict.ContainsKey(category))
                    {
                        dict.Add(category, new MziControlDescriptionCollection());
                    }

                    dict[category].Add(acd);
                }

                return dict;
            }
        }

        internal Dictionary<IMziControl, MziControlData> MziControlDataDictionary
        {
            get
            {
                return m_MziControlDataDictionary;
            }
        }

        [AceObject]
        [Saveable]
        public MziControlCollection LoadedControls
        {
            get
            {
                return m_LoadedControls;
            }
            internal set
            {
                m_LoadedControls = value;
            }
        }

        /// <summary>
        /// Stores the answer and returns it, so IsMziControl can cache and return in one statement.
        /// </summary>
        private static bool AddToDictionary(Type t, bool isControl)
        {
            m_IsAceControlsDictionary[t] = isControl;
            return isControl;
        }

        public static bool IsMziControl(Type t)
        {
            // A null type is answered without caching, since it cannot be a dictionary key.
            if (t == null) return false;

            bool result;
            if (m_IsAceControlsDictionary.TryGetValue(t, out result)) return result;
            // A type counts as a control only if it passes every check in this order: it
            // implements IMziControl, derives from a Windows Forms Control, carries
            // MziControlAttribute and has a public parameterless constructor. The first failed
            // check caches false.
            if (!typeof(IMziControl).IsAssignableFrom(t))
                return AddToDictionary(t, false);

            if (!typeof(System.Windows.Forms.Control).IsAssignableFrom(t))
                return AddToDictionary(t, false);

            // Reflection here is this program's helper, not the System.Reflection namespace.
            if (!(Reflection.GetAttribute(typeof(MziControlAttribute), t) is MziControlAttribute))
                return AddToDictionary(t, false);

            // The parameterless constructor must be public, because GetConstructor without binding
            // flags finds only public ones.
            if (t.GetConstructor(Type.EmptyTypes) == null)
                return AddToDictionary(t, false);

            return AddToDictionary(t, true);
        }

        /// <summary>
        /// Checks the runtime type, so a derived control is tested by its own type.
        /// </summary>
        public static bool IsMziControl(object obj)
        {
            if (obj == null) return false;
            return IsMziControl(obj.GetType());
        }

        /// <summary>
        /// An empty file name makes the full overload show a save dialog.
        /// </summary>
        public void SaveAsTemplate(IMziControl aceControl, bool withItems)
        {
            SaveAsTemplate(aceControl, "", withItems);
        }

        /// <summary>
        /// Without a file name, a save dialog opens in the user's Templates folder, and choosing a
        /// system path shows a message and saves nothing. With a name, the path is resolved under
        /// Templates. The control is notified before the template is built so it can prepare its
        /// state.
        /// </summary>
        public void SaveAsTemplate(IMziControl aceControl, string templateFileName, bool withItems)
        {
            if (aceControl == null)
                return;

            string templateName = MLRenderer.GetInnerText(aceControl.Caption);

            // Create templates folder if it doesn't already exist.
            AceFile.Instance.CreateUserFolder(null, "Templates");

            // Cancelling the dialog returns without notifying the control or writing anything.
            if (string.IsNullOrEmpty(templateFileName))
            {
                System.Windows.Forms.SaveFileDialog saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();

                saveFileDialog1.Filter = "Template files (*.template)|*.template|All files (*.*)|*.*";
                saveFileDialog1.InitialDirectory = System.IO.Path.Combine(AceFile.Instance.UserAppData, "Templates");
                saveFileDialog1.Title = "בחר שם קובץ לתבנית";
                saveFileDialog1.OverwritePrompt = true;
                saveFileDialog1.FilterIndex = 0;
                saveFileDialog1.RestoreDirectory = true;

                if (saveFileDialog1.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return;

                templateFileName = saveFileDialog1.FileName;

                if (AceFile.Instance.IsSysPath(templateFileName))
                {
                    string str = "לא ניתן לשמור קבצים למחיצת " + AceFile.Instance.RunDir;
                    AceMessageBox.Show(((IMziObject)MziGui.Application).Caption, str);
                    return;
                }
            }
            else
            {
                templateFileName = AceFile.Instance.GetFilePathForWrite(null, "Templates", templateFileName);
            }

            // The template name is the file name without folder or extension. Example:
            // "D:\t\Sales.template" gives "Sales".
            templateName = System.IO.Path.GetFileNameWithoutExtension(System.IO.Path.GetFileName(templateFileName));

            // Report to the control before saving as template.
            AceApplicationEventArgs args = new AceApplicationEventArgs(AceApplicationEventType.SavingControlTemplate, aceControl, templateName);
            aceControl.NotifyEvent(args);

            MziObjectTemplate myTemplate = new MziObjectTemplate(templateName, aceControl, withItems);
            myTemplate.TemplateFileName = System.IO.Path.GetFileName(templateFileName);
            myTemplate.TemplatePath = templateFileName;

            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
            System.Xml.XmlElement root = myTemplate.GetXmlElement(xmlDoc);
            xmlDoc.AppendChild(root);

            // The result of the write is not checked.
            AceFile.Instance.TryWriteUserXmlFile(null, xmlDoc, templateFileName);
        }

        /// <summary>
        /// Returns false for null arguments, or when the control's type is neither the template's
        /// type nor derived from it. Example: a template for a base type applies to a derived
        /// control, but not the reverse.
        /// </summary>
        public bool ApplyTemplate(MziObjectTemplate template, IMziControl control)
        {
            if (template == null) return false;
            if (control == null) return false;

            if (!template.ObjectType.IsAssignableFrom(control.GetType()))
                return false;

            // Properties are read from the template's saved data into the control.
            new SaveableHelper(control).LoadProperties(template.Data);

            return true;
        }

        /// <summary>
        /// Writes a template without items to "&lt;full type name&gt;.default" under Templates, the
        /// same name ResetDefault deletes and ApplyDefault reads. Example: type Ns.Chart gives
        /// "Ns.Chart.default".
        /// </summary>
        public void SaveAsDefault(IMziControl aceControl)
        {
            if (aceControl == null) 
                return;

            MziObjectTemplate myTemplate = new MziObjectTemplate("ברירת מחדל", aceControl, false);
            string subFolder = "Templates";
            string fileName = string.Format("{0}.default", aceControl.GetType().FullName);

            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
            System.Xml.XmlElement root = myTemplate.GetXmlElement(xmlDoc);
            xmlDoc.AppendChild(root);

            myTemplate.TemplateFileName = fileName;

            AceFile.Instance.TryWriteUserXmlFile(null, xmlDoc, subFolder, fileName);
        }

        /// <summary>
        /// Deletes the file that SaveAsDefault writes, so a later ApplyDefault returns early.
        /// </summary>
        public void ResetDefault(IMziControl aceControl)
        {
            string fileName = string.Format("{0}.default", aceControl.GetType().FullName);
            AceFile.Instance.TryDelUserFile(null, "Templates", fileName);
        }

        /// <summary>
        /// A missing file, a missing Data element, or a first child of Data that is not an element
        /// returns silently. Only a failed read is logged. On success, the first child of Data is
        /// loaded into the control.
        /// </summary>
        public void ApplyDefault(IMziControl aceControl)
        {
            if (aceControl == null) return;

            string fileName = string.Format("{0}.default", aceControl.GetType().FullName);
            string subFolder = "Templates";

            if (!AceFile.Instance.FileExists(subFolder, fileName)) return;

            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
            bool success = AceFile.Instance.TryReadUserXmlFile(null, xmlDoc, subFolder, fileName);
            if (success)
            {
                System.Xml.XmlElement xmlElement = 
                    xmlDoc.DocumentElement.SelectSingleNode("Data") as System.Xml.XmlElement;
                if (xmlElement == null) return;
                // FirstChild can be a text or comment node; the cast then gives null and nothing
                // is loaded.
                System.Xml.XmlElement xmlType = xmlElement.FirstChild as System.Xml.XmlElement;
                if (xmlType == null) return;
                aceControl.LoadFromElement(xmlType);
            }
            else
            {
                Logger.WriteInfo("Failed to load defaults for {0} from {1}.", aceControl.GetType().FullName, fileName);
            }
        }

        /// <summary>
        /// Case-insensitive search over the current list without filtering it first, so it can
        /// still find types that ExcludeList would remove before that list is read. The first match
        /// wins, and null means no match.
        /// </summary>
        public MziControlDescription GetMziControlDescription(string fullTypeName)
        {
            foreach (MziControlDescription acd in m_AvailableControlTypes)
            {
                if (string.Compare(fullTypeName, acd.Type.FullName, true) == 0)
                {
                    return acd;
                }
            }

            return null;
        }

        /// <summary>
        /// Controls whose runtime type fails IsMziControl get null even if a description with that
        /// name exists.
        /// </summary>
        public MziControlDescription GetMziControlDescription(IMziControl control)
        {
            if (control == null) return null;

            if (!IsMziControl(control)) return null;

            return GetMziControlDescription(control.GetType().FullName);
        }

        /// <summary>
        /// Same lookup keyed by a type. A null type fails IsMziControl and returns null.
        /// </summary>
        public MziControlDescription GetMziControlDescription(Type t)
        {
            if (!IsMziControl(t)) return null;
            return GetMziControlDescription(t.FullName);
        }


        /// <summary>
        /// Runs on the control's owning thread when queued by BeginInvoke, and ignores a null
        /// control.
        /// </summary>
        private void NotifyEventHandler(IMziControl c, AceApplicationEventArgs args)
        {
            if (c == null) return;
            c.NotifyEvent(args);
        }

        /// <summary>
        /// On the owning thread the event is delivered at once. From another thread it is queued
        /// with BeginInvoke and this returns before the control has handled it. A null control is
        /// only logged.
        /// </summary>
        internal void NotifyEvent(IMziControl control, AceApplicationEventType eventType, Object eventData, Object eventData1)
        {
            if (control == null)
            {
                Logger.WriteInfo("Note that control is null. No notification will be sent");
                return;
            }

            AceApplicationEventArgs eventArgs = new AceApplicationEventArgs(eventType, eventData, eventData1);

            System.Windows.Forms.Control c = control as System.Windows.Forms.Control;
            // InvokeRequired is false for controls that are not Windows Forms controls, and for
            // controls without a created handle, so they are called directly on the caller's
            // thread.
            if (c != null && c.InvokeRequired)
            {
                c.BeginInvoke(m_NotifyEventHandler, control, eventArgs);
                return;
            }

            control.NotifyEvent(eventArgs);
        }

        internal void NotifyEvent(IMziControl control, AceApplicationEventType eventType, Object eventData)
        {
            NotifyEvent(control, eventType, eventData, null);
        }

        internal void NotifyEvent(IMziControl control, AceApplicationEventType eventType)
        {
            NotifyEvent(control, eventType, null, null);
        }

    }

    /// <summary>
    /// Holds, for one loaded control, the set of views that show it.
    /// </summary>
    class MziControlData
    {
        Set<MziControlView> m_Views = new Set<MziControlView>();

        public Set<MziControlView> Views
        {
            get { return m_Views; }
        }
    }

    /// <summary>
    /// A text-input dialog with its caption preset, whose Name reads and writes the entered Text.
    /// </summary>
    public class TemplateName : InputBox
    {
        public TemplateName()
        {
            this.Caption = "בחר שם לתבנית";
        }

        public string Name
        {
            get
            {
                return this.Text;
            }
            set
            {
                Text = value;
            }
        }
    }
}

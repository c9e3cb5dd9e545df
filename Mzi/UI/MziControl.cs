/*
 * Describes, loads and prunes the controls that pages display. MziControlAttribute marks a control
 * class with a name, description, image, usage, category and tool strip flag.
 * MziControlDescription copies those values from a type, or falls back to the type name, and
 * builds instances through reflection. MziControlCollection reads saved controls from XML: each
 * child element goes through CreateControlFromElement, which tries a newer upgrade template first,
 * then normal construction and loading, and finally an error placeholder. CleanOrphans then scans
 * every page's XML for referenced control Ids and removes and disposes loaded controls that no
 * page uses.
 */
using System;
using System.Drawing;
using System.ComponentModel;

using System.Collections.Generic;

using System.Xml;
using System.IO;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Solvelin.Ace;
using Solvelin.Ace.Util;
using Lanralin;



namespace Solvelin.Ace.UI
{
    /// <summary>
    /// Allowed only on classes. GetMziControlAttribute reads it with inherit set to true, so a
    /// control without its own attribute reports the one on its nearest marked base class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class MziControlAttribute : Attribute
    {

        /// <summary>
        /// Loaded once per process and shared by every attribute whose own image location is empty
        /// or fails to load.
        /// </summary>
        private static Image m_DefaultControlImage =
                ImageLoader.Load("Solvelin.Ace.UI.Resources.control.png;Mzi");

        public static Image DefaultControlImage
        {
            get { return m_DefaultControlImage; }
        }

        /// <summary>
        /// Starts true, so every constructor except the bool-taking one leaves the type marked as
        /// an Mzi control.
        /// </summary>
        bool m_IsMziControl = true;

        public MziControlAttribute(string name)
            : this(name, null, null, MziControlUsage.Default, null, false)
        {
        }
        public MziControlAttribute(string name, string description, string imageLocationString, MziControlUsage aceControlUsage)
            : this(name, description, imageLocationString, aceControlUsage, null, false)
        {
        }
        public MziControlAttribute(string name, string description, string imageLocationString, MziControlUsage usage, string grpName)
            : this(name, description, imageLocationString, usage, grpName, false)
        {
        }

        /// <summary>
        /// The forms the client's controls use: no arguments (a base class of controls), name and
        /// description with FileName, Usage and Category set by name, or name, description and image.
        /// </summary>
        public MziControlAttribute()
            : this(null)
        {
        }
        public MziControlAttribute(string name, string description)
            : this(name, description, null, MziControlUsage.Default)
        {
        }
        public MziControlAttribute(string name, string description, string imageLocationString)
            : this(name, description, imageLocationString, MziControlUsage.Default)
        {
        }

        /// <summary>
        /// The image's location string; setting it loads the image (the default image when it fails).
        /// </summary>
        public string FileName
        {
            get { return m_ImageName; }
            set
            {
                m_ImageName = value;
                // Same fallback as the constructor. An empty string and a failed load both end on
                // the shared default image, so Image is not null after a set unless the default
                // itself failed to load.
                m_Image = String.IsNullOrEmpty(value) ? m_DefaultControlImage : (ImageLoader.Load(value) ?? m_DefaultControlImage);
            }
        }

        public MziControlUsage Usage
        {
            get { return m_MziControlUsage; }
            set { m_MziControlUsage = value; }
        }

        MziControlUsage m_MziControlUsage;
        string m_Name;
        /// <summary>
        /// Public field backing ToolStripVisible. It is set only from the last constructor
        /// argument, which every shorter constructor passes as false.
        /// </summary>
        public bool m_ToolStripVisible;

        public MziControlUsage MziControlUsage
        {
            get { return m_MziControlUsage; }
        }

        public string Name
        {
            get { return m_Name; }
        }


        public bool ToolStripVisible
        {
            get { return m_ToolStripVisible; }
        }

         

        string m_ImageName;
        Image m_Image;

        /// <summary>
        /// Called from MziControlDescription.OnSkinChanged so that the same location string can
        /// resolve to a different image. With no location string the current image is kept.
        /// Otherwise the loader's result is stored as returned.
        /// </summary>
        internal void ReloadImage()
        {
            if (!string.IsNullOrEmpty(m_ImageName))
            {
                m_Image = ImageLoader.Load(m_ImageName);
            }
        }

        public Image Image
        {
            get { return m_Image; }
        }

        string m_Description;
        public string Description
        {
            get { return m_Description; }
        }



        string m_Category;

        public const string Tools = "כלים";

        /// <summary>
        /// Every other constructor except the bool-taking one funnels here. For example, ("Grid",
        /// null) gives Description "Grid" and the default image, while ("Grid", "Data grid",
        /// "grid.png;Mzi") gives that description and tries to load the image, keeping the default
        /// when Load returns null.
        /// </summary>
        public MziControlAttribute(string name, string description, string imageLocationString, MziControlUsage aceControlUsage, string category, bool toolStripVisible)
        {
            m_Name = name;

            m_ImageName = imageLocationString;
            if (String.IsNullOrEmpty(description))
                m_Description = name;
            else
                m_Description = description;

            if (String.IsNullOrEmpty(m_ImageName))
                m_Image = m_DefaultControlImage;
            else
            {
                m_Image = ImageLoader.Load(m_ImageName);
                if (m_Image == null)
                    m_Image = m_DefaultControlImage;
            }


            m_MziControlUsage = aceControlUsage;
            m_Category = category;


            m_ToolStripVisible = toolStripVisible;

        }

        /// <summary>
        /// Returns the first MziControlAttribute on the type or its base types, or null if
        /// there is none.
        /// </summary>
        public static MziControlAttribute GetMziControlAttribute(Type t)
        {
            // GetCustomAttributes returns an empty array rather than null when nothing matches, so
            // the length check is the only case to handle.
            object[] attributes = t.GetCustomAttributes(typeof(MziControlAttribute), true);
            if (attributes.GetLength(0) == 0)
                return null;
            else
                return (MziControlAttribute)attributes[0];
        }

        public MziControlAttribute(bool isMziControl)
        {
            m_IsMziControl = false;
        }

        /// <summary>
        /// True unless the bool-taking constructor created this attribute.
        /// </summary>
        public bool IsMziControl { get { return m_IsMziControl; } }

        public string Category
        {
            get { return m_Category; }
            set { m_Category = value; }
        }

    }
    /// <summary>
    /// Holds the controls currently loaded for the application, keyed by their Id through the base
    /// collection. Instances are created from saved XML and removed again by CleanOrphans.
    /// </summary>
    [AceObjectImage("Solvelin.Ace.UI.Resources.loadedcontrols.png;Mzi")]
    [SaveAsElement()]
    public class MziControlCollection : AceCollectionWithEvents<IMziControl>
    {

        public override string ToString()
        {
            return Locale.GetString("מוטענים");
        }

        /// <summary>
        /// Collects the MziControl Ids referenced from a page's XML into required. Both the
        /// root panel layout and floating frame windows are scanned. Controls nested any other way
        /// are not found by these paths.
        /// </summary>
        public static void SetRequiredControlsFromPage(XmlElement page, HashSet<string> required)
        {
            // The path fixes the exact nesting: mesh, root multi-splitter, panel collection,
            // splitter panel, article, then control views. Each view's MziControl attribute holds
            // a control Id. A view without that attribute adds an empty string, and the HashSet
            // ignores repeated Ids.
            XmlNodeList nodes = page.SelectNodes("MziMesh/Solvelin.Ace.UI.MziMesh/RootPanel/Solvelin.Ace.UI.MultiSplitter/MziPanelCollection/Solvelin.Ace.UI.MziPanelCollection/Solvelin.Ace.UI.MziSplitterPanel/Control/Solvelin.Ace.UI.MziArticle/ControlViewCollection/Solvelin.Ace.UI.MziControlViewCollection/Solvelin.Ace.UI.MziControlView");
            foreach (var node in nodes)
            {
                XmlElement controlViewElem = node as XmlElement;
                if (controlViewElem != null)
                {
                    string controlId = controlViewElem.GetAttribute("MziControl");
                    required.Add(controlId);
                }
            }
            // Same walk for floating frame windows, whose splitter panel sits directly under each
            // frame rather than in the root layout.
            XmlNodeList frameNodes = page.SelectNodes("MziMesh/Solvelin.Ace.UI.MziMesh/AceFrameWinCollection/Solvelin.Ace.UI.MziFrameWinCollection/Solvelin.Ace.UI.MziFrameWin/MziSplitterPanel/Solvelin.Ace.UI.MziSplitterPanel/Control/Solvelin.Ace.UI.MziArticle/ControlViewCollection/Solvelin.Ace.UI.MziControlViewCollection/Solvelin.Ace.UI.MziControlView");
            foreach (var node in frameNodes)
            {
                XmlElement controlViewElem = node as XmlElement;
                if (controlViewElem != null)
                {
                    string controlId = controlViewElem.GetAttribute("MziControl");
                    required.Add(controlId);
                }
            }
        }



        /// <summary>
        /// Removes loaded controls that no page references. A control is kept when its type carries
        /// PermanentControlAttribute, when it is not a WinForms Control, or when its Id was found
        /// in some page's XML. Removed controls that implement IDisposable are disposed right after
        /// removal.
        /// </summary>
        public void CleanOrphans()
        {
            // Reads the manager's Instance only for the side effect of touching it. The value is
            // discarded.
            var _ = AceControlsManager.Instance;

            // Works on a copied array because the loop below calls Remove on this collection,
            // which would break enumeration of the collection itself.
            IMziControl[] controls = new IMziControl[this.Count];
            this.CopyTo(controls, 0);

            var app = MziGui.Application;
            HashSet<string> requiredControls = new HashSet<string>();
            // A single scratch document is shared by all pages. It only serves as the owner
            // document for the elements each page writes out.
            XmlDocument xmlDoc = new XmlDocument();
            foreach (MziPage page in app.PageCollection)
            {
                SetRequiredControlsFromPage(page.GetXmlElement(xmlDoc), requiredControls);
            }

            foreach (IMziControl control in controls)
            {
                var permanent = Reflection.GetAttribute(typeof(PermanentControlAttribute), control.GetType()) as PermanentControlAttribute;
                if (permanent != null)
                    continue;
                if (!(control is Control))
                    continue;
                if (requiredControls.Contains(control.Id))
                    continue;

                this.Remove(control);

                var disposable = control as IDisposable;
                if (disposable != null)
                    disposable.Dispose();
            }
        }

        /// <summary>
        /// Keyed by element name. It is never cleared, so counts and milliseconds add up across
        /// every LoadFromElement call on this instance.
        /// </summary>
        Dictionary<string, Counter> m_Timings = new Dictionary<string, Counter>();

        private void PrintTimingResults(long total)
        {
            Logger.WriteInfo("Loaded Controls Timing Results: Total {0}", total);
            foreach (var k in m_Timings.Keys)
            {
                Counter c = m_Timings[k];
                Logger.WriteInfo("{0}, instances: {1}, msecs: {2}", k, c.num, c.msecs);
            }
            Logger.WriteInfo("Loaded Controls Timing Results === DONE");
        }

        public override string Id
        {
            get { return string.Empty; }
        }

        /// <summary>
        /// Returns a control rebuilt from an upgrade template, or null when no newer template
        /// applies. Null makes CreateControlFromElement fall back to normal loading. Saved data in
        /// el is applied on top of the template, and the result is marked clean.
        /// </summary>
        private static IMziControl LoadControlFromTemplate(string templateFile, string templateTime, XmlElement el)
        {
            // A trailing "!" marks a name recorded from user appdata. It is stripped before the
            // lookup, so "Grid.template!" becomes "Grid.template".
            if (Regex.IsMatch(templateFile, "!$"))
            {
                Logger.WriteVerbose("LoadControlFromTemplate - control {0} was loaded from user appdata", templateFile);
                templateFile = Regex.Replace(templateFile, "!$", "");
            }
            // Names without a numeric suffix get "__1" inserted before the extension.
            // "Grid.template" becomes "Grid__1.template", while "Grid__3.template" is left
            // unchanged.
            if (!Regex.IsMatch(templateFile, @"__\d+\.template$", RegexOptions.IgnoreCase))
                templateFile = Regex.Replace(templateFile, @"(\.template)", "__1$1", RegexOptions.IgnoreCase);
            string path = AceFile.Instance.FindFile(null, templateFile, @"Templates/Upgrade");

            if (path == null)
            {
                Logger.WriteVerbose("LoadControlFromTemplate() - Template file {0} is not found in Upgrade directory", templateFile);
                return null;
            }

            DateTime templateCurrentTime;

            if (!DateTimeParser.TryParseExact(templateTime, out templateCurrentTime))
            {
                Logger.WriteWarning("LoadControlFromTemplate() - unable to parse template file {0} time ({1}). (re)loading from template", templateFile, templateTime);
                // With MinValue as the saved time, any existing upgrade file counts as newer, so
                // an unreadable time always leads to a reload from the template.
                templateCurrentTime = DateTime.MinValue;
            }

            DateTime templateUpgradeTime = File.GetLastWriteTime(path);

            // A file must be at least one second newer than the saved time. With a saved time of
            // 10:00:00 and a file written at 10:00:00.6, the gap is 0.6 s and nothing is reloaded.
            // A file written at 10:00:02 is reloaded.
            if ((templateUpgradeTime - templateCurrentTime).TotalSeconds < 1)
            {
                Logger.WriteVerbose("LoadControlFromTemplate() - no new template file {0} {1} vs {2}", templateFile, templateCurrentTime, templateUpgradeTime);
                return null;
            }

            MziObjectTemplate tmp = null;
            try
            {
                tmp = MziObjectTemplate.Load(path);
            }
            catch (Exception ex)
            {
                Logger.WriteWarning("LoadControlFromTemplate() - Failed to load template from {0}. {1}", path, ex.Message);
                return null;
            }
            if (tmp == null)
            {
                Logger.WriteWarning("LoadControlFromTemplate() - Failed to load template from {0}", path);
                return null;
            }
            if (tmp.Data == null)
            {
                Logger.WriteWarning("LoadControlFromTemplate() - no data in template file {0}. not replacing control from template", path);
                return null;
            }
            string id = el.GetAttribute("Id");
            // A missing Id attribute reads as an empty string. It is turned into null so that
            // CreateInstance receives no Id rather than an empty one.
            if (id == "")
                id = null;

            IMziControl templateControl = tmp.CreateInstance(id) as IMziControl;
            if (templateControl == null)
            {
                AceLogger.WriteError("LoadControlFromTemplate() - Failed to create control from template {0}", tmp.Name);
                return null;
            }

            // Applies the saved element over the template's defaults. The template name and time
            // are then written back so the next load compares against this template's file time.
            templateControl.OverrideFromElement(el);
            templateControl.TemplateFile = tmp.TemplateFileName;
            if (File.Exists(tmp.TemplatePath))
                templateControl.TemplateTime = File.GetLastWriteTime(tmp.TemplatePath);
            // Clears Dirty so that building from the template does not by itself mark the control
            // as changed.
            templateControl.Dirty = false;
            return templateControl;
        }


        /// <summary>
        /// Never returns null for a non-null element other than NewControlsControl. A control that
        /// cannot be built becomes a MziErrorControl placeholder, so the page keeps its slot
        /// and the saved XML.
        /// </summary>
        public static IMziControl CreateControlFromElement(XmlElement el)
        {
            IMziControl anchorPanelLayout = null;

            // Null is returned only for a null element or the NewControlsControl element. Every
            // other path yields a real control or an error placeholder, unless the placeholder
            // type itself cannot be created, which throws.
            if (el == null) return null;

            if (el.Name == "Solvelin.Ace.UI.NewControlsControl") return null;

            string reason = null;
            bool constructorFailure = false;

            try
            {
                string templateFile = el.GetAttribute("TemplateFile");
                string templateTime = el.GetAttribute("TemplateTime");

                if (!string.IsNullOrEmpty(templateFile))
                {
                    // A template result wins outright. LoadFromElement is not called on it,
                    // because LoadControlFromTemplate already applied the element through
                    // OverrideFromElement.
                    anchorPanelLayout = LoadControlFromTemplate(templateFile, templateTime, el);
                }
                if (anchorPanelLayout != null)
                    return anchorPanelLayout;

                // If CreateBareFromElement returns no IMziControl, the next call throws and
                // this ends up in the catch like any other failure.
                anchorPanelLayout = SaveableHelper.CreateBareFromElement(el) as IMziControl;
                // Set only after the bare instance exists. The catch uses it to tell a failure
                // before this point (template or construction) from a failure inside
                // LoadFromElement.
                constructorFailure = true;
                anchorPanelLayout.LoadFromElement(el);
            }
            catch (Exception ex)
            {
                reason = ex.Message;
                // When an inner exception has a message, that message plus its stack trace
                // replaces the outer message, because reflection-based creation wraps the real
                // error.
                if (ex.InnerException != null && !String.IsNullOrEmpty(ex.InnerException.Message))
                {
                    reason = ex.InnerException.Message
                        + "\r\n"
                        + "StackTrace:"
                        + ex.InnerException.StackTrace;
                }

                if (!constructorFailure)
                    AceLogger.WriteException(ex, "Failed to create an instance of control: " + el.Name);
                else
                    AceLogger.WriteException(ex, "Control LoadFromElement failed: " + el.Name);
                anchorPanelLayout = null;
            }

            if (anchorPanelLayout != null)
                return anchorPanelLayout;

            // The placeholder is built by type name and keeps the failed element's name. It is
            // also loaded from el, so the saved XML survives a later save.
            MziErrorControl error = AceObjectsCreator.Create("Solvelin.Ace.UI.MziErrorControl") as MziErrorControl;
            if (null == error)
                throw new AceException("Failed to create AceErrorControl");
            error.FailedControlName = el.Name;

            // An empty reason yields NotFound. Any recorded message yields Constructor, with that
            // text kept in Reason.
            if (string.IsNullOrEmpty(reason))
            {
                error.Problem = MziErrorControl.ProblemType.NotFound;
            }
            else
            {
                error.Problem = MziErrorControl.ProblemType.Constructor;
                error.Reason = reason;
            }

            error.LoadFromElement(el);
            return error;
        }

        /// <summary>
        /// Replaces the collection's contents with the controls saved as child elements, then loads
        /// the collection's own properties. Each element is timed per element name, and a summary
        /// is logged at the end.
        /// </summary>
        public override void LoadFromElement(XmlElement xmlElement)
        {
            // The helper is created before Clear so it is tied to this collection. Its properties
            // are read only after all children are processed.
            var helper = new SaveableHelper(this);
            this.Clear();

            var sw = new Stopwatch();
            sw.Start();
            long preTime = 0;

            var usedIds = new System.Collections.Generic.HashSet<string>();

            foreach (XmlNode node in xmlElement.ChildNodes)
            {
                XmlElement el = node as XmlElement;
                if (el == null) continue;
                if (el.Name == "Solvelin.Ace.UI.NewControlsControl") continue;
                var elemId = el.GetAttribute("Id");
                // The first element wins for each Id. Because a missing Id reads as an empty
                // string, only the first child without an Id is loaded, and later ones are logged
                // and skipped as duplicates.
                if (usedIds.Contains(elemId))
                {
                    AceLogger.WriteError("LoadedControls.LoadFromElement() - duplicate Id {0}", elemId);
                    continue;
                }
                else
                {
                    usedIds.Add(elemId);
                }

                preTime = sw.ElapsedMilliseconds;

                Counter counter;
                if (m_Timings.ContainsKey(el.Name))
                {
                    counter = m_Timings[el.Name];
                    // The count goes up for every attempt, including ones that return null.
                    // Milliseconds are added only for controls that were created.
                    counter.num++;
                }
                else
                {
                    counter = new Counter();
                    counter.num = 1;
                    counter.msecs = 0;
                    m_Timings.Add(el.Name, counter);
                }

                // Re-read here so that the bookkeeping above is not counted in this element's
                // time.
                preTime = sw.ElapsedMilliseconds;

                

                IMziControl control = MziControlCollection.CreateControlFromElement(el);
                if (control != null)
                {
                    // Contains prevents a second add when the same instance comes back, for
                    // example from a template or a factory that returns an existing control.
                    if (!this.Contains(control))
                        Add(control);
                    // Controls flagged AlwaysActive are switched on as soon as they are loaded,
                    // without waiting for a view to show them.
                    if (control.AlwaysActive)
                        control.ActiveStatus = true;
                    counter.msecs += (sw.ElapsedMilliseconds - preTime);
                }

            }
            helper.LoadProperties(xmlElement);

            sw.Stop();
            this.PrintTimingResults(sw.ElapsedMilliseconds);
        }

        internal class Counter
        {
            internal int num;
            internal long msecs;
            internal Counter()
            {
                num = 0;
                msecs = 0;
            }
        }

    }


    /// <summary>
    /// Marker with no data. CleanOrphans never removes a control whose type carries it, even when
    /// no page references it.
    /// </summary>
    public class PermanentControlAttribute : Attribute
    {
        public PermanentControlAttribute()
        {

        }
    }

    /// <summary>
    /// Read-only view of a control type's metadata for property grids. It also acts as a factory
    /// that creates instances of that type through reflection.
    /// </summary>
    public class MziControlDescription : MziObject
    {
        [GlobalizedDisplayName("שם"), GlobalizedCategory("Properties")]
        public string Name
        {
            get { return m_Name; }
        }

        [GlobalizedDisplayName("תאור"), GlobalizedCategory("Properties")]
        public string Description
        {
            get { return m_Description; }
        }

        [GlobalizedDisplayName("תמונה"), GlobalizedCategory("Properties")]
        public Image Image
        {
            get { return m_Image; }
        }


        [GlobalizedDisplayName("אופני שימוש"), GlobalizedCategory("Properties")]
        public MziControlUsage MziControlUsage
        {
            get { return m_MziControlUsage; }
        }

        [GlobalizedDisplayName("קטגוריה"), GlobalizedCategory("Properties")]
        public string Category
        {
            get { return m_Category; }
            set { m_Category = value; }
        }
        [GlobalizedDisplayName("הראה כלים"), GlobalizedCategory("Properties")]
        public bool ToolStripVisible { get { return m_ToolStripVisible; } }

        Type m_Type;

        public Type Type
        {
            get { return m_Type; }
        }

        bool m_ToolStripVisible;

        string m_Name;
        string m_Description;
        Image m_Image;
        MziControlUsage m_MziControlUsage;
        string m_Category;

        /// <summary>
        /// Names of the type's properties that carry AutoCopyAttribute, collected once in the
        /// constructor.
        /// </summary>
        List<string> m_AutoProperties = new List<string>();


        /// <summary>
        /// Throws for types that are not Ace controls. Without a MziControlAttribute, the type
        /// name and default image are used and usage is All.
        /// </summary>
        internal MziControlDescription(Type t)
        {
            if (!AceControlsManager.IsMziControl(t))
                throw new AceException("{0} is not an Ace control", t.FullName);
            // Reflection.GetAttribute is the lookup here. Category is copied from the attribute
            // when present and otherwise stays null.
            MziControlAttribute attr = Reflection.GetAttribute(typeof(MziControlAttribute), t) as MziControlAttribute;
            if (attr != null)
            {
                m_Name = attr.Name;
                m_Description = attr.Description;
                m_Image = attr.Image;
        
                m_MziControlUsage = attr.MziControlUsage;
                m_Category = attr.Category;
                m_Type = t;
                m_ToolStripVisible = attr.ToolStripVisible;

            }
            else
            {
                m_Name = t.Name;
                m_Description = t.Name;
                m_Image = MziControlAttribute.DefaultControlImage;



                m_MziControlUsage = MziControlUsage.All;
                m_Type = t;
                m_ToolStripVisible = false;

            }

            // The discovery level limits how deep GetProperties looks when collecting properties.
            // A null list leaves AutoProperties empty.
            Int32 level = DiscoveryLevelAttribute.GetLevel(m_Type);

            List<System.Reflection.PropertyInfo> propList = Reflection.GetProperties(m_Type, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance, level);

            if (propList == null) return;

            foreach (System.Reflection.PropertyInfo prop in propList)
            {
                if (Reflection.GetAttribute(typeof(AutoCopyAttribute), prop) != null)
                    m_AutoProperties.Add(prop.Name);
            }



        }
        /// <summary>
        /// Reloads the attribute's image from its stored location and copies it into this
        /// description. Types without the attribute keep their current image.
        /// </summary>
        internal void OnSkinChanged()
        {
            MziControlAttribute attr = Reflection.GetAttribute(typeof(MziControlAttribute), m_Type) as MziControlAttribute;
            if (null == attr)
                return;

            attr.ReloadImage();
            m_Image = attr.Image;

        }
        public override string ToString()
        {
            return this.Name;
        }

        public IMziControl CreateControl()
        {
            return CreateControl(null);
        }

        /// <summary>
        /// A null args array makes Activator call the parameterless constructor. Any exception
        /// during creation or ApplyDefault is logged, with the inner message preferred, and turns
        /// into a null result.
        /// </summary>
        public IMziControl CreateControl(object[] args)
        {
            IMziControl control = null;
            try
            {
                control = Activator.CreateInstance(m_Type, args) as IMziControl;
                AceControlsManager.Instance.ApplyDefault(control);
            }
            catch (Exception ex)
            {
                var msg = ex.Message;
                if (ex.InnerException != null && !String.IsNullOrEmpty(ex.InnerException.Message))
                    msg = ex.InnerException.Message;
                Logger.WriteInfo("Failed to initialize control {0}. {1}", m_Type.Name, msg);
                AceLogger.WriteException(ex);

                return null;
            }
            return control;
        }
        /// <summary>
        /// Calls an optional static GetNonCreatedCommands(MziSplitterPanel) on the control type
        /// that returns List&lt;ICommand&gt;. A missing method, wrong signature or failed call all
        /// give null.
        /// </summary>
        public List<ICommand> GetNonCreatedCommands(MziSplitterPanel aceSplitterPanel)
        {
            System.Reflection.MethodInfo m = m_Type.GetMethod("GetNonCreatedCommands", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (m == null)
                return null;
            System.Reflection.ParameterInfo[] par = m.GetParameters();
            if (par.Length != 1)
            {
                Logger.WriteInfo("Control's GetNonCreatedCommands method has a wrong parameter list");
                return null;
            }
            if (par[0].ParameterType != typeof(MziSplitterPanel))
            {
                Logger.WriteInfo("Control's GetNonCreatedCommands method has a wrong parameter list");
                return null;
            }
            if (m.ReturnType != typeof(List<ICommand>))
            {
                Logger.WriteInfo("Control's GetNonCreatedCommands method has an invalid return type");
                return null;
            }

            try
            {
                // Invoked as a static method with the panel as the only argument. An exception
                // from the call is logged and gives null.
                return m.Invoke(null, new object[] { aceSplitterPanel }) as List<ICommand>;
            }
            catch (Exception)
            {
                Logger.WriteInfo("Failed to get list of commands from " + m_Type.Name);
            }
            return null;
        }
        /// <summary>
        /// Parameter list for the CanAcceptObjects lookup, so that only the overload taking a
        /// single IDataObject matches.
        /// </summary>
        private static readonly Type[] singleIDataObjectParam = new Type[] { typeof(System.Windows.Forms.IDataObject) };

        /// <summary>
        /// Looks for a public static bool CanAcceptObjects(IDataObject), where FlattenHierarchy
        /// also finds inherited statics. A non-bool return type gives false, as does a type chain
        /// with no match. Exceptions from the invoked method are not caught here.
        /// </summary>
        public bool CanAcceptObjects(IDataObject data)
        {
            Type controlType = m_Type;
            while (typeof(IMziControl).IsAssignableFrom(controlType))
            {
                var m = m_Type.GetMethod("CanAcceptObjects", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.FlattenHierarchy, null, singleIDataObjectParam, null);
                if (m == null)
                {

                    controlType = controlType.BaseType;
                    continue;
                }
                if (m.ReturnType != typeof(bool))
                {
                    Logger.WriteInfo("Control's CanAcceptObjects method has an invalid return type");
                    return false;
                }
                return (bool)(m.Invoke(null, new object[] { data }));
            }
            return false;
        }

        public List<string> AutoProperties { get { return m_AutoProperties; } set { m_AutoProperties = value; } }

    }

    /// <summary>
    /// Holds one description per control type, for listing and choosing control types in the UI.
    /// </summary>
    [AceObjectImage("Solvelin.Ace.UI.Resources.controls.png;Mzi")]
    public class MziControlDescriptionCollection : AceCollection<MziControlDescription>
    {
        public override string ToString()
        {
            return Locale.GetString("סוגי כתבות");
        }
    }
}

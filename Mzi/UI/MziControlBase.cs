/*
 * Base user control that ties a control into the application's lifetime, activation, locking and
 * XML persistence. The constructor subscribes to skin changes and registers qualifying controls in
 * the loaded-controls list, and Dispose undoes both and forces deactivation. Setting ActiveStatus
 * calls the activation hooks in a fixed order, passing true only on the first activation. Loading
 * stores the XML element and assigns the Id, applies the element through SaveableHelper (which
 * clears the element), and then reads the Locked child. Saving chooses between copying the stored
 * element, writing a bare element, or serializing the live properties, depending on whether the
 * element is still pending and whether the control has been constructed.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using System.Collections.Generic;
using System.Xml;

using Solvelin.Ace.Util;
using FensaVio;

namespace Solvelin.Ace.UI
{
    #region TabDataAttribute

    /// <summary>
    /// Marker attribute with no data that can be placed only on properties.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class TabDataAttribute : Attribute
    {
        public TabDataAttribute()
        {
        }
    }

    #endregion

    /// <summary>
    /// Abstract base class: subclasses plug in through the virtual hooks for activation, skin
    /// changes, loading, menus and drag and drop.
    /// </summary>
    [TypeConverter(typeof(MziControlTypeConverter))]
    [MziControl(false)]	// not editable though (no popup dialog)
    abstract public class MziControlBase :
        UserControl,
        IMziControl,
        IMziObject,
        ISaveable,
        ICloneable,
        IMziGuiObject
    {

        /// <summary>
        /// Stays true until the first activation and is passed to OnControlActivate, so a subclass
        /// can tell the first activation from later ones.
        /// </summary>
        protected bool m_FirstTime = true;
        /// <summary>
        /// Set by the first activation or by a successful load. GetXmlElement reads it to choose
        /// between serializing the real properties and writing only a type-named element with the
        /// Id.
        /// </summary>
        private bool m_Constructed;
        private bool m_ActiveStatus;
        private bool m_AlwaysActive;
        private bool m_Locked;
        /// <summary>
        /// True only while DoLoadFromElement runs. It is reset in a finally block, so it is cleared
        /// even when loading throws.
        /// </summary>
        private bool m_IsLoading;

        public MziControlBase()
        {
            AllowDrop = true;

            // The constructor tolerates a missing application object. In that case the control
            // gets no skin notifications.
            if (MziGui.Application != null)
            {
                MziGui.Application.CurrentSkinChanged += HandleCurrentSkinChanged;
            }

            // Only controls that IsMziControl accepts, and only when the whole manager chain
            // exists, are added. Dispose checks the same conditions before removing the control,
            // so additions and removals stay matched.
            if (AceControlsManager.IsMziControl(this) &&
                MziGui.Application != null &&
                MziGui.Application.AceControlsManager != null &&
                MziGui.Application.AceControlsManager.LoadedControls != null
                )
            {
                MziGui.Application.AceControlsManager.LoadedControls.Add(this);
            }
        }

        public bool ActiveStatus
        {
            get
            {
                return m_ActiveStatus;
            }

            set
            {
                // Assigning the current value does nothing, so the hooks fire only on a real
                // change.
                if (m_ActiveStatus == value)
                {
                    return;
                }

                m_ActiveStatus = value;

                // Activation order: OnControlActivate receives the old first-time flag, then the
                // flag is cleared and the control counts as constructed, and only then does
                // OnControlActivateDone run.
                if (value == true)
                {
                    this.OnControlActivate(m_FirstTime);
                    m_FirstTime = false;
                    m_Constructed = true;
                    OnControlActivateDone();
                }
                else
                {
                    OnControlDeactivated();
                }
            }
        }

        public virtual bool AllowAutoClose
        {
            get
            {
                return false;
            }
        }

        [SaveableAttribute]
        [DefaultValue(false)]
        public bool AlwaysActive
        {
            get
            {
                return m_AlwaysActive;
            }
            // Only subclasses can change this value. Because it is marked Saveable, it is written
            // and restored with the control's properties.
            protected set
            {
                m_AlwaysActive = value;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (MziGui.Application != null)
                {
                    MziGui.Application.CurrentSkinChanged -= HandleCurrentSkinChanged;
                }

                // if a mzi control is the visible one, 
                // window doesn't get notification about losing focus 
                // if the control is disposed
                // solution: make control inactive into its dispose method
                ActiveStatus = false;

                // remove control from LoadedControls collection only if it's a permanent mzi control
                if (AceControlsManager.IsMziControl(this) &&
                    MziGui.Application != null &&
                    MziGui.Application.AceControlsManager != null &&
                    MziGui.Application.AceControlsManager.LoadedControls != null
                    )
                {
                    MziGui.Application.AceControlsManager.LoadedControls.Remove(this);
                }
            }

            base.Dispose(disposing);
        }

        public virtual void NotifyEvent(AceApplicationEventArgs args)
        {

        }

        /// <summary>
        /// Called whenever the controls deactivates.
        /// Implement/override this method only if you need to free some resource
        /// specifically before control deactivation
        /// </summary>
        protected virtual void OnControlDeactivated()
        {

        }

        /// <summary>
        /// Called whenever control activates
        /// if it's the first time, firstTime = true
        /// </summary>
        /// <param name="firstTime"></param>
        protected virtual void OnControlActivate(bool firstTime)
        {

        }

        /// <summary>
        /// Called after the control has activated.
        /// </summary>
        protected virtual void OnControlActivateDone()
        {
        }

        public override string ToString()
        {
            return this.Text;
        }

        public Image Image
        {
            get
            {
                // The attribute is looked up on the runtime type on every call, and its Image is
                // read directly, so each concrete subclass is expected to carry a
                // MziControlAttribute.
                MziControlAttribute attrib = Solvelin.Ace.Util.Reflection.GetAttribute(typeof(MziControlAttribute), GetType()) as MziControlAttribute;
                return attrib.Image;
            }
        }

        [GlobalizedDisplayName("מאמר")]
        public string ContainingArticle
        {
            get
            {
                MziArticle atcle = MziArticle.GetArticle(this);
                // When the control belongs to no article, a localized placeholder string is
                // returned instead of the article text.
                return atcle == null ? Locale.GetString("ללא מאמר") : atcle.Text;
            }
        }

        protected virtual void OnPropertyChanged()
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, EventArgs.Empty);
            }
        }

        void HandleCurrentSkinChanged(object sender, EventArgs e)
        {
            OnSkinChanged();
        }

        protected virtual void OnSkinChanged()
        {

        }

        #region IDraggableContent Members


        ///<summary>
        /// Caption of the MZiControl (usually displayed in it's tab).
        /// NOTE: setting Caption doesn't set UserCaption.
        ///</summary>
        public virtual string Caption
        {
            get
            {
                return string.Empty;
            }
            set
            {
            }
        }

        ///<summary>
        /// Caption set by end user. Can be empty.
        /// Can be overridden if the implemented control
        /// doesn't intend to let the user set it's UserCaption.
        ///</summary>
        public virtual string UserCaption
        {
            get { return ""; }
            set { }
        }

        [DefaultValue(false)]
        [MziProperty(null, null, "lock.png", "FalseImage=unlock.png")]
        public virtual bool Locked
        {
            get
            {
                return m_Locked;
            }
            set
            {
                if (m_Locked == value)
                {
                    return;
                }
                m_Locked = value;


                // A locked control refuses drops, so AllowDrop always mirrors the opposite of
                // Locked, overriding the true value set in the constructor.
                this.AllowDrop = !m_Locked;

                OnLockedChanged();
            }
        }

        public event EventHandler LockedChanged;

        protected virtual void OnLockedChanged()
        {
            if (LockedChanged != null)
            {
                LockedChanged(this, EventArgs.Empty);
            }
        }


        public event EventHandler CaptionChanged;

        protected virtual void OnCaptionChanged()
        {
            if (CaptionChanged != null)
            {
                CaptionChanged(this, EventArgs.Empty);
            }
        }

        public bool IsLoading
        {
            get
            {
                return m_IsLoading;
            }
        }

        public virtual void Print()
        {
            AcePrint print = new AcePrint();
            print.Print(this);
        }

        private FrameWinTilePos m_TilePosition = FrameWinTilePos.Regular;

        public FrameWinTilePos TilePosition
        {
            get
            {
                return m_TilePosition;
            }
            set
            {
                m_TilePosition = value;
            }
        }
        #endregion

        #region ISaveable members

        [Saveable]
        public string TemplateFile
        {
            get;
            set;
        }

        [Saveable]
        public DateTime TemplateTime
        {
            get;
            set;
        }

        #endregion

        #region IDropable Members

        public bool Dirty
        {
            get;
            set;
        }

        public bool AllowInSplitter
        {
            get
            {
                return true;
            }
        }
        public virtual bool AllowDefaultToolbar
        {
            get
            {
                return true;
            }
        }
        #endregion

        #region IMziObject Members

        string m_Id;

        public string Id
        {
            get
            {
                // Generated lazily from the runtime type's full name and the hash code, for
                // example "Solvelin.Ace.UI.SomeControl.42". It is cached, so the value stays
                // stable; an empty assigned value is regenerated on the next read.
                if (string.IsNullOrEmpty(m_Id))
                {
                    m_Id = string.Format("{0}.{1}", GetType().FullName,
                        GetHashCode());
                }
                return m_Id;
            }
            protected internal set
            {
                m_Id = value;
            }
        }

        #endregion

        public event EventHandler PropertyChanged;

        #region ICommandable Members

        public virtual List<ICommand> GetCurrentCommands(object caller)
        {
            return new List<ICommand>();
        }

        #endregion

        #region IMziControl Members

        public virtual bool DoSave
        {
            get { return true; }
        }


        public virtual XmlElement GetXmlElement(XmlDocument doc, SaveableOption saveableOption)
        {
            // Two shortcut paths return without reading the live properties: a copy of a stored,
            // not yet applied element, or a bare element for a control that was never constructed.
            if (m_XmlElement != null)
            {
                // if control was loaded and wasn't brought up then we don't need to bring it up just to get the element
                // (under the Id its views name: a template's element has none)
                XmlElement copy = Misc.CopyXmlElement(m_XmlElement, doc);
                // The copy always carries the control's current Id, even when the stored element
                // had none.
                copy.SetAttribute("Id", Id);
                return copy;
            }
            else if (!m_Constructed)
            {
                // if control ie not constructed yet then we don't need to bring it up just to get the element
                XmlElement node = doc.CreateElement(XmlConvert.EncodeName(GetType().FullName));
                // The element name is the type's full name, escaped by XmlConvert.EncodeName so
                // that characters not allowed in XML names are encoded. Only the Id is stored.
                node.SetAttribute("Id", this.Id);
                return node;
            }
            else
            {
                // Full serialization path. Id is whitelisted so it is written along with the
                // Saveable properties.
                SaveableHelper helper = new SaveableHelper(this);
                helper.WhiteList.Add("Id");

                // Serializing fires before the helper reads the properties, so anything its
                // handlers change ends up in the result.
                if (Serializing != null)
                {
                    Serializing(this, EventArgs.Empty);
                }

                XmlElement result = helper.GetXmlElement(doc);

                // Locked is written as a child element <Locked Value="True"/> only when it is
                // true. LoadLockedProperty reads it back, and a missing element leaves Locked as
                // it was.
                if (Locked == true)
                {
                    XmlElement node = doc.CreateElement("Locked");
                    node.SetAttribute("Value", Locked.ToString());
                    result.AppendChild(node);
                }

                return result;

            }
        }

        /// <summary>
        /// Convenience overload that uses SaveableOption.Default.
        /// </summary>
        public XmlElement GetXmlElement(XmlDocument doc)
        {

            return GetXmlElement(doc, SaveableOption.Default);

        }


        public event EventHandler Serializing;

        /// <summary>
        /// A loaded element that has not yet been applied. While it is non-null, GetXmlElement
        /// returns a copy of it instead of serializing.
        /// </summary>
        XmlElement m_XmlElement;

        public virtual void LoadFromElement(XmlElement xmlElement)
        {
            m_XmlElement = xmlElement;

            // An Id attribute in the element takes over the control's identity. Without one,
            // reading Id generates the value now, so the Id is fixed before loading starts.
            string id = xmlElement.GetAttribute("Id");
            if (!string.IsNullOrEmpty(id))
            {
                m_Id = id;
            }
            else
            {
                m_Id = Id;
            }

            DoLoadFromElement();
        }

        /// <summary>
        /// Exceptions are logged and not rethrown. After a failed load m_Constructed keeps its
        /// earlier value, and IsLoading is still reset.
        /// </summary>
        protected void DoLoadFromElement()
        {
            try
            {
                m_IsLoading = true;

                // The element is captured before InternalLoadFromElement runs, because that method
                // clears m_XmlElement, and LoadLockedProperty still needs the element afterwards.
                XmlElement el = m_XmlElement;

                InternalLoadFromElement();

                LoadLockedProperty(el);

                // Reached only when both loading steps complete without an exception.
                m_Constructed = true;
            }
            catch (Exception exc)
            {
                Lanralin.Logger.WriteException(exc, "Failed to load properties from XML element", System.Diagnostics.TraceEventType.Error);
            }
            finally
            {
                m_IsLoading = false;
            }

        }

        /// <summary>
        /// Each missing or malformed step returns without touching Locked.
        /// </summary>
        void LoadLockedProperty(XmlElement xmlElement)
        {
            if (xmlElement == null)
            {
                return;
            }

            XmlNode lockNode = xmlElement.SelectSingleNode("Locked");
            if (lockNode == null)
            {
                return;
            }

            XmlElement lockElement = lockNode as XmlElement;
            if (lockElement == null)
            {
                return;
            }

            string v = lockElement.GetAttribute("Value");
            bool vv = false;
            // bool.TryParse accepts "True" or "false" in any letter case. Any other text leaves
            // Locked unchanged.
            if (!bool.TryParse(v, out vv))
            {
                return;
            }

            // Going through the property updates AllowDrop and raises LockedChanged whenever the
            // value changes.
            Locked = vv;
        }

        /// <summary>
        /// True when the element was loaded; subclasses (the client's controls) return false to load it later.
        /// </summary>
        protected virtual bool InternalLoadFromElement()
        {
            if (m_XmlElement == null)
            {
                return false;
            }

            // After the properties are applied the element is dropped, so later saves serialize
            // the live values instead of returning the stored copy.
            new SaveableHelper(this).LoadProperties(m_XmlElement);
            m_XmlElement = null;
            return true;
        }

        protected XmlElement XmlElement
        {
            get
            {
                return m_XmlElement;
            }
            set
            {
                m_XmlElement = value;
            }
        }

        /// <summary>
        /// Designed to be called when application runs. Therefore, all factories
        /// are considered to exist.
        /// </summary>
        /// <returns></returns>
        public virtual bool Initialize()
        {
            return true;
        }

        /// <summary>
        /// Loads only custom properties set by the user. Used for loading templates
        /// </summary>
        /// <param name="xmlElement"></param>
        public virtual void OverrideFromElement(XmlElement xmlElement)
        {
        }

        public virtual object Clone()
        {
            // Needs a public parameterless constructor on the runtime type. The new instance runs
            // the base constructor, so it registers itself and subscribes to skin changes like any
            // other control.
            MziControlBase mzi = GetType().GetConstructor(Type.EmptyTypes).Invoke(new object[] { }) as MziControlBase;

            // copy xml properties, if any
            mzi.m_XmlElement = m_XmlElement;

            // set active status
            mzi.ActiveStatus = ActiveStatus;

            return mzi;
        }

        #endregion

        /// <summary>
        /// Returns the control itself when it is a MziControlBase. Otherwise it returns the nearest
        /// such ancestor that Window.GetParent finds.
        /// </summary>
        public static MziControlBase GetMziControl(Control c)
        {
            MziControlBase result = c as MziControlBase;
            if (result != null)
            {
                return result;
            }
            return Window.GetParent<MziControlBase>(c);
        }

        #region IDraggableContent Members

        public virtual bool CanAcceptDragDrop(IDataObject data)
        {
            return false;
        }

        public virtual void DropTheDrag(object sender, DragEventArgs drgevent)
        {

        }
        #endregion

        #region IMziControl Members

        /// <summary>
        /// מחזיר את הכפתורים שאמורים לבוא בסרגל הכלים
        /// </summary>
        /// <returns></returns>
        public virtual List<ILTControl> GetControlButtons()
        {
            return null;
        }

        #endregion

        public virtual void MenuClick(string component, string cmd, string parm)
        {
            // Style and StyleCR share one case and are split inside it. Commands not listed here
            // fall through the switch and nothing happens.
            switch (cmd)
            {
                case "Style":
                case "StyleCR":
                    if (cmd == "Style")
                    {
                        MziGui.Application.ShowStyleDialog(this);
                    }
                    else
                    {
                        MziGui.Application.ShowColorRefDialog(this);
                    }
                    break;


                case "Properties":
                    MziGui.Application.ShowPropertiesForObject(this);
                    break;

                case "SaveAsTemplate":
                    MziGui.Application.AceControlsManager.SaveAsTemplate(this, true);
                    break;
            }
        }

        /// <summary>
        /// MenuClick is passed as the callback, so items chosen in the menu reach MenuClick and any
        /// subclass override of it.
        /// </summary>
        public virtual void ShowMenu(string component, Point at)
        {
            LanralinMenuManager.Instance.ShowMenu(this, component, at, MenuClick);
        }
        public virtual void ShowMenu(Control c, object obj, string component, Point at)
        {
            LanralinMenuManager.Instance.ShowMenu(c, obj, component, at, MenuClick);
        }

    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// A window of the application outside the notebooks (a chat window, for example): saved in
    /// the layout with its place and size, shown again after loading while it is Ready. Closing it
    /// by the user hides it; ForceClose ends it.
    /// </summary>
    public class ExtraWindow : Form, IMziObject, ISaveable, ICloneable
    {
        public enum Status
        {
            Ready,
            Closed,
            Disposed,
        }

        private string m_Id;
        private bool m_FirstActivation = true;

        public ExtraWindow()
        {
            StartPosition = FormStartPosition.Manual;
            WindowStatus = Status.Ready;
            InitializeComponent();
        }

        protected virtual void InitializeComponent()
        {
        }

        public Status WindowStatus { get; set; }

        /// <summary>
        /// The name the window is known by.
        /// </summary>
        public string ControlName { get; set; }

        [Saveable]
        public Point WindowLocation
        {
            get { return Location; }
            set { Location = value; }
        }

        [Saveable]
        public Size WindowSize
        {
            get { return Size; }
            set { Size = value; }
        }

        /// <summary>
        /// Called each time the window is activated; firstTime for the first one.
        /// </summary>
        protected virtual void OnControlActivate(bool firstTime)
        {
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            bool first = m_FirstActivation;
            m_FirstActivation = false;
            OnControlActivate(first);
        }

        /// <summary>
        /// Closes the window for good.
        /// </summary>
        public virtual void ForceClose()
        {
            Close();
            WindowStatus = Status.Disposed;
        }

        #region IMziObject

        public string Id
        {
            get
            {
                if (string.IsNullOrEmpty(m_Id))
                    m_Id = string.Format("{0}.{1}", GetType().FullName, GetHashCode());
                return m_Id;
            }
            protected set { m_Id = value; }
        }

        public string Caption
        {
            get { return Text; }
            set { Text = value; }
        }

        public event EventHandler PropertyChanged;

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            if (PropertyChanged != null)
                PropertyChanged(this, EventArgs.Empty);
        }

        public List<ICommand> GetCurrentCommands(object caller)
        {
            return new List<ICommand>();
        }

        public bool DoSave
        {
            get { return WindowStatus != Status.Closed; }
        }

        public event EventHandler Serializing;

        public XmlElement GetXmlElement(XmlDocument doc, SaveableOption saveableOption)
        {
            SaveableHelper sh = new SaveableHelper(this);
            sh.WhiteList.Add("Id");
            if (Serializing != null)
                Serializing(this, EventArgs.Empty);
            return sh.GetXmlElement(doc);
        }

        public XmlElement GetXmlElement(XmlDocument doc)
        {
            return GetXmlElement(doc, SaveableOption.Default);
        }

        public void LoadFromElement(XmlElement xmlElement)
        {
            new SaveableHelper(this).LoadProperties(xmlElement);
        }

        public virtual object Clone()
        {
            return MziObject.DeepCopy(this);
        }

        #endregion
    }
}

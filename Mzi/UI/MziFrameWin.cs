using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;

using Lanralin;
using Solvelin.Ace.Util;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// A floating window inside a mesh: a child form with a caption and sizing border whose client
    /// area is one splitter panel. It takes the caption of its article, and closes when its panel
    /// is emptied.
    /// </summary>
    [AceObjectImage("Solvelin.Ace.UI.Resources.openframe.png;Mzi"), SaveAsElement]
    public class MziFrameWin : Form, IMziObject, ISaveable, ICloneable, IMziGuiObject
    {
        private readonly MziSplitterPanel m_MziSplitterPanel = new MziSplitterPanel();
        private string m_Id;

        public MziFrameWin()
        {
            TopLevel = false;
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            StartPosition = FormStartPosition.Manual;
            Size = MziSplitterPanel.DefaultFloatControlSize;
            m_MziSplitterPanel.Dock = DockStyle.Fill;
            Controls.Add(m_MziSplitterPanel);
            m_MziSplitterPanel.StatusChanged += HandlePanelStatusChanged;
            Visible = true;
        }

        /// <summary>
        /// The window around the control: the control itself or its nearest parent window.
        /// </summary>
        public static MziFrameWin GetAceFrameWin(Control c)
        {
            if (c == null)
                return null;
            MziFrameWin w = c as MziFrameWin;
            return w ?? c.GetParent<MziFrameWin>();
        }

        [Saveable]
        public MziSplitterPanel MziSplitterPanel
        {
            get { return m_MziSplitterPanel; }
        }

        /// <summary>
        /// Set for the windows that show details of an item.
        /// </summary>
        [Saveable]
        public bool IsDetails { get; set; }

        /// <summary>
        /// The window goes with the details windows when all of them are closed (ESC), though it is
        /// not one: AceBase sets it on its alert, message and browser windows.
        /// </summary>
        public bool PlsCloseAll { get; set; }

        private IMziControl CurrentControl
        {
            get
            {
                MziArticle a = m_MziSplitterPanel.Control as MziArticle;
                MziControlView v = a == null ? null : a.CurrentControlView;
                return v == null ? null : v.MziControl;
            }
        }

        /// <summary>
        /// Whether the window may be closed without asking; its control decides.
        /// </summary>
        public bool AllowAutoClose
        {
            get
            {
                IMziControl c = CurrentControl;
                return c == null || c.AllowAutoClose;
            }
        }

        public FrameWinTilePos TilePosition
        {
            get
            {
                IMziControl c = CurrentControl;
                return c == null ? FrameWinTilePos.Regular : c.TilePosition;
            }
        }

        /// <summary>
        /// Raises the window while the mesh keeps its drawn panels above the windows.
        /// </summary>
        public void BringToFrontGently()
        {
            BringToFront();
            MziMesh mesh = MziMesh.GetMesh(this);
            if (mesh != null)
                mesh.AssureZOrder();
        }

        void HandlePanelStatusChanged(object sender, EventArgs e)
        {
            MziArticle a = m_MziSplitterPanel.Control as MziArticle;
            if (a != null)
            {
                Text = a.Text;
                a.TextChanged -= HandleArticleTextChanged;
                a.TextChanged += HandleArticleTextChanged;
                return;
            }
            if (m_MziSplitterPanel.Status == MziSplitterPanel.PanelStatus.Empty && Parent != null)
                Close();
        }

        void HandleArticleTextChanged(object sender, EventArgs e)
        {
            Text = ((Control)sender).Text;
        }

        /// <summary>
        /// Closing takes the article (and its controls' views) with the window; the mesh is marked
        /// changed.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            MziArticle a = m_MziSplitterPanel.Control as MziArticle;
            if (a != null)
                a.Close();
            if (Parent != null)
                Parent.Controls.Remove(this);
            MziGui.Dirty = true;
            base.OnFormClosed(e);
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            MziArticle a = m_MziSplitterPanel.Control as MziArticle;
            MziMesh mesh = MziMesh.GetMesh(this);
            if (a != null && mesh != null)
                mesh.ActivePanel = m_MziSplitterPanel;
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
            protected internal set { m_Id = value; }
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

        public System.Collections.Generic.List<ICommand> GetCurrentCommands(object caller)
        {
            return new System.Collections.Generic.List<ICommand>();
        }

        public bool DoSave
        {
            get { return true; }
        }

        public event EventHandler Serializing;

        public XmlElement GetXmlElement(XmlDocument doc, SaveableOption saveableOption)
        {
            SaveableHelper sh = new SaveableHelper(this);
            sh.WhiteList.Add("Id");
            sh.WhiteList.Add("Location");
            sh.WhiteList.Add("Size");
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

        /// <summary>
        /// A window at the same place and size with a clone of the panel's article.
        /// </summary>
        public MziFrameWin Clone()
        {
            MziFrameWin w = new MziFrameWin();
            w.Bounds = Bounds;
            w.IsDetails = IsDetails;
            MziArticle a = m_MziSplitterPanel.Control as MziArticle;
            if (a != null)
                w.MziSplitterPanel.InternalAddArticle(a.Clone());
            return w;
        }

        object ICloneable.Clone()
        {
            return Clone();
        }

        #endregion
    }

    /// <summary>
    /// The floating windows of a mesh, in their stacking order.
    /// </summary>
    [SaveAsElement]
    public class MziFrameWinCollection : AceCollection<MziFrameWin>
    {
        /// <summary>
        /// Another list of the same windows.
        /// </summary>
        public override object Clone()
        {
            MziFrameWinCollection c = new MziFrameWinCollection();
            foreach (MziFrameWin w in this)
                c.Add(w);
            return c;
        }
    }
}

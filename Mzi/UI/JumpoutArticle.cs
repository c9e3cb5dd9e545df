using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// A window of its own that shows a control out of its page, in an article without the close,
    /// maximize and dock buttons (the window has its own). A placeholder can hold the control's
    /// place meanwhile: when the window closes the control goes back to it.
    /// </summary>
    public class JumpoutArticle : Form
    {
        private static readonly List<JumpoutArticle> m_OpenJumpouts = new List<JumpoutArticle>();

        private readonly MziArticle m_Article = new MziArticle();
        private readonly JumpoutPlaceHolderControl m_PlaceHolder;

        public JumpoutArticle(JumpoutPlaceHolderControl placeHolder, IMziControl control)
        {
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Size = MziSplitterPanel.DefaultFloatControlSize;
            m_Article.Dock = DockStyle.Fill;
            m_Article.SetJumpoutMode();
            if (control != null)
                m_Article.AddMziControl(control, -1);
            Controls.Add(m_Article);
            Text = m_Article.Text;
            m_Article.TextChanged += delegate { Text = m_Article.Text; };
            m_PlaceHolder = placeHolder;
            if (m_PlaceHolder != null)
                m_PlaceHolder.Jumpout = this;
            m_OpenJumpouts.Add(this);
        }

        public static void CloseAll()
        {
            foreach (JumpoutArticle j in m_OpenJumpouts.ToArray())
                j.Close();
        }

        /// <summary>
        /// The control goes back in place of the placeholder, else the article closes with the
        /// window.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            m_OpenJumpouts.Remove(this);
            MziControlView view = m_Article.CurrentControlView;
            MziControlView placeView = m_PlaceHolder == null ? null : MziControlView.GetMziControlView(m_PlaceHolder);
            MziArticle home = placeView == null ? null : placeView.GetCurrentArticle();
            MziSplitterPanel panel = home == null ? null : home.MziSplitterPanel;
            if (view != null && panel != null)
            {
                int index = home.ControlViewCollection.IndexOf(placeView);
                view.MziControlPanel.CanDispose = false;
                m_Article.ControlViewCollection.Remove(view);
                panel.InternalAddControlView(view, index);
                view.MziControlPanel.CanDispose = true;
                home.ControlViewCollection.Remove(placeView);
            }
            else
            {
                m_Article.Close();
            }
            base.OnFormClosed(e);
        }
    }
}

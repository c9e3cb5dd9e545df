/*
 * Wraps a BridgeUI control as a tool strip item that forwards the control's find and delete clicks
 * and text, and defines the payload carried when a bridge is dragged out of an article.
 */
using System;
using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
	internal class BridgeUIToolItem : ToolStripControlHost
	{
		private object m_Bridge = null;

		internal BridgeUIToolItem(object b)
			: base(new BridgeUI())
		{
			this.m_Bridge = b;
			this.BridgeUIControl.FindButtonClicked += this.BridgeUIControl_FindButtonClicked;
			this.BridgeUIControl.DelButtonClicked += this.BridgeUIControl_DelButtonClicked;
		}

        public object Bridge => this.m_Bridge;

        public event EventHandler DelButtonClicked;

		/// <summary>
		/// Re-raised with this item as sender, so handlers get the tool strip item and its Bridge
		/// object rather than the inner control.
		/// </summary>
		private void BridgeUIControl_DelButtonClicked(object sender, EventArgs e)
		{
			if (this.DelButtonClicked == null)
				return;

			DelButtonClicked(this, e);
		}

		public event EventHandler FindButtonClicked;
		private void BridgeUIControl_FindButtonClicked(object sender, EventArgs e)
		{
			if (this.FindButtonClicked == null)
				return;
			FindButtonClicked(this, e);
		}

		internal BridgeUI BridgeUIControl
		{
			get
			{
				return this.Control as BridgeUI;
			}
		}
		public override string Text
		{
			get => BridgeUIControl.Text;
            set => BridgeUIControl.Text = value;
        }
		public override System.Drawing.Size GetPreferredSize(System.Drawing.Size constrainingSize)
		{
			System.Drawing.Size preferredSize = base.GetPreferredSize(constrainingSize);
			// Keeps the hosted control's current width and takes only the height from the base
			// calculation.
			preferredSize.Width = Control.Width;
			return preferredSize;
		}
	}
	public class DragBridgeData
	{
		private MziArticle m_Article;
		private IMziControl m_MziControl;

		public DragBridgeData(MziArticle a)
		{
			m_Article = a;
			// The selected control is read once here, so a later change of selection in the
			// article does not alter data already being dragged.
			m_MziControl = a.GetSelectedControl();
		}

		public MziArticle Article
		{
			get
			{
				return m_Article;
			}
		}

		public IMziControl BridgeControl
		{
			get
			{
				return m_MziControl;
			}
		}
	}
}

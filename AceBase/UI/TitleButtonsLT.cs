/*
 * Title-bar buttons for an article view. The bridge button uses a drag helper to start a drag that
 * carries its article and that article's selected control, but only when that control's bridge
 * attribute marks it as a source. Otherwise the drag is cancelled and DragCancelled is raised. The
 * article is found lazily by walking up the parents of the ancestor control given to the
 * constructor.
 */
using System;
using System.Windows.Forms;
using Lanralin;

namespace Solvelin.Ace.UI
{
	public class BridgeTitleButton : LTExButton
	{
		private MziArticle m_Article;
		private DragSourceHelperLT m_DragHelper;
		private Control m_Ancestor;

		public event EventHandler DragCancelled;

		public BridgeTitleButton(Control ancestor) : base("Bridge")
		{
			m_Ancestor = ancestor;

			m_DragHelper = new DragSourceHelperLT(ancestor, this);
			m_DragHelper.BeforeStartDrag += DragHelper_BeforeStartDrag;
			this.MouseEnter += BridgeTitleButton_MouseEnter;
		}

		private void BridgeTitleButton_MouseEnter(object sender, EventArgs e)
		{
			if (this.CanDrag())
				this.Cursor = Cursors.Hand;
		}

		private MziArticle FindArticle()
		{
			Control parent = m_Ancestor;

			if (parent == null)
				return null;

			// The search begins at the ancestor's parent, so the ancestor itself is never returned
			// even when it is an article.
			while (parent.Parent != null)
			{
				parent = parent.Parent;

				if (parent is MziArticle)
					return (MziArticle) parent;
			}

			return null;
		}

		public MziArticle Article
		{
			get
			{
				// A found article is cached; a null result is not, so the lookup runs again on the
				// next access.
				if (m_Article == null)
					m_Article = FindArticle();

				return m_Article;
			}
			set 
			{
				m_Article = value;
			}
		}

		void DragHelper_BeforeStartDrag(object sender, DragSourceHelperEventArgs e)
		{
			if (CanDrag())
			{
				e.Data = new DragBridgeData(Article);
				e.AllowedEffects = DragDropEffects.All;
			}
			else
			{
				e.Cancel = true;
				if (DragCancelled != null)
					DragCancelled(this, EventArgs.Empty);
			}
		}

		public bool CanDrag()
		{
			if (Article == null)
				return false;

			IMziControl curControl = Article.GetSelectedControl();

			if (curControl == null)
				return false; // no article control...

			AceBridgeAttribute att = AceBridgeAttribute.GetAttribute(curControl);

			// Type is tested as flags: the control qualifies whenever the Source bit is set,
			// whatever other bits accompany it.
			return att != null
				&& (att.Type & AceBridgeType.Source) != 0;
		}

		#region IDisposable Members

		public override void Dispose()
		{
			// Detaches the handler before dropping the references, so the helper stops calling
			// into this disposed button.
			m_DragHelper.BeforeStartDrag -= DragHelper_BeforeStartDrag;

			m_Article = null;
			m_DragHelper = null;
			m_Ancestor = null;

			base.Dispose();
		}
		#endregion 
	}

	public class SyncTitleButton : LTExButton
	{
		private Control m_Ancestor;

		public SyncTitleButton(Control ancestor) : base("Sync")
		{
			m_Ancestor = ancestor;
		}
	}
}

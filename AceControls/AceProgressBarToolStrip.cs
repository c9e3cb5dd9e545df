using System;
using System.Reflection;
using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// Shows an integer property of a control as a progress bar on its toolbar, following the
	/// property as it changes.
	/// </summary>
	public class AceProgressBarToolStrip : ToolStripProgressBar
	{
		private IMziControl m_MziControl;
		private PropertyInfo m_PropertyInfo;

		public AceProgressBarToolStrip(IMziControl c, PropertyInfo pi)
		{
			m_MziControl = c;
			m_PropertyInfo = pi;
			ShowValue();
			m_MziControl.PropertyChanged += m_MziControl_PropertyChanged;
		}

		private void m_MziControl_PropertyChanged(object sender, EventArgs e)
		{
			ShowValue();
		}

		private void ShowValue()
		{
			int value = Convert.ToInt32(m_PropertyInfo.GetValue(m_MziControl, null));
			if (value > Maximum)
				Maximum = value;
			Value = Math.Max(Minimum, value);
			ToolTipText = value.ToString();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && m_MziControl != null)
			{
				m_MziControl.PropertyChanged -= m_MziControl_PropertyChanged;
				m_MziControl = null;
			}
			base.Dispose(disposing);
		}
	}
}

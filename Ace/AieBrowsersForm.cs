using System;
using System.Windows.Forms;
using Solvelin.AIEBrowser;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// The browsers of the client's windows (menu "AieBrowsersInfo"): each browser of the browser
	/// farm that an open window holds, with its kind, its process and the page it shows.
	/// </summary>
	public class AieBrowsersForm : MziForm
	{
		private ListView m_BrowsersLV;

		public AieBrowsersForm()
		{
			m_BrowsersLV = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
			m_BrowsersLV.Columns.Add("חלון", 150);
			m_BrowsersLV.Columns.Add("סוג", 80);
			m_BrowsersLV.Columns.Add("תהליך", 60);
			m_BrowsersLV.Columns.Add("כתובת", 300);
			Controls.Add(m_BrowsersLV);
			ClientSize = new System.Drawing.Size(600, 250);
			ShowInTaskbar = false;
			Text = "דפדפנים";
			Shown += (s, e) => FillBrowsers();
		}

		private void FillBrowsers()
		{
			m_BrowsersLV.Items.Clear();
			foreach (Form f in System.Windows.Forms.Application.OpenForms)
				AddBrowsers(f, f.Text);
		}

		private void AddBrowsers(Control parent, string window)
		{
			foreach (Control c in parent.Controls)
			{
				var b = c as aiebrowser;
				if (b != null)
					m_BrowsersLV.Items.Add(new ListViewItem(new string[] { window, b.BrowserType.ToString(), b.ProcessId.ToString(), b.Url }));
				else
					AddBrowsers(c, window);
			}
		}
	}
}

/*
 * Builds the about box's frame. InitializeComponent creates the controls and wires the close
 * button and the status link. On Load, the list is filled with the name and version of each
 * assembly loaded in the current AppDomain. Subclasses supply the status text through
 * SetConnectionStatus and the link's action through OnStatusLabelClicked.
 */
using System;
using System.Reflection;
using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// The about box's frame (AceAbout adds the client's details): the title, the connection
	/// status (the status link opens the status details), the assemblies the program has loaded
	/// with their versions, and the close button.
	/// </summary>
	public class About : Form
	{
		protected Button m_ContinueBtn;
		protected Label label1;
		protected Label label2;
		protected ListView m_LoadedAssembliesLV;
		protected ColumnHeader columnHeader1;
		protected ColumnHeader columnHeader2;
		protected LinkLabel m_AceFinanceStatusLbl;
		protected Label m_AceFinanceStatusValueLbl;

		public About()
		{
			InitializeComponent();
			// Filling on Load rather than in the constructor lists the assemblies that are loaded
			// by the time the box is shown.
			Load += (s, e) => FillLoadedAssemblies();
		}

		/// <summary>The client the box tells of.</summary>
		protected AceApplication Application
		{
			get { return MziGui.Application as AceApplication; }
		}

		/// <summary>
		/// The base ignores image and shows only the status text.
		/// </summary>
		protected virtual void SetConnectionStatus(string status, string image)
		{
			m_AceFinanceStatusValueLbl.Text = status;
		}

		/// <summary>
		/// Empty here, so the link does nothing unless a subclass overrides this.
		/// </summary>
		protected virtual void OnStatusLabelClicked()
		{
		}

		private void FillLoadedAssemblies()
		{
			m_LoadedAssembliesLV.Items.Clear();
			foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
			{
				AssemblyName n = a.GetName();
				m_LoadedAssembliesLV.Items.Add(new ListViewItem(new string[] { n.Name, n.Version.ToString() }));
			}
		}

		private void InitializeComponent()
		{
			m_ContinueBtn = new Button();
			label1 = new Label();
			label2 = new Label();
			m_LoadedAssembliesLV = new ListView();
			columnHeader1 = new ColumnHeader();
			columnHeader2 = new ColumnHeader();
			m_AceFinanceStatusLbl = new LinkLabel();
			m_AceFinanceStatusValueLbl = new Label();
			m_ContinueBtn.Name = "m_ContinueBtn";
			m_ContinueBtn.Click += (s, e) => Close();
			label1.Name = "label1";
			label2.Name = "label2";
			label2.Text = "רכיבים טעונים";
			columnHeader1.Text = "רכיב";
			columnHeader1.Width = 220;
			columnHeader2.Text = "גירסה";
			m_LoadedAssembliesLV.Name = "m_LoadedAssembliesLV";
			m_LoadedAssembliesLV.Columns.AddRange(new ColumnHeader[] { columnHeader1, columnHeader2 });
			m_LoadedAssembliesLV.View = View.Details;
			m_LoadedAssembliesLV.FullRowSelect = true;
			m_AceFinanceStatusLbl.Name = "m_AceFinanceStatusLbl";
			m_AceFinanceStatusLbl.LinkClicked += (s, e) => OnStatusLabelClicked();
			m_AceFinanceStatusValueLbl.Name = "m_AceFinanceStatusValueLbl";
			Controls.AddRange(new Control[] { m_ContinueBtn, label1, label2, m_LoadedAssembliesLV, m_AceFinanceStatusLbl, m_AceFinanceStatusValueLbl });
			CancelButton = m_ContinueBtn;
			KeyPreview = true;
			RightToLeft = RightToLeft.Yes;
			StartPosition = FormStartPosition.CenterScreen;
			Text = "אודות";
		}
	}
}

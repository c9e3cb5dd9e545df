/*
 * Holds small WinForms pieces: a double-buffered grid, a grouping enum, a dialog whose label
 * previews one value in the format being typed, and a dialog whose PropertyGrid edits an object's
 * properties.
 */
using System;
using System.Windows.Forms;
using Lanralin.Core;

namespace Solvelin.Ace.UI
{
	/// <summary>A grid that paints without flicker.</summary>
	public class AceDataGridView : DataGridView
	{
		public AceDataGridView()
		{
			DoubleBuffered = true;
		}
	}

	/// <summary>How a grid groups its items into branches.</summary>
	public enum GridGrouping { None, NoTopLevel, All }

	/// <summary>Edits a column's format, showing a value in it.</summary>
	public class CustomFormatDialog : Form
	{
		private readonly TextBox m_FormatBox = new TextBox { Dock = DockStyle.Top };
		private readonly Label m_Sample = new Label { Dock = DockStyle.Top, Height = 24 };
		private readonly object m_Value;

		public CustomFormatDialog(string format, string value, Type dataType)
		{
			Text = "תבנית";
			RightToLeft = RightToLeft.Yes;
			Width = 300;
			Height = 140;
			double d;
			// A double type with a parsable value keeps a double, so "3.5" with format "0.00"
			// shows "3.50"; otherwise the string is kept, and string.Format ignores format
			// specifiers for strings.
			m_Value = dataType == typeof(double) && double.TryParse(value, out d) ? d : value;
			var ok = new Button { Text = "אישור", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
			AcceptButton = ok;
			Controls.AddRange(new Control[] { ok, m_Sample, m_FormatBox });
			// Subscribed before Text is set, so assigning the format shows the sample at once. The
			// call below still covers an empty format, where Text does not change and no event
			// fires.
			m_FormatBox.TextChanged += (s, e) => ShowSample();
			m_FormatBox.Text = format;
			ShowSample();
		}

		/// <summary>The format written.</summary>
		public string Format
		{
			get { return m_FormatBox.Text; }
		}

		private void ShowSample()
		{
			try
			{
				// A brace or bad specifier in the format throws FormatException, which shows "?".
				m_Sample.Text = string.Format("{0:" + Format + "}", m_Value);
			}
			catch (FormatException)
			{
				m_Sample.Text = "?";
			}
		}
	}

	/// <summary>Shows and edits the properties of a control.</summary>
	public class PropertyControlDialog : Form
	{
		public PropertyControlDialog(object control, string name)
		{
			Name = name;
			Text = control.ToString();
			Width = 400;
			Height = 500;
			Controls.Add(new PropertyGrid { Dock = DockStyle.Fill, SelectedObject = control });
		}
	}
}

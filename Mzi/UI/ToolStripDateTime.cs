/*
 * Hosts a SkinnedDateTimePicker on a ToolStrip and forwards colors, font, border color, value and
 * format straight to that hosted control, so the item holds none of these itself.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel.Design;
using System.Windows.Forms.Design;

namespace Solvelin.Ace.UI
{
	[ToolStripItemDesignerAvailability]
	public class ToolStripDateTime : ToolStripControlHost
	{
		public ToolStripDateTime()
			: base(new SkinnedDateTimePicker())
		{
		}

		public DateTimePicker DateTimePicker
		{
			get { return Control as DateTimePicker; }
		}

		/// <summary>
		/// Returns null if the hosted control is not a SkinnedDateTimePicker; BorderColor relies on
		/// the constructor always hosting one.
		/// </summary>
		SkinnedDateTimePicker SkinnedPicker
		{
			get { return Control as SkinnedDateTimePicker; }
		}

		public override string Text
		{
			get 
			{
				// In the designer, Text reads as empty and an empty assignment is ignored, which
				// keeps the item's text hidden at design time.
				if (DesignMode) return string.Empty; 
				return base.Text; 
			}
			set
			{
				if (DesignMode && value == string.Empty) return;
				base.Text = value;
			}
		}

		public override Color ForeColor
		{
			// Reads come back from the hosted control, so the item and the picker cannot disagree.
			get { return Control.ForeColor; }
			set { Control.ForeColor = value; }
		}

		public override Color BackColor
		{
			get { return Control.BackColor; }
			set { Control.BackColor = value; }
		}

		public override Font Font
		{
			get { return Control.Font; }
			set { Control.Font = value; }
		}

		public Color BorderColor
		{
			get { return SkinnedPicker.BorderColor; }
			set { SkinnedPicker.BorderColor = value; }
		}

		public DateTime Value
		{
			get { return DateTimePicker.Value; }
			set { DateTimePicker.Value = value; }
		}

		public DateTimePickerFormat Format
		{
			get { return DateTimePicker.Format; }
			set { DateTimePicker.Format = value; }
		}
	}
}

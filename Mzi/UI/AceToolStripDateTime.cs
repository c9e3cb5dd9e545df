using System;
using System.Drawing;
using System.Windows.Forms;
using System.Reflection;

namespace Solvelin.Ace.UI
{
	//
	// Purpose:  Wrapper for a DateTimePicker. Allows binding a property to
	//           a DateTime, and maintains synchronization.
	//
	public class AceToolStripDateTime : ToolStripDateTime
	{
		IMziControl m_MziControl = null;

		PropertyInfo	m_PropertyInfo = null;

		//
		// Pre: c is being distributed through .Net's PropertyChanged mechanism
		//	    pi points to a property which accepts and exposes a DateTime object
		// Post: c.pi is synchronized with this.DTPicker.Value
		//       
		/// <summary>
		/// Create an AceToolStripDateTime
		/// </summary>
		/// <param name="c">IMziControl owning the property as given by pi</param>
		/// <param name="pi">PropertyInfo of the property to bind to. Must be DateTime</param>
		/// <exception cref="Lanralin.AceException">pi is not of type DateTime</exception>
		public AceToolStripDateTime(IMziControl c, PropertyInfo pi)
		{
			m_MziControl = c;
			m_PropertyInfo = pi;

			DateTimePicker.Format = DateTimePickerFormat.Short;

			// The owner and property are stored before this check, but nothing is read or
			// subscribed unless the property is DateTime.
			if (pi.PropertyType != typeof(DateTime))
			{
				throw new Lanralin.AceException("Given property is not of type DateTime");
			}

			DateTime dt = (DateTime) pi.GetValue(m_MziControl, null);

			// DateTime.MinValue means no date; the picker keeps its current value, as the
			// control's minimum date is later than MinValue.
			if (dt != DateTime.MinValue)
			{
				DateTimePicker.Value = dt;
			}

			// Two-way sync: setting the picker from the owner raises ValueChanged, which writes
			// the same value back to the property.
			m_MziControl.PropertyChanged += new System.EventHandler(m_MziControl_PropertiesChanged);

			DateTimePicker.ValueChanged += new EventHandler(CalendarComboControl_ValueChanged);
		}

		//
		// Pre: -
		// Post: Update our m_MziControl.Prop property with new datetime val
		//
		private void CalendarComboControl_ValueChanged(object sender, System.EventArgs e)
		{
			// Called for every picker change, including those pushed from the owner's property.
			m_PropertyInfo.SetValue(m_MziControl, DateTimePicker.Value, null);
		}

		//
		// Pre: MziComponent distributed event saying it's property changed
		// Post: DTPicker.Value is updated with new value.
		//
		private void m_MziControl_PropertiesChanged(object sender, System.EventArgs e)
		{
			DateTime dt = (DateTime) m_PropertyInfo.GetValue(m_MziControl, null);
			if (dt != DateTime.MinValue)
			{
				DateTimePicker.Value = dt;
			}
		}

		public override Size GetPreferredSize(Size constrainingSize)
		{
			Size s = base.GetPreferredSize(constrainingSize);

			// Fixed size regardless of constraint or font, e.g. always 92 by 20.
			s.Width = 92;
			s.Height = 20;

			return s;
		}
	}
}

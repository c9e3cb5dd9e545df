using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing.Design;
using System.Xml;


using Solvelin.Ace.Util;
using Lanralin;
using Solvelin.Ace;
using FensaVio;


namespace Solvelin.Ace.UI
{
	/// <summary>
	/// MaximizePlaceHolder is an IMzi implementation
	/// Its xmlElemnt is the maximized window's - so that
	/// the file's version will be the one of the maximized file
	/// </summary>
	[MziControl("ממלא מקום לכתבה", "Dummy holding place for maximized control", "", MziControlUsage.None)]
	[TypeConverter(typeof(MziControlTypeConverter))]
	public class MaxPlaceHolderControl : PlaceHolderControl
	{
		/// <summary>
		/// empty constructor for defaults
		/// </summary>
		public MaxPlaceHolderControl()
		{
		}

		public override string ToString()
		{
			return "Maximize Dummy Place Holder";
		}

		// NOTE - we could implement by delegating to the maximized control,
		// but since we can override all methods, we can also implement directly
		private IMziControl m_MaximizedControl;

		public IMziControl MaximizedControl
		{
			get
			{
				return m_MaximizedControl;
			}
			// Setting the control also sets the restore label and a background image taken from
			// the control when it is a Control.
			set
			{
				m_MaximizedControl = value;
				SetLabelText("החלון הוגדל למסך מלא. לחץ כאן להחזירו");

				SetBackgroundImage(value as Control);
			}
		}

		/// <summary>
		/// Clicking the label restores the maximized control to this place.
		/// </summary>
		protected override void OnLabelClick()
		{
			MziGui.RestoreMaximizedMziControl();
		}

		public override string Caption
		{
			get
			{
				return "המאמר הפעיל נמצא בחלון מוגדל";
			}
		}

		/// <summary>
		/// Saves the maximized window's XML, so the file keeps that window's contents; with no
		/// element nothing is written.
		/// </summary>
		public override XmlElement GetXmlElement(XmlDocument doc, SaveableOption saveableOption)
		{
			if (XmlElement == null)
				return null;

			return Misc.CopyXmlElement(XmlElement, doc);
		}

	}
}

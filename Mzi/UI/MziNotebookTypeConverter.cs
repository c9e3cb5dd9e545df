/*
 * Converts a saved window id string back into the matching notebook in the application's window
 * collection, and lists that collection as the standard values.
 */
using System.ComponentModel;
using System.Windows.Forms;
using Solvelin.Ace.Util;
using Lanralin;
using Solvelin.Ace;


namespace Solvelin.Ace.UI
{
	/// <summary>
	/// MziNotebook TypeConverter
	/// </summary>
	public class MziNotebookTypeConverter : RatherGeneralTypeConverter
	{
		public MziNotebookTypeConverter():base(true)
		{
		}

		// from string (saved id) to MziNotebook object
		public override object ConvertFrom(ITypeDescriptorContext context,
			System.Globalization.CultureInfo culture, object value)
		{
			if (value == null)
			{
				return null;
			}

			if ((value as string) == null)
				throw new AceException("Unexpected value type");

			MziNotebookCollection windows = MziGui.Application.WindowCollection;
			foreach (MziNotebook win in windows)
			{
				if (win.Id == value.ToString())
					return win;
			}

			// Unlike the control converter, an unknown id throws here instead of returning null;
			// null input still yields null and a non-string value throws.
			throw new AceException("Cannot find a window whose id is {0}", value);
		}

		public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
		{
			MziNotebookCollection windows = MziGui.Application.WindowCollection;
			return new StandardValuesCollection(windows);
		}

	}
}

/*
 * Converts a saved string id back into the matching control among the application's currently
 * loaded controls, and offers that same loaded set as the standard values for property editing.
 * Lookup is a linear scan comparing each control's Id to the string.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing.Design;
using System.Globalization;


using Solvelin.Ace.Util;
using Lanralin;
using Solvelin.Ace;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// MziControl Type converter - for saving and opening
	/// </summary>
	public class MziControlTypeConverter : RatherGeneralTypeConverter
	{
		public MziControlTypeConverter():base(true)
		{
		}

		// from string to control object
		// context, culture and value objects
		public override object ConvertFrom(ITypeDescriptorContext context,
			System.Globalization.CultureInfo culture, object value)
		{
			if (value == null)
			{
				return null;
			}

			// A null value converts to null and any non-string throws, but an id with no loaded
			// match is only logged and yields null rather than throwing.
			if ((value as string) == null)
				throw new AceException("Unexpected value type");

			MziControlCollection coll = MziGui.Application.AceControlsManager.LoadedControls;
			foreach (IMziControl control in coll)
			{
				if (control.Id == value.ToString())
					return control;
			}

			Logger.WriteInfo("Cannot find a control whose id is {0}", value);
			return null;
		}

		public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
		{
			MziControlCollection coll = MziGui.Application.AceControlsManager.LoadedControls;
			return new StandardValuesCollection(coll);
		}
	}
}

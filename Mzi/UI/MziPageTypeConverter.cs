/*
 * Turns a page id string into the matching page from the application's page collection. It also
 * offers that collection as the list of standard values.
 */
using System.ComponentModel;
using System.ComponentModel.Design.Serialization;
using System.Globalization;
using System.Resources;
using Lanralin;
using Solvelin.Ace.Util;
using Solvelin.Ace;

namespace Solvelin.Ace.UI
{
	// ---------------------------------------------------------
	public class MziPageTypeConverter : RatherGeneralTypeConverter 
	{
		public MziPageTypeConverter()
			: base(true)
			{}

		// -----------------------------------------------------
		public override object ConvertFrom(ITypeDescriptorContext context, 
			CultureInfo culture, object value)
		{
			if (value == null)
				return null;

			if (!(value is string))
				throw new AceException("Unexpected value type");

			// This is a linear search in which the first page whose Id equals the string exactly
			// wins. A non-string value throws, a null value gives null, and an id with no match
			// throws.
			foreach (MziPage page in MziGui.Application.PageCollection)
			{
				if (page.Id == value.ToString())
					return page;
			}

			throw new AceException("Cannot find a page whose id is {0}",
				value);
		}

		// ---------------------------------------------------------
		public override TypeConverter.StandardValuesCollection
		GetStandardValues(ITypeDescriptorContext context)
		{
			// The list reflects the page collection as it is at the time of the call.
			return new TypeConverter.StandardValuesCollection(
				MziGui.Application.PageCollection);
		}

	}	// public class MziPageTypeConverter : RatherGeneralTypeConverter 
}

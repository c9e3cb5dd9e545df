namespace Solvelin.Ace.UI
{
    using System;
    using System.ComponentModel;
    
    using System.Globalization;

    using Lanralin;

    /// <summary>
    /// Converts between zone ids and the zones in the application's collection.
    /// </summary>
    public class MziZoneTypeConverter : RatherGeneralTypeConverter
    {



        /// <summary>
        /// No strange stuffs in this converter
        /// </summary>
        public MziZoneTypeConverter()
            : base(true)
        {
        }

        /// <summary>
        /// Convert a string to a control
        /// </summary>
        /// <param name="context"></param>
        /// <param name="culture"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value == null) return null;
            // Only strings are accepted; null gives null.
            if (!(value is string)) throw new AceException("Unexpected value type");

            // Returns the first zone whose Id equals the string exactly, case-sensitive.
            foreach (MziZone ca in MziGui.Application.ZoneCollection)
            {
                if (ca.Id == value.ToString())
                {
                    return ca;
                }
            }
            // An unknown id throws rather than returning null.
            throw new AceException("Cannot find a zone whose id is {0}", value);
        }


        /// <summary>
        /// Used by property grid. Returns zones from Collection.
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            // The property grid offers every zone in the current collection.
            return new TypeConverter.StandardValuesCollection(MziGui.Application.ZoneCollection);
        }


    }
}

/*
 * Converts a MultiSymbolRequest to and from text through the TypeConverter attribute on the class.
 * ConvertFrom splits the text into the Symbols array, and ConvertTo joins that array back. Any
 * other source or target type goes to the base TypeConverter. For example, "AA  BB" reads as
 * ["AA","BB"] and writes back as "AA BB", so repeated spaces do not survive a round trip.
 */
using System;
using System.Runtime.Serialization;

namespace Lanralin.Core
{
    /// <summary>
    /// Converted from text by MultiSymbolReqTypeConverter.
    /// </summary>
    [DataContract(Namespace = "")]
    [System.ComponentModel.TypeConverter(typeof(MultiSymbolReqTypeConverter))]
    public class MultiSymbolRequest
    {
        [DataMember]
        public string[] Symbols;
    }

    /// <summary>
    /// The query-string form of a MultiSymbolRequest: its symbols joined by spaces.
    /// </summary>
    public class MultiSymbolReqTypeConverter : System.ComponentModel.TypeConverter
    {
        public override bool CanConvertFrom(System.ComponentModel.ITypeDescriptorContext context, Type sourceType)
        {
            return (sourceType == typeof(string) || base.CanConvertFrom(context, sourceType));
        }

        public override object ConvertFrom(System.ComponentModel.ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            string valueAsString = value as string;
            if (valueAsString != null)
            {
                // RemoveEmptyEntries drops the empty parts that leading, trailing or repeated
                // spaces would produce, so text of only spaces gives an empty array, not null.
                return new MultiSymbolRequest() { Symbols = valueAsString.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries) };
            }
            return base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(System.ComponentModel.ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string))
            {
                MultiSymbolRequest msr = value as MultiSymbolRequest;
                if (msr != null)
                {
                    // A null Symbols writes empty text, and reading that text back gives an empty
                    // array, not null.
                    return msr.Symbols == null ? "" : string.Join(" ", msr.Symbols);
                }
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}

/*
 * Base converter for objects that carry an identifier. Subclasses supply ConvertFrom to turn a
 * string into an object, and this class writes such objects back out as their Id string. String is
 * the only source and target type it accepts. Whether standard values are offered is fixed at
 * construction.
 */
using System;
using System.ComponentModel;   // TypeConverter
using System.Globalization;     // CultureInfo

using Lanralin;

namespace Solvelin.Ace
{
  public abstract class RatherGeneralTypeConverter : TypeConverter
  {
    private bool m_StandardValuesSupported;

    public override abstract object ConvertFrom
      (ITypeDescriptorContext context, CultureInfo culture, object value);

    public RatherGeneralTypeConverter(bool standardValuesSupported)
    {
      m_StandardValuesSupported = standardValuesSupported;
    }

    public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
    {
      return m_StandardValuesSupported;
    }

    public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
    {
        if (sourceType == typeof(string))
          return true;

        return false;
    }

    public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
    {
        if (destinationType == typeof(string))
          return true;

        return false;
    }

    public override object ConvertTo(ITypeDescriptorContext context,
      CultureInfo culture, object value, Type destinationType)
    {

      try
      {
        // Null becomes an empty string and strings pass through unchanged. Any other type without
        // an identifier throws, and the catch below turns that, like any other exception, into an
        // empty string.
        if (value == null)
        {
          return string.Empty;
        }

        if (value is string)
        {
          // nothing to convert

          return value;
        }

        IMziObject obj = value as IMziObject;

        if ((value is IMziObject) == false)
        {
          throw new AceException("Unexpected value type");
        }

        return obj.Id;
      }
      catch (Exception)
      {
        return string.Empty;
      }

    }

    /// <summary>
    /// Only objects with an identifier count as valid, so a string is reported invalid here even
    /// though CanConvertFrom accepts strings.
    /// </summary>
    public override bool IsValid(ITypeDescriptorContext context, object value)
    {
      return (value is IMziObject);
    }
  }
}

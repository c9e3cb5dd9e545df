using System;
using System.ComponentModel;

using Solvelin.Ace.Util;

namespace Solvelin.Ace
{
  /// <summary>
  /// Marks a property that SaveableHelper writes and reads back.
  /// </summary>
  [AttributeUsage(AttributeTargets.Property)]
  public class SaveableAttribute : Attribute
  {
    private bool m_DoSave = true;

    public bool DoSave
    {
      get { return m_DoSave; }
      set { m_DoSave = value; }
    }
  }

  /// <summary>
  /// On a type or property: the value is written as a nested element instead of a string.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
  public class SaveAsElementAttribute : Attribute
  {
  }

  /// <summary>
  /// Marks a property holding an object of its own, shown as a link in the property views. Classes
  /// carry it too (ColumnSettings); on a class nothing reads it.
  /// </summary>
  [AttributeUsage(AttributeTargets.Property | AttributeTargets.Class)]
  public class AceObjectAttribute : Attribute
  {
    public bool IsAceObject
    {
      get { return true; }
    }
  }

  /// <summary>
  /// The image of a type, property or enum value, as a location string that ImageLoader loads.
  /// </summary>
  [AttributeUsage(AttributeTargets.All)]
  public class AceObjectImageAttribute : Attribute
  {
    private string m_LocationString;

    public AceObjectImageAttribute(string locationString)
    {
      m_LocationString = locationString;
    }

    public string LocationString
    {
      get { return m_LocationString; }
    }
  }

  /// <summary>
  /// A category name translated through Locale.
  /// </summary>
  public class GlobalizedCategoryAttribute : CategoryAttribute
  {
    public GlobalizedCategoryAttribute()
    {
    }

    public GlobalizedCategoryAttribute(string category) : base(category)
    {
    }

    protected override string GetLocalizedString(string value)
    {
      return Locale.GetString(value);
    }
  }

  /// <summary>
  /// A display name translated through Locale.
  /// </summary>
  public class GlobalizedDisplayNameAttribute : DisplayNameAttribute
  {
    public GlobalizedDisplayNameAttribute(string displayName) : base(displayName)
    {
    }

    public override string DisplayName
    {
      get { return Locale.GetString(DisplayNameValue); }
    }
  }

  /// <summary>
  /// A description translated through Locale.
  /// </summary>
  public class GlobalizedDescriptionAttribute : DescriptionAttribute
  {
    public GlobalizedDescriptionAttribute(string description) : base(description)
    {
    }

    public override string Description
    {
      get { return Locale.GetString(DescriptionValue); }
    }
  }

  /// <summary>
  /// The name an enum value is shown by.
  /// </summary>
  [AttributeUsage(AttributeTargets.Field)]
  public class EnumDisplayNameAttribute : Attribute
  {
    private string m_EnumDisplayName;

    public EnumDisplayNameAttribute(string enumDisplayName)
    {
      m_EnumDisplayName = enumDisplayName;
    }

    public string EnumDisplayName
    {
      get { return m_EnumDisplayName; }
    }
  }

  /// <summary>
  /// A type with one shared instance, which its type converter returns for a string.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class)]
  public class SingletonAttribute : Attribute
  {
  }

  /// <summary>
  /// Names the sibling property holding the objects a value is picked from by Id.
  /// </summary>
  [AttributeUsage(AttributeTargets.Property)]
  public class ValuesSourceAttribute : Attribute
  {
    private string m_PropertyName;

    public ValuesSourceAttribute(string propertyName)
    {
      m_PropertyName = propertyName;
    }

    public string PropertyName
    {
      get { return m_PropertyName; }
    }
  }

  /// <summary>
  /// Names the property that must be loaded before this one.
  /// </summary>
  [AttributeUsage(AttributeTargets.Property)]
  public class DependsOnAttribute : Attribute
  {
    private string m_Name;

    public DependsOnAttribute(string name)
    {
      m_Name = name;
    }

    public string Name
    {
      get { return m_Name; }
    }
  }
}

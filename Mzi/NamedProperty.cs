/*
 * A name, a declared type and a value, stored in XML by the reflection-based saver. Values loaded
 * from XML can arrive as strings, and the Value getter converts them to the declared type on first
 * read and caches the result. GetXmlElement writes Name and Type through SaveableHelper. It then
 * adds the value as a string attribute, or as a nested child for types marked
 * SaveAsElementAttribute.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Solvelin.Ace.Util;
using System.ComponentModel;

using Lanralin;
using FensaVio;


namespace Solvelin.Ace
{
  public class NamedProperty :
    IMziObject, ISaveable, ICloneable
  {
    #region Private Data Members

    private string m_Name;
    private object m_Value;
    private Type m_Type;

    /// <summary>
    /// True only while LoadFromElement is loading properties. It is protected so derived classes
    /// can inspect it.
    /// </summary>
    protected bool m_IsLoading;

    #endregion  

    #region Construction/Destruction/Initialization

    //    Required by ISaveable
    private NamedProperty()
    {
    }

    public NamedProperty(string name, Type type, object value)
    {
      m_Name = name;
      m_Value = value;
      m_Type = type;
    }

    #endregion //---------------------------- CONSTRUCTION

    #region Serializing/Loading Code

    [Saveable()]
    public string Name
    {
      get { return m_Name; }
      set { m_Name = value; }
    }

    public object Value
    {
      get
      {
        if (m_Value == null)
        {
          return null;
        }

        // Only stored strings are converted. Any other value, or a string whose type is missing or
        // has no string converter, is returned unchanged.
        if ((m_Value is string) == false)
        {
          return m_Value;
        }

        if (m_Type == null)
        {
          return m_Value;
        }

        TypeConverter tc = TypeDescriptor.GetConverter(m_Type);

        if (tc == null)
        {
          return m_Value;
        }

        if (tc.CanConvertFrom(typeof(string)) == false)
        {
          return m_Value;
        }

        // The result replaces the stored string, so conversion runs once. With type int and "42",
        // later reads return boxed 42. The invariant culture parses "1.5" the same way in every
        // locale.
        m_Value = tc.ConvertFromInvariantString(m_Value as string);

        return m_Value;
      }

      set
      {
        m_Value = value;
      }
    }

    [Saveable()]
    public Type Type
    {
      get { return m_Type; }
      set { m_Type = value; }
    }

    public override string ToString()
    {
      if (!String.IsNullOrEmpty(Name))
        return Name;

      // Falls back to the runtime type name when Name is null or empty.
      return GetType().FullName;
    }

    public bool DoSave
    {
      get { return true; }
    }

    public virtual XmlElement GetXmlElement(XmlDocument doc,
      SaveableOption saveableOption)
    {
      Solvelin.Ace.SaveableHelper saver = new Solvelin.Ace.SaveableHelper(this);

      // Raised before the saver reads the properties, so handlers can still change them.
      if (Serializing != null)
      {
        Serializing(this, EventArgs.Empty);
      }

      XmlElement element = saver.GetXmlElement(doc);

      // A null value leaves only the saved Name and Type in the output.
      if (Value == null)
      {
        return element;
      }

      if (Type.IsValueType == true)
      {
        if (Reflection.GetDefaultValue(Type) == Value)
        {
          return element;
        }
      }

      object o = Reflection.GetAttribute
        (typeof(SaveAsElementAttribute), Type);

      // Without the attribute on the declared type, the Value property is turned into text by the
      // reflection helper. A null text adds no attribute.
      if (o == null)
      {

        // just the sting should do

        string v = Reflection.GetPropertyString(this, "Value");
        if (v == null)
          return element;

        element.SetAttribute("Value", v);
        return element;
      }

      // Types marked SaveAsElementAttribute must implement ISaveable. Their own element is wrapped
      // in a child named Value.
      ISaveable execute = Value as ISaveable;
      if (execute == null)
      {
        throw new AceException(
          "This is very strange, object of type {0} is marked"
          + " with SaveAsElementAttribute but is not saveable",
          Value.GetType().FullName);
      }
      XmlElement e = execute.GetXmlElement(doc, SaveableOption.Default);
      XmlElement v2 = doc.CreateElement("Value");
      v2.AppendChild(e);

      element.AppendChild(v2);

      return element;
    }

    public XmlElement GetXmlElement(XmlDocument doc)
    {
      return GetXmlElement(doc, SaveableOption.Default);
    }

    public event EventHandler Serializing;

    public event EventHandler Loading;

    public event EventHandler Loaded;

    /// <summary>
    /// Loading fires before the saver runs and Loaded after it, with m_IsLoading true in between.
    /// </summary>
    public virtual void LoadFromElement(XmlElement xmlElement)
    {
      if (Loading != null)
      {
        Loading(this, EventArgs.Empty);
      }
      Solvelin.Ace.SaveableHelper saver = new Solvelin.Ace.SaveableHelper(this);

      m_IsLoading = true;

      saver.LoadProperties(xmlElement);

      m_IsLoading = false;

      if (Loaded != null)
      {
        Loaded(this, EventArgs.Empty);
      }

    }

    #endregion //------------------------ SERIALIZING/LOADING

    #region IMziObject Members

    public string Id
    {
      get { return String.Empty; }
    }

    #endregion

    #region IAceObject Members

    public event EventHandler PropertyChanged;

    /// <summary>
    /// Offers no commands, returning null rather than an empty list. Caption below is fixed text
    /// and ignores assignment.
    /// </summary>
    public List<ICommand> GetCurrentCommands(object caller)
    {
      return null;
    }

    public string Caption
    {
      get { return "תכונה עם שם"; }
      set 
      {
      }
    }

    #endregion

    #region ICloneable Members

    /// <summary>
    /// Copies Name and Type. The value is deep-copied only when it implements ICloneable; otherwise
    /// the clone shares the same value object. Reading Value here first runs the lazy string
    /// conversion on the source.
    /// </summary>
    public object Clone()
    {
      NamedProperty res = new NamedProperty();
      NamedProperty nproc = this;
      res.Name = nproc.Name;
      res.Type = nproc.Type;
      ICloneable c = nproc.Value as ICloneable;
      if (c != null)
      {
        res.Value = c.Clone();
      }
      else
      {
        res.Value = nproc.Value;
      }
      return res;
    }

    #endregion
  }
}

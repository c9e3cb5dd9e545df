/*
 * Maps an object's properties to and from an XML element by reflection. Saving names the element
 * after the encoded full type name, writes white-listed names, then handles each property marked
 * SaveableAttribute. String-convertible values become attributes, other strings become CDATA
 * children, XmlElement values are copied in, and ISaveable values nest their own element. Loading
 * handles child elements first, using DependsOnAttribute to load a prerequisite before its
 * dependent, then assigns each attribute by reflection. An optional callback is told about
 * properties without the attribute and can claim single properties by setting Handled.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Xml;

using Solvelin.Ace.Util;
using Lanralin;
using FensaVio;

namespace Solvelin.Ace
{
  public class SaveableHelper
  {
    #region Public Types

    /// <summary>
    /// Passed to the callback for one property. Where Handled is checked, setting it to true skips
    /// the default write or load of that property. The element is null when called from
    /// GetNamedProperties.
    /// </summary>
    public class SaveablePropertyInfo
    {
      string m_PropertyName;
      object m_Object;
      bool m_Handled;
      XmlElement m_SaveableElement;

      public SaveablePropertyInfo(object obj, string propertyName, XmlElement saveableElement)
      {
        m_Object = obj;
        m_PropertyName = propertyName;
        m_SaveableElement = saveableElement;
      }

      public string PropertyName
      {
        get { return m_PropertyName; }
      }

      public object Object
      {
        get { return m_Object; }
      }

      public bool Handled
      {
        get { return m_Handled; }
        set { m_Handled = value; }
      }


      public XmlElement SaveableElement
      {
        get { return m_SaveableElement; }
      }
    }

    public delegate void SaveablePropertyCallback(SaveablePropertyInfo spi);

    #endregion

    #region Member Variables

    private object m_Object;
    private SaveablePropertyCallback m_SaveablePropertyCallback;
    /// <summary>
    /// Names written as attributes before the marked properties, whether or not they carry
    /// SaveableAttribute. GetNamedProperties includes them too, including non-public ones.
    /// </summary>
    private Collection<string> m_WhiteList = new Collection<string>();

    #endregion //--------------------------- MEMBER VARIABLES

    #region Construction/ Destruction

    public SaveableHelper(object obj)
    {
      m_Object = obj;
    }

    #endregion //------------- CONSTRUCTION/ DESTRUCTION


    #region Property Methods and Events

    public object Object
    {
      get { return m_Object; }
    }

    public Collection<string> WhiteList
    {
      get
      {
        return m_WhiteList;
      }

    }

    public SaveablePropertyCallback PropertyCallback
    {
      get
      {
        return m_SaveablePropertyCallback;
      }
      set
      {
        m_SaveablePropertyCallback = value;
      }
    }

    #endregion //-------------- PROPERTY METHODS AND EVENTS


    private static bool IsInList(List<string> al, string propertyName)
    {
      foreach (string s in al)
      {
        if (s == propertyName)
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Writes one property as an attribute. The callback gets the first chance. If it does not
    /// handle the property, the reflection helper supplies the text. A null text writes nothing,
    /// and an empty Id is left out, so objects without an identifier get no Id attribute.
    /// </summary>
    private void SetSingleProperty(string propName, XmlElement el)
    {
      if (m_SaveablePropertyCallback != null)
      {
        SaveableHelper.SaveablePropertyInfo spi = new SaveablePropertyInfo
          (m_Object, propName, el);

        // DynamicInvoke calls through reflection, so an exception thrown by the callback arrives
        // wrapped in TargetInvocationException.
        m_SaveablePropertyCallback.DynamicInvoke(spi);

        if (spi.Handled == true)
        {
          return;
        }
      }

      string putValue = Reflection.GetPropertyString(m_Object, propName);

      if (putValue == null)
      {
        return;
      }

      if (propName == "Id")
      {
        if (String.IsNullOrEmpty(putValue))
        {
          return;
        }
      }

      el.SetAttribute(propName, putValue);
    }


    public XmlElement GetXmlElement(XmlDocument doc)
    {
      if (doc == null)
        throw new AceNullParameterException("doc");

      Type t = m_Object.GetType();
      XmlElement element;

      try
      {
        // Full names of generic types contain characters that are not allowed in XML names.
        // EncodeName escapes them, and CreateBareFromElement decodes the same name back.
        element = doc.CreateElement(XmlConvert.EncodeName(t.FullName));
      }
      catch (XmlException xe)
      {
        throw new AceException("Cannot create an element {0}. {1}",
          t.FullName, xe.Message);
      }

      // White-listed names are written first, whatever their attributes. If one is also marked
      // saveable, the second write of the same attribute just overwrites it.
      foreach (string s in m_WhiteList)
      {
        SetSingleProperty(s, element);
      }

      PropertyInfo[] props = t.GetProperties();

      foreach (PropertyInfo pi in props)
      {
        #region Put Property Value in XmlElement

        Attribute attr = Reflection.GetAttribute
          (typeof(SaveableAttribute), pi);

        // Properties without the attribute are only reported to the callback. Its Handled flag is
        // not checked here, and nothing is written for them by default.
        if (attr == null)
        {
          if (m_SaveablePropertyCallback != null)
          {
            SaveableHelper.SaveablePropertyInfo spi = new SaveablePropertyInfo
              (m_Object, pi.Name, element);

            m_SaveablePropertyCallback.DynamicInvoke(spi);
          }
          continue;
        }

        SaveableAttribute sa = attr as SaveableAttribute;

        if (sa == null)
          continue;

        if (sa.DoSave == false)
          continue;

        object o = pi.GetValue(m_Object, null);

        // test for simple string
        if (CanConvertToString(pi, o))
        {
          // String-convertible values, null ones included, go out as attributes. SetSingleProperty
          // reads the property again instead of reusing o.
          SetSingleProperty(pi.Name, element);
          continue;
        }


        // test for string
        string s = o as string;
        // Reached only for strings whose property or type is marked SaveAsElementAttribute. CDATA
        // keeps the text verbatim, markup characters included.
        if (s != null)
        {
          XmlElement e = doc.CreateElement(pi.Name);

          XmlCDataSection cd = doc.CreateCDataSection(s);

          e.AppendChild(cd);
          element.AppendChild(e);

          continue;
        }

        // test for xml element
        XmlElement cl = o as XmlElement;

        if (cl != null)
        {
          XmlElement e = doc.CreateElement(pi.Name);

          // The copy is made for this document, because a node owned by another XmlDocument cannot
          // be appended directly.
          e.AppendChild(Misc.CopyXmlElement(cl, doc));
          element.AppendChild(e);

          continue;
        }


        ISaveable saveable = o as ISaveable;

        // A value that fits none of the forms, such as a null on a property marked to save as an
        // element, is left out without notice.
        if (saveable == null)
          continue;

        // Nested objects are wrapped as a property-named element holding the object's own element.
        // LoadProperty matches the outer element to the property by its name.
        XmlElement x = doc.CreateElement(pi.Name);
        XmlElement minielement = saveable.GetXmlElement(doc);
        x.AppendChild(minielement);

        element.AppendChild(x);

        continue;

        #endregion
      }

      return element;
    }

    /// <summary>
    /// Unlike saving, this also finds non-public instance properties. It returns null when the name
    /// is not a property.
    /// </summary>
    private NamedProperty GetNamedProperty(string name)
    {
      PropertyInfo pi = m_Object.GetType ().GetProperty (name,
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

      if (pi == null)
      {
        return null;
      }

      object o = pi.GetValue(m_Object, null);

      return new NamedProperty(name, pi.PropertyType, o);

    }

    /// <summary>
    /// Collects the same properties that saving covers, as NamedProperty items with their declared
    /// types and unconverted values. The callback still sees each property without the attribute,
    /// but with a null element.
    /// </summary>
    public NamedPropertyCollection GetNamedProperties()
    {
      Type t = m_Object.GetType();
      NamedPropertyCollection ret = new NamedPropertyCollection();

      foreach (string s in m_WhiteList)
      {
        NamedProperty np = GetNamedProperty(s);
        if (np != null)
        {
          ret.Add(np);
        }
      }

      PropertyInfo[] props = t.GetProperties();

      foreach (PropertyInfo pi in props)
      {
        #region Put Property Value in XmlElement

        Attribute attr = Reflection.GetAttribute
          (typeof(SaveableAttribute), pi);

        if (attr == null)
        {
          if (m_SaveablePropertyCallback != null)
          {
            XmlElement element = null;

            SaveableHelper.SaveablePropertyInfo spi = new SaveablePropertyInfo
              (m_Object, pi.Name, element);

            m_SaveablePropertyCallback.DynamicInvoke(spi);
          }
          continue;
        }

        SaveableAttribute sa = attr as SaveableAttribute;

        if (sa == null)
          continue;

        if (sa.DoSave == false)
          continue;

        object o = pi.GetValue(m_Object, null);

        ret.Add(new NamedProperty(pi.Name, pi.PropertyType, o));

        #endregion
      }

      return ret;

    }

    /// <summary>
    /// A property is saved as a string attribute unless SaveAsElementAttribute is on its declared
    /// type or on the property itself. A null property counts as convertible.
    /// </summary>
    private bool CanConvertToString(PropertyInfo pi)
    {
      if(pi == null)
      {
        return true;
      }

      Type type = pi.PropertyType;

      Attribute noSaveAsStr = Reflection.GetAttribute(typeof(SaveAsElementAttribute), type);
      
      if(noSaveAsStr != null)
      {
        return false;
      }

      noSaveAsStr = Reflection.GetAttribute(typeof(SaveAsElementAttribute),pi);

      return noSaveAsStr == null;

    }

    /// <summary>
    /// Also checks the runtime type, so a subtype marked SaveAsElementAttribute is nested even when
    /// the declared type is not marked. A null value is judged by the declared type alone.
    /// </summary>
    private bool CanConvertToString(PropertyInfo pi, object value)
    {
      if(CanConvertToString(pi) == false)
      {
        return false;
      }

      if (value == null)
      {
        return true;
      }

      Attribute noSaveAsStr = Reflection.GetAttribute(typeof(SaveAsElementAttribute), value.GetType());

      return noSaveAsStr == null;

    }

    /// <summary>
    /// Uses a new, separate document and returns only the element's markup, with no XML
    /// declaration.
    /// </summary>
    public static string GetXml(ISaveable obj)
    {
      XmlDocument doc = new XmlDocument();
      XmlElement el = obj.GetXmlElement(doc);
      return el.OuterXml;
    }

    /// <summary>
    /// Creates an empty instance from the decoded element name. No properties are loaded.
    /// </summary>
    public static object CreateBareFromElement(XmlElement xmlElement)
    {
      if (xmlElement == null)
        throw new AceNullParameterException("xmlElement");

      return AceObjectsCreator.Create(XmlConvert.DecodeName(xmlElement.Name));
    }

    /// <summary>
    /// Tracks one child element during loading. Loaded stops a property that was loaded early,
    /// because of a dependency, from being loaded again.
    /// </summary>
    private class PropertyLoadingStatus
    {
      string m_Name;
      XmlElement m_XmlElement;
      bool m_Loaded = false;

      internal PropertyLoadingStatus(XmlElement xmlElement)
      {
        m_XmlElement = xmlElement;
        m_Name = xmlElement.Name;
      }

      public string Name
      {
        get { return m_Name; }
      }

      public XmlElement XmlElement
      {
        get { return m_XmlElement; }
      }

      public bool Loaded
      {
        get { return m_Loaded; }
        set { m_Loaded = value; }
      }
    }

    /// <summary>
    /// Only element children count. Text, CDATA and comments directly under the object's element
    /// are ignored.
    /// </summary>
    private Collection<PropertyLoadingStatus> GetInitialStatus(XmlElement el)
    {
      Collection<PropertyLoadingStatus> ret = new
        Collection<PropertyLoadingStatus>();

      foreach (XmlNode  xn in el.ChildNodes)
      {
        XmlElement xe = xn as XmlElement;

        if (xe != null)
        {
          ret.Add(new PropertyLoadingStatus(xe));
        }
      }

      return ret;

    }

    /// <summary>
    /// Loads one property from its child element. A DependsOnAttribute first loads the named
    /// sibling recursively. The first child that succeeds decides the result: CDATA text is
    /// assigned directly, and an XmlElement property gets a deep clone. Otherwise an existing
    /// ISaveable value reloads itself in place, or a new object is created from the child's element
    /// name and assigned.
    /// </summary>
    private void LoadProperty(Collection<PropertyLoadingStatus> allProperties,
      PropertyLoadingStatus pls)
    {
      if (pls.Loaded)
        return;

      string propName = pls.Name;
      object obj = m_Object;

      PropertyInfo pi = obj.GetType().GetProperty(propName,
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

      // A child element that names no property is skipped.
      if (pi == null)
        return;

      DependsOnAttribute doa = Reflection.GetAttribute
        (typeof(DependsOnAttribute), pi) as DependsOnAttribute;

      if (doa != null)
      {
        string dependsOnName = doa.Name;
        foreach (PropertyLoadingStatus spls in allProperties)
        {
          // A dependency with no matching child element is ignored.
          if (spls.Name == dependsOnName)
          {
            LoadProperty(allProperties, spls);
            break;
          }
        }
      }

      // An empty element leaves the property at its current value.
      if (pls.XmlElement.ChildNodes.Count == 0)
        return;

      foreach (XmlNode xn in pls.XmlElement.ChildNodes)
      {
        object anObject = null;

        XmlElement xe = xn as XmlElement;

        if (xe == null)
        {
          XmlCDataSection cd = xn as XmlCDataSection;

          if (cd == null)
            continue;

          anObject = cd.InnerText;
        }
        else
        {
          if (pi.PropertyType == typeof(XmlElement))
          {
            // The clone has no parent, so the property never shares a node with the source tree.
            pi.SetValue(obj, (XmlElement)xe.CloneNode(true), null);
            break;
          }

          // test for cloneable element
          anObject = pi.GetValue(obj, null);
        }

        ISaveable saveable = null;

        if (anObject == null)
        {
          // need to load the saveable from the xml element e
          try
          {
            // Runs when the property holds no value. The child's element name selects the type to
            // create.
            saveable = pi.GetValue(obj, null) as IMziObject;

            if (saveable == null)
            {
              saveable = AceObjectsCreator.Create(xe.Name);
              if (saveable == null)
              {
                Logger.WriteInfo("LoadProperty: Cannot create an ace object" +
                  " with type name {0}", xe.Name);

                continue;
              }

              // A created object that cannot be assigned to the property is logged and skipped,
              // and the next child is tried.
              if (!(pi.PropertyType.IsAssignableFrom(saveable.GetType())))
              {
                Logger.WriteInfo("LoadProperty: object of type {0} is not" +
                  " derived from {1}", saveable.GetType().FullName,
                  pi.PropertyType.FullName);

                continue;
              }
            }
            saveable.LoadFromElement(xe);
            pi.SetValue(obj, saveable, null);
            break;
          }
          catch (Exception ex)
          {
            // A failure while creating or loading ends this property only. It is caught here, so
            // the remaining properties still load.
            AceLogger.WriteError("Exception in LoadProperty"
              + " '{0}': {1}, {2}", propName, ex.Message, 
              ex.Source);

            break;
          }
        }

        // test for simple string
        if (anObject is string)
        {
          pi.SetValue(obj, anObject, null);
          break;
        }

        saveable = anObject as ISaveable;
        
        if (saveable != null)
        {
          // An existing saveable value reloads itself from the child in place. The property itself
          // is not reassigned.
          saveable.LoadFromElement(xe);
          break;
        }
      }

      pls.Loaded = true;
    }

    /// <summary>
    /// Child elements are loaded before attributes, so an attribute wins when a property appears
    /// both ways. Each attribute is offered to the callback and then assigned through the
    /// reflection helper. A failure is logged for that attribute and the rest still load.
    /// </summary>
    public void LoadProperties(XmlElement el)
    {
      if (el == null)
        throw new AceNullParameterException("el");

      object obj = m_Object;
      Type t = obj.GetType();

      Collection<PropertyLoadingStatus> initialStatuses =
        GetInitialStatus(el);

      foreach (PropertyLoadingStatus pls in initialStatuses)
      {
        LoadProperty(initialStatuses, pls);
      }

      foreach (XmlAttribute xa in el.Attributes)
      {
        try
        {
          if (m_SaveablePropertyCallback != null)
          {
            SaveableHelper.SaveablePropertyInfo spi = new SaveablePropertyInfo
              (obj, xa.Name, el);

            m_SaveablePropertyCallback.DynamicInvoke(spi);

            if (spi.Handled == true)
            {
              continue;
            }
          }

          Reflection.SetProperty(obj, xa.Name, xa.Value);

        }
        catch (Exception ex)
        {
          Logger.WriteInfo("Failed to load property: " +
            obj?.ToString () + "." + xa.Name + "=" + xa.Value + " message: " +
            ex.Message);
        }
      }
    }
  }
}

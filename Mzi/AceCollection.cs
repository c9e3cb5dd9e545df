using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Xml;

using Solvelin.Ace.Util;

namespace Solvelin.Ace
{
  /// <summary>
  /// A saveable list: its own [Saveable] properties are written like any MziObject's, and each item
  /// follows as a child element (an ISaveable item writes its own element, any other item is an
  /// element named after its type holding its invariant string). Every change raises
  /// PropertyChanged.
  /// </summary>
  [Serializable()]
  public class AceCollection<T> : Collection<T>, IMziObject
  {
    private string m_Id;
    private string m_Caption;

    /// <summary>
    /// Set only while LoadFromElement runs.
    /// </summary>
    protected bool m_IsLoading;

    public AceCollection()
    {
    }

    [Saveable()]
    public virtual string Id
    {
      get
      {
        if (string.IsNullOrEmpty(m_Id))
        {
          m_Id = string.Format("{0}.{1}", GetType().FullName, GetHashCode());
        }
        return m_Id;
      }
      protected set { m_Id = value; }
    }

    public virtual string Caption
    {
      get { return m_Caption ?? string.Empty; }
      set
      {
        if (m_Caption == value)
          return;
        m_Caption = value;
        OnPropertyChanged();
      }
    }

    public virtual bool DoSave
    {
      get { return true; }
    }

    public virtual bool IsLoading
    {
      get { return m_IsLoading; }
    }

    public event EventHandler PropertyChanged;
    public event EventHandler Serializing;
    public event EventHandler Loading;
    public event EventHandler Loaded;

    protected virtual void OnPropertyChanged()
    {
      if (PropertyChanged != null)
        PropertyChanged(this, EventArgs.Empty);
    }

    public virtual List<ICommand> GetCurrentCommands(object caller)
    {
      return new List<ICommand>();
    }

    protected override void InsertItem(int index, T item)
    {
      base.InsertItem(index, item);
      OnPropertyChanged();
    }

    protected override void SetItem(int index, T item)
    {
      base.SetItem(index, item);
      OnPropertyChanged();
    }

    protected override void RemoveItem(int index)
    {
      base.RemoveItem(index);
      OnPropertyChanged();
    }

    protected override void ClearItems()
    {
      base.ClearItems();
      OnPropertyChanged();
    }

    public virtual XmlElement GetXmlElement(XmlDocument doc, SaveableOption saveableOption)
    {
      if (Serializing != null)
        Serializing(this, EventArgs.Empty);

      XmlElement element = new SaveableHelper(this).GetXmlElement(doc);
      if (saveableOption == SaveableOption.IdentityOnly)
        return element;

      foreach (T item in this)
      {
        if (item == null)
          continue;

        ISaveable saveable = item as ISaveable;
        if (saveable != null)
        {
          element.AppendChild(saveable.GetXmlElement(doc, saveableOption));
          continue;
        }

        XmlElement e = doc.CreateElement(XmlConvert.EncodeName(item.GetType().FullName));
        e.InnerText = TypeDescriptor.GetConverter(item.GetType()).ConvertToInvariantString(item);
        element.AppendChild(e);
      }
      return element;
    }

    public virtual XmlElement GetXmlElement(XmlDocument doc)
    {
      return GetXmlElement(doc, SaveableOption.Default);
    }

    /// <summary>
    /// Replaces the items with those of the element's children; a child named after a property of
    /// the collection is a property, not an item, and loads with the attributes afterwards.
    /// </summary>
    public virtual void LoadFromElement(XmlElement xmlElement)
    {
      if (xmlElement == null)
        throw new AceNullParameterException("xmlElement");

      if (Loading != null)
        Loading(this, EventArgs.Empty);

      m_IsLoading = true;
      Clear();
      foreach (XmlNode node in xmlElement.ChildNodes)
      {
        XmlElement e = node as XmlElement;
        if (e == null || GetType().GetProperty(e.Name) != null)
          continue;

        object item;
        if (typeof(ISaveable).IsAssignableFrom(typeof(T)) || typeof(T) == typeof(object))
        {
          IMziObject o = AceObjectsCreator.Create(e.Name);
          if (o == null)
            continue;
          o.LoadFromElement(e);
          item = o;
        }
        else
        {
          item = TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(e.InnerText);
        }

        if (item is T)
          Add((T)item);
        else
          Lanralin.Logger.WriteInfo("AceCollection: {0} is not a {1}", e.Name, typeof(T).FullName);
      }
      new SaveableHelper(this).LoadProperties(xmlElement);
      m_IsLoading = false;

      if (Loaded != null)
        Loaded(this, EventArgs.Empty);
    }

    /// <summary>
    /// A copy made by saving this collection and loading the element into a new one of the same
    /// type.
    /// </summary>
    public virtual object Clone()
    {
      IMziObject copy = (IMziObject)Activator.CreateInstance(GetType(), true);
      copy.LoadFromElement(GetXmlElement(new XmlDocument()));
      return copy;
    }
  }

  /// <summary>
  /// A saveable collection without an Id of its own.
  /// </summary>
  [Serializable()]
  public class AnonymousAceCollection<T> : AceCollection<T>
  {
    public override string Id
    {
      get { return String.Empty; }
      protected set
      {
      }
    }
  }
}

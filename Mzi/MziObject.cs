using System;
using System.Collections.Generic;
using System.Xml;

namespace Solvelin.Ace
{
  /// <summary>
  /// Base of the saveable objects: an Id made from the type name when none is set, a caption, and
  /// saving and loading of the [Saveable] properties through SaveableHelper.
  /// </summary>
  [Serializable()]
  public class MziObject : IMziObject
  {
    private string m_Id;
    private string m_Caption;

    /// <summary>
    /// Set only while LoadFromElement runs.
    /// </summary>
    protected bool m_IsLoading;

    public MziObject()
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

    public virtual XmlElement GetXmlElement(XmlDocument doc, SaveableOption saveableOption)
    {
      SaveableHelper saver = new SaveableHelper(this);
      if (saveableOption == SaveableOption.IdentityOnly)
      {
        saver.PropertyCallback = delegate (SaveableHelper.SaveablePropertyInfo spi)
          { spi.Handled = spi.PropertyName != "Id"; };
      }

      if (Serializing != null)
        Serializing(this, EventArgs.Empty);

      return saver.GetXmlElement(doc);
    }

    public virtual XmlElement GetXmlElement(XmlDocument doc)
    {
      return GetXmlElement(doc, SaveableOption.Default);
    }

    public virtual void LoadFromElement(XmlElement xmlElement)
    {
      if (Loading != null)
        Loading(this, EventArgs.Empty);

      m_IsLoading = true;
      new SaveableHelper(this).LoadProperties(xmlElement);
      m_IsLoading = false;

      if (Loaded != null)
        Loaded(this, EventArgs.Empty);
    }

    /// <summary>
    /// A copy of any saveable object: a new object of the same type loads the element the original
    /// saves.
    /// </summary>
    public static IMziObject DeepCopy(IMziObject obj)
    {
      if (obj == null)
        throw new AceNullParameterException("obj");
      IMziObject copy = (IMziObject)Activator.CreateInstance(obj.GetType(), true);
      copy.LoadFromElement(obj.GetXmlElement(new XmlDocument()));
      return copy;
    }

    /// <summary>
    /// A copy made by saving this object and loading the element into a new one of the same type.
    /// </summary>
    public virtual object Clone()
    {
      return DeepCopy(this);
    }
  }
}

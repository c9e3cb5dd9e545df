/*
 * Keeps a Dictionary in an element. GetXmlElement starts from SaveableHelper's element for this
 * object and appends one Entry per pair. LoadFromElement clears the dictionary and rebuilds it
 * from those Entry children, and Clone goes through both. Keys and plain values pass through
 * TypeDescriptor converters in the invariant culture, so a saved element reads back the same under
 * any culture.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;
using Lanralin;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// A saveable dictionary: each entry is an Entry element holding its key (as an invariant
	/// string) and its value (an ISaveable value's own element, any other value as text).
	/// </summary>
	[Serializable]
	public class SaveableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IMziObject
	{
		public string Id
		{
			get { return string.Empty; }
		}

		public string Caption { get; set; }

		public bool DoSave
		{
			get { return true; }
		}

		public event EventHandler PropertyChanged;
		public event EventHandler Serializing;

		public List<ICommand> GetCurrentCommands(object caller)
		{
			return new List<ICommand>();
		}

		public XmlElement GetXmlElement(XmlDocument doc)
		{
			return GetXmlElement(doc, SaveableOption.Default);
		}

		public virtual XmlElement GetXmlElement(XmlDocument doc, SaveableOption saveableOption)
		{
			// Raised before any entry is read, so changes its handlers make are saved.
			if (Serializing != null)
				Serializing(this, EventArgs.Empty);
			XmlElement element = new SaveableHelper(this).GetXmlElement(doc);
			foreach (KeyValuePair<TKey, TValue> entry in this)
			{
				XmlElement e = doc.CreateElement("Entry");
				e.SetAttribute("Key", TypeDescriptor.GetConverter(typeof(TKey)).ConvertToInvariantString(entry.Key));
				var saveable = entry.Value as ISaveable;
				if (saveable != null)
					e.AppendChild(saveable.GetXmlElement(doc, saveableOption));
				else if (entry.Value != null)
					e.InnerText = TypeDescriptor.GetConverter(typeof(TValue)).ConvertToInvariantString(entry.Value);
				element.AppendChild(e);
			}
			return element;
		}

		public virtual void LoadFromElement(XmlElement xmlElement)
		{
			Clear();
			foreach (XmlNode node in xmlElement.SelectNodes("Entry"))
			{
				var e = (XmlElement)node;
				var key = (TKey)TypeDescriptor.GetConverter(typeof(TKey)).ConvertFromInvariantString(e.GetAttribute("Key"));
				object value = null;
				// A child element is remade by its name through AceObjectsCreator. When that gives
				// null or an object that is not a TValue, the entry loads as default(TValue).
				var child = e.FirstChild as XmlElement;
				if (child != null)
				{
					IMziObject o = AceObjectsCreator.Create(child.Name);
					if (o != null)
						o.LoadFromElement(child);
					value = o;
				}
				else if (e.InnerText.Length > 0)
					value = TypeDescriptor.GetConverter(typeof(TValue)).ConvertFromInvariantString(e.InnerText);
				// A later Entry with the same key overwrites an earlier one. With int values, the
				// text "5" converts to the boxed 5 and is stored.
				this[key] = value is TValue ? (TValue)value : default(TValue);
			}
			if (PropertyChanged != null)
				PropertyChanged(this, EventArgs.Empty);
		}

		/// <summary>A copy made by saving this dictionary and loading the element into a new one.</summary>
		public virtual object Clone()
		{
			// The true argument allows a non-public parameterless constructor. GetType keeps a
			// subclass's own type in the copy.
			var copy = (IMziObject)Activator.CreateInstance(GetType(), true);
			copy.LoadFromElement(GetXmlElement(new XmlDocument()));
			return copy;
		}
	}
}

/*
 * Holds one named group of resource references, colors under "$"-prefixed ids and fonts with their
 * size lists, plus a font-size index shared by all its fonts. LoadFromXml fills the group from an
 * XML element and then clamps that index between zero and the largest size-list position seen.
 * Lookups resolve colors by id and fonts at the current index.
 */
using System;
using Lanralin;
using System.Xml;
using System.Collections.Concurrent;
using System.Linq;
using System.Collections.Generic;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// dictionary keys are color id (with $) or font kind, values are ResourceRef
	/// </summary>
	public class RefGroup : ConcurrentDictionary<string, ResourceRef>
	{

		public RefGroup()
		{
			FontIndex = 0;
		}
		/// <summary>
		/// כינוי הקבוצה, לחצנים ישנים מזהים אותה לפי כינוי זה
		/// </summary>
		public string Name { get; private set; }
		/// <summary>
		/// טקסט להצגה למשתמש
		/// </summary>
		public string Text { get; private set; }

		/// <summary>
		/// Largest last index of any loaded size list. It only grows and bounds FontIndex.
		/// </summary>
		private int m_MaxSizeIndex;

		public int FontIndex { get; internal set; }

		public void LoadFromXml(XmlNode gnode)
		{
			// On a null node the entries are cleared, but Name and Text keep their previous
			// values.
			Clear();
			FontIndex = 0;
			if (gnode == null)
				return;
			
			if (gnode.Attributes["Name"] != null)
				Name = gnode.Attributes["Name"].Value;
					
			if (gnode.Attributes["Text"] != null)
				Text = gnode.Attributes["Text"].Value;

			if (Text == null)
				Text = Name;

			// load font size index
			var indexel = gnode.SelectSingleNode("SizeIndex") as XmlElement;
			if (indexel != null)
			{
				// Val must hold an integer or int.Parse throws. Negative values become 0.
				int index = int.Parse(indexel.Attributes["Val"].Value);
				if (index < 0)
					index = 0;

				FontIndex = index;
			}

			// load colors
			var colorNodes = gnode.SelectNodes("ColorRef");
			for (int i = 0; i < colorNodes.Count; i++)
			{
				XmlNode cn = colorNodes[i];
				string id = null, color = null, descr = null;
				foreach (XmlAttribute at in cn.Attributes)
				{
					if (at.Name == "Id")
						id = at.Value;
					else if (at.Name == "Color")
						color = at.Value;
					else if (at.Name == "Description")
						descr = at.Value;
				}
				// A "$" is prepended to form the key, so ids that already contain "$" are
				// rejected. Id "Back" is stored as "$Back".
				if(string.IsNullOrEmpty(id) || string.IsNullOrEmpty(color) || id.Contains("$"))
				{
					Logger.WriteVerbose("fail to add ColorRef params {0}, {1}, {2}",
						id == null ? "empty":id,		color == null ? "empty" : color, 		descr == null ? "empty" : descr);				
					continue;
				}
				var cr = new ColorRef("$" + id, color, descr);
				if (!this.TryAdd(cr.Id, cr))
				{
					Lanralin.AceLogger.WriteError("fail to add color id {0}", cr.Id);
				}
			}
			// load fonts
			var fontNodes = gnode.SelectNodes("FontSizes");
			for (int i = 0; i < fontNodes.Count; i++)
			{
				XmlNode fn = fontNodes[i];
				string name = null, fontName = null, descr = null, sizes = null;
				foreach (XmlAttribute at in fn.Attributes)
				{
					if (at.Name == "Name")
						name = at.Value;
					else if (at.Name == "Sizes")
						sizes = at.Value;
					else if (at.Name == "FontName")
						fontName = at.Value;
					else if (at.Name == "Description")
						descr = at.Value;
				}
				if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(fontName) || string.IsNullOrEmpty(sizes))
				{
					Logger.WriteVerbose("fail to add ColorRef params {0}, {1}, {2}",
						name == null ? "empty" : name, fontName == null ? "empty" : fontName, descr == null ? "empty" : descr);
					continue;
				}

				string[] aSize = sizes.Split(new char[] { ',' });
				if (FontIndex < 0)
					FontIndex = 0;

				// Each entry clamps the group index to its own last size. With Sizes "10,12,14"
				// and FontIndex 5, idx is 2 and "14" is added to the font name, which is also
				// written back into the XML node.
				m_MaxSizeIndex = Math.Max(m_MaxSizeIndex, aSize.Length - 1);
				
				int idx = FontIndex;
				if (FontIndex >= aSize.Length)
					idx = aSize.Length - 1;

				fontName = FontRef.AddSizeToFontName(fontName, aSize[idx]);
				fn.Attributes["FontName"].Value = fontName;

				var fr = new FontRef(name, fontName, descr, sizes);
				if (!this.TryAdd(fr.Id, fr))
				{
					Lanralin.AceLogger.WriteError("fail to add color id {0}", fr.Id);
				}
			}

			// Size lists of 3 and 5 items give a maximum of 4, so a SizeIndex of 7 ends as 4.
			if (FontIndex > m_MaxSizeIndex)
				FontIndex = m_MaxSizeIndex;
		}

		/// <summary>
		/// Clamps to the range 0 to m_MaxSizeIndex, so a group with no fonts stays at 0.
		/// </summary>
		public void ChangeFontIndex(int delta)
		{
			int idx = FontIndex + delta;

			if (idx < 0)
				idx = 0;

			if (idx > m_MaxSizeIndex)
				idx = m_MaxSizeIndex;

			FontIndex = idx;
		}

		public bool IsValid => !string.IsNullOrEmpty(Name) && this.Count > 0;

		public string GetColorName(string scolor)
		{
			// Only "$"-prefixed strings are looked up. Other strings, and ids with no entry, come
			// back unchanged.
			if (string.IsNullOrEmpty(scolor) || !scolor.StartsWith("$"))
				return scolor;

			string key = scolor;
			ResourceRef v;
			if (!this.TryGetValue(key, out v))
			{
				Lanralin.Logger.WriteVerbose("{0} color ref is missing", scolor);
				return scolor;
			}
			return v.Value;
		}
		public ColorRef GetColorRef(string colorRefId)
		{
			if (string.IsNullOrEmpty(colorRefId))
				return null;
			// Accepts ids with or without the "$". The result is null if the entry is not a
			// ColorRef.
			if (!colorRefId.StartsWith("$"))
				colorRefId = "$" + colorRefId;

			ResourceRef v;
			if (!this.TryGetValue(colorRefId, out v))
			{
				Lanralin.Logger.WriteVerbose("{0} color ref not found", colorRefId);
				return null;
			}
			return v as ColorRef;
		}
		public bool UpdateColorRef(string colorRefId, string scolor)
		{
			if (string.IsNullOrEmpty(colorRefId))
				return false;
			if (!colorRefId.StartsWith("$"))
				colorRefId = "$" + colorRefId;

			string key = colorRefId;
			ResourceRef v;
			if (!this.TryGetValue(key, out v))
			{
				Lanralin.Logger.WriteVerbose("{0} color ref is missing", colorRefId);
				return false;
			}
			// Sets Value on whatever entry holds the key, and stores scolor as given.
			v.Value = scolor;
			return true;
		}


		public string GetFontName(string fontkind)
		{
			if (string.IsNullOrEmpty(fontkind))
				return null;
			string key = fontkind;
			ResourceRef v;
			if (!this.TryGetValue(key, out v))
			{
				Lanralin.Logger.WriteVerbose("{0} font kind is missing", fontkind);
				return null;
			}
			FontRef fr = v as FontRef;
			if (fr != null)
				return fr.GetFont(FontIndex);


			return null;
		}

		public bool ContainsCssRefs(HashSet<string> crefs)
		{
			// A null or empty set counts as fully contained.
			if (crefs == null || crefs.Count == 0)
				return true;

			foreach (string key in crefs)
			{
				if (!ContainsKey(key))
					return false;
			}
			return true;
		}
	}
}

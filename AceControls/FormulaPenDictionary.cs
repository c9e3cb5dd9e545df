/*
 * Stores each study's pen colors under the study name in upper case, as a list whose positions
 * match the study's pen indexes. AddStudyPens builds the list from a study's pens, and
 * GetStudyNamePens and ToEasyChartColorDictionary turn lists back into pen lists for the chart
 * library. In both directions, Color.Empty stands for a missing pen, so empty slots keep the later
 * indexes aligned. Clone copies every list and color instead of sharing them.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Drawing;
using Easychart.Finance;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// A dictionary mapping a study name to an <code>aceList</code> of colors.
	/// The index of the color in the list corresponds to the index of the series pen.
	/// </summary>
	[Serializable, SaveAsElement]
	public class FormulaPenDictionary : SaveableDictionary<string,ColorAceList>
	{
		public FormulaPenDictionary()
		{
		}
		
		public FormulaColorDictionary ToEasyChartColorDictionary()
		{
			FormulaColorDictionary fcd = new FormulaColorDictionary();

			foreach(string key in Keys)
			{
				PenMapperList pml = GetStudyNamePens(key);
				// Keys that hold a null list are left out of the result.
				if (pml != null)
					fcd.Add(key,pml);
			}
			return fcd;
		}

		public PenMapperList GetStudyNamePens(string studyName)
		{
			ColorAceList cal;
			if (!TryGetValue(studyName, out cal) || cal == null)
				return null;

			PenMapperList pml = new PenMapperList();

			for (int i = 0; i < cal.Count; ++i)
			{
				Color c = cal[i].Color;
				// An Empty color becomes a null pen. For example, pens [red, null] are stored as
				// [red, Empty] and come back as [PenMapper(red), null].
				if (c == Color.Empty)
					pml.Add(null);
				else
					pml.Add(new PenMapper(c));
			}
			return pml;
		}

		public void AddStudyPens(BaseStudy bs, bool force)
		{
			if (bs == null)
				return;

			string name = bs.Name.ToUpper();

			// An existing entry is replaced only when force is true. TryAddStudyPens passes false,
			// so the first stored colors are kept.
			if (base.ContainsKey(name))
			  	if (force)
					base.Remove(name);
				else
					return;
			
			
			ColorAceList cal = new ColorAceList();

			for (int i = 0; i < bs.Pens.Count; ++i)
			{
				PenMapper p = bs.Pens[i];
				
				SavableColor sc = new SavableColor();

				// A null pen leaves the color Empty, which holds its slot in the list.
				if (p != null)
					sc.Color = p.Color;
				
				cal.Add(sc);
			}
			
			Add(name, cal);
		}

		public void TryAddStudyPens(BaseStudy bs)
		{
			AddStudyPens(bs,false);
		}
		
		public PenMapperList GetStudyPens(BaseStudy bs)
		{
			if (bs == null)
				return null;

			// The name is upper-cased to match the case in which keys are stored.
			return GetStudyNamePens(bs.Name.ToUpper());
		}
		
		public override object Clone()
		{
			FormulaPenDictionary d = new FormulaPenDictionary();
			foreach(string s in Keys)
			{
				ColorAceList l = this[s];
				// Null lists stay null in the copy, and other lists are cloned.
				if (l != null)
					l = l.Clone() as ColorAceList;

				d.Add(s, l);
			}
			return d;
		}
	}

	[Serializable, SaveAsElement]
	public class ColorAceList : AceCollection<SavableColor>
	{
		public ColorAceList()
		{}

		public override object Clone()
		{
			ColorAceList cal = new ColorAceList();
			for (int i = 0; i < Count; ++i)
			{
				SavableColor c = this[i];
				if (c != null)
					c = c.Clone() as SavableColor;

				cal.Add(c);
			}
			return cal;

		}
	}

	[Serializable]
	public class SavableColor : MziObjectNoId
	{
		private Color m_Color = Color.Empty;

		public SavableColor()
		{
			m_Color = Color.Empty;
		}

		public SavableColor(Color c)
		{
			m_Color = c;
		}

		[Saveable]
		public Color Color
		{
			get {return m_Color;}
			set {m_Color = value;}
		}

		public static Color Parse(string s)
		{
			return Color.FromName(s);
		}
		
		public override object Clone()
		{
			return new SavableColor(Color);
		}

	}

}

/*
 * Holds a caption and a named property collection for one tab, both marked Saveable so they are
 * persisted with the object. The caption setter raises a property-change notification only when
 * the new value differs from the stored one.
 */
using System.Windows.Forms;


using Lanralin;
using Solvelin.Ace;

namespace Solvelin.Ace.UI
{
	public class MziControlTabData : MziObjectNoId
	{
		public MziControlTabData()
		{
		}

		public MziControlTabData(string caption, NamedPropertyCollection properties)
		{
			m_Caption = caption;

			// Passing null for properties yields an empty collection, so Properties is not null
			// right after this constructor; the parameterless constructor leaves both fields null.
			if (properties != null)
			{
				m_Properties = properties;
			}
			else
			{
				m_Properties = new NamedPropertyCollection();
			}
		}


		string m_Caption;
		[GlobalizedCategory("Properties")]
		[GlobalizedDisplayName("כותרת")]
		[Saveable]
		public override string Caption
		{
			get
			{
				return m_Caption;
			}
			set
			{
				if (m_Caption == value)
					return;

				m_Caption = value;

				OnPropertyChanged();
			}
		}

		NamedPropertyCollection m_Properties;
		[Saveable]
		[SaveAsElement]
		[AceObject]
		[ObjectBrowserUsage(ObjectBrowserUsage.InIgnoreList)]
		public NamedPropertyCollection Properties
		{
			get
			{
				return m_Properties;
			}
			set
			{
				m_Properties = value;
			}
		}

		public override string ToString()
		{
			return Caption;
		}
	}
}

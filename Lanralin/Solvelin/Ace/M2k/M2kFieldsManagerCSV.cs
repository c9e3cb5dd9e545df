/*
 * Field manager that, as each field is registered, also gathers the distinct non-empty Source
 * values; GetAllSources returns that live set rather than a copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Solvelin.Ace.M2k
{
	public class M2kFieldsManagerCSV : M2kFieldsManager
	{
		HashSet<string> m_Sources = new HashSet<string>();

		public M2kFieldsManagerCSV(string filename)
			: base(filename)
		{
		}

		protected override void AddField(int num, M2kField field)
		{
			base.AddField(num, field);
			if (field == null || string.IsNullOrEmpty(field.Source))
				return;

			if (m_Sources.Contains(field.Source))
				return;

			m_Sources.Add(field.Source);
		}

		public HashSet<string> GetAllSources()
		{
			return m_Sources;
		}
	}
}

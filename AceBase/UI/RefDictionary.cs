/*
 * Holds the skin's reference groups keyed by group name and forwards color and font requests to
 * one of them. LoadFromSkinXml rebuilds the set and picks the group named "default" as
 * DefaultGroup. Reads fall back to DefaultGroup for an empty or unknown name. Updates fall back
 * only for an empty name and do nothing for an unknown one.
 */
using Lanralin;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Solvelin.Ace.UI
{
    public class RefDictionary : ConcurrentDictionary<string, RefGroup>
    {
        private RefGroup m_DefaultGroup;

        public RefDictionary()
        {
        }
        public void LoadFromSkinXml(XmlDocument doc)
        {
            // Resetting first means a null document leaves no groups, and DefaultGroup then
            // returns a fresh empty group.
            Clear();
            m_DefaultGroup = null;
            if (doc == null)
                return;

            var gnodes = doc.GetElementsByTagName("RefGroup");
            for (int i = 0; i < gnodes.Count; i++)
            {
                XmlNode gn = gnodes[i];
                var g = new RefGroup();
                g.LoadFromXml(gn);
                // Groups without a name or without entries are dropped, and for a repeated name
                // the first group loaded is kept.
                if (g.IsValid)
                {
                    if (ContainsKey(g.Name))
                    { 
                        Logger.WriteVerbose("CoreRef group already {0} exist - ignore", g.Name);
                        continue;
                    }
                    // The match is case-sensitive, and the default group is also stored under its
                    // own name.
                    if (g.Name == DefaultGroupName)
                        DefaultGroup = g;
                    if (!this.TryAdd(g.Name, g))
                    {
                        Lanralin.AceLogger.WriteError("fail to add color id {0}", g.Name);
                    }
                }
            }
        }
        public RefGroup DefaultGroup
        {
            // Lazily creates an empty group that is not added to the dictionary, so fallback
            // lookups never get null.
            get
            {
                if (m_DefaultGroup == null)
                {
                    m_DefaultGroup = new RefGroup();
                }
                return m_DefaultGroup;
            }
            set
            {
                m_DefaultGroup = value;
            }

        }

        public static string DefaultGroupName => "default";

        /// <summary>
        /// Reads pass noUpdate true and get DefaultGroup for an empty or unknown name. Updates pass
        /// false and get DefaultGroup only for an empty name, and null for an unknown one.
        /// </summary>
        private RefGroup GetGroup(string group, bool noUpdate = true)
        {
            RefGroup v;
            if (string.IsNullOrEmpty(group) || !TryGetValue(group, out v) & noUpdate)
                return DefaultGroup;
            
            if (TryGetValue(group, out v))
                return v;

            return null;
        }
        public void ChangeFontIndex(int delta, string group=null)
        {
            if (group == null)
            {
                // A null group applies the delta to every stored group, looping over a snapshot of
                // the values. An empty string instead reaches the default group.
                foreach (var v in Values.ToArray())
                {
                    v.ChangeFontIndex(delta);
                }
                return;
            }
            
            InternalChangeFontIndex(delta, group);
        }

        public void InternalChangeFontIndex(int delta, string group)
        {
            RefGroup grp = GetGroup(group, false);
            if (grp == null)
                return;

            grp.ChangeFontIndex(delta);
        }

        public string GetColorName(string scolor, string group = null)
        {
            RefGroup grp = GetGroup(group);
            if (grp == null)
                return scolor;
            return grp.GetColorName(scolor);
        }
        public ColorRef GetColorRef(string colorRefId, string group = null)
        {
            RefGroup grp = GetGroup(group);
            if (grp == null)
                return null;
            return grp.GetColorRef(colorRefId);
        }
        public bool UpdateColorRef(string colorRefId, string scolor, string group = null)
        {
            RefGroup grp = GetGroup(group, false);
            if (grp == null)
                return false;
            return grp.UpdateColorRef(colorRefId, scolor);
        }

        public string GetFontName(string fontkind, string group = null)
        {
            RefGroup grp = GetGroup(group);
            if (grp == null)
                return null;

			return grp.GetFontName(fontkind);
		}

        /// <summary>
        /// Keys are matched exactly, so color ids in the set need the leading "$".
        /// </summary>
        public bool ContainsCssRefs(HashSet<string> crefs, string group = null)
        {
            RefGroup grp = GetGroup(group);
            if (grp == null)
                return false;
            return grp.ContainsCssRefs(crefs);
        }
        public static string NamePrefex => "rgroup";
		public static string TextPrefex => "פרטי";
		/// <summary>
		/// True for "default" in any letter case, or when the name equals the rx_i value made from
		/// "^sys_". Null or empty is never a system group.
		/// </summary>
		public static bool IsSysRGroup(string group)
		{
			if (string.IsNullOrEmpty(group))
				return false;
			if (string.Compare(group, DefaultGroupName, true) == 0)
				return true;
			if (group == (rx_i)"^sys_")
				return true;
			return false;
		}

		/// <summary>
		/// Static, so this counter is shared by all instances and never decreases.
		/// </summary>
		static int NextIdx = 1;
		/// <summary>
		/// Returns the first n from NextIdx upward for which "rgroup"+n is not a key, without
		/// reserving it. With rgroup1 and rgroup2 present and NextIdx 1 it returns 3, and it keeps
		/// returning 3 until rgroup3 is added.
		/// </summary>
		public int GetNextNewGroupIndex()
        {
            string text = NamePrefex + NextIdx;
            while (ContainsKey(text))
            {
				NextIdx++;
				text = NamePrefex + NextIdx;

			}
            return NextIdx;
        }
    }
}

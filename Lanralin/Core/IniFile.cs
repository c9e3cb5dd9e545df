/*
 * Parses a line-based text file of bracketed section headers and key=value lines into nested
 * dictionaries, and can check it against an optional schema string. Load first builds the schema
 * (ProcessSyntax) into m_AllowedSections, then reads the file into m_Sections, checking each key
 * against the schema and each value against a regex. After the file is read, any mandatory schema
 * items it lacks are reported. GetItemValue and GetSectionItems read only m_Sections, so they
 * reflect the last Load. BsChainInfo and BsCommodInfo are plain data holders.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Lanralin.FinMath.Bond;

namespace Lanralin.Core
{
    public class IniFile
    {
        #region members
        /// <summary>
        /// Loaded data keyed by section name; lines before any header go under the empty-string
        /// section.
        /// </summary>
        private Dictionary<string, Section> m_Sections = new Dictionary<string, Section>();
        private string m_Syntax;
        private bool m_UseSyntax = false;
        /// <summary>
        /// Schema built from m_Syntax; rebuilt on every Load, so SectionItem objects from a
        /// previous load are never reused.
        /// </summary>
        private Dictionary<string, Section> m_AllowedSections = null;
        /// <summary>
        /// Placeholder-to-regex table filled once by InitTranslateRegex and applied to schema
        /// regexes at load time.
        /// </summary>
        private Dictionary<string, string> m_TranslateRegexDictionary = new Dictionary<string, string>();

        public string Syntax { 
            get
            {
                return m_Syntax;
            }
            set
            {
                m_Syntax = value;
                // ProcessSyntax recomputes this flag from m_Syntax anyway, so the setter and
                // Load(fileName, syntax) have the same effect.
                m_UseSyntax = !String.IsNullOrEmpty(m_Syntax);
            }
        }

        #region nestedclasses
        /// <summary>
        /// One item: its value, default, validation regex and flags; the same class describes
        /// schema entries and holds loaded values.
        /// </summary>
        private class SectionItem
        {
            private string m_Name;
            private string m_Value;
            private string m_DefaultValue;
            private string m_Regex;
            private bool m_MultiLine = true;
            private bool m_Mandatory = false;

            public string Name { get { return m_Name; } set { m_Name = value; } }
            public string Value 
            { 
                get
                { 
                    // An empty or null stored value falls back to the default, so with default "0"
                    // an item given as "x=" reads back "0".
                    if (String.IsNullOrEmpty(m_Value))
                        return m_DefaultValue;   
                    return m_Value;
                }
                set
                {
                    m_Value = value;
                }
            }
            public string DefaultValue { get { return m_DefaultValue; } set { m_DefaultValue = value; } }
            public string Regex { get { return m_Regex; } set { m_Regex = value; } }
            public bool MultiLine { get { return m_MultiLine; } set { m_MultiLine = value; } }
            public bool Mandatory { get { return m_Mandatory; } set { m_Mandatory = value; } }
        }

        /// <summary>
        /// A named map from item name to item; Name is needed because the mandatory check looks
        /// sections up by it.
        /// </summary>
        private class Section : Dictionary<string, SectionItem>
        {
            private string m_Name;
            public string Name {  get { return m_Name; } }
            public Section(string name)
            {
                m_Name = name;
            }
            private Section()
            {}

        }
        #endregion nestedclasses
        #endregion members

        private void ProcessSyntax()
        {
            m_AllowedSections = new Dictionary<string,Section>();
            
            m_UseSyntax = !String.IsNullOrEmpty(m_Syntax);
            if (!m_UseSyntax)
                return;

            // Single-letter type codes: uppercase forms require a non-empty value, lowercase forms
            // also accept an empty one.
            Dictionary<string, string> translateSyntaxDic = new Dictionary<string,string>();
            translateSyntaxDic.Add("B", "yes|no|y|n");  // <boolean>
            translateSyntaxDic.Add("S", ".+");          // <string>
            translateSyntaxDic.Add("I", "-?\\d+");      // <int>
            translateSyntaxDic.Add("N", "-?\\d+");      // <num>
            translateSyntaxDic.Add("V", "-?[\\d\\.]+"); // <value>
            translateSyntaxDic.Add("F", "(([A-Za-z]:)?[\\w\\d.\\-_\\\\]+)|([A-Za-z]:)"); // <filename>
            translateSyntaxDic.Add("D", @"\d+[-/]\d+[-/]\d+"); // <date>
            translateSyntaxDic.Add("b", "yes|no|y|n|");  // <boolean>
            translateSyntaxDic.Add("s", ".*");          // <string>
            translateSyntaxDic.Add("i", "-?\\d*");      // <int>
            translateSyntaxDic.Add("n", "-?\\d*");      // <num>
            translateSyntaxDic.Add("v", "-?[\\d\\.]*"); // <value>
            translateSyntaxDic.Add("f", "([A-Za-z]:)?[\\w\\d.\\-_\\\\]*"); // <filename>
            translateSyntaxDic.Add("d", @"(|(\d+[-/]\d+[-/]\d+))");  // <date>

            // Schema entries are separated by ';', not newlines, e.g. "[s];a (3) = !I;b = s ...".
            string[] syntaxLines = Regex.Split(m_Syntax, ";");
            string section = string.Empty;
            for (int i = 0; i < syntaxLines.Length; i++)
            {
                string line = syntaxLines[i].Trim();
                // Runs of whitespace shrink to one space so the patterns below only need to match
                // single spaces.
                line = Regex.Replace(line, @"\s\s+", " ");
                if (String.IsNullOrEmpty(line))
                    continue;
                Match lanralinMatch = Regex.Match(line, @"^\[(.*)\]$");
                if (lanralinMatch.Success)
                {
                    section = lanralinMatch.Groups[1].Value;
                }
                else
                {
                    // Splits "name (default) = !type ..." into name, "!" (mandatory), type, and
                    // "..." (repeatable); for "x (5) = !I" the groups are "x (5)", "!", "I", "".
                    lanralinMatch = Regex.Match(line, @"^(.*?)\s*=\s*(!)?(.*?)\s*(\.\.\.)?$");
                    if (!lanralinMatch.Success)
                        throw new CoupException("bad line in syntax " + m_Syntax + " line=" + line);
                    string multi = lanralinMatch.Groups[2].Value;        // "!"
                    string typeSymbol = lanralinMatch.Groups[3].Value;   // "<...>"
                    string multiLine = lanralinMatch.Groups[4].Value;    // "..."
                    string itemName = lanralinMatch.Groups[1].Value;     // xxxxx (value)
                    string defaultVal = string.Empty;
                    // Strips a trailing "(default)" from the name: "x (5)" becomes name "x" and
                    // default "5".
                    lanralinMatch = Regex.Match(itemName, @"^(.*?)\s*\((.*?)\)\s*");
                    if (lanralinMatch.Success)
                    {
                        defaultVal = lanralinMatch.Groups[2].Value;
                        itemName = lanralinMatch.Groups[1].Value;
                    }
                    string transSym;
                    // Unknown type text is kept as a literal regex, which may contain %d-style
                    // placeholders translated during Load.
                    if (translateSyntaxDic.TryGetValue(typeSymbol, out transSym))
                        typeSymbol = transSym;
                    // set SectionItem:
                    SectionItem newSectionItem = new SectionItem();
                    newSectionItem.Name = itemName;
                    newSectionItem.DefaultValue = defaultVal;
                    newSectionItem.Mandatory = !String.IsNullOrEmpty(multi);
                    newSectionItem.MultiLine = !String.IsNullOrEmpty(multiLine);
                    newSectionItem.Regex = typeSymbol;

                    // register!:
                        Section expSec;
                    if (!m_AllowedSections.TryGetValue(section, out expSec))
                    {
                        expSec = new Section(section);
                        m_AllowedSections.Add(section, expSec);
                    }
                    // A repeated item name within one schema section makes Dictionary.Add throw.
                    expSec.Add(itemName, newSectionItem);
                }
            }
            
        }
        /// <summary>
        /// Sets the schema and loads; an empty syntax turns validation off.
        /// </summary>
        public void Load(string fileName, string syntax)
        {
            m_Syntax = syntax;
            Load(fileName);
        
        }

      private void InitTranslateRegex()
        {
            if(m_TranslateRegexDictionary.Count > 0)
                return;
            m_TranslateRegexDictionary.Add("%d", "([+-]?\\d+)");
            m_TranslateRegexDictionary.Add("%v", "([+-]?\\d+\\.?\\d*)");
            m_TranslateRegexDictionary.Add("%t", @"(\d+[-/]\d+[-/]\d+)");
            m_TranslateRegexDictionary.Add("%s", "(.*)");
        }
      
      /// <summary>
      /// Call order matters: placeholders and schema must exist before lines are checked, and
      /// clearing m_Sections drops data from any previous file.
      /// </summary>
      public void Load(string fileName)
      {
            InitTranslateRegex();
            ProcessSyntax();
            m_Sections.Clear();


			string[] fileLines = File.ReadAllLines(fileName, Encoding.GetEncoding("ISO-8859-8-I"));
			string section = string.Empty;
			Section loadedSec;
			for (int i = 0; i < fileLines.Length; i++)
			{
				string line = fileLines[i].Trim();
				// Lines starting with '#' are skipped before whitespace is collapsed.
				if (Regex.Match(line, @"^\s*#").Success) // comment line
					continue;
				// Collapsing also shortens runs of spaces inside values, so "a   b" is stored as
				// "a b".
				line = Regex.Replace(line, @"\s\s+", " ");  // replace double space with one space
				if (String.IsNullOrEmpty(line))
					continue;

				Match lanralinMatch = Regex.Match(line, @"^\[(.*)\]$");
				if (lanralinMatch.Success)       // line is "[....]"?
				{
					section = lanralinMatch.Groups[1].Value;
				}
				else
				{
					// The non-greedy key stops at the first '=', so "a=b=c" gives key "a" and
					// value "b=c".
					lanralinMatch = Regex.Match(line, @"^(.*?)\s*=\s*(.*)$");
					if (!lanralinMatch.Success)
						throw new CoupException("non x=y line in file " + fileName + " line=" + line);
					string key = lanralinMatch.Groups[1].Value;
					string val = lanralinMatch.Groups[2].Value;
                    Section allowedSec = null;
                    if (m_UseSyntax)
                    {
                        // With a schema, a key is allowed only if declared under the current
                        // section; an undeclared section also fails.
                        if ((!m_AllowedSections.TryGetValue(section, out allowedSec)) || (!allowedSec.ContainsKey(key)))
                            throw new CoupException("illegal item= at: " + line);
                    }
                    Section sec;
					if (!m_Sections.TryGetValue(section, out sec))
					{
						sec = new Section(section);
						m_Sections.Add(section, sec);
					}
					SectionItem newSecItem = new SectionItem();
                    if(m_UseSyntax)
                        newSecItem = allowedSec[key];
                    string checkRegEx = newSecItem.Regex;
                    if(m_UseSyntax && !String.IsNullOrEmpty(checkRegEx))
                    {
                        // Plain string replacement: "%d-%d" becomes "([+-]?\d+)-([+-]?\d+)".
                        foreach(string translateRegExKey in m_TranslateRegexDictionary.Keys)
                            checkRegEx = checkRegEx.Replace(translateRegExKey, m_TranslateRegexDictionary[translateRegExKey]);
                    }
                    // Wrapping in ^(?:...)$ makes alternations match the whole value: "B" gives
                    // ^(?:yes|no|y|n)$, so "yes" passes, "yesno" and "Yes" fail.
                    if (!String.IsNullOrEmpty(checkRegEx) && !Regex.IsMatch(val, "^(?:" + checkRegEx + @")$"))
                        throw new CoupException(string.Format("illegal val ({0}) at {1}", val, fileLines[i]));
					if (!sec.ContainsKey(key))
					{
						sec.Add(key, newSecItem);
						newSecItem.Value = val;
					}
					else
					{
						newSecItem = sec[key];
						// Repeats are joined with ';': "x=1" then "x=2" yields "1;2". Because
						// Value falls back to the default, "x=" then "x=5" with default "0" yields
						// "0;5".
						if (newSecItem.MultiLine)
							newSecItem.Value += ";" + val;
						else
							throw new CoupException("illegal item= repeat: " + fileLines[i]);
					}
				}
			}
            if(!m_UseSyntax)
                return;
            // Only items marked '!' must appear; a missing optional item is not added, so
            // GetItemValue returns null for it rather than its default.
            foreach (Section expSec in m_AllowedSections.Values)
            {
                foreach (SectionItem expSecItem in expSec.Values)
                {
                    if ((!m_Sections.TryGetValue(expSec.Name, out loadedSec)) || (!loadedSec.ContainsKey(expSecItem.Name)))
                    {
                        if (expSecItem.Mandatory)
                            throw new CoupException("missing val for item: " + expSec.Name + "::" + expSecItem.Name);
                    }
                }
            }
      }

      /// <summary>
      /// Returns null when the section or item was not loaded; otherwise the stored value or, if
      /// empty, the default.
      /// </summary>
      public string GetItemValue(string section, string item)
      {
          Section sec;
          if(!m_Sections.TryGetValue(section, out sec))
            return null;
          SectionItem sectionItem;
          if(!sec.TryGetValue(item, out sectionItem))
              return null;
          return sectionItem.Value;
      }

      /// <summary>
      /// Returns a new collection of item names in dictionary order, or an empty one for an unknown
      /// section, never null.
      /// </summary>
      public Collection<string> GetSectionItems(string sectionName)
      {
          Collection<string> items = new Collection<string>();
          Section sec;
          if (!m_Sections.TryGetValue(sectionName, out sec))
              return items;
          Dictionary<string, IniFile.SectionItem>.KeyCollection keys = sec.Keys;
          foreach (string key in keys)
          {
              items.Add(key);
          }
          return items;
      }
    }
    /// <summary>
    /// Plain settable data record with no behaviour.
    /// </summary>
    public class BsChainInfo
    {
        #region Public Properties

        public string Use { get; set; }

        public string Description { get; set; }

        public string OptKind { get; set; }

        public string ExpKind { get; set; }

        public string Chain { get; set; }
        #endregion
    }
    public class BsCommodInfo
    {
        #region Public Properties

        public string Symbol { get; set; }

        public string Name { get; set; }

        public string TypeName { get; set; }

        public string OldTypeName { get; set; }

        /// <summary>
        /// Read-only reference to a dictionary created with the object; callers add and remove
        /// entries through it directly.
        /// </summary>
        public Dictionary<string, List<BsChainInfo>> ChainInfoDic { get { return m_ChainInfoDic; } }
        #endregion Public Properties

        #region Private Fields

        private Dictionary<string, List<BsChainInfo>> m_ChainInfoDic = new Dictionary<string, List<BsChainInfo>>();
        #endregion Private Fields
    }
}

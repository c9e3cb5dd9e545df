/*
 * Picks a line parser for a data file from an optional XML definition and forwards reading and
 * parsing calls to it. Without a definition, the data file is read as CSV. With one, the root's
 * filetype attribute chooses TAS (the default) or CSV, and its itemtype attribute lists the
 * accepted item types. If the definition cannot be read, has the wrong root, or names another file
 * type, no parser is created and ReadLine and ParseLine return null.
 */
namespace Lanralin
{
    using System;
    using System.Collections.Generic;
    using System.Xml;

    public class AceFileParser : IAceLineParser
    {
        public AceFileParser(string def_file, string dat_file)
        {
            string fileTypeString = def_file == null ? "CSV" : "TAS";
            m_DataFile = dat_file;
            XmlElement root = null;
            if (def_file != null)
            {
                XmlDocument doc = FensaVio.Misc.ReadFromFile(def_file, false);
                if (doc == null)
                {
                    AceLogger.WriteError("OuterFields: failed to read XML from {0}", def_file);
                    return;
                }
                root = doc.DocumentElement;
                // The root element must be named "file"; otherwise construction ends here with no
                // parser.
                if ((root == null) || (root.Name != "file"))
                {
                    return;
                }
                fileTypeString = root.GetAttribute("filetype");
                if (string.IsNullOrEmpty(fileTypeString))
                    fileTypeString = "TAS";

                SetItemTypes(root.GetAttribute("itemtype"));
            }
            if (fileTypeString == "TAS")
            {
                // When no data file is given, the definition's path with a .tas extension is used;
                // the CSV branch does the same with .csv.
                if (m_DataFile == null)
                    m_DataFile = System.IO.Path.ChangeExtension(def_file, "tas");
                m_LineParser = new TASLineParser(root, m_DataFile);
                return;
            }
            else if (fileTypeString == "CSV")
            {
                if (m_DataFile == null)
                    m_DataFile = System.IO.Path.ChangeExtension(def_file, "csv");
                m_LineParser = new CSVLineParser(root, m_DataFile);
                return;
            }
        }

        void SetItemTypes(string s)
        {
            if (string.IsNullOrEmpty(s))
                return;
            string[] sarr = s.Split(',');
            foreach (var v in sarr)
            {
                // Entries are stored lowercased and trimmed, so IsItemType matches only a type
                // passed in that form.
                m_ItemTypes.Add(v.ToLower().Trim());
            }
        }

        public string DataFile => m_DataFile;

        IAceLineParser LineParser => m_LineParser;

        public Dictionary<string, object> ParseLine(string line, out string keysymb)
        {
            keysymb = string.Empty;
            if (m_LineParser == null)
                return null;
            return m_LineParser.ParseLine(line, out keysymb);
        }

        public string ReadLine()
        {
            return m_LineParser == null ? null : m_LineParser.ReadLine();
        }

        public bool IsItemType(string type)
        {
            // An empty set, as when the itemtype attribute is missing, accepts every type.
            if (m_ItemTypes.Count == 0)
                return true;
            return m_ItemTypes.Contains(type);
        }

        private IAceLineParser m_LineParser;
        private string m_DataFile = string.Empty;
        HashSet<string> m_ItemTypes = new HashSet<string>();
    }
}

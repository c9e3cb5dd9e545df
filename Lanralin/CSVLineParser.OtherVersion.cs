/*
 * Reads a CSV data file one line at a time, using its first line as the column names. The
 * constructor opens the file and parses the header; on a bad header or an exception, the reader is
 * set to null. After that, ReadLine and ParseLine both return null. ReadLine returns raw lines
 * from the open file, and ParseLine turns one line into a column-name-to-value dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting.Contexts;
using System.Text.RegularExpressions;
using System.Xml;

namespace Lanralin
{
    class CSVLineParser : IAceLineParser
    {
        StreamReader m_Reader;
        string m_DataFile;
        List<string> m_Header = new List<string>();
        /// <summary>
        /// Each match is one field, optionally led by a comma: either a quoted value that may
        /// contain doubled quotes, or a run of non-comma characters.
        /// </summary>
        Regex csvSplit = new Regex("(?:^|,)(\"(?:[^\"]+|\"\")*\"|[^,]*)", RegexOptions.Compiled);

        internal CSVLineParser(XmlElement def_root, string dat_file)
        {
            try
            {
                m_Reader = new StreamReader(dat_file);
                string line = m_Reader.ReadLine();
                m_DataFile = dat_file;
                // The header must be non-empty and have at least two comma-separated columns.
                if (!ParseFirstLine(line))
                {
                    m_Reader.Close();
                    AceLogger.WriteError("OuterFields CSVLineParser: invalid CSV format in {0}", dat_file);
                    m_Reader = null;
                }
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex);
                m_Reader = null;
            }
        }

        bool ParseFirstLine(string line)
        {
            if (string.IsNullOrEmpty(line)) return false;

            // Header names are split on plain commas, so quoting is not honoured in the header
            // line.
            string[] keys = line.Split(',');
            if (keys.Length < 2) return false;

            m_Header = new List<string>(keys.Length);
            foreach (string key in keys) m_Header.Add(key.Trim());

            return true;
        }

        public Dictionary<string, object> ParseLine(string line, out string keysymb)
        {
            keysymb = string.Empty;
            if (string.IsNullOrEmpty(line)) return null;
            if (m_Reader == null || m_Header == null) return null;
            Dictionary<string, object> rtn = new Dictionary<string, object>();

            MatchCollection mc = csvSplit.Matches(line);
            List<string> values = new List<string>();
            foreach (Match m in mc)
            {
                // A match such as `,"x,y"` is trimmed of its leading comma and surrounding quotes
                // to give `x,y`; doubled quotes inside become single ones.
                string v = m.Value;
                v = v.Trim();
                v = v.TrimStart(',');
                v = v.Trim('"');
                v = v.Replace("\"\"", "\"");
                values.Add(v);
            }
            // More values than header columns rejects the line; fewer is accepted, and the missing
            // columns are simply absent from the result.
            if (values.Count > m_Header.Count)
            {
                AceLogger.WriteError("OuterFields CSVLineParser: In {3}. ParseLine {0} count mismatch. {1}->{2}",
                    line, values.Count, m_Header.Count, m_DataFile);
                return null;
            }

            // keysymb is the name of the first header column, not the value found in it.
            keysymb = m_Header[0];
            int cnt = Math.Min(m_Header.Count, values.Count);
            for (int i = 0; i < cnt; i++)
                rtn[m_Header[i]] = values[i];

            return rtn;
        }

        public string ReadLine()
        {
            if (m_Reader == null || m_Header == null)
                return null; 
            try
            {
                // A read exception is swallowed and reported as null, the same as end of file.
                string line = m_Reader.ReadLine();
                return line;
            }
            catch
            {
            }
            return null;
        }
    }
}

/*
 * Reads a CSV data file and turns each data line into a dictionary keyed by the header columns.
 * The constructor opens the file and consumes the first line as the header, so later ReadLine
 * calls start at the first data row. ParseLine works on whatever line the caller passes in. If the
 * file cannot be opened or the header is invalid, the reader stays null and both public methods
 * return null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

namespace Lanralin
{
    class CSVLineParser : IAceLineParser
    {
        internal CSVLineParser(XmlElement def_root, string dat_file)
        {
            try
            {
                m_Reader = new StreamReader(dat_file);
                string line = m_Reader.ReadLine();
                m_DataFile = dat_file;
                if (!ParseFirstLine(line))
                {
                    m_Reader.Close();
                    AceLogger.WriteError("OuterFields CSVLineParser: invalid CSV format in {0}", dat_file);
                    m_Reader = null;
                    return;
                }
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex);
                m_Reader = null;
                return;
            }
        }

        private bool ParseFirstLine(string line)
        {
            if (string.IsNullOrEmpty(line))
                return false;
            // The header is split on plain commas, with no quote handling, and needs at least two
            // columns.
            string[] split = line.Split(',');
            if (split.Length < 2)
                return false;
            m_Header = new List<string>(split.Length);
            foreach (var v in split)
            {
                m_Header.Add(v.Trim());
            }
            return true;
        }

        public Dictionary<string, object> ParseLine(string line, out string keysymb)
        {
            keysymb = string.Empty;
            if (string.IsNullOrEmpty(line))
                return null;
            if (m_Reader == null || m_Header == null)
                return null;

            Dictionary<string, object> ret = new Dictionary<string, object>();
            MatchCollection matches = csvSplit.Matches(line);
            List<string> matchList = new List<string>();
            foreach (Match match in matches)
            {
                string value = match.Value.Trim();
                value = value.TrimStart(',');
                value = value.Trim('"');
                value = value.Replace("\"\"", "\"");
                matchList.Add(value);
            }
            // Extra values reject the line. A short line is accepted, and its missing columns are
            // simply absent from the result.
            if (matchList.Count > m_Header.Count)
            {
                AceLogger.WriteError("OuterFields CSVLineParser: In {3}. ParseLine {0} count mismatch. {1}->{2}", line, matchList.Count, m_Header.Count, m_DataFile);
                return null;
            }
            // The first header column is always reported as the key symbol.
            keysymb = m_Header[0];
            int size = Math.Min(m_Header.Count, matchList.Count);
            for (int i = 0; i < size; ++i)
            {
                ret[m_Header[i]] = matchList[i];
            }
            return ret;
        }

        public string ReadLine()
        {
            if (m_Reader == null || m_Header == null)
                return null;
            try
            {
                // Read errors are swallowed and reported as null, the same value that marks end of
                // file.
                return m_Reader.ReadLine();
            }
            catch
            {
            }
            return null;
        }

        private StreamReader m_Reader;
        private string m_DataFile;
        private List<string> m_Header = new List<string>();
        private Regex csvSplit = new Regex("(?:^|,)(\"(?:[^\"]+|\"\")*\"|[^,]*)", RegexOptions.Compiled);

    }
}

using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Solvelin.Ace
{
    /// <summary>
    /// Reads the lines of a CSV text (the account files, the Yahoo quotes): fields split by
    /// commas, a quoted field may hold commas, line breaks and doubled quotes.
    /// </summary>
    public class CSVReader
    {
        private List<List<string>> m_Lines = new List<List<string>>();
        private int m_Next;

        public CSVReader(Stream stream) : this(stream, Encoding.UTF8)
        {
        }

        public CSVReader(Stream stream, Encoding encoding)
        {
            string text = new StreamReader(stream, encoding).ReadToEnd();
            List<string> line = new List<string>();
            StringBuilder field = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    if (c != '"')
                        field.Append(c);
                    else if (i + 1 < text.Length && text[i + 1] == '"')
                        field.Append(text[++i]);
                    else
                        quoted = false;
                }
                else if (c == '"')
                    quoted = true;
                else if (c == ',')
                {
                    line.Add(field.ToString());
                    field.Clear();
                }
                else if (c == '\r' || c == '\n')
                {
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                        i++;
                    line.Add(field.ToString());
                    field.Clear();
                    m_Lines.Add(line);
                    line = new List<string>();
                }
                else
                    field.Append(c);
            }
            // The text after the last line break is a line unless it is empty.
            if (field.Length > 0 || line.Count > 0)
            {
                line.Add(field.ToString());
                m_Lines.Add(line);
            }
        }

        public int GetLineCount()
        {
            return m_Lines.Count;
        }

        /// <summary>
        /// The fields of the next line; null after the last.
        /// </summary>
        public List<string> GetCSVLine()
        {
            return m_Next < m_Lines.Count ? m_Lines[m_Next++] : null;
        }
    }
}

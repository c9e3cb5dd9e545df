/*
 * Reads a pair of text files: an FLD file that lists field IDs with their types, and a VAL file
 * whose lines hold a numeric item code followed by comma-separated values. Construction checks
 * that both files exist and loads the FLD definitions into an ordered list whose first entry
 * stands for the code column, so the n-th value on a VAL line belongs to the n-th loaded
 * definition. ReadToValues turns each VAL line into typed values keyed by code and field ID, and
 * SaveToCsv writes the same lines as CSV. Both file kinds go through one line parser,
 * ParseValLine.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Lanralin;
using System.Text.RegularExpressions;
using System.Threading;

namespace Solvelin.Ace.Daily
{
    public class FldValReader
    {
        /// <summary>
        /// Pairs an FLD field ID with the CLR type that its values are converted to.
        /// </summary>
        public struct FieldInfo
        {
            public FieldInfo(int id, Type t) 
            {
                this.ID = id;
                this.Type = t;
            }

            public int ID;
            public Type Type;
        }

        /// <summary>
        /// Member names must match the type word in the FLD line exactly, since Enum.Parse is
        /// called case-sensitively; a numeric type word is accepted too, so "2" means Long.
        /// </summary>
        private enum M2KFieldType { Void, Bool, Long, Double, String, Date, Error, Object, Time };

        private static string m_ValFileExtension = ".val";
        private static string m_FldFileExtension = ".fld";

        /// <summary>
        /// After loading, entry 0 is the (0, int) placeholder for the item code column. Later
        /// entries follow FLD order but come only from lines that loaded, so a Void or rejected FLD
        /// line moves every later VAL column onto the next definition.
        /// </summary>
        List<FieldInfo> m_Fields;
        string m_FldFile;
        string m_ValFile;
        Encoding m_Encoding;

        public FldValReader(string valFileName, Encoding encoding = null)
        {
            m_Encoding = encoding ?? new HebEncoding();
            m_ValFile = valFileName;
            // If the name does not end in .val (in any case), the FLD path stays equal to the VAL
            // path.
            m_FldFile = Regex.Replace(valFileName, "\\.val$", ".fld", RegexOptions.IgnoreCase);
            // Init throws AceException when either file is missing, so a reader that constructs
            // has its field list loaded.
            Init();
        }

        public FldValReader(string valFileName, string fldFileName, Encoding encoding = null)
        {
            m_Encoding = encoding ?? new HebEncoding();
            m_ValFile = valFileName;
            m_FldFile = fldFileName;
            Init();
        }

        public static string FldFileExtension
        {
            get
            {
                return m_FldFileExtension;
            }
        }

        public static string ValFileExtension
        {
            get
            {
                return m_ValFileExtension;
            }
        }

        public static bool IsFldFile(string fileName)
        {
            fileName = fileName.ToLower();
            if (Path.GetExtension(fileName) == m_FldFileExtension)
            {
                return true;
            }
            return false;
        }

        public static bool IsValFile(string fileName)
        {
            fileName = fileName.ToLower();
            if (Path.GetExtension(fileName) == m_ValFileExtension)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// After Clear every VAL line is rejected, because any parsed line has more values than the
        /// empty field list.
        /// </summary>
        public void Clear()
        {
            m_Fields.Clear();
        }

        /// <summary>
        /// Each value at position idx is converted to the type of m_Fields[idx]. GetLineValues has
        /// already made sure there are no more values than definitions, so the index stays in
        /// range, and a short line leaves its trailing fields unset. Example: FLD fields 102 String
        /// and 3821 Long with the line "5001, "abc", 42" store "abc" under ("5001","102") and 42L
        /// under ("5001","3821").
        /// </summary>
        public ItemFieldValues ReadToValues()
        {
            string[] lines = ReadValFile();
            ItemFieldValues values = new ItemFieldValues();

            foreach (string line in lines)
            {
                List<string> fields = GetLineValues(line);
                if (fields != null)
                {
                    string seccode = fields[0];
                    for (int idx = 1; idx < fields.Count; idx++)
                    {
                        string valueStr = fields[idx];
                        int fieldId = m_Fields[idx].ID;
                        Type fieldType = m_Fields[idx].Type;
                        object converted = null;
                        try
                        {
                            if (fieldType == typeof(string))
                            {
                                converted = valueStr;
                            }
                            else
                            {
                                // Convert.ChangeType parses with the current culture; an empty
                                // value for a non-string field throws here and is stored as null
                                // after logging.
                                converted = Convert.ChangeType(valueStr, fieldType);
                            }
                        }
                        catch (Exception e)
                        {
                            AceLogger.WriteException(e, string.Format("Failed to convert '{0}' (specified in '{1}') to '{2}'", fields, m_ValFile, fieldType));
                            converted = null;
                        }
                        values[seccode, fieldId.ToString()] = converted;
                    }
                }
            }
            return values;
        }

        /// <summary>
        /// this is a support for data export - not real user functionality
        /// </summary>
        public void SaveToCsv(string csvFile)
        {
            // The header row is "seccode" followed by every loaded field ID, while each data row
            // has only as many columns as its line has values.
            string[] lines = ReadValFile();
            StreamWriter sw = new StreamWriter(csvFile, false, Encoding.UTF8);
            StringBuilder fieldStrBuilder = new StringBuilder();
            for (int i = 0; i < m_Fields.Count; i++)
            {
                if (i == 0) { fieldStrBuilder.Append("seccode");}
                else
                {
                    fieldStrBuilder.Append(m_Fields[i].ID);
                }
                if (i < m_Fields.Count - 1)
                {
                    fieldStrBuilder.Append(',');
                }
            }

            sw.WriteLine(fieldStrBuilder);

            foreach (string line in lines)
            {
                List<string> fields = GetLineValues(line);
                if (fields != null)
                {
                    fieldStrBuilder = new StringBuilder();
                    for (int idx = 0; idx < fields.Count; idx++)
                    {
                        string val = fields[idx];
                        Type fieldType = m_Fields[idx].Type;
                        // Non-empty string values lose one outer quote on each side, get their
                        // inner quotes doubled as CSV requires, and have each literal
                        // backslash-r-backslash-n text replaced by ". " before being quoted; other
                        // values, including the code, are written as parsed.
                        if (!string.IsNullOrEmpty(val) && fieldType == typeof(string))
                        {
                            val = Regex.Replace(val, "^\\\"", "");
                            val = Regex.Replace(val, "\\\"$", "");
                            val = val.Replace("\"", "\"\"");
                            val = val.Replace("\\r\\n", ". ");

                            fieldStrBuilder.Append('\"');
                            fieldStrBuilder.Append(val);
                            fieldStrBuilder.Append('\"');
                        }
                        else
                        {
                            fieldStrBuilder.Append(val);
                        }
                        if (idx < fields.Count -1)
                        {
                            fieldStrBuilder.Append(',');
                        }
                    }
                    sw.WriteLine(fieldStrBuilder.ToString());
                }
            }
            sw.Close();
        }

        /// <summary>
        /// Builds m_Fields from an FLD file, retrying the open once after 30 seconds on
        /// IOException; a second failure propagates to the caller.
        /// </summary>
        internal void LoadFields(string fldFileName)
        {
            StreamReader reader;
            try
            {
                reader = new StreamReader(fldFileName, m_Encoding);
            }
            catch (IOException)
            {
                Thread.Sleep(30000);
                reader = new StreamReader(fldFileName, m_Encoding);
            }
            m_Fields = new List<FieldInfo>();
            m_Fields.Add(new FieldInfo(0, typeof(int)));
            while (!reader.EndOfStream)
            {
                // 102 string 22 0 0 0 ે املاک	6	0	0	0	0	0	\'01\' 
                //3821 Long 10 0 0 0        ‮ מספר מוסד	8	0	0	^
                //0         יישוב\\ city		20	0	0	0	"לא ידוע"	0	0	0	
                StringBuilder fldLineStrBuilder = new StringBuilder();
                // Joins physical lines into one logical line. A trimmed line ending in a backslash
                // loses it and the next line is appended, a line without one ends the logical
                // line, and a line starting with '#' ends it without being added.
                while (!reader.EndOfStream)
                {
                    string physLine = reader.ReadLine().Trim();
                    if (physLine.Trim().StartsWith("#"))
                    {
                        break;
                    }
                    if (Regex.IsMatch(physLine, "\\\\s*$"))
                    {
                        fldLineStrBuilder.Append(Regex.Replace(physLine, "\\\\s*$", ""));
                    }
                    else
                    {
                        fldLineStrBuilder.Append(physLine);
                        break;
                    }
                }
                string line = fldLineStrBuilder.ToString().Trim();
                if (string.IsNullOrEmpty(line) || line.StartsWith("#"))
                {
                    continue;
                }

                int fieldNo = 0;
                Type t = FieldFromLine(line, ref fieldNo);
                if (fieldNo != 0 && t != null)
                {
                    m_Fields.Add(new FieldInfo(fieldNo, t));
                }
            }
            reader.Close();
        }

        private void Init()
        {
            if (!File.Exists(m_FldFile))
            {
                throw new AceException("Failed to read Val file - no such FLD file: {0}", m_FldFile);
            }
            if (!File.Exists(m_ValFile))
            {
                throw new AceException("Failed to read Val file - no such Val file: {0}", m_ValFile);
            }
            LoadFields(m_FldFile);
        }

        /// <summary>
        /// Parses an FLD line with the VAL line parser: value 0 is the field ID and value 3 is the
        /// type word. Errors are logged and give null, except that an ID too large for int throws
        /// OverflowException out of int.Parse.
        /// </summary>
        private Type FieldFromLine(string line, ref int fieldId)
        {
            if (string.IsNullOrEmpty(line))
            {
                return null;
            }
            List<string> fields = ParseValLine(line);
            if (fields == null)
            {
                AceLogger.WriteError("Bad {0} - cannot process line. ", m_FldFile);
                return null;
            }

            // A line with exactly three values passes this check, then fails at fields[3] inside
            // the try, so it is logged there and dropped.
            if (fields.Count < 3)
            {
                AceLogger.WriteError("Bad {0} - must contain at least 3 fields. [{1}] ", m_FldFile, line);
                return null;
            }
            fieldId = int.Parse(fields[0]);
            if (fieldId == 0)
            {
                AceLogger.WriteError("Bad {0} - missing field ID ?[{1}] ", m_FldFile, line);
                return null;
            }
            try
            {
                M2KFieldType t = (M2KFieldType)Enum.Parse(typeof(M2KFieldType), fields[3].Trim());
                if (t == M2KFieldType.Void)
                {
                    return null;
                }
                return GetType(t);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e, string.Format("Bad FLD file {0} - line '{1}'", m_FldFile, line));
                return null;
            }
        }


        /// <summary>
        /// Tries the read three times and sleeps 30 seconds after each IOException, including the
        /// last, so it can wait 90 seconds; if every attempt fails it returns null.
        /// </summary>
        private string[] ReadValFile()
        {
            if (m_ValFile == null || m_Fields == null)
            {
                throw new AceException("Internal problem - bad usage of FldValReader");
            }

            string[] lines = null;

            for (int i = 0; i < 3; i++)
            {
                try
                {
                    lines = File.ReadAllLines(m_ValFile, m_Encoding);
                    break;
                }
                catch (IOException)
                {
                    Thread.Sleep(30000);
                }
            }
            return lines;
        }

        /// <summary>
        /// Skips blank, '#' and '//' lines. With fields 102 and 3821 loaded, m_Fields holds three
        /// entries, so a line with four values is rejected and logged while a line with two is
        /// accepted.
        /// </summary>
        private List<string> GetLineValues(string line)
        {
            string trLine = line.Trim();
            if (string.IsNullOrEmpty(trLine) || trLine.StartsWith("#") || trLine.StartsWith("//"))
            {
                return null;
            }

            List<string> fields = FldValReader.ParseValLine(trLine);
            if (fields == null)
            {
                return null;
            }
            if (fields.Count > m_Fields.Count)
            {
                AceLogger.WriteError("Bad Val {0} - line {1} -more fields then in FLD '{2}'.", m_ValFile, line, m_FldFile);
                return null;
            }
            return fields;
        }

        /// <summary>
        /// Splits a line into its leading number and the values after it; the number must be
        /// followed by a comma or by whitespace. The loop's ++i steps over the comma that
        /// ParseValField leaves at pos, so "5001,,x" gives "5001", "" and "x", and a trailing comma
        /// adds no empty value. Escaped quotes are unescaped, and any value with a character for
        /// which Hebrew.IsPhysicalHebrew is true goes through Hebrew.P2L.
        /// </summary>
        public static List<string> ParseValLine(string line)
        {
            List<string> values = new List<string>();

            Match m = Regex.Match(line, @"^(\d+)(\s*,|\s+)");
            if (!m.Success)
            {
                Logger.WriteWarning("Bad Val/FLD file line '{0}' - must start w/ field number", line);
                return null;
            }
            values.Add(m.Groups[1].Value);
            string value = m.Result("$'");
            int i = -1;
            while (++i < value.Length)
            {
                string val = ParseValField(value, ref i);
                val = val.Replace("\\'", "'");
                val = val.Replace("\\\"", "\"");

                if (IsPhysicalHebrew(val))
                {
                    val = Hebrew.P2L(val, false);
                }
                values.Add(val);
            }
            return values;
        }

        private static bool IsPhysicalHebrew(string s)
        {
            for (int i = 0; i < s.Length; i++)
            {
                if (Hebrew.IsPhysicalHebrew(s[i]))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads one value starting at pos and leaves pos on the comma after it, or at or past the
        /// end of the line. A value opened by '"' or '~' runs to its closing quote, with trailing
        /// spaces inside it trimmed; an unquoted value runs to the next comma, so it cannot contain
        /// one.
        /// </summary>
        private static string ParseValField(string line, ref int pos)
        {
            if (pos == line.Length)
            {
                return string.Empty;
            }

            // Skip over whitespaces
            for (; pos < line.Length && char.IsWhiteSpace(line[pos]); pos++) ;

            if (line[pos] == '"' || line[pos] == '~') 
            {
                char quote = line[pos++];
                int startPos, toPos;
                startPos = toPos = pos;

                pos = FindEndOfQuotedField(line, startPos, ref toPos, quote);
                string val = string.Empty;
                if (toPos > startPos)
                {
                    val = line.Substring(startPos, toPos - startPos).TrimEnd();
                }
                pos++; //skip over the quote character
                return val;
            }

            // Else, read until the next ","
            int start = pos;
            pos = line.IndexOf(',', start);
            if (pos == -1)
            {
                // Last value
                pos = line.Length;
                return line.Substring(start);
            }
            else if (start == pos)
            {
                // Empty value
                return string.Empty;
            }
            else
            {
                // Normal value with more values on the same line
                return line.Substring(start, pos - start).TrimEnd();
            }

        }

        /// <summary>
        /// Returns where the quoted value ends and sets to to its closing quote. A quote qualifies
        /// when it has no backslash before it and, for '"', no second '"' after it, and is followed
        /// by a comma after optional whitespace or is the line's last character. A candidate
        /// followed by other text only updates to, so "a"b", yields a"b, and a doubled "" stays
        /// doubled. If no quote qualifies, to stays at start and the value is empty.
        /// </summary>
        private static int FindEndOfQuotedField(string line, int start, ref int to, char quote)
        {
            int c;
            for (c = start; c < line.Length; c++)
            {
                if (line[c] == quote)
                {
                    if (c == line.Length - 1)
                    {
                        to = c;
                        break;
                    }
                    // Check that the quote is not quoted itself
                    if (line[c - 1] != '\\' && !(quote == '"' && line[c + 1] == '"'))
                    {
                        // Quote might be the last character in the value
                        to = c;
                        while (c < line.Length && char.IsWhiteSpace(line[c + 1]))
                            c++;
                        if (line[c + 1] == ',')
                        {
                            break;
                        }
                    }
                }
            }
            if (c > line.Length)
            {
                c = to = line.Length;
            }
            return c;
        }

        /// <summary>
        /// Maps the FLD type word to a CLR type: Date and Time both become DateTime, Error and
        /// String become string, and Object becomes object.
        /// </summary>
        private Type GetType(M2KFieldType type)
        {
            switch (type)
            {
                case M2KFieldType.Bool:
                    return typeof(bool);
                case M2KFieldType.Date:
                case M2KFieldType.Time:
                    return typeof(DateTime);
                case M2KFieldType.Double:
                    return typeof(double);
                case M2KFieldType.Error:
                    return typeof(string);
                case M2KFieldType.Long:
                    return typeof(long);
                case M2KFieldType.Object:
                    return typeof(object);
                case M2KFieldType.String:
                    return typeof(string);
                case M2KFieldType.Void:
                    return typeof(object);
                default:
                    return typeof(object);
            }
        }

    }

    /// <summary>
    /// when the keys are seccode, field number
    /// </summary>
    public class ItemFieldValues : PairDict<string, string, object>
    {
    }
}

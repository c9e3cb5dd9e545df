/*
 * Parses fixed-width text records whose layouts are described in an XML definition. Each
 * lines/line element becomes a TaseLine holding an id prefix and field definitions with start,
 * length, type, optional fixed value, multiplier and key flag. ParseLine tries the definitions in
 * document order and returns the first that matches. ReadLine hands out the data file's lines one
 * at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace Lanralin
{
    class TASLineParser : IAceLineParser
    {
        private struct FieldDef
        {
            internal FieldDef(string symbol, int start, int length, Type type, string format, string mult, string val)
            {
                Symbol = symbol;
                Start = start;
                Length = length;
                DataType = type;
                Format = format;
                // An empty or unparsable multiplier falls back to 1.0, so the scaling in Parse
                // leaves the value unchanged.
                if (string.IsNullOrEmpty(mult) || !double.TryParse(mult, out Mult))
                    Mult = 1.0;

                Value = val;
            }

            internal string Symbol;
            internal int Start;
            internal int Length;
            internal string Format;
            internal Type DataType;
            internal double Mult;
            internal string Value;
        }
        private class TaseLine
        {
            internal TaseLine(string id)
            {
                Id = id;
            }

            internal bool Load(XmlElement element)
            {
                XmlNodeList fieldList = element.SelectNodes("field");
                if (fieldList == null)
                    return false;
                foreach (XmlNode xn in fieldList)
                {
                    XmlElement xe = xn as XmlElement;
                    if (xe == null)
                        continue;
                    // A field with a non-numeric start or length throws here. It is logged and
                    // skipped, and the remaining fields still load.
                    try
                    {
                        string symb = xe.GetAttribute("name");
                        if (string.IsNullOrEmpty(symb))
                            continue;
                        int start = int.Parse(xe.GetAttribute("start"));
                        int length = int.Parse(xe.GetAttribute("length"));
                        string val = xe.GetAttribute("value");

                        string typeStr = xe.GetAttribute("type");
                        string mult = xe.GetAttribute("mult");
                        string format = string.Empty;

                        string isKey = xe.GetAttribute("iskey");
                        if (!string.IsNullOrEmpty(isKey))
                        {
                            bool key = false;
                            // When several fields are flagged as keys, the last one wins. A flag
                            // that is not a valid boolean is ignored.
                            if (bool.TryParse(isKey, out key))
                            {
                                if (key)
                                    KeySymbol = symb;
                            }
                        }

                        // Everything after the first colon becomes the format. A type name without
                        // a dot gets the System namespace, and lookup ignores case, so "double"
                        // resolves to System.Double. An unknown name yields a null type rather
                        // than an exception.
                        int colon = typeStr.IndexOf(':');
                        if (colon >= 0)
                        {
                            format = typeStr.Substring(colon + 1).Trim();
                            typeStr = typeStr.Substring(0, colon).Trim();
                        }
                        if (!typeStr.Contains('.'))
                            typeStr = "System." + typeStr;
                        Type type = Type.GetType(typeStr, false, true);

                        FieldDef fieldDef = new FieldDef(symb, start, length, type, format, mult, val);
                        // A repeated field name replaces the earlier definition.
                        FieldsMap[symb] = fieldDef;
                    }
                    catch (Exception exception)
                    {
                        AceLogger.WriteException(exception);
                    }
                }
                return true;
            }

            internal Dictionary<string, object> Parse(string input)
            {
                Dictionary<string, object> ret = new Dictionary<string, object>();
                foreach (string key in FieldsMap.Keys)
                {
                    FieldDef field = FieldsMap[key];
                    // A line too short for a field is logged, and the fields gathered so far are
                    // returned instead of null. ParseLine therefore accepts it and does not try
                    // another definition.
                    if (input.Length < (field.Start + field.Length))
                    {
                        AceLogger.WriteError("OuterFields: Invalid tase line {0} for field {1}", input, key);
                        return ret;
                    }

                    string valStr = input.Substring(field.Start, field.Length);
                    // A field with a fixed value acts as a discriminator. A mismatch returns null,
                    // and ParseLine moves on to the next definition with a matching id prefix.
                    if (!string.IsNullOrEmpty(field.Value) && (valStr != field.Value))
                        return null;
                    object val = FensaVio.Misc.ConvertToType(field.DataType, field.Format, valStr);
                    // Only double fields are scaled; a mult of 0.01 turns a parsed 1234 into
                    // 12.34.
                    if (field.DataType == typeof(double))
                        val = (double)val * field.Mult;
                    ret[field.Symbol] = val;
                }
                return ret;
            }

            internal string Id;
            Dictionary<string, FieldDef> FieldsMap = new Dictionary<string, FieldDef>();
            internal string KeySymbol = string.Empty;
        }

        internal TASLineParser(XmlElement def_root, string dat_file)
        {
            try
            {
                // Any exception, for example the data file failing to open, leaves the reader null
                // so ReadLine returns null. Definitions already loaded stay in the list.
                XmlNodeList lineList = def_root.SelectNodes("lines/line");
                foreach (var v in lineList)
                {
                    XmlElement lineElement = v as XmlElement;
                    if (lineElement == null)
                        continue;
                    string id = lineElement.GetAttribute("id");
                    if (string.IsNullOrEmpty(id))
                        continue;
                    TaseLine tl = new TaseLine(id);
                    if (tl.Load(lineElement))
                        m_Lines.Add(tl);
                }
                m_Reader = new StreamReader(dat_file);
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex);
                m_Reader = null;
                return;
            }
        }

        public Dictionary<string, object> ParseLine(string line, out string keysymb)
        {
            keysymb = string.Empty;
            foreach (TaseLine tl in m_Lines)
            {
                // A prefix match whose Parse returns null falls through to the next definition.
                if (line.StartsWith(tl.Id))
                {
                    Dictionary<string, object> ret = tl.Parse(line);
                    if (ret == null)
                        continue;
                    keysymb = tl.KeySymbol;
                    return ret;
                }
            }
            return null;
        }

        public string ReadLine()
        {
            if (m_Reader == null)
                return null;
            try
            {
                // Read errors are swallowed and reported as null, the same as end of file.
                return m_Reader.ReadLine();
            }
            catch
            {
            }
            return null;
        }

        private StreamReader m_Reader;
        List<TaseLine> m_Lines = new List<TaseLine>();
    }
}

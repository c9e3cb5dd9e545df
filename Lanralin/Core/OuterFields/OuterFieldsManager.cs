/*
 * Builds and refreshes the set of outer fields the provider serves. Initialize reads field
 * definitions from the definitions file into a fresh dictionary. It then fills values from XML
 * data files in the fields folder and, after the first run, from CSV files named by each field's
 * Source, and finally swaps that dictionary in as the one lookups read. The last write time of
 * every file read is recorded, so IsFilesChanged can tell the provider's polling thread when to
 * call Initialize again. Definitions are keyed by lowercased symbol.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;
using System.Collections.Concurrent;
using System.IO;

using Lanralin;
using Lanralin.Core;
using FensaVio;

namespace Lanralin.Core.OuterFields
{
    class OuterFieldsManager
    {
        private OuterFieldsProvider     m_Provider;
        private string                  m_OuterFieldsFileName = "OuterFields.ace";
        private string                  m_TaseFolder = string.Empty;
        private string                  m_CSVFolder = string.Empty;

        /// <summary>
        /// Dictionary being built by the current Initialize call; definitions and values go here
        /// first.
        /// </summary>
        private Dictionary<string, OField>  m_TempFieldsDictionary = new Dictionary<string, OField>();
        /// <summary>
        /// Dictionary that GetOField and GetAllFields read. It is replaced whole by the temp
        /// dictionary at the end of Initialize, so readers keep seeing the previous set until
        /// loading finishes.
        /// </summary>
        private Dictionary<string, OField>  m_WorkingFieldsDictionary = new Dictionary<string, OField>();
        /// <summary>
        /// Last write time of every definitions and data file read, keyed case-insensitively by
        /// path; IsFilesChanged compares against these.
        /// </summary>
        private ConcurrentDictionary<string, DateTime> m_AllFilesDates = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// True until the first Initialize completes; that first call skips the CSV load.
        /// </summary>
        private bool m_FirstRun = true;

        /// <summary>
        /// Folder settings come from the app config, with defaults. Relative paths are resolved
        /// under the run directory, and the definitions file is looked for inside the fields
        /// folder.
        /// </summary>
        internal OuterFieldsManager(OuterFieldsProvider provider)
        {
            m_Provider = provider;

            m_TaseFolder = FensaVio.Misc.GetAppConfigString(OuterFieldsProvider.AppConfigSectionName, "FieldsDir", "OuterFields");
            if (!Path.IsPathRooted(m_TaseFolder))
                m_TaseFolder = Path.Combine(AceFile.Instance.RunDir, m_TaseFolder);

            m_CSVFolder = FensaVio.Misc.GetAppConfigString(OuterFieldsProvider.AppConfigSectionName, "CsvDir", @"DailyData\Csv");
            if (!Path.IsPathRooted(m_CSVFolder))
                m_CSVFolder = Path.Combine(AceFile.Instance.RunDir, m_CSVFolder);

            m_OuterFieldsFileName = Path.Combine(m_TaseFolder, m_OuterFieldsFileName);
        }

        /// <summary>
        /// Reports true as soon as one recorded file's current write time differs from the stored
        /// one. A file deleted since loading reads as DateTime.MinValue and so counts as changed,
        /// while a file missing at load and still missing does not.
        /// </summary>
        internal bool IsFilesChanged()
        {
            foreach(var fname in m_AllFilesDates.Keys)
            {
                var oldDate = m_AllFilesDates[fname];
                var newDate = GetLastWrite(fname);
                if (oldDate != newDate)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// MinValue stands for a missing file, so missing files can be recorded and compared like
        /// any other.
        /// </summary>
        private DateTime GetLastWrite(string fname)
        {
            if (!File.Exists(fname))
                return DateTime.MinValue;

            var fi = new FileInfo(fname);
            return fi.LastWriteTime;
        }

        /// <summary>
        /// Reads each *.xml file in the fields folder line by line. Every parsed line gives a
        /// column map plus the name of its key column. Each column that names a defined field
        /// stores its value under the string form of the key column's value, so one line sets one
        /// item's value for several fields.
        /// </summary>
        internal void LoadTaseFields()
        {
            if (!Directory.Exists(m_TaseFolder))
            {
                Logger.WriteWarning("OuterFields: directory {0} doesn't exist", m_TaseFolder);
                return;
            }

            Logger.WriteVerbose("Loading Tase fields");

            var files = Directory.GetFiles(m_TaseFolder, "*.xml");
            foreach (var fname in files)
            {
                // Reset for each file, so an undefined column is logged once per file it appears
                // in.
                var notFoundFields = new HashSet<string>();

                var parser = new AceFileParser(fname, null);
                var line = parser.ReadLine();
                while (line != null)
                {
                    string keyField;
                    var vals = parser.ParseLine(line, out keyField);
                    if (vals != null && string.IsNullOrEmpty(keyField) == false)
                    {
                        foreach (var key in vals.Keys)
                        {
                            OField fi = null;
                            // Column names are lowercased to match the dictionary keys made from
                            // field symbols.
                            if (m_TempFieldsDictionary.TryGetValue(key.ToLower(), out fi))
                            {
                                var obj = vals[keyField];

                                // A line whose key column has no value is logged, and its values
                                // are not stored.
                                if (obj == null)
                                {
                                    AceLogger.WriteError("OuterFields TAS {0}: fieldmap[{1}] is null", fname, keyField);
                                }
                                else
                                {
                                    fi.AddValue(obj.ToString(), vals[key]);
                                }

                            }
                            else if (notFoundFields.Contains(key) == false)
                            {
                                AceLogger.WriteError("OuterFields TAS field {0} not defined", key);
                                notFoundFields.Add(key);
                            }

                        }
                    }

                    line = parser.ReadLine();
                }

                // The parser's DataFile path, not the scanned file name, is the one recorded for
                // change checks.
                if (string.IsNullOrEmpty(parser.DataFile) == false)
                    m_AllFilesDates[parser.DataFile] = GetLastWrite(parser.DataFile);
            }

            Logger.WriteVerbose("Finished loading Tase fields values");
        }

        /// <summary>
        /// Loads values for fields whose Source names an existing file in the CSV folder. Those
        /// files are gathered into a set, so a file shared by several fields is parsed only once.
        /// </summary>
        internal void LoadCSVFields(HashSet<string> ignoredFields)
        {
            if (!Directory.Exists(m_CSVFolder))
            {
                AceLogger.WriteError("OuterFields: directory {0} doesn't exist", m_CSVFolder);
                return;
            }

            Logger.WriteVerbose("Loading CSV fields");

            // This adds to the caller's set; the set built by LoadOuterFields compares
            // case-insensitively.
            ignoredFields.Add("seccode");

            var files = new HashSet<string>();
            // CSV columns are matched first by lowercased name against field symbols, then by
            // exact name against InternalId.
            var fieldsBySymbol = new Dictionary<string, OField>();
            var fieldsByInternalId = new Dictionary<string, OField>();
            foreach (var fi in m_TempFieldsDictionary.Values)
            {
                var fname = fi.Field.Source;
                if (string.IsNullOrEmpty(fname))
                    continue;

                fname = Path.Combine(m_CSVFolder, fname);
                if(File.Exists(fname) == false)
                    continue;

                files.Add(fname);
                if (fieldsBySymbol.ContainsKey(fi.Field.Symbol))
                    AceLogger.WriteError("OuterFields: CSV field {0} in {1} already exists in {2}", fi.Field.Symbol, fi.Field.Source, fieldsBySymbol[fi.Field.Symbol].Field.Symbol);
                fieldsBySymbol[fi.Field.Symbol] = fi;

                if (string.IsNullOrEmpty(fi.Field.InternalId) == false)
                {
                    if (fieldsByInternalId.ContainsKey(fi.Field.InternalId))
                        AceLogger.WriteError("OuterFields: CSV InternalId {0} with Symbol {1} already defined with {2}", fi.Field.InternalId, fi.Field.Symbol, fieldsByInternalId[fi.Field.InternalId].Field.Symbol);
                    fieldsByInternalId[fi.Field.InternalId] = fi;
                }
            }

            // Unmatched (column, file) pairs are collected in a set and logged once each, after
            // all files are read.
            var fieldsNotImported = new HashSet<Tuple<string, string>>();

            foreach (var fname in files)
            {
                var parser = new AceFileParser(null, fname);
                var line = parser.ReadLine();
                while (line != null)
                {
                    string keyField;
                    var vals = parser.ParseLine(line, out keyField);
                    if (vals != null && string.IsNullOrEmpty(keyField) == false)
                    {
                        foreach (var key in vals.Keys)
                        {
                            OField fi = null;
                            fieldsBySymbol.TryGetValue(key.ToLower(), out fi);
                            if (fi == null)
                                fieldsByInternalId.TryGetValue(key, out fi);

                            if (fi != null)
                            {
                                // Only string values are stored. They are trimmed, converted to
                                // the field's DataType, and filed under the key column's string
                                // value.
                                var val = vals[key] as string;
                                if (val != null) 
                                {
                                    val = val.Trim();
                                    object objVal = FensaVio.Misc.ConvertToType(fi.Field.DataType, null, val);
                                    fi.AddValue(vals[keyField] as string, objVal);
                                }
                            }
                            else if(ignoredFields.Contains(key) == false)
                            {
                                fieldsNotImported.Add(new Tuple<string,string>(key, fname));
                            }                           
                        }
                    }

                    line = parser.ReadLine();
                }

                // Recorded per CSV path so that edits to it trigger a reload.
                m_AllFilesDates[fname] = GetLastWrite(fname);
            }

            foreach(var f in fieldsNotImported)
                Logger.WriteWarning("OuterFields: CSV Field with id {0} from {1} is not defined", f.Item1, f.Item2);

            Logger.WriteVerbose("Finished loading CSV fields values");
        }

        /// <summary>
        /// Order matters: definitions must exist before the data loads can find them, and the
        /// working dictionary is swapped only after all loads. The first call loads no CSV values.
        /// The provider's polling thread calls Initialize again about 3 seconds after start, and
        /// that call loads CSV values and notifies listeners.
        /// </summary>
        internal bool Initialize()
        {
            // A new dictionary, not a cleared one, so the working dictionary still being read is
            // left intact.
            m_TempFieldsDictionary = new Dictionary<string, OField>();
            m_AllFilesDates.Clear();

            HashSet<string> ignoredCSVFields;
            LoadOuterFields(out ignoredCSVFields);
            // Recorded so that edits to the definitions file also trigger a reload.
            m_AllFilesDates[m_OuterFieldsFileName] = GetLastWrite(m_OuterFieldsFileName);

            LoadTaseFields();
            if (!m_FirstRun)
            {
                LoadCSVFields(ignoredCSVFields);
                OuterFieldsProvider.CoreServer.NotifyListeners(m_Provider, CoreResult.csvFilesChangedNotify.ToString());
            }

            m_WorkingFieldsDictionary = m_TempFieldsDictionary;
            m_FirstRun = false;

            return true;
        }

        private void LoadOuterFields(out HashSet<string> ignoredCSVFields)
        {
            // A failed read leaves ignoredCSVFields empty and no fields defined.
            ignoredCSVFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var xmlDoc = FensaVio.Misc.ReadFromFile(m_OuterFieldsFileName, false);
            if (xmlDoc == null)
            {
                AceLogger.WriteError("OuterFieldsManager: failed to load fields from {0}", m_OuterFieldsFileName);
                return;
            }

            if (xmlDoc == null || xmlDoc.DocumentElement == null)
                return;

            // The attribute is a comma-separated list whose entries are trimmed, with empty ones
            // dropped; for example "a, ,b" yields a and b.
            var val = xmlDoc.DocumentElement.GetAttribute("IgnoreCsvFields");
            var valArr = val.Split(new char[]{','}, StringSplitOptions.RemoveEmptyEntries);
            foreach (var v in valArr)
                ignoredCSVFields.Add(v.Trim());

            var nodes = xmlDoc.DocumentElement.ChildNodes;
            foreach (XmlNode node in nodes)
            {
                // Non-element children such as comments become null, and CreateField skips them.
                var el = node as XmlElement;
                var fi = CreateField(el);
                if (fi != null)
                    m_TempFieldsDictionary.Add(fi.Field.Symbol.ToLower(), fi);
            }

            Logger.WriteInfo("Done loading fields from {0}. {1} found.", m_OuterFieldsFileName, m_TempFieldsDictionary.Keys.Count);
        }

        /// <summary>
        /// Turns one definition element into a field. It returns null when Symbol is missing or
        /// when its lowercased form is already defined, in which case the earlier definition is
        /// kept. Missing attributes read as empty strings, so each setting falls back to a default.
        /// </summary>
        private OField CreateField(XmlElement el)
        {
            if (el == null)
                return null;

            var symbol = el.GetAttribute("Symbol");
            if (string.IsNullOrEmpty(symbol))
            {
                AceLogger.WriteError("OuterFieldsManager: Symbol is missing for a field - field ignored");
                return null;
            }
            symbol = symbol.ToLower();
            if (m_TempFieldsDictionary.ContainsKey(symbol))
            {
                AceLogger.WriteError("OuterFieldsManager: Field '{0}' is not unique, last one ignored", symbol);
                return null;
            }

            var internalSymb = el.GetAttribute("InternalSymbol");
            var caption = el.GetAttribute("Caption");
            var categ = el.GetAttribute("Category");

            FieldCategory categEnum = FieldCategory.Static;
            Enum.TryParse(categ, out categEnum);

            var dataType = el.GetAttribute("DataType");
            // Type.GetType returns null for a name it cannot resolve, leaving the field with no
            // DataType.
            var type = Type.GetType(dataType);

            var header = el.GetAttribute("Header");
            var wdStr = el.GetAttribute("Width");
            int width = 0;
            if (!Int32.TryParse(wdStr, out width))
                width = 0;

            var typeStr = el.GetAttribute("StanceType");
            StanceType st = StanceType.None;
            Enum.TryParse(typeStr, out st);
            var compField = el.GetAttribute("CompareField");
            var stance = new Stance(st, compField);

            var multiplierStr = el.GetAttribute("Multiplier");
            double multiplier = 1.0;
            // Double.TryParse sets multiplier to 0 when a non-empty value does not parse.
            if (!string.IsNullOrEmpty(multiplierStr))
                Double.TryParse(multiplierStr, out multiplier);

            var format = el.GetAttribute("Format");
            var formatter = new Formatter(format);
            // An empty format falls back to the default formatter for the data type.
            if (string.IsNullOrEmpty(formatter.FormatString))
                formatter = Formatter.GetDefault(type);

            var aggFunc = el.GetAttribute("AggFunc");
            var agg = AggFunc.None;
            Enum.TryParse(aggFunc, out agg);

            var strVal = el.GetAttribute("RTL");
            // When RTL is absent or empty, string and DateTime fields get RightToLeft true and all
            // others false; a non-empty RTL leaves it false.
            Boolean rlt = type != typeof (string) && type != typeof(DateTime);
            bool defaultRTL = false;
            if (string.IsNullOrEmpty(strVal))
                defaultRTL = !rlt;

            var strAlign = el.GetAttribute("Align");
            FieldAlignment alignment = FieldAlignment.Right;
            if (!Enum.TryParse(strAlign, out alignment))
                alignment = FieldAlignment.Right;

            var source = el.GetAttribute("Source");

            var fi = new FieldInfo(symbol, null, caption, null, null, type, formatter);
            fi.Source = source;
            fi.InternalId = internalSymb;
            fi.IsInternal = (categEnum == FieldCategory.Internal);           
            fi.Header = header;
            fi.Width = width;
            fi.Stance = stance;
            fi.Formatter = formatter;
            fi.AggFunc = agg;
            fi.RightToLeft = defaultRTL;
            fi.Align = alignment;
          
            OField oField = null;
            // Without Source, the field is computed from other fields through the translation
            // tables in its own element. With Source, it is a plain field filled from data files.
            if (string.IsNullOrEmpty(fi.Source))
            {
                oField = new OuterField(fi);
                (oField as OuterField).Load(el);
            }
            else
            {
                oField = new OField(fi);
            }
            oField.Multiplier = multiplier;

            return oField;
        }

        /// <summary>
        /// Reads the working dictionary, so a field becomes visible only after an Initialize
        /// completes.
        /// </summary>
        internal OField GetOField(string symbol)
        {
            var f = (OField)null;
            var success = m_WorkingFieldsDictionary.TryGetValue(symbol.FastToLower(), out f);

            if (success)
                return f;
            else
                return null;
        }

        internal FieldInfoList GetAllFields()
        {
            var fiList = new FieldInfoList();
            foreach (var f in m_WorkingFieldsDictionary.Values)
                fiList.Add(f.Field);

            return fiList;
        }
    }


}

/*
 * Reads item and field definitions from XML ".ace" files in a configured folder and answers value
 * lookups for each item's fields. Each full load parses the files into fresh dictionaries, turns
 * the raw string values into the type of their field, and then swaps the new dictionaries in by
 * replacing the references. A background thread compares file timestamps every 30 seconds and
 * reloads everything when they change. A notification that starts with the reload command reloads
 * a single file on top of the current data, or reloads a whole folder. Lookups read whichever
 * dictionaries are current at the moment of the call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Lanralin;
using Lanralin.Core;
using FensaVio;
using System.Threading;

namespace Solvelin.Ace.XDataProvider
{
    /// <summary>
    /// An item that keeps its source attributes plus a map from field name to value. The values
    /// start as strings from XML, and ProcessDicts replaces them in place with typed values.
    /// </summary>
    public class XItem: ItemInfo
    {
        private string m_Currency;
        private string m_Source;
        private string m_SourceSymbol;
        /// <summary>
        /// Keys are case-insensitive, so "Name" and "name" share one entry.
        /// </summary>
        private Dictionary<string, object> m_FieldValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public XItem(string symbol, string name, string currency, string source, string source_symbol) : base(symbol, name, ItemType.Xitem)
        {
            m_Currency = currency;
            m_Source = source;
            m_SourceSymbol = source_symbol;
        }

        public string Currency
        {
            get { return m_Currency; }
        }
        public string Source
        {
            get { return m_Source; }
        }
        public string SourceSymbol
        {
            get { return m_SourceSymbol; }
        }
        /// <summary>
        /// A later call for the same field overwrites the earlier value, which is how FieldValue
        /// elements can override the default fields.
        /// </summary>
        public void AddFieldValue(string field, string value)
        {
            m_FieldValues[field] = value;
        }

        /// <summary>
        /// Returns the dictionary itself rather than a copy, so ProcessDicts and the single-file
        /// reload write into it directly.
        /// </summary>
        public Dictionary<string, object> FieldValues
        {
            get { return m_FieldValues; }
        }
    }
    public class XDataProvider : ExternalProvider
    {
        /// <summary>
        /// Static, so every instance uses the server passed to the last Initialize call. The poll
        /// thread and the reload paths use it to clear caches and notify listeners.
        /// </summary>
        public static ICoreServer CoreServer;

        Thread m_FileCheckThread;

        /// <summary>
        /// Both dictionaries are replaced as a whole on every reload rather than edited, so a
        /// lookup sees either the old set or the new set.
        /// </summary>
        Dictionary<string, FieldInfo> m_FieldsDictionary = new Dictionary<string, FieldInfo>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, XItem> m_ItemsDictionary = new Dictionary<string, XItem>(StringComparer.OrdinalIgnoreCase);
        string m_XDataDir = string.Empty;
        /// <summary>
        /// Snapshot of full path to last write time, taken after each full load of the configured
        /// folder; IsFilesChanged compares the folder against it.
        /// </summary>
        Dictionary<string, DateTime> m_AllFilesDates = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);


        public XDataProvider()
        {
        }

        public override string GetName()
        {
            return "Xdata";
        }
        public override XmlElement GetStatus(string userId, XmlDocument doc)
        {
            return null;
        }

        /// <summary>
        /// A relative folder name from config (default "XData") is resolved against the application
        /// base; Path.Combine returns an absolute setting unchanged. Dates are recorded after
        /// loading and before the thread starts, so the first poll does not see every file as new.
        /// Returns true even when the folder is missing.
        /// </summary>
        public override bool Initialize(ICoreServer server)
        {
            CoreServer = server;
            string dir = Misc.GetAppConfigString(m_XdataConfigSectionName, "XDataFolder", "XData");

            dir = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, dir);
            m_XDataDir = dir;
            LoadAllFiles(m_XDataDir);
            SetFileDates();

            m_FileCheckThread = new Thread(FileCheckThread);
            m_FileCheckThread.IsBackground = true;
            m_FileCheckThread.Name = "XDataFileCheck";
            m_FileCheckThread.Start();
          
            return true;
        }
        /// <summary>
        /// Works in two phases: a detected change triggers the reload only on the next 30-second
        /// tick, so a reload happens 30 to 60 seconds after a change. The loop never exits;
        /// IsBackground keeps it from holding the process open.
        /// </summary>
        void FileCheckThread()
        {
            bool dorefresh = false;
            while (true)
            {
                Thread.Sleep(30 * 1000);
                if (dorefresh)
                {
                    this.LoadAllFiles(m_XDataDir);
                    SetFileDates();
                    CoreServer.ClearProvidersCache();
                    dorefresh = false;
                }
                else
                    dorefresh = IsFilesChanged();
            }
        }
        /// <summary>
        /// When the folder is missing, returns without touching the existing snapshot.
        /// </summary>
        void SetFileDates()
        {
            DirectoryInfo dinf = new DirectoryInfo(m_XDataDir);
            if (!dinf.Exists)
                return;

            FileInfo[] files = dinf.GetFiles("*.ace");
            m_AllFilesDates.Clear();
            foreach (FileInfo f in files)
                m_AllFilesDates[f.FullName] = f.LastWriteTime;
        }
        /// <summary>
        /// Reports a change when the file count differs, a path is new, or a write time differs.
        /// Example: one file deleted and another added keeps the count equal, but the new path is
        /// not in the snapshot, so the result is true.
        /// </summary>
        bool IsFilesChanged()
        {
            DirectoryInfo dinf = new DirectoryInfo(m_XDataDir);
            if (!dinf.Exists)
                return (m_AllFilesDates.Keys.Count!=0);

            FileInfo[] files = dinf.GetFiles("*.ace");
            if (files.Length != m_AllFilesDates.Keys.Count)
                return true;
            foreach (FileInfo f in files)
            {
                if (!m_AllFilesDates.ContainsKey(f.FullName))
                    return true;

                DateTime oldDate = m_AllFilesDates[f.FullName];
                DateTime newDate = GetLastWrite(f.FullName);
                if (oldDate != newDate)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// MinValue covers a file removed between listing and checking; it never equals a stored
        /// date, so it counts as a change.
        /// </summary>
        DateTime GetLastWrite(string fname)
        {
            if (File.Exists(fname))
            {
                FileInfo finfo = new FileInfo(fname);
                return finfo.LastWriteTime;
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Looks up the item symbol and then the field name, both case-insensitively. A missing
        /// item or field returns CoreResult.NotFound rather than null.
        /// </summary>
        public object GetData(string itemid, string fieldid, string contextid = null)
        {
            XItem xx;
            if (!m_ItemsDictionary.TryGetValue(itemid, out xx))
                return CoreResult.NotFound;

            if (xx == null)
                return CoreResult.NotFound;

            object fieldvalue;
            if (!xx.FieldValues.TryGetValue(fieldid, out fieldvalue))
                return CoreResult.NotFound;
            return fieldvalue;
        }

        public override object GetData(string userId, Item item, Field f, Context context = null)
        {
            string contextid = ((context == null) ? null : context.Symbol);
            return GetData(item.Symbol, f.Symbol, contextid);
        }

    /// <summary>
    /// The first AceItem with a given Symbol, across all files loaded into the same dictionary,
    /// fixes the item's attributes: Name defaults to the symbol, SourceCurrency to "ILS", and
    /// Source and SourceSymbol to "None". A later duplicate logs a warning, keeps those attributes,
    /// and still merges its FieldValue elements.
    /// </summary>
    private void LoadXItems(XmlElement root, Dictionary<string, XItem> dict)
    {
        if (root == null)
            return;

        XmlNodeList itemlist = root.SelectNodes("AceItem");
        foreach (XmlNode listn in itemlist)
        {
            XmlElement fel = listn as XmlElement;
            if (fel == null)
                continue;

            string symbol = fel.GetAttribute("Symbol");
            if (string.IsNullOrEmpty(symbol))
            {
                AceLogger.WriteError("XDataProvider items file contains item without symbol");
                continue;
            }

            XItem xxItem = null;
            if (!dict.TryGetValue(symbol, out xxItem))
            {
                string name = fel.GetAttribute("Name");
                if (string.IsNullOrEmpty(name))
                    name = symbol;
                string currency = fel.GetAttribute("SourceCurrency");
                if (string.IsNullOrEmpty(currency))
                    currency = "ILS";
                string source = fel.GetAttribute("Source");
                if (string.IsNullOrEmpty(source))
                    source = "None";
                string source_symbol = fel.GetAttribute("SourceSymbol");
                if (string.IsNullOrEmpty(source_symbol))
                    source_symbol = "None";

                xxItem = new XItem(symbol, name, currency, source, source_symbol);

                dict.Add(symbol, xxItem);
            }
            else
                Logger.WriteWarning("XDataProvider: XItem {0} is already defined", symbol);

            {// add default fields with the item name and not the fieldnames
                // The defaults go in under fixed lowercase keys before the FieldValue elements, so
                // a FieldValue with Field "name" overrides them. They are re-added for duplicates,
                // which resets any earlier override back to the first definition's attributes.
                xxItem.AddFieldValue("symbol", xxItem.Symbol);
                xxItem.AddFieldValue("name", xxItem.Name);
                xxItem.AddFieldValue("currency", xxItem.Currency);
                xxItem.AddFieldValue("source", xxItem.Source);
                xxItem.AddFieldValue("sourcesymbol", xxItem.SourceSymbol);
            }

            // A FieldValue with an empty Field or Value is skipped, so an empty value cannot clear
            // an earlier one.
            XmlNodeList valuelist = fel.SelectNodes("FieldValue");
            foreach (XmlNode n in valuelist)
            {
                XmlElement fld = n as XmlElement;
                if (fld == null)
                    continue;
                string field = fld.GetAttribute("Field");
                if (string.IsNullOrEmpty(field))
                    continue;
                string fieldvalue = fld.GetAttribute("Value");
                if (string.IsNullOrEmpty(fieldvalue))
                    continue;
                xxItem.AddFieldValue(field, fieldvalue);
            }
        }
    }
    /// <summary>
    /// Builds one FieldInfo for each Field element. Redefining a symbol logs a warning, and the
    /// last definition read wins.
    /// </summary>
    private void LoadXFields(XmlElement root, Dictionary<string, FieldInfo> dict)
    {
        if (root == null)
            return;

        XmlNodeList fieldlist = root.SelectNodes("Field");
        foreach (XmlNode listn in fieldlist)
        {
            XmlElement fel = listn as XmlElement;
            if (fel == null)
                continue;

            string symbol = fel.GetAttribute("Symbol");
            if (string.IsNullOrEmpty(symbol))
            {
                AceLogger.WriteError("XDataProvider fields file contains field without symbol");
                continue;
            }
            symbol = symbol.ToLower();

            string caption = fel.GetAttribute("Caption");
            string description = fel.GetAttribute("Description");
            string typeName = fel.GetAttribute("DataType");
            if (string.IsNullOrEmpty(typeName))
                typeName = typeof(String).FullName;

            // Type.GetType needs a resolvable type name such as "System.Double" and returns null
            // otherwise. A null type makes ConvertToType leave the values unconverted.
            Type datatype = Type.GetType(typeName);
            string header = fel.GetAttribute("Header");
            string width = fel.GetAttribute("Width");
            int widthInt;
            // A missing or non-numeric Width becomes 0.
            if (!int.TryParse(width, out widthInt))
                widthInt = 0;

            StanceType stance = StanceType.ReverseSign;
            Enum.TryParse<StanceType>(fel.GetAttribute("StanceType"), out stance);
            Stance stf = new Stance(stance, fel.GetAttribute("CompareField"));

            Formatter formatter = new Formatter(fel.GetAttribute("Format"));
            // An empty Format falls back to the default formatter for the data type.
            if (string.IsNullOrEmpty(formatter.FormatString))
                formatter = Formatter.GetDefault(datatype);

            AggFunc aggFunc = AggFunc.None;
            Enum.TryParse<AggFunc>(fel.GetAttribute("AggFunc"), out aggFunc);

            string rightoleft = fel.GetAttribute("RTL");
            // With no RTL attribute, right-to-left is set only for string and DateTime fields.
            // Example: DataType "System.Double" gives RightToLeft true and therefore bRTL false.
            bool RightToLeft = (datatype != typeof(string)) && (datatype != typeof(DateTime));
            bool bRTL = false;
            if (string.IsNullOrEmpty(rightoleft))
                bRTL = !RightToLeft;

            string align = fel.GetAttribute("Align");
            FieldAlignment fieldalign = FieldAlignment.Center;

            symbol = symbol.ToLower();
            FieldInfo f = new FieldInfo(symbol, null, caption, header, null, datatype, formatter);
            f.Width = widthInt;
            f.Stance = stf;
            f.AggFunc = aggFunc;
            f.RightToLeft = bRTL;
            f.Align = fieldalign;

            if (dict.ContainsKey(symbol))
                Logger.WriteWarning("XDataProvider: XField {0} is defined already", symbol);

            dict[symbol] = f;
        }
    }
        /// <summary>
        /// An empty argument means the configured folder. Parsing into new dictionaries drops items
        /// and fields from removed files. A missing folder or one without .ace files leaves the
        /// current data untouched. GetFiles does not guarantee an order, which decides which file
        /// defines an item's attributes (the first read) and a field's definition (the last read).
        /// </summary>
        void LoadAllFiles(string datadir)
        {
            if (string.IsNullOrEmpty(datadir))
                datadir = m_XDataDir;
            if (!Directory.Exists(datadir))
            {
                Logger.WriteWarning("XDataProvider: AllFiles: directory {0} does not exist", datadir);
                return;
            }
            Dictionary<string, XItem> items = new Dictionary<string, XItem>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, FieldInfo> fields = new Dictionary<string, FieldInfo>(StringComparer.OrdinalIgnoreCase);

            DirectoryInfo dinf = new DirectoryInfo(datadir);
            FileInfo[] files = dinf.GetFiles("*.ace");

            if (files.Length == 0)
            {
                Logger.WriteWarning("XDataProvider: No .ace files found in {0}", datadir);
                return;
            }
            Logger.WriteInfo("XDataProvider: Loading files from {0}", datadir);

            foreach (FileInfo f in files)
            {
                LoadXDataFile(f.FullName, items, fields);
            }
            // Must run before the assignments below, because it compares the new items against the
            // still-current m_ItemsDictionary.
            bool bNotification = ProcessDicts(items, fields);

            m_ItemsDictionary = items;
            m_FieldsDictionary = fields;

            // Listeners are notified only when the set of item symbols changes; changes to values
            // alone are not announced here.
            if (bNotification)
                CoreServer.NotifyListeners(this, CoreResult.itemlistChangedNotify.ToString());

            Logger.WriteInfo("XDataProvider: Loaded {0} files from {1} done.", files.Length, datadir);
        }

        /// <summary>
        /// Requests a notification when the item count differs or any symbol is new. Example: old
        /// {A,B} and new {A,C} have equal counts, but C is new, so the result is true; old {A,B}
        /// and new {A} differ in count. Each field value is typed by the loaded definition, else
        /// the core server's, else a new FieldInfo whose type is guessed from this item's value.
        /// </summary>
        bool ProcessDicts(Dictionary<string, XItem> items, Dictionary<string, FieldInfo> fields)
        {
            bool bNotification = !(items.Keys.Count == m_ItemsDictionary.Keys.Count);

            foreach (XItem item in items.Values)
            {
                if (!m_ItemsDictionary.ContainsKey(item.Symbol)) // No such item recorded yet
                    bNotification = true; // fire change event


                // Takes a snapshot of the keys because values are reassigned inside the loop.
                string[] fieldids = item.FieldValues.Keys.ToArray();
                foreach (string field in fieldids)
                {
                    FieldInfo f;
                    if (!fields.TryGetValue(field, out f))
                    {
                        f = CoreServer.GetFieldInfo(field, "");
                        if (f == null)
                        {
                            f = new FieldInfo(field, field);
                            // The guessed definition is added to fields, so later items reuse the
                            // first item's guess. Example: "12.5" makes the field double, and
                            // another item's "n/a" then converts to NaN.
                            f.DataType = GuessDataType(item.FieldValues[field] as string); // try convert
                        }
                        fields.Add(field, f);
                    }
                    object val = item.FieldValues[field];
                    // A null result, from a failed ChangeType, keeps the original string. Values
                    // that already have the target type pass through unchanged.
                    val = ConvertToType(f.DataType, val);
                    if (val != null)
                        item.FieldValues[field] = val;
                }
            }
            return bNotification;
        }
        /// <summary>
        /// Merges one file into copies of the current items, so the dictionaries readers hold are
        /// not edited; field definitions are shared by reference. The merge can add items or
        /// override values but removes nothing. The date snapshot is not updated, so a changed file
        /// can still trigger a full reload from the poller.
        /// </summary>
        void LoadXDataFile(string filename)
        {
            Dictionary<string, XItem> items = new Dictionary<string, XItem>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, FieldInfo> fields = new Dictionary<string, FieldInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (string k in m_ItemsDictionary.Keys)
            {
                XItem src = m_ItemsDictionary[k];
                XItem copy = new XItem(src.Symbol, src.Name, src.Currency, src.Source, src.SourceSymbol);
                foreach (KeyValuePair<string, object> kv in src.FieldValues)
                    copy.FieldValues[kv.Key] = kv.Value;
                items[k] = copy;
            }
            foreach (string k in m_FieldsDictionary.Keys)
            {
                fields[k] = m_FieldsDictionary[k];
            }

            LoadXDataFile(filename, items, fields);
            bool bNotification = ProcessDicts(items, fields);
            m_ItemsDictionary = items;
            m_FieldsDictionary = fields;

            if (bNotification)
                CoreServer.NotifyListeners(this, CoreResult.itemlistChangedNotify.ToString());
        }

        /// <summary>
        /// The root may be AceExternalFields or AceExternalItems itself, or any other element with
        /// either as a direct child. With XmlResolver null, no external DTDs or entities are
        /// fetched. A file that fails to load is logged and skipped.
        /// </summary>
        void LoadXDataFile(string filename, Dictionary<string, XItem> items, Dictionary<string, FieldInfo> fields)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;

            try
            {
                doc.Load(filename);
            }
            catch (Exception ex)
            {
                AceLogger.WriteError("XDataProvider: Failed to load XML {0}, {1}", filename, ex.Message);
                return;
            }

            XmlElement fieldroot;
            XmlElement itemroot;

            fieldroot = null;
            itemroot = null;

            if (doc.DocumentElement == null)
                return;

            if (doc.DocumentElement.Name == "AceExternalFields")
                fieldroot = doc.DocumentElement;
            else if (doc.DocumentElement.Name == "AceExternalItems")
                itemroot = doc.DocumentElement;
            else
            {
                fieldroot = doc.DocumentElement.SelectSingleNode("AceExternalFields") as XmlElement;
                itemroot = doc.DocumentElement.SelectSingleNode("AceExternalItems") as XmlElement;
            }

            if (fieldroot != null)
            {
                int cnt = fields.Keys.Count;
                LoadXFields(fieldroot, fields);
                // The logged count covers only new symbols. Example: 10 fields before, and a file
                // defining 3 of which 1 already exists, logs 2.
                Logger.WriteInfo("XDataProvider: {0} fields added from {1}", fields.Keys.Count - cnt, filename);
            }
        
            if (itemroot != null)
            {
                int cnt = items.Keys.Count;
                LoadXItems(itemroot, items);
                Logger.WriteInfo("XDataProvider: {0} items added from {1}", items.Keys.Count - cnt, filename);
            }
        }
        /// <summary>
        /// Parsing uses he-IL with day-first formats only. Example: "05.03.24" matches "dd.MM.yy"
        /// and gives 5 March.
        /// </summary>
        readonly IFormatProvider ilCulture = CultureInfo.CreateSpecificCulture("he-IL");
        readonly string[] dateTimeFormatStrings = new string[] {"HH:mm:ss", "HH:mm", 
            "dd-MM-yyyy", "dd-MM-yy", "dd.MM.yy", "d.M.yy", "d.M.yyyy", "dd.MM.yyyy", "dd/MM/yy", "dd/MM/yyyy", "dd/MM/yyyy HH:mm:ss", "dd/MM/yy HH:mm:ss",

            "HH:mm dd.MM.yy",};

        private bool TryParseExact(string s, out DateTime dt)
        {
            return DateTime.TryParseExact(s, dateTimeFormatStrings, ilCulture, DateTimeStyles.None, out dt);
        }

        /// <summary>
        /// A number is tried first, using the current culture, so a value that parses as a double
        /// is typed as double even if it could also be read as a date. "12:30" fails as a number
        /// and matches "HH:mm", giving DateTime.
        /// </summary>
        Type GuessDataType(string sval)
        {
            if (string.IsNullOrEmpty(sval))
                return typeof(string);

            double dVal;

            if (double.TryParse(sval, out dVal))
                return typeof(double);

            DateTime dt;
            if (TryParseExact(sval, out dt))
                return typeof(DateTime);
            return typeof(string);
        }

        /// <summary>
        /// A null type or a value that already has the type is returned as is. A date that cannot
        /// be parsed becomes MinValue and a number that cannot be parsed becomes NaN, so those
        /// fields always end up typed. Other types go through Convert.ChangeType on the string, and
        /// null on failure tells the caller to keep the string.
        /// </summary>
        object ConvertToType(Type t, object v)
        {
            if (t == null)
                return v;

            if (v == null)
                return null;

            if (v.GetType() == t)
                return v;

            string sv = v.ToString();
            if (t == typeof(DateTime))
            {
                if (string.IsNullOrEmpty(sv))
                    return DateTime.MinValue;

                DateTime dt;
                if (TryParseExact(sv, out dt))
                    return dt;

                return DateTime.MinValue;
            }
            if (t == typeof(double))
            {
                if (v is double)
                    return v;

                if (string.IsNullOrEmpty(sv))
                    return double.NaN;

                double d;
                if (double.TryParse(sv, out d))
                    return d;

                return double.NaN;
            }

            try
            {
                return Convert.ChangeType(sv, t);
            }
            catch
            {
            }

            return null;
        }

        public override object GetFieldInfo(string userId, Field f)
        {
            if (f == null)
                return CoreResult.InvalidParameters;

            FieldInfo fieldinfo;
            // The lookup is case-insensitive on the field symbol.
            if (m_FieldsDictionary.TryGetValue(f.Symbol, out fieldinfo))
                return fieldinfo;

            return CoreResult.NotFound;
        }

        public override FieldInfoList GetAllFields(string userId)
        {

            FieldInfoList allfields = new FieldInfoList();
            // Copies the current definitions into a new list, so a later reload does not change
            // the returned list.
            allfields.AddRange(m_FieldsDictionary.Values.ToArray());
            return allfields;
        }


        /// <summary>
        /// Expects "xdata:reload [folder][,file]", with the prefix matched case-insensitively.
        /// "xdata:reload" reloads the configured folder and refreshes the snapshot. "xdata:reload
        /// prices.ace" merges that file from the configured folder. "xdata:reload other,prices.ace"
        /// merges it from "other". "xdata:reload other" replaces all data with the files in
        /// "other".
        /// </summary>
        public override void OnNotification(string msg)
        {
            if (!msg.StartsWith(reloadCmd, StringComparison.OrdinalIgnoreCase))
                return;
            string all = msg.Substring(reloadCmd.Length).Trim();
            string[] parts = all.Split(new char[] { ',' });
            string folder = m_XDataDir;
            string filename = null;
            // Split always returns at least one element. An empty argument gives parts[0] == "",
            // which becomes an empty folder and falls back to the configured folder below.
            if (parts.Length > 0)
            {
                if (Path.GetExtension(parts[0]) == ".ace")
                {
                    filename = parts[0];
                }
                else
                {
                    folder = parts[0];
                    if (parts.Length > 1)
                        filename = parts[1];
                }
            }
            if (string.IsNullOrEmpty(folder))
                folder = m_XDataDir;
            if (!string.IsNullOrEmpty(filename))
            {
                folder = Path.Combine(folder, filename);
                LoadXDataFile(folder);
            }
            else
            {
                LoadAllFiles(folder);
                // The snapshot is refreshed only for the configured folder, because that is the
                // folder the poller watches.
                if (folder.Equals(m_XDataDir,StringComparison.OrdinalIgnoreCase))
                    SetFileDates();
            }

            // Caches are cleared on every reload path, including one that loaded nothing.
            CoreServer.ClearProvidersCache();
        }

        public override ItemInfo GetItemInfo(string userId, string symbol)
        {
            XItem xx;
            if (!m_ItemsDictionary.TryGetValue(symbol, out xx))
                return null;

            // Returns a plain ItemInfo rather than the XItem, so callers do not receive the field
            // value dictionary. An unknown symbol returns null.
            return new ItemInfo(xx.Symbol, xx.Name, xx.ItemType);
        }

        public override ItemInfoList GetAllItems(string userId)
        {
            ItemInfo[] ii = new ItemInfo[this.m_ItemsDictionary.Count];
            int i = 0;
            foreach (XItem xx in m_ItemsDictionary.Values)
            {
                ii[i++] = new ItemInfo(xx.Symbol, xx.Name, xx.ItemType);
            }
            return new ItemInfoList(ii);
        }


        /// <summary>
        /// Config section read by Initialize for the XDataFolder setting.
        /// </summary>
        const string m_XdataConfigSectionName = "applicationSettings/Lanralin.Core.Properties.XData";
        static string reloadCmd = "xdata:reload";
    }

}

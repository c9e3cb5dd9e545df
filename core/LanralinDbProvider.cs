/*
 * Serves item fields from rows held in memory. Initialize reads the config once. It fills the
 * field map and keeps the Hier elements, then calls Load, which swaps in a new key-to-row
 * dictionary. GetData, the item lookups and the hierarchy chains all read that dictionary.
 * OnNotification and OnPermissionsChanged call Load again, and a failed load keeps the previous
 * rows. The provider is marked loaded even when there is no config or the first load fails.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;

namespace Lanralin.Core
{
    /// <summary>
    /// The items' fields from a database of the core: its config file names the database (Db, as
    /// LanralinDbQueryExecuter knows it, or a Connection of its own), the items' table and key
    /// column, and the fields, each a column:
    /// &lt;LanralinDb Db="main" Table="items" Key="symbol" Name="name"&gt;
    ///   &lt;Field Symbol="name" Column="name" Caption="..." Type="String"/&gt; ...
    ///   &lt;Hier Type="funds" Symbol="funds" Name="..." Column="db_type" Value="fund"/&gt; ...
    /// &lt;/LanralinDb&gt;
    /// The rows are read into memory at start and again when the database is updated; Hier
    /// elements give the chains the main hierarchy includes automatically (AutoInclude Type).
    /// The core's main database provider is "aocdb" (LanralinDbConfig.ace).
    /// </summary>
    public class LanralinDbProvider : ILanralinDataProvider
    {
        /// <summary>
        /// One Field element of the config, with the symbol lowercased; Column and Caption default
        /// to the symbol, and Type is the type each value is converted to in GetData.
        /// </summary>
        private class DbField
        {
            public string Symbol, Column, Caption;
            public Type Type;
        }

        private readonly string m_Name;
        private readonly string m_ConfigFile;
        /// <summary>
        /// m_Db is "main" unless the config gives Db, or becomes the provider's own name when the
        /// config gives a Connection.
        /// </summary>
        private string m_Db = "main", m_Table, m_Key, m_NameColumn;
        /// <summary>
        /// Keyed case-insensitively, so a Field's symbol matches whatever case callers use; a
        /// repeated Symbol overwrites the earlier field.
        /// </summary>
        private readonly Dictionary<string, DbField> m_Fields = new Dictionary<string, DbField>(StringComparer.OrdinalIgnoreCase);
        private readonly List<XmlElement> m_Hiers = new List<XmlElement>();
        /// <summary>
        /// Replaced as a whole by Load and never changed in place, so a reader holds either the old
        /// rows or the new ones.
        /// </summary>
        private Dictionary<string, DataRow> m_Rows = new Dictionary<string, DataRow>();
        private ICoreServer m_Core;
        private string m_LastError = "";
        /// <summary>
        /// Stays DateTime.MinValue until the first successful Load; GetStatus then shows "01-01-01
        /// 00:00:00".
        /// </summary>
        private DateTime m_LoadTime = DateTime.MinValue;

        public LanralinDbProvider(string name, string configFile)
        {
            m_Name = name ?? "aocdb";
            m_ConfigFile = configFile ?? "LanralinDbConfig.ace";
        }

        public string GetName()
        {
            return m_Name;
        }

        public string GetAttribute()
        {
            return "db";
        }

        public bool SupportParmLess
        {
            get { return true; }
        }

        public bool Initialize(ICoreServer server)
        {
            m_Core = server;
            XmlDocument doc = FensaVio.Misc.ReadFromFile(Path.Combine(AceFile.Instance.RunDir, m_ConfigFile), false);
            XmlElement root = doc == null ? null : doc.DocumentElement;
            // A missing or empty config is not a failure: the provider is marked loaded and serves
            // no fields and no items.
            if (root == null)
            {
                Logger.WriteWarning("LanralinDbProvider {0}: no config {1} - no fields", m_Name, m_ConfigFile);
                CoreBase.SetProviderLoaded(this);
                return true;
            }
            if (root.GetAttribute("Db") != "")
                m_Db = root.GetAttribute("Db");
            // Connection wins over Db: the connection string, with $RunDir replaced by the run
            // directory, is registered under the provider's own name, which becomes its database.
            if (root.GetAttribute("Connection") != "")
            {
                m_Db = m_Name;
                string conn = root.GetAttribute("Connection");
                conn = conn.Replace("$RunDir", AceFile.Instance.RunDir);
                LanralinDbQueryExecuter.SetConnectionString(m_Db, conn);
            }
            m_Table = root.GetAttribute("Table");
            m_Key = root.GetAttribute("Key");
            m_NameColumn = root.GetAttribute("Name");
            foreach (XmlElement el in root.SelectNodes("Field"))
            {
                // The type is "System." plus the Type attribute, so Type="Int32" gives
                // System.Int32, no attribute gives String, and a name that resolves to no type
                // falls back to string.
                Type type = Type.GetType("System." + (el.GetAttribute("Type") == "" ? "String" : el.GetAttribute("Type"))) ?? typeof(string);
                string symbol = el.GetAttribute("Symbol").ToLower();
                m_Fields[symbol] = new DbField
                {
                    Symbol = symbol,
                    Column = el.GetAttribute("Column") == "" ? symbol : el.GetAttribute("Column"),
                    Caption = el.GetAttribute("Caption") == "" ? symbol : el.GetAttribute("Caption"),
                    Type = type
                };
            }
            foreach (XmlElement el in root.SelectNodes("Hier"))
                m_Hiers.Add(el);
            // Listeners hear of the item list only when rows were read; the provider is marked
            // loaded either way.
            if (Load())
                m_Core.NotifyListeners(this, CoreResult.itemlistChangedNotify.ToString());
            CoreBase.SetProviderLoaded(this);
            return true;
        }

        /// <summary>
        /// Reads the rows of the items' table; the previous rows stay when it cannot be read.
        /// </summary>
        private bool Load()
        {
            // Without Table or Key nothing is read and the rows stay empty.
            if (string.IsNullOrEmpty(m_Table) || string.IsNullOrEmpty(m_Key))
                return false;
            // The prefetch flag is raised only for the provider named "aocdb" and is cleared in
            // finally, even when the query throws.
            bool main = m_Name == "aocdb";
            if (main)
                CoreBase.IsLanralinDbProviderInPrefetch = true;
            try
            {
                string err;
                DataTable dt = LanralinDbQueryExecuter.ExecuteQuery(m_Db, "select * from " + m_Table, out err);
                // A failed read keeps the previous rows and records the error, with "no table"
                // when there is no table and no error text.
                if (dt == null || !string.IsNullOrEmpty(err))
                {
                    m_LastError = err ?? "no table";
                    AceLogger.WriteError("LanralinDbProvider {0}: cannot read {1}: {2}", m_Name, m_Table, m_LastError);
                    return false;
                }
                // Keys are the key column's text, matched case-insensitively, so an integer key 5
                // is found as "5"; rows with a null key are skipped, and of two rows with the same
                // key the later one wins.
                var rows = new Dictionary<string, DataRow>(StringComparer.OrdinalIgnoreCase);
                foreach (DataRow row in dt.Rows)
                {
                    object key = row[m_Key];
                    if (key != null && key != DBNull.Value)
                        rows[key.ToString()] = row;
                }
                m_Rows = rows;
                m_LoadTime = DateTime.Now;
                m_LastError = "";
                Logger.WriteInfo("LanralinDbProvider {0}: {1} items loaded from {2}", m_Name, rows.Count, m_Table);
                return true;
            }
            finally
            {
                if (main)
                    CoreBase.IsLanralinDbProviderInPrefetch = false;
            }
        }

        public void OnNotification(string msg)
        {
            // Only the notification naming this provider's database reloads it; a successful
            // reload is announced as dbPrefetchNotify, not as the item-list change sent at start.
            if (msg == CoreResult.lanralinDbNotify.ToString(m_Db) && Load())
                m_Core.NotifyListeners(this, CoreResult.dbPrefetchNotify.ToString());
        }

        public void OnPermissionsChanged()
        {
            Load();
        }

        public object GetData(string userId, Item item, Field f, Context context = null)
        {
            // Failures come back as CoreResult values, not exceptions, checked in this order:
            // unknown field, unknown item, column missing from the table, null value, failed
            // conversion.
            if (item == null || f == null)
                return CoreResult.InvalidParameters;
            DbField field;
            if (!m_Fields.TryGetValue(f.Symbol, out field))
                return CoreResult.NotFound;
            DataRow row;
            if (!m_Rows.TryGetValue(item.Symbol, out row))
                return CoreResult.NoItemFound;
            if (!row.Table.Columns.Contains(field.Column))
                return CoreResult.DBInvalidData;
            object value = row[field.Column];
            if (value == null || value == DBNull.Value)
                return CoreResult.DBNullError;
            try
            {
                // A value that does not convert, for example the text "12.5" for an Int32 field,
                // throws inside ChangeType and comes back as DBInvalidData.
                return Convert.ChangeType(value, field.Type);
            }
            catch (Exception)
            {
                return CoreResult.DBInvalidData;
            }
        }

        public object GetFieldInfo(string userId, Field f)
        {
            DbField field;
            if (f == null || !m_Fields.TryGetValue(f.Symbol, out field))
                return null;
            // Gives null for an unknown field; GetAllFields only asks for symbols taken from
            // m_Fields, so its cast always gets a FieldInfo.
            return new FieldInfo(field.Symbol, field.Caption) { DataType = field.Type, Formatter = new Formatter() };
        }

        public FieldInfoList GetAllFields(string userId)
        {
            var list = new FieldInfoList();
            foreach (var field in m_Fields.Values)
                list.Add((FieldInfo)GetFieldInfo(userId, new Field(field.Symbol)));
            return list;
        }

        private ItemInfo ToItemInfo(string symbol, DataRow row)
        {
            // The name falls back to the symbol when no Name column is configured, the table lacks
            // it, or the value is null.
            string name = symbol;
            if (!string.IsNullOrEmpty(m_NameColumn) && row.Table.Columns.Contains(m_NameColumn) && row[m_NameColumn] != DBNull.Value)
                name = row[m_NameColumn].ToString();
            // the item's type is the number of its db_type field, as the feed providers read db_type@@aocdb
            int type;
            // Whatever GetData returns is parsed as text, so a db_type value of 3 gives
            // (ItemType)3; a result that is not an integer, including any failure result GetData
            // returns, gives Unknown.
            if (!int.TryParse(GetData(null, new Item(symbol), new Field("db_type")).ToString(), out type))
                type = (int)ItemType.Unknown;
            return new ItemInfo(symbol, name, (ItemType)type);
        }

        public ItemInfo GetItemInfo(string userId, string symbol)
        {
            DataRow row;
            // A null symbol returns null before the lookup, which would throw on a null key.
            if (symbol == null || !m_Rows.TryGetValue(symbol, out row))
                return null;
            return ToItemInfo(symbol, row);
        }

        public ItemInfoList GetAllItems(string userId)
        {
            return new ItemInfoList(m_Rows.Select(kv => ToItemInfo(kv.Key, kv.Value)));
        }

        /// <summary>
        /// The chain of a Hier of the config: the items whose column has the value, but those
        /// already used elsewhere in the hierarchy; null when the config has no such Hier.
        /// </summary>
        private XmlElement GetHierElement(string type, XmlDocument doc, HashSet<string> used)
        {
            // The first Hier whose Type matches, ignoring case, is used; any later Hier of the
            // same Type is ignored.
            XmlElement hier = m_Hiers.FirstOrDefault(h => string.Compare(h.GetAttribute("Type"), type, true) == 0);
            if (hier == null)
                return null;
            XmlElement chain = doc.CreateElement("Chain");
            chain.SetAttribute("Symbol", hier.GetAttribute("Symbol"));
            chain.SetAttribute("Name", hier.GetAttribute("Name"));
            string column = hier.GetAttribute("Column"), value = hier.GetAttribute("Value");
            // Items are added in key order. Adding each one to used means that, of several chains
            // matching an item, only the one built first takes it.
            foreach (var kv in m_Rows.OrderBy(kv => kv.Key))
            {
                DataRow row = kv.Value;
                // A row is included when its column's text equals Value, ignoring case; a table
                // without the column gives an empty chain.
                if (!row.Table.Columns.Contains(column) || string.Compare(row[column].ToString(), value, true) != 0 || used.Contains(kv.Key))
                    continue;
                XmlElement item = doc.CreateElement("Item");
                item.SetAttribute("Symbol", kv.Key);
                item.SetAttribute("Name", ToItemInfo(kv.Key, row).Name);
                chain.AppendChild(item);
                used.Add(kv.Key);
            }
            return chain;
        }

        /// <summary>
        /// Builds the chain of the Hier whose Type is "funds".
        /// </summary>
        internal XmlElement GetHierMainFundElement(XmlDocument doc, HashSet<string> used)
        {
            return GetHierElement("funds", doc, used);
        }

        internal XmlElement GetHierMainTaseIndexesElement(XmlDocument doc, XmlElement currEl, HashSet<string> used)
        {
            // Builds the chain of the Hier whose Type is "tase_indexes".
            return GetHierElement("tase_indexes", doc, used);
        }

        public XmlElement GetStatus(string userId, XmlDocument doc)
        {
            var el = doc.CreateElement("Provider");
            el.SetAttribute("Name", m_Name);
            el.SetAttribute("Db", m_Db);
            el.SetAttribute("Items", m_Rows.Count.ToString());
            el.SetAttribute("LoadTime", m_LoadTime.ToString("dd-MM-yy HH:mm:ss"));
            el.SetAttribute("Error", m_LastError);
            return el;
        }

        /// <summary>
        /// The provider keeps no per-user state and holds no resources, so logins, logoffs and
        /// Close have nothing to do.
        /// </summary>
        public void OnUserLogin(string user, string software, string version)
        {
        }

        public void OnUserLogoff(string user, string token)
        {
        }

        public void Close()
        {
        }
    }
}

/*
 * Loads named query strings from an XML file into a single shared instance, keyed by the pair
 * (query type, query id). Init reads "aocquery.ace" and rebuilds the table. GetQuery then returns
 * the database name and query text for a pair. Each Queries element supplies a Type and a default
 * Db. Each Query element inside it supplies an Id and the query text, and can override Db with its
 * own attribute.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using AceLogger = Lanralin.AceLogger;
using AMisc = FensaVio.Misc;

namespace WelvaTia {
    public class QueryConfig {
        /// <summary>
        /// Tuple keys compare by value, so GetQuery finds an entry with a freshly created tuple.
        /// </summary>
        private Dictionary<Tuple<string, string>, LanralinQueryInfo> m_Queries = new Dictionary<Tuple<string, string>, LanralinQueryInfo>();

        private static QueryConfig m_Instance;
        public static QueryConfig Instance {
            get { 
                if (m_Instance == null) {
                    m_Instance = new QueryConfig();
                }
                return m_Instance;
            }
        }

        public bool Init() {
            return InitQueryConfig("aocquery.ace");
        }

        private bool InitQueryConfig(string fileName) {
            Lanralin.Logger.WriteInfo("Query config: loading from config file {0}", fileName);
            XmlDocument doc = AMisc.ReadFromFile(fileName, false);
            if (doc == null) {
                AceLogger.WriteError("Query config: failed to read config file {0}", fileName);
                return false;
            }
            if (doc.DocumentElement == null) return false;
            // Cleared only after the file has been read successfully, so a failed reload keeps the
            // previous entries.
            m_Queries.Clear();
            // Only direct children of the root named "Queries" are read.
            foreach (XmlNode xnodeQueries in doc.DocumentElement.SelectNodes("Queries")) {
                XmlElement elemQueries = xnodeQueries as XmlElement;
                string qtype = elemQueries.GetAttribute("Type");
                string qdb = elemQueries.GetAttribute("Db");
                // A group with no Type or Db is logged and skipped as a whole.
                if (string.IsNullOrEmpty(qtype) || string.IsNullOrEmpty(qdb)) {
                    AceLogger.WriteError("Query config: gueries ignored {0}", xnodeQueries.OuterXml);
                    continue;
                }
                foreach (XmlNode xnodeQuery in elemQueries.SelectNodes("Query")) {
                    XmlElement elemQuery = xnodeQuery as XmlElement;
                    string id = elemQuery.GetAttribute("Id");
                    string query = elemQuery.GetAttribute("Query");
                    if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(query)) {
                        AceLogger.WriteError("Query config: guery ignored {0}", xnodeQuery.OuterXml);
                        continue;
                    }
                    string dbz = elemQuery.GetAttribute("Db");
                    if (string.IsNullOrEmpty(dbz)) dbz = qdb;
                    // Add throws on a duplicate (type, id) pair. That stops loading partway,
                    // leaving the entries added so far.
                    m_Queries.Add(Tuple.Create<string, string>(qtype, id), new LanralinQueryInfo {
                        Type = qtype, Db = dbz, Id = id, Query = query
                    });
                }
            }
            return true;
        }

        public bool GetQuery(string qtype, string id, out string qdb, out string query) {
            LanralinQueryInfo info;
            if (!m_Queries.TryGetValue(Tuple.Create<string,string>(qtype,id), out info)) {
                // On a miss, both outputs are set to null.
                qdb = query = null;
                return false;
            }
            qdb = info.Db; query = info.Query;
            return true;
        }
    }

    class LanralinQueryInfo {
        public string Type;
        public string Db;
        public string Id;
        public string Query;
    }
}

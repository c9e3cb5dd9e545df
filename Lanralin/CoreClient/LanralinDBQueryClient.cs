/*
 * Runs a query against a named database through CoreClient.Instance in two steps: it first fetches
 * field info for the query, then fetches the raw response and combines both into a DataTable with
 * BuildDbQueryTable. Field info is kept once it loads without error and is reused by later runs of
 * the same instance. Execute does the work on a new thread and reports through the client's
 * DataReceived, while the static helpers run synchronously on the caller's thread. Error reads
 * "not ready" until a run finishes.
 */
namespace Lanralin.CoreClient
{
    using System.Data;
    using Lanralin.Core;

    public class LanralinDBQueryClient
    {
        /// <summary>
        /// Receives DataReceived with the table, or null, plus the error text; it may be null, as
        /// in the static ExecuteQuery, where results are read from the properties instead.
        /// </summary>
        ILanralinDBQueryClient m_Client;
        
        LanralinDBQueryInfoResponse m_QueryInfo;
        LanralinDBResponse m_Response;

        public LanralinDBQueryClient(string query, ILanralinDBQueryClient client)
        {
            Query = query;
            this.m_Client = client;

            Error = "not ready";
        }

        public string Query { get; private set; } 
 
        public DataTable DataTable { get; private set; } 
        public string Error { get; private set; } 

        /// <summary>
        /// Returns at once; the result arrives later through the callback, raised on the thread
        /// named LanralinDBQueryClient.
        /// </summary>
        public void Execute(string db)
        {
            System.Threading.Thread td = new System.Threading.Thread(
                new System.Threading.ThreadStart(() =>
                {
                    ExecuteQuery(db);
                }));
            td.Name = "LanralinDBQueryClient";
            td.Start();
        }

        private bool IsQueryInfo
        { get { return m_QueryInfo != null && string.IsNullOrEmpty(m_QueryInfo.Error); } }

        private void ExecuteQuery(string db)
        {
            DataTable = null;
            Error = "not ready";

            if (!IsQueryInfo)
            {
                m_QueryInfo = CoreClient.Instance.LanralinDBQueryInfo(db, Query);
    
                if (!IsQueryInfo)
                {
                    // A null field-info reply gets a fixed message, so Error is never left empty
                    // on this path.
                    Error = m_QueryInfo != null ? m_QueryInfo.Error : "fail to load query fields info";
                    if (m_Client != null)
                    { m_Client.DataReceived(null, Error); }
                    return;
                }
            }
            m_Response = CoreClient.Instance.LanralinDBQuery(db, Query, null);
            // A failed query leaves DataTable null and hands null to the client.
            if (!string.IsNullOrEmpty(m_Response.Error))
            {
                Error = m_Response.Error;
                if (m_Client != null)
                { m_Client.DataReceived(null, Error); }
                return;
            }

            string err;
            // The builder may still report a problem through err; the table and that text are both
            // passed on together.
            DataTable = CoreClient.Instance.BuildDbQueryTable(m_QueryInfo, m_Response, out err);
            Error = err;

            if (m_Client != null)
            { m_Client.DataReceived(DataTable, Error); }
        }

        public static DataTable ExecuteQuery(string db, string query, out string err)
        {
            LanralinDBQueryClient client = new LanralinDBQueryClient(query, null);
            client.ExecuteQuery(db);
            err = client.Error;
            return client.DataTable;
        }

        /// <summary>
        /// Skips the field-info step entirely; on failure it returns null with err set, otherwise
        /// the raw value with err empty.
        /// </summary>
        public static object ExecuteScalar(string db, string query, out string err)
        {
            err = string.Empty;
            LanralinDBScalarResponse res = CoreClient.Instance.LanralinDBScalar(db, query);
            if (!string.IsNullOrEmpty(res.Error))
            {
                err = res.Error;
                return null;
            }
            return res.value;
        }
    }

}

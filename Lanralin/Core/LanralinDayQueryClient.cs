/*
 * Runs one query through ICoreServer.LanralinDayQuery and keeps either the resulting table or the
 * error text. Execute runs the query on a new thread and reports through the client callback. The
 * static ExecuteQuery runs it on the caller's thread with no callback, and ExecuteScalar passes
 * straight through to the server.
 */
using System;
using System.Data;
using System.Threading;
using FensaVio;
using WelvaTia;

namespace Lanralin.Core
{
    public class LanralinDayQueryClient
    {
        ICoreServer m_Serv;
        ILanralinDayQueryClient m_Client;
        LanralinDayQueryInfoResponse m_QueryInfo;
        LanralinDayResponse m_Response;
        public LanralinDayQueryClient(ICoreServer serv,string query,ILanralinDayQueryClient client)
        {
            m_Serv = serv;
            Query = query;
            m_Client = client;
            // "not ready" lets a caller tell a query still running from one that succeeded, whose
            // Error is null.
            Error = "not ready";
        }
        public string Query
        {
            get;
            private set;
        }
        public DataTable DataTable
        {
            get;
            private set;
        }
        public string Error
        {
            get;
            private set;
        }
        /// <summary>
        /// Starts a new thread and returns at once. DataTable and Error are set later by that
        /// thread, which then hands both to the client given to the constructor.
        /// </summary>
        public void Execute()
        {
            // New threads are foreground by default, so an unfinished query keeps the process
            // alive until the server call returns.
            Thread th = new Thread(this.ExecuteQuery);
            th.Name = "LanralinDayQueryClient";
            th.Start();
        }
        void ExecuteQuery()
        {
            string error;

            DataTable resTable= m_Serv.LanralinDayQuery(Query,out error);

            // The outcome depends only on the error text: a non-empty error discards any table the
            // server returned.
            if(!String.IsNullOrEmpty(error))
            {
                Error = error;
                DataTable = null;
                if (m_Client != null)
                    m_Client.DataReceived(DataTable, Error);
                return;
            }
            DataTable = resTable;
            // Error set to null is what marks success for callers that poll the properties.
            Error = null;
            if (m_Client != null)
                m_Client.DataReceived(DataTable, Error);
        }
        public static DataTable ExecuteQuery(ICoreServer serv,string query,out string err)
        {
            // A null client means no callback, so the result is read straight from the properties
            // once the synchronous call returns.
            LanralinDayQueryClient c = new LanralinDayQueryClient(serv, query, null);
            c.ExecuteQuery();
            err = c.Error;
            return c.DataTable;
        }
        public static object ExecuteScalar(ICoreServer serv,string query,out string err)
        {
            return serv.LanralinDayScalar(query,out err);
        }

    }
}

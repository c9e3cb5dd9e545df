/*
 * Runs read-only SQLite queries against the database registered under the "day" key, and tracks
 * the highest package id in its Packages table. ExecuteQuery and ExecuteScalar apply the same
 * pattern check before any connection is made. Query failures come back through the out error
 * string. UpdateLastPackage builds on ExecuteQuery to refresh the shared LastPackage value.
 */
using System;
using System.Linq;
using System.Data.SQLite;
using System.Data.Common;
using System.Data;
using System.IO;

namespace Lanralin.Core
{
    public class LanralinDayExecuter
    {
        private static string m_ConnectionString;
        /// <summary>
        /// The getter caches the first value it finds in the shared
        /// LanralinDbQueryExecuter.ConnectionStrings table; while the "day" entry is missing it
        /// returns null and looks again on the next call. The setter writes the cache and the table
        /// together.
        /// </summary>
        public static string ConnectionString
        {
            get
            {
                if (m_ConnectionString != null)
                    return m_ConnectionString;

                if (!LanralinDbQueryExecuter.ConnectionStrings.TryGetValue("day", out m_ConnectionString))
                    m_ConnectionString = null;

                return m_ConnectionString;
            }
            set
            {
                m_ConnectionString = value;
                LanralinDbQueryExecuter.ConnectionStrings["day"] = value;
            }
        }
        /// <summary>
        /// Holds the last nonzero result of UpdateLastPackage; a zero result leaves the earlier
        /// value in place.
        /// </summary>
        public static int LastPackage;
        public static DataTable ExecuteQuery(string query, out string error)
        {
            error = string.Empty;
            // Only text that begins with select after optional whitespace and has no semicolon
            // passes; anything else returns null with the error set and opens no connection.
            if (query != (rx_i)@"^\s*select[^;]*$")
            {
                error = "illegal query";
                return null;
            }

            // The query is trimmed before it runs; its case, including any quoted literal,
            // is kept as given.
            var q = query.Trim();
            SQLiteConnection con = new SQLiteConnection(ConnectionString, true);
            SQLiteDataAdapter da = new SQLiteDataAdapter(q, con);
            DataTable dt = new DataTable();
            try
            {
                // Fill opens the closed connection itself; on failure the exception message
                // becomes the error and null is returned.
                da.Fill(dt);
                return dt;
            }
            catch (Exception e)
            {
                error = e.Message;
                return null;
            }
            finally
            {
                con.Close();
            }
        }
        public static object ExecuteScalar(string query, out string error)
        {
            error = string.Empty;
            if (query != (rx_i)@"^\s*select[^;]*$")
            {
                error = "illegal query";
                return null;
            }

            SQLiteConnection con = new SQLiteConnection(ConnectionString, true);
            // Unlike ExecuteQuery, the command text is passed untrimmed.
            SQLiteCommand cmd = new SQLiteCommand(query, con);
            try
            {
                con.Open();
                return cmd.ExecuteScalar();
            }
            catch (Exception e)
            {
                error = e.Message;
                return null;
            }
            finally
            {
                con.Close();
            }
        }
        public static DateTime LastUpdateTime { get; set; }
        public static DateTime GetLastUpdate()
        {
            // The pattern takes the text after data source= up to the first semicolon, e.g. "data
            // source=day.db;version=3" gives day.db.
            if (ConnectionString == null || ConnectionString != (rx_i)@"^data source=([^;]+)")
                return DateTime.MinValue;
            var f = rx.D1;
            if (!File.Exists(f))
                return DateTime.MinValue;

            return File.GetLastWriteTime(f);
        }
        private static int GetLastPackage()
        {
            var q = "select max(updid) as lastpkg from Packages";
            var err = "";
            var t = LanralinDayExecuter.ExecuteQuery(q, out err);
            // A query error or an empty result counts as no package and yields 0.
            if (!string.IsNullOrEmpty(err) || t == null || t.Rows.Count == 0)
                return 0;
            try
            {
                var p = t.Rows[0]["lastpkg"];
                // max() of an empty table is NULL: there is no last package.
                if(p == null || p == DBNull.Value)
                    return 0;

                // Both int and long results are unboxed directly; any other type falls back to
                // parsing its text.
                if(p is int)
                    return (int)p;

                if(p is long)
                    return (int)(long)p;

                int pn;
                if (!int.TryParse(p.ToString(), out pn))
                {
                    AceLogger.WriteError("LanralinDayExecuter: fail to get aocday last package - error pkg no.");
                    return 0;
                }
                return pn;
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e, "LanralinDayExecuter: fail to get aocday last package.");
                return 0;
            }
        }
        public static int UpdateLastPackage()
        {
            // Zero stands for failure or an empty table, so it never overwrites a known package
            // number.
            var p = GetLastPackage();
            if (p != 0)
                LastPackage = p;
            return p;
        }
    }
}

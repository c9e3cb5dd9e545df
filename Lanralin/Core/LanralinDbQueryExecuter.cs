using System;
using System.Collections.Concurrent;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;

using System.Data.SQLite;

namespace Lanralin.Core {
    /// <summary>
    /// LanralinDbQueryExecuter is the class responsible for executing the query
    /// </summary>
    public class LanralinDbQueryExecuter { 

		/// <summary>
		/// The connection strings dictionary
		/// </summary>
		public static ConcurrentDictionary<string, string> ConnectionStrings = new ConcurrentDictionary<string, string>();

		public static bool IsSqLiteConnectionString(string connectionString) {
			return (connectionString != (rx_i)"initial catalog");
		}

		/// <summary>
		/// Returns false if unknown datasource the connection string itself for a valid datasource
		/// </summary>
		/// <param name="db"></param>
		/// <param name="conn"></param>
		/// <returns></returns>
		public static bool TryGetConnectionString(string db, out string conn) {
			return ConnectionStrings.TryGetValue(db, out conn);
		}

		public static void SetConnectionString(string db, string conn) {
			ConnectionStrings[db] = conn;
		}


		/// <summary>
		/// Execute a query function, return the result table and errors string explaining the error if failed
		/// </summary>
		/// <param name="db"></param>
		/// <param name="query"></param>
		/// <param name="error"></param>
		/// <param name="allowExec"></param>
		/// <returns></returns>
		public static DataTable ExecuteQuery(string db, string query, out string error, bool allowExec = false) {
            error = string.Empty;
			string select_query_regex = @"^\s*(with|select";
			if (allowExec) {
				select_query_regex += "|exec";
			}
			select_query_regex += @")[^;]*$";
			if (string.IsNullOrEmpty(query) || query != (rx_i)select_query_regex)	{
				error = "illegal query";
                return null;
            }
			if (!ConnectionStrings.TryGetValue(db, out string conn) || conn == null) {
				error = "unknown db " + db;
				return null;
            }
			var tsql = query.Trim(); // tsql should not be used beyond this point to enforce paramterized sql queries
			DataTable result = new DataTable();
			if (IsSqLiteConnectionString(conn)) {
				SQLiteConnection myConnection = new SQLiteConnection(conn, true);
				SQLiteDataAdapter dataAdapter = new SQLiteDataAdapter(tsql, myConnection);
				try {
					dataAdapter.Fill(result);
				} catch (Exception exc) {
					error = exc.Message;
					return null;
				} finally	{
                    myConnection.Close();
                }
			} else {

				SqlConnection myConnection = new SqlConnection(conn);
				SqlDataAdapter dataAdapter;
                dataAdapter = new SqlDataAdapter(tsql, myConnection);

				try {
					dataAdapter.Fill(result);
				} catch (Exception exc) {
					error = exc.Message;
					return null;
				} finally {
					myConnection.Close();
				}
			}
			return result;
		}

		/// <summary>
		///  Executes the query and returns a scalar
		/// </summary>
		/// <param name="db"></param>
		/// <param name="query"></param>
		/// <param name="error"></param>

		public static object ExecuteScalar(string db, string query, out string error) {
			error = string.Empty;
			if (query != (rx_i)@"^\s*select[^;]*$") {
				error = "illegal query";
				return null;
			}
			if (!ConnectionStrings.TryGetValue(db, out string conn) || conn == null) {
				error = "unknown db " + db;
				return null;
			}
			var tsql = query.Trim().ToLower(); // tsql should not be used beyond this point to enforce paramterized sql queries
			object result;
			if (IsSqLiteConnectionString(conn)) {
				SQLiteConnection myConnection = new SQLiteConnection(conn, true);
				SQLiteCommand myCommand = new SQLiteCommand(query, myConnection);
				try	{
					myConnection.Open();
					result = myCommand.ExecuteScalar();
				} catch (Exception exc) {
					error = exc.Message;
					result = null;
				} finally {
					myConnection.Close();
				}
				return result;
			} else {
				SqlConnection myConnection = new SqlConnection(conn);
				SqlCommand myCommand = new SqlCommand(query, myConnection);
				try {
					myConnection.Open();
					result = myCommand.ExecuteScalar();
				} catch (Exception exc)	{
					error = exc.Message;
					result = null;
				} finally	{
					myConnection.Close();
				}
				return result;
			}
		}

		// get the db write time by looking at the sqlite file 
		public static DateTime GetLastUpdate(string db) {
			if (!ConnectionStrings.TryGetValue(db, out string conn)) {
				return DateTime.MinValue;
			}
			if (conn == null) {
				return DateTime.MinValue;
			}
			if (conn != (rx_i)@"^data source=([^;]+)") {
				return DateTime.MinValue;
			}
			string path = rx.D1;
			if (!File.Exists(path)) {
				return DateTime.MinValue;
			}
			return File.GetLastWriteTime(path);
		}

		// get the package number of the last execute package
		public static int GetLastPackage(string db) {
			var query = @"select max(updid) as lastpkg from Packages";
			var error = "";
			var dt = ExecuteQuery(db, query, out error, false);
			if (!string.IsNullOrEmpty(error) || dt == null || dt.Rows.Count == 0) {
				return 0;
			}
			try {
				var o = dt.Rows[0]["lastpkg"];
				// max() of an empty table is NULL: there is no last package.
				if (o == null || o == DBNull.Value) {
					return 0;
				}
				if (o is int) {
					return (int) o;
				}
				if (o is long) {
					return (int) (long) o;
				}
				if (!int.TryParse(o.ToString(), out int i)) {
					AceLogger.WriteError("LanralinDayExecuter: fail to get aocday last package - error pkg no.");
					return 0;
				}
				return i;
			} catch (Exception ex) {
				AceLogger.WriteException(ex, "LanralinDayExecuter: fail to get aocday last package.");
                return 0;
			}
		}
	}
}

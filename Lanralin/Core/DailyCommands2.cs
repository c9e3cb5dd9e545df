/*
 * Runs SQL scripts as daily commands. Execute logs the run, calls ExecuteScript and rethrows any
 * failure, so it returns true only on success. ExecuteScript picks a path by Invoker: Ado and
 * AdoTransaction go to AdoExecuteScript, which throws here and is left to subclasses. Any other
 * value runs osql.exe with switches built from the parsed ConnectionString plus the Script text or
 * file. The two concrete commands only preset the input kind, the Ado invoker, the script, the
 * connection and the description.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using Lanralin.Utils;


namespace Lanralin.Core
{
	public class SqlScriptCommand : DailyCommand, ISqlScriptCommand
	{
		public SqlInputKind InputKind { get; set; }
		public SqlInvokeKind Invoker { get; set; }
		public string Script { get; set; }
		public string ConnectionString { get; set; }
		public string DbName { get; set; }
		public event SqlInfoMessageEventHandler SqlInfo;

		public override bool Execute(object context)
		{
			try
			{
				Logger.WriteInfo("[SQL SCRIPT::{0}] run", GetType().Name);
				ExecuteScript();
			}
			catch (Exception ex)
			{
				Logger.WriteError("run sql script failed: " + ex.Message);
				Logger.WriteError("STACK TRACE: " + ex.StackTrace);
				throw;
			}
			return true;
		}

		protected void ExecuteScript()
		{
			Logger.WriteInfo("Execute sql script....");
			if (Invoker == SqlInvokeKind.Ado || Invoker == SqlInvokeKind.AdoTransaction)
				AdoExecuteScript();
			else
				OsqlExecuteScript();
			Logger.WriteInfo("Finish - Execute sql script....");
		}

		protected virtual void OsqlExecuteScript()
		{
			string osqlPath = "osql.exe";

			var ps = new System.Diagnostics.Process();
			var psi = new System.Diagnostics.ProcessStartInfo(osqlPath);
			// Arguments start with the server, database and login switches, then take -Q with the
			// inline text in quotes or -i with the script path.
			psi.Arguments = ConvertSqlConnectionToOsqlArg(ConnectionString);
			if (InputKind == SqlInputKind.InlineScript)
				psi.Arguments += string.Format(" -Q \"{0}\"", Script);
			else
				psi.Arguments += string.Format(" -i {0}", Script);
			// The existence and signature checks both run before the process starts; a failure in
			// either throws, and osql is never launched.
			if (!System.IO.File.Exists(osqlPath))
				throw new Exception("File " + osqlPath +
							" not found - not running the command " + osqlPath);
			String err;
			if (!Lanralin.Utils.Security.VerifyExecutable(osqlPath, out err, true))
				throw new Exception("Cannot verify " + osqlPath +
					" is correcly signed - not running the command " + osqlPath + " (err=" + err + ")");
			ps.StartInfo = psi;
			if (!ps.Start())
				throw new Exception("fail to run osql");
			ps.WaitForExit();
			// WaitForExit blocks until osql ends; a nonzero exit code becomes an exception, which
			// Execute logs and rethrows.
			if (ps.ExitCode != 0)
				throw new Exception("osql exit with bad code : " + ps.ExitCode);
		}

		protected virtual void AdoExecuteScript()
		{
			throw new Exception("osql AdoExecute not supported");
		}
		private void connection_InfoMessage(object sender, SqlInfoMessageEventArgs e)
		{
			if (SqlInfo != null)
				SqlInfo(sender, e);
		}


		private static string ConvertSqlConnectionToOsqlArg(string connection)
		{
			string server, catalog, username, password;
			bool trustedConnection;
			ParseSqlConnection(connection, out server, out catalog,
				out trustedConnection, out username, out password);
			// "Data Source=srv;Initial Catalog=db;User ID=u;Password=p" gives "-S srv -d db -U u
			// -P p ", while a string without User ID gives "-S srv -d db -E ".
			if (trustedConnection == false)
				return string.Format("-S {0} -d {1} -U {2} -P {3} ", server, catalog, username, password);
			else
				return string.Format("-S {0} -d {1} -E ", server, catalog);
		}
		private static void ParseSqlConnection(string connection,
			out string server, out string catalog,
			out bool trustedConnection, out string username, out string password)
		{
			username = password = null;


			// Keys match case-insensitively, so "data source" and "Data Source" read the same
			// entry; a missing key reads as null.
			var conn = new System.Collections.Specialized.NameValueCollection
							(StringComparer.InvariantCultureIgnoreCase);
			foreach (var item in connection.Split(';'))
			{
				var kv = item.Split('=');
				// Only items with exactly one '=' are kept, so an empty item or a value that holds
				// '=' is dropped.
				if (kv.Length == 2)
					conn.Add(kv[0].Trim(), kv[1].Trim());
			}
			server = conn["Data Source"];
			catalog = conn["Initial Catalog"];
			try { username = conn["User ID"]; }
			catch { };
			try { password = conn["Password"]; }
			catch { };
			// An absent or empty User ID selects Windows authentication (-E) in
			// ConvertSqlConnectionToOsqlArg.
			trustedConnection = string.IsNullOrEmpty(username);
		}
	}


	public class SqlDailyScriptCommand : SqlScriptCommand
	{ // can read from a file.
		public SqlDailyScriptCommand(String scriptfile, String connstr, String description = null)
		{
			InputKind = SqlInputKind.InputFile;
			// With Ado set, Execute goes to AdoExecuteScript rather than osql.
			Invoker = SqlInvokeKind.Ado;
			Script = scriptfile;
			ConnectionString = connstr;
			Description = description;
		}

		public override bool Execute(object context)
		{
			return base.Execute(context);
		}

	}
	public class SqlDailyInlineCommand : SqlScriptCommand
	{
		public SqlDailyInlineCommand(String scriptfile, String connstr, String description = null)
		{
			InputKind = SqlInputKind.InlineScript;
			Invoker = SqlInvokeKind.Ado;
			Script = scriptfile;
			ConnectionString = connstr;
			Description = description;
		}
	}
}

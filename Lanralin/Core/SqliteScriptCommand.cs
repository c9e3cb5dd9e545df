/*
 * Runs a SQL script against SQLite, either by starting the sqlite3 executable or in-process
 * through System.Data.SQLite. The executable path builds a -bail command line. It passes the
 * script as a .read of a file that is first rewritten to UTF-8 without a byte-order mark, or as
 * inline text. It then logs the tool's output and fails on a nonzero exit code. The in-process
 * path splits the script into statements at their leading keywords and runs them in order on one
 * connection, optionally in one transaction, reporting progress to the listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Lanralin.Core
{
    public class SqliteScriptCommand : SqlScriptCommand
    {
        private ICommandLister m_listner;

        public SqliteScriptCommand(ICommandLister listner)
        {
            m_listner = listner;
            Sqlite3Path = "sqlite3.exe";
        }

        public String Sqlite3Path { get; set; }

        protected override void OsqlExecuteScript()
        {

            // A connection string that fails this check throws before any process is set up.
            if (ConnectionString != (rx_i)@"data[ ]+source[ ]*[=][ ]*([^;]+)[;]?.*$")
            {
                throw new Exception("error while parsing connection string: " + ConnectionString);
            }
            System.Diagnostics.ProcessStartInfo RunCommandInfo = new System.Diagnostics.ProcessStartInfo();

            RunCommandInfo.CreateNoWindow = true;
            RunCommandInfo.UseShellExecute = false;
            RunCommandInfo.RedirectStandardOutput = true;
            RunCommandInfo.RedirectStandardError = true;

            RunCommandInfo.FileName = Sqlite3Path; // or sqlite3.exe from syspath
            // -bail makes sqlite3 stop at the first failing statement, so the exit code reflects
            // the error.
            RunCommandInfo.Arguments = String.Format(@" -bail ""{0}""", rx.D1);
            if (InputKind == SqlInputKind.InputFile)
            {
                var script = Script;
                script += (rx_i)@"\\" / @"\\";
                RunCommandInfo.Arguments += " \".read " + script + "\"";

                //convert input file to UTF8 
                ConvertScriptEncoding(Script, new UTF8Encoding(false));
            }
            else if (InputKind == SqlInputKind.InlineScript)
            {
                RunCommandInfo.Arguments += " \"" + Script + "\"";
            }


            String err;
            if (!Lanralin.Utils.Security.VerifyExecutable(Sqlite3Path, out err, false))
                throw new Exception("Cannot verify " + RunCommandInfo.FileName +
                    " is correcly signed - not running the command " + RunCommandInfo.FileName + " " + RunCommandInfo.Arguments + " (err=" + err + ")");


            System.Diagnostics.Process RunCommandProcess = new System.Diagnostics.Process();
            // Stderr lines are logged at info level just like stdout; args.Data is null once a
            // stream closes.
            RunCommandProcess.OutputDataReceived += (sender, args) =>
            {
                Logger.WriteInfo("sqlite3: received output: {0}", args.Data);
            };
            RunCommandProcess.ErrorDataReceived += (sender, args) =>
            {
                Logger.WriteInfo("sqlite3: received output: {0}", args.Data);
            };
            RunCommandProcess.StartInfo = RunCommandInfo;
            try
            {
                Logger.WriteInfo("running: {0} {1}", RunCommandInfo.FileName, RunCommandInfo.Arguments);
                if (!RunCommandProcess.Start())
                    throw new Exception("fail to run osql, exit code " + RunCommandProcess.ExitCode);
                // The asynchronous reads drain both redirected pipes while WaitForExit blocks, and
                // they are what make the two handlers fire.
                RunCommandProcess.BeginOutputReadLine();
                RunCommandProcess.BeginErrorReadLine();
            }
            catch (Exception ex)
            {
                AceLogger.WriteError("exception when run sqlite3: " + ex.Message);
                throw ex;
            }
            RunCommandProcess.WaitForExit();
            if (RunCommandProcess.ExitCode != 0)
                throw new Exception("sqlite3 exit with bad code : " + RunCommandProcess.ExitCode);

        }

        private void ConvertScriptEncoding(String script, Encoding trgEncoding)
        {
            Encoding encoding = StringUtils.GetFileEncoding(script);
            // When the code page is already the target, no backup is made and the file is left as
            // is.
            if (encoding.CodePage == trgEncoding.CodePage)
                return;
            string backup = script + "." + encoding.EncodingName;
            // File.Copy without overwrite throws if this backup name already exists, which stops
            // the conversion before the script is touched.
            File.Copy(script, backup);
            using (StreamReader reader = new System.IO.StreamReader(backup, encoding))
            {
                using (System.IO.StreamWriter writer = new System.IO.StreamWriter(script, false, trgEncoding))
                {
                    // Each char is converted on its own, except that a surrogate pair is kept
                    // together in one conversion.
                    while (reader.Peek() >= 0)
                    {
                        char ch = (char)reader.Read();
                        string s = ch.ToString();
                        if (char.IsHighSurrogate(ch) && reader.Peek() >= 0)
                            s += (char)reader.Read();
                        Byte[] bytes = encoding.GetBytes(s);
                        bytes = Encoding.Convert(encoding, trgEncoding, bytes);
                        writer.Write(trgEncoding.GetString(bytes));
                    }
                    // A trailing ';' is appended so that the last statement is terminated when
                    // sqlite3 reads the file.
                    writer.Write(";");
                    writer.Flush();
                }
            }
        }

        protected override void AdoExecuteScript()
        {

            Logger.WriteInfo("Execute sql script....");
            var script = Script;
            if (InputKind == SqlInputKind.InputFile)
            {
                // File input is read as UTF-8; inline input is parsed exactly as given.
                script = File.ReadAllText(Script, Encoding.UTF8);
            }
            var scriptCommands = new List<String>();
            var scriptCommand = "";
            var scriptCommand0 = "";
            var parsingWatch = new System.Diagnostics.Stopwatch();
            parsingWatch.Start();
            var endStp = new System.Text.RegularExpressions.Regex(@"(?:^|(\*/|;)\s*|\r?\n)\s*(INSERT |UPDATE |DELETE |CREATE |ALTER |DROP |PRAGMA |VACUUM )", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            var multiLineComment = new System.Text.RegularExpressions.Regex(@"^\s*/\*\*\*.*?\*\*\*/\s*$", System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.Compiled);
            var frag = script;
            // i counts keyword matches, p is the offset in script where the current window starts,
            // and d is the window length.
            int i = 0, p = 0, d = 0;
            for (; ; )
            {
                var m = endStp.Match(frag);
                if (m.Success)
                {
                    var delim = m.Groups[0].Value;
                    var beforedelim = m.Groups[1].Value;
                    var onlywhereSentense = m.Groups[2].Value;
                    // For "CREATE TABLE t(a);\nINSERT INTO t VALUES(1);" the first match is
                    // "CREATE " at 0 with nothing before it, so nothing is added and p becomes 7;
                    // the next match is ";\nINSERT ", which yields "TABLE t(a);", stored as
                    // "CREATE TABLE t(a);".
                    scriptCommand = (m.Result("$`") + beforedelim).Trim();
                    var mloc = m.Index;
                    if (scriptCommand != "")
                    {
                        scriptCommand = multiLineComment.Replace(scriptCommand, "").Trim();
                        if (scriptCommand != "")
                            scriptCommands.Add(scriptCommand0 + scriptCommand);
                    }
                    if ((++i % 1000) == 0)
                    {
                        Logger.WriteVerbose("{3} Parse {0} exper in {1}ms- commands {2}", i, parsingWatch.ElapsedMilliseconds, scriptCommands.Count, DbName);
                    }
                    // The matched keyword lies behind p, so it is kept here and prefixed to the
                    // statement text that follows it.
                    scriptCommand0 = onlywhereSentense;
                    p += mloc + delim.Length;
                    d = 10000;
                }
                else
                {
                    // No match and the window already reaches the end, so what remains is the last
                    // statement, e.g. "INTO t VALUES(1);" stored as "INSERT INTO t VALUES(1);". An
                    // empty script ends here at once with no commands.
                    if (p + d == script.Length)
                    {
                        if (frag != "")
                        {
                            frag = multiLineComment.Replace(frag, "").Trim();
                            if (frag != "")
                            {
                                scriptCommands.Add(scriptCommand0 + frag.Trim());
                                break;
                            }
                        }
                        break;
                    }
                    // Otherwise the window grows by 10000 chars, so a long statement is scanned
                    // until its end or the next keyword.
                    d += 10000;
                }
                // Clamped so that Substring never reads past the end of the script.
                if (d > (script.Length - p))
                    d = script.Length - p;
                frag = script.Substring(p, d);
            }
            parsingWatch.Stop();
            Logger.WriteInfo("Parse all scripts. expers={0}. commands={1}. in {2}ms", i, scriptCommands.Count, parsingWatch.ElapsedMilliseconds);

            // Only AdoTransaction wraps all commands in one transaction; with Ado each statement
            // commits on its own.
            bool inTransaction = Invoker == SqlInvokeKind.AdoTransaction;
            //requires new System.Data.SQLite 
            //requires using System.Data.SQLite instead using System.Data.SqlClient; for SQLiteConnection and SQLiteCommand
            var conn = new System.Data.SQLite.SQLiteConnection(this.ConnectionString);
            System.Data.SQLite.SQLiteTransaction t = null;
            string command = String.Empty;
            try
            {
                conn.Open();
                if (inTransaction)
                    t = conn.BeginTransaction();
                var m_cmd = conn.CreateCommand();
                if (inTransaction)
                    m_cmd.Transaction = t;
                Logger.WriteInfo("[SQL SCRIPT::{0}] run", Script);
                Logger.WriteInfo("total commands = " + scriptCommands.Count);
                for (i = 0; i < scriptCommands.Count; ++i)
                {
                    command = scriptCommands[i];
                    if (i % 100 == 0)
                        Logger.WriteVerbose("{0} sqlite exec {1}/{2}", DbName, i, scriptCommands.Count);
                    m_cmd.CommandText = scriptCommands[i];
                    m_cmd.ExecuteNonQuery();
                    // Progress is i/count before the increment, so four commands report 0, 0.25,
                    // 0.5 and 0.75.
                    if (m_listner != null)
                        m_listner.UpdateProgress((double)i / scriptCommands.Count, string.Format("exec {0}/{1}", i, scriptCommands.Count));
                }
                if (inTransaction)
                    t.Commit();
            }
            catch (Exception ex)
            {
                // command holds the statement that failed, or the empty string if opening the
                // connection failed.
                Logger.WriteInfo("fail to execute: {0}", command);
                AceLogger.WriteError("executing script failed (reason:{0})", ex.Message);
                // The rollback discards every statement run so far; without a transaction the
                // earlier statements stay applied.
                if (inTransaction)
                    t.Rollback();
                throw;
            }
            finally
            {
                conn.Close();
            }
            Logger.WriteInfo("Finish - Execute sql script....");
        }
    }


}

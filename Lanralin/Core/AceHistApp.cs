/*
 * Gets the highest package id from a SQLite database and defines a small command scheme.
 * DailyCommand supplies a Description and an Execute that throws unless a subclass overrides it.
 * CopyCommand overrides Execute to copy one file; it reports failure by logging and returning
 * false rather than throwing.
 */
using Lanralin;
using System;
using System.IO;
using System.Linq;

namespace Lanralin.Core
{
    public class LanralinSyncSql
    {
        public LanralinSyncSql(string connstr)
        {
            // The connection is created here but not opened; GetLastPackageId opens it only when
            // it needs to.
            connection_ = GetConnection(connstr);
        }
        public int GetLastPackageId()
        {
            Exception last = null;
            // The state is captured before opening so that finally closes only a connection this
            // call opened; a connection the caller opened stays open.
            var connState = connection_.State;
            try
            {
                if (connState != System.Data.ConnectionState.Open)
                    connection_.Open();
                var sql = "SELECT Max(updId) FROM Packages";
                var cmd = connection_.CreateCommand();
                cmd.CommandText = sql;
                object obj = cmd.ExecuteScalar();
                cmd.Dispose();
                // MAX over an empty Packages table gives NULL, which comes back as DBNull, so an
                // empty table yields 0; ids 3 and 7 yield 7.
                if (obj is DBNull)
                    return 0;
                return Convert.ToInt32(obj);
            }
            catch (Exception ex)
            {
                Logger.WriteError("fail requsting last package from " + connection_.ConnectionString);
                last = ex;
            }
            finally
            {
                if (connState != System.Data.ConnectionState.Open)
                    connection_.Close();
            }
            // The exception is held until finally has closed the connection, then rethrown, so the
            // caller still sees the failure after the log line.
            if (last != null) {
                throw last;
            }
            return -1;
        }
        public string ConnectionString => connection_.ConnectionString;

        public static System.Data.Common.DbConnection GetConnection(string connstr)
        {
            return new System.Data.SQLite.SQLiteConnection(connstr);
        }

        System.Data.Common.DbConnection connection_;

    }
    public class DailyCommand
    {
        public DailyCommand()
        {
            // Subclass constructors that assign Description overwrite this default, even with
            // null.
            Description = this.GetType().Name;
        }
        public virtual String Description { get; set; }
        public virtual bool Execute(Object context)
        {
            throw new NotSupportedException();
        }
    }

    public class CopyCommand : DailyCommand
    {
        public readonly String Src;
        public readonly String Dst;

        public CopyCommand(String src, String dst, string description = null)
        {
            Src = src;
            Dst = dst;
            Description = description;
        }

        public override bool Execute(object context)
        {
            try
            {
                // Passing true overwrites an existing Dst instead of failing.
                File.Copy(Src, Dst, true);
            }
            catch (Exception ex)
            {
                Logger.WriteError("fail to copy {0} to {1}", Src, Dst);
                Logger.WriteError("Reason: " + ex.Message);
                return false;
            }
            return true;
        }

    }
}

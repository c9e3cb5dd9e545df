/*
 * Static entry point for reading historic rates, events, intraday data and maintenance information
 * from a database. Setting ConnectionString stores the string, registers it under the "hist" key
 * of LanralinDbQueryExecuter.ConnectionStrings, checks that it is not empty, and switches the
 * adapter mode between SQL and SQLite depending on whether the string mentions "Initial Catalog".
 * Each public query builds a new adapter through CreateInstance and passes the call on to it. When
 * MyConnectionString is set and a symbol is given, a SQLite adapter on that string is tried first
 * and kept only if the symbol is found there; otherwise the adapter for ConnectionString is used.
 */
using System;
using System.Data;

using System.Data.Common;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Reflection;


namespace Lanralin.Core.HistRate
{
    /// <summary>
    /// manage primitive access to the historic rates database
    /// </summary>
    public static class LanralinHist
    {
        public enum HistoricDataKind
        {
            Auto,
            OriginalRates,
            Rates,
            Yields,
            Duration,
            HistSpread,
            ImpliedVolatility,
            Value,
            MarketValue,
            PERatio,
            PBVRatio,
            NavRate,
            RedemptionRate,
            SmartMoneyT,
            SmartMoneyM,
            SmartMoneyF,
            SmartMoneyP,
            SmartMoneyE,
            SmartMoneyN,
            SmartMoneyO,
            SmartMoneyZ,

            ShortWeekBalance,
            ShortPrevBalance,
            ShortWeekBalanceNisK,
            ShortBalanceToDailyTurnOver,
            ShortWeekChgDiff,
            ShortWeekChgInSale,
            ShortWeekChgInBuy
        }

        private enum DbAdapterMode { SQL, SQLite }

        /// <summary>
        /// Stays SQL until the ConnectionString setter runs SetDbAdapterMode.
        /// </summary>
        private static DbAdapterMode mode_ = DbAdapterMode.SQL;

        private static string connString_;

        public static string ConnectionString
        {
            get { return LanralinHist.connString_; }
            set
            {
                // connString_ starts as null, so assigning null first returns here without
                // reaching AssertConnectionString.
                if (connString_ == value)
                    return;
                connString_ = value;

                // The value is stored and registered before the check below, so an empty string is
                // kept in both places even though the assertion then throws.
                LanralinDbQueryExecuter.ConnectionStrings["hist"] = value;

                AssertConnectionString();
                SetDbAdapterMode();
            }
        }

        static string myConnectionString_;

        public static string MyConnectionString
        {
            get { return myConnectionString_; }
            set { myConnectionString_ = value; }
        }

        public static bool IsSqLiteConnectionString(string connectionString)
        {
            // Any string without "Initial Catalog" (case-insensitive) counts as SQLite: "Data
            // Source=hist.db" gives true, "Data Source=srv;Initial Catalog=Hist" gives false. A
            // null argument makes Regex.IsMatch throw.
            return !Regex.IsMatch(connectionString, "Initial Catalog", RegexOptions.IgnoreCase);
        }
        
        private static void SetDbAdapterMode()
        {
            if (IsSqLiteConnectionString(connString_))
                mode_ = DbAdapterMode.SQLite;
            else
                mode_ = DbAdapterMode.SQL;
        }

        public enum HistoricEvents
        {
            /// <summary>
            /// The values are distinct powers of two, so they can be OR-combined into one filter
            /// value.
            /// </summary>
            Dividend = 1,
            Benefit = 2,
            Split = 4,
            Interest = 8
        }

        public static DataTable GetEvents(string symbol, DateTime? start, DateTime? end, HistoricEvents? filter)
        {
            // Passing the symbol lets CreateInstance choose the MyConnectionString adapter when
            // that database holds the symbol.
            ILanralinHistDbAdapter dbAdapter = CreateInstance(null, symbol);

            return dbAdapter.GetEvents(symbol, start, end, filter);
        }

        public static DataTable GetEvents(string symbol)
        {
            return GetEvents(symbol, null, null, null);
        }

        public static DataTable GetHistoricData(out HistoricDataKind dataKind, string symbol, HistoricDataKind reqDataKind, DateTime? dtStart = null, DateTime? dtEnd = null, ICoreServer CoreServ = null)
        {
            ILanralinHistDbAdapter dbAdapter = CreateInstance(CoreServ, symbol);

            // The adapter sets dataKind to the kind of data it actually returned, which callers
            // such as GetHistoricRates check.
            return dbAdapter.GetHistoricData(out dataKind, symbol, reqDataKind, dtStart, dtEnd);
        }

        public static DateTime GetLastUpdateDate()
        {
            // With no symbol, CreateMySqlInstance returns null, so the adapter for
            // ConnectionString is always used here.
            ILanralinHistDbAdapter dbAdapter = CreateInstance(null);

            return dbAdapter.GetLastUpdateDate();
        }

        public static int GetMaxPackage()
        {
            ILanralinHistDbAdapter dbAdapter = CreateInstance(null);

            return dbAdapter.GetMaxPackage();
        }

        public static void DoVacuum(string connStr="")
		{
            ILanralinHistDbAdapter dbAdapter = CreateInstance(null);

            dbAdapter.DoVacuum(connStr);
        }

        public static DataTable GetHistoricRates(string symbol, bool fixedRates, DateTime? start, DateTime? end, ICoreServer serv)
        {
            HistoricDataKind reqDataKind = HistoricDataKind.Rates;

            // fixedRates true asks for Rates, false asks for OriginalRates.
            if (!fixedRates) reqDataKind = HistoricDataKind.OriginalRates;

            HistoricDataKind dataKind;

            DataTable historicRates = GetHistoricData(out dataKind, symbol, reqDataKind, start, end, serv);

            // The kind is checked only when a table came back; a null result is returned without
            // the check.
            if (historicRates != null)
                Trace.Assert(dataKind == HistoricDataKind.Rates || dataKind == HistoricDataKind.OriginalRates, "internal error - datakind is not rates");

            return historicRates;
        }

        public static DataTable GetHistoricRates(string symbol, bool fixedRates, ICoreServer serv)
        {
            return GetHistoricRates(symbol, fixedRates, null, null, serv);
        }

        public static DataTable GetIntraDayData(string symbol, DateTime? start = null, DateTime? end = null)
        {
            ILanralinHistDbAdapter dbAdapter = CreateInstance(null, symbol);

            DataTable result = dbAdapter.GetIntraDayData(symbol, start, end);

            return result;
        }

        private static ILanralinHistDbAdapter CreateInstance(ICoreServer serv, string symbol = null)
        {
            // If MyConnectionString is null or empty, the alternate database is skipped entirely.
            if (!String.IsNullOrEmpty(MyConnectionString))
            {
                ILanralinHistDbAdapter dbAdapter = CreateMySqlInstance(symbol, serv);
                if (dbAdapter != null)
                    return dbAdapter;
            }

            return InternalCreateInstance(serv);
        }

        private static ILanralinHistDbAdapter CreateMySqlInstance(string symbol, ICoreServer serv)
        {
            // The alternate adapter is tried only when the main mode is SQLite and a symbol is
            // supplied.
            if (mode_ != DbAdapterMode.SQLite || String.IsNullOrEmpty(symbol))
                return null;

            try
            {
                ILanralinHistDbAdapter dbAdapter = new LanralinHistLite(MyConnectionString, serv);

                // run a query to check if this symbol exists
                string command = String.Format("SELECT Enum FROM vSecsEnumType WHERE Seccode = '{0}'", symbol.Replace("'", "''"));

                string currtype = (string) dbAdapter.ExecuteScalar(command);

                // A null or empty Enum value means the symbol is not in this database, so the
                // caller falls back to the main adapter. Any exception in the block below leads to
                // the same fallback.
                if (String.IsNullOrEmpty(currtype))
                    return null;

                return dbAdapter;
            }
            catch { return null; }
        }

        private static ILanralinHistDbAdapter InternalCreateInstance(ICoreServer serv)
        {
            ILanralinHistDbAdapter dbAdapter;
            // A new adapter is built on every call; no adapter instance is cached between queries.
            if (mode_ == DbAdapterMode.SQL)
                dbAdapter = new LanralinHistSQL(ConnectionString, serv);
            else
                dbAdapter = new LanralinHistLite(ConnectionString, serv);
            return dbAdapter;
        }

        public static void AssertConnectionString()
        {
            // Called from the ConnectionString setter after the value has been stored.
            if (String.IsNullOrEmpty(connString_))
            {
                throw new LanralinHistException("מחרוזת התחברות לשרת נתונים לא הוגדרה", new Exception("not initialized (LanralinHist.ConnectionString = [connection string])"));
            }
        }
    }
}

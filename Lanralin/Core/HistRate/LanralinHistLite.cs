/*
 * Reads historical market series from a SQLite database and returns them as DataTables with Dt0,
 * Open, High, Low, LastTrade and Volume columns, plus a Dt column derived from Dt0.
 * GetHistoricData settles the requested kind, asking the core server for the item's type code when
 * Auto is given, then hands off to one query builder per group of kinds. Each builder formats a
 * SELECT around the escaped symbol, runs it through ExecuteQuery and converts the date column.
 * Each query opens its own connection from the stored connection string. The static constructor
 * turns on SQLite shared cache before the type is first used.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Lanralin.Core.HistRate
{
    /// <summary>
    /// Keeps no open connection between calls; its only state is the connection string and the core
    /// server reference.
    /// </summary>
    public sealed class LanralinHistLite : ILanralinHistDbAdapter
    {
        /// <summary>
        /// Used by every query and by DoVacuum when that method is given an empty connection
        /// string.
        /// </summary>
        private string connString_;

        /// <summary>
        /// Native SQLite interop entry point; passing 1 turns on shared cache for connections
        /// opened after the call.
        /// </summary>
        [DllImport("SQLite.Interop.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_enable_shared_cache(int enable);

        /// <summary>
        /// Runs once, before any instance or static member is used, so shared cache is already on
        /// when the first connection here opens.
        /// </summary>
        static LanralinHistLite()
        {
            sqlite3_enable_shared_cache(1);
        }

        /// <summary>
        /// Supplies item type codes, item info and the smart money permission check;
        /// GetHistoricData and QueryBondSynDiff tolerate it being null.
        /// </summary>
        public ICoreServer CoreServ { get; private set; }
        public LanralinHistLite(string connString, ICoreServer serv)
        {
            connString_ = connString;
            CoreServ = serv;
        }

        /// <summary>
        /// With no matching row, ExecuteScalar returns null, the cast keeps null, and the method
        /// returns false; only a non-empty Enum value returns true.
        /// </summary>
        public bool IsSymbolExist(string symbol)
        {
            var q = string.Format("SELECT Enum FROM vSecsEnumType WHERE Seccode = '{0}'", SqlText(symbol));
            var val = (string)ExecuteScalar(q);
            return !string.IsNullOrEmpty(val);
        }
        /// <summary>
        /// Chooses the default kind when Auto is requested: "b", "m" and "c" give Yields, "o" gives
        /// ImpliedVolatility, and any other code, including the empty string used when there is no
        /// core server, gives Rates; matching is exact and case-sensitive.
        /// </summary>
        private LanralinHist.HistoricDataKind ItemViewTypeToDataKind(string itv)
        {
            if (itv == "b" || itv == "m" || itv == "c")
            {
                return LanralinHist.HistoricDataKind.Yields;
            }
            else if (itv == "o")
            {
                return LanralinHist.HistoricDataKind.ImpliedVolatility;
            }
            else return LanralinHist.HistoricDataKind.Rates;
        }

        /// <summary>
        /// The out dataKind always equals the kind actually queried, so a caller passing Auto
        /// learns the resolved kind; for example, Auto with item type "o" resolves to
        /// ImpliedVolatility and is served by QueryOptions. A kind that matches no case group
        /// throws LanralinHistException.
        /// </summary>
        public DataTable GetHistoricData(out LanralinHist.HistoricDataKind dataKind, string symbol, LanralinHist.HistoricDataKind reqDataKind, DateTime? dtStart, DateTime? dtEnd)
        {
            // DateTimeToInt reads .Value, so missing bounds must be filled first or the conversion
            // would throw.
            NormalizeDateTime(ref dtStart, ref dtEnd);
            int d_start = DateTimeToInt(dtStart);
            int d_end = DateTimeToInt(dtEnd);

            string itemType = "";
            // The type code is fetched once and used twice: for the Auto mapping and inside
            // QueryRates to pick the fund branch.
            if (CoreServ != null) itemType = CoreServ.GetDetailsTypeForItem(symbol);

            if (reqDataKind == LanralinHist.HistoricDataKind.Auto)
            {
                reqDataKind = ItemViewTypeToDataKind(itemType);
            }

            switch (reqDataKind)
            {
                case LanralinHist.HistoricDataKind.OriginalRates:
                case LanralinHist.HistoricDataKind.Rates:
                    dataKind = reqDataKind;
                    return QueryRates(itemType, symbol, reqDataKind, d_start, d_end);
                case LanralinHist.HistoricDataKind.Yields:
                case LanralinHist.HistoricDataKind.Duration:
                    dataKind = reqDataKind;
                    return QueryBonds(symbol, reqDataKind, d_start, d_end);
                case LanralinHist.HistoricDataKind.HistSpread:
                    dataKind = reqDataKind;
                    return QueryBondSynDiff(symbol, reqDataKind, d_start, d_end);
                case LanralinHist.HistoricDataKind.SmartMoneyT:
                case LanralinHist.HistoricDataKind.SmartMoneyM:
                case LanralinHist.HistoricDataKind.SmartMoneyF:
                case LanralinHist.HistoricDataKind.SmartMoneyP:
                case LanralinHist.HistoricDataKind.SmartMoneyE:
                case LanralinHist.HistoricDataKind.SmartMoneyN:
                case LanralinHist.HistoricDataKind.SmartMoneyO:
                case LanralinHist.HistoricDataKind.SmartMoneyZ:
                    dataKind = reqDataKind;
                    return QuerySmartMony(symbol, reqDataKind, d_start, d_end);
                case LanralinHist.HistoricDataKind.ImpliedVolatility:
                    dataKind = reqDataKind;
                    return QueryOptions(symbol, reqDataKind, d_start, d_end);
                case LanralinHist.HistoricDataKind.Value:
                    dataKind = reqDataKind;
                    return QueryValue(symbol, reqDataKind, d_start, d_end);
                case LanralinHist.HistoricDataKind.MarketValue:
                case LanralinHist.HistoricDataKind.PERatio:
                case LanralinHist.HistoricDataKind.PBVRatio:
                    dataKind = reqDataKind;
                    return QueryHistValues(symbol, reqDataKind, d_start, d_end);
                case LanralinHist.HistoricDataKind.NavRate:
                case LanralinHist.HistoricDataKind.RedemptionRate:
                    dataKind = reqDataKind;
                    return QueryFundValues(symbol, reqDataKind, d_start, d_end);
                case LanralinHist.HistoricDataKind.ShortWeekBalance:
                case LanralinHist.HistoricDataKind.ShortPrevBalance:
                case LanralinHist.HistoricDataKind.ShortWeekBalanceNisK:
                case LanralinHist.HistoricDataKind.ShortBalanceToDailyTurnOver:
                case LanralinHist.HistoricDataKind.ShortWeekChgDiff:
                case LanralinHist.HistoricDataKind.ShortWeekChgInSale:
                case LanralinHist.HistoricDataKind.ShortWeekChgInBuy:
                    dataKind = reqDataKind;
                    return QueryShortBalance(symbol, reqDataKind, d_start, d_end);

                default:
                    // The inner exception carries the English reason alongside the user-facing
                    // message.
                    throw new LanralinHistException("נתון הסטורי לא נתמך", new Exception("requested data kind is not supported for item"));
            }
        }

        /// <summary>
        /// Takes the latest dt among the packages rows that belong to the highest updid. The value
        /// may come back as text, parsed with the sortable, round-trip or "yyyyMMdd HH:mm:ss"
        /// invariant patterns, or as a number of days since the Unix epoch, where fractions give
        /// the time of day (0.5 means epoch plus 12 hours).
        /// </summary>
        public DateTime GetLastUpdateDate()
        {
            string q = "SELECT max(dt) from packages where updid=(select max(updid) from packages);";
            try
            {
                DataTable dt = ExecuteQuery(q);
                // An empty packages table still yields one row holding DBNull. The Convert below
                // then throws and is caught, so the caller gets DateTime.MinValue either way.
                if (dt == null || dt.Rows.Count == 0) return DateTime.MinValue;
                object val = dt.Rows[0][0];
                if (val is string s)
                {
                    if (!DateTime.TryParseExact(s, new[] { "s", "o", "yyyyMMdd HH:mm:ss" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d))
                    {
                        return DateTime.MinValue;
                    }
                    return d;
                }

                double days = Convert.ToDouble(val);
                var dt1970 = new DateTime(1970, 1, 1);
                dt1970 = dt1970.AddDays(days);
                return dt1970;
            }
            catch (Exception ex)
            {
                AceLogger.WriteError("Error on getting LanralinHist last update {0}", ex.Message);
                return DateTime.MinValue;
            }
        }
        /// <summary>
        /// Returns -1 when there is no row or when anything fails, including the DBNull that Max
        /// returns for an empty table, which Convert.ToInt32 rejects.
        /// </summary>
        public int GetMaxPackage()
        {
            string q = "select Max(UpdId) From Packages";
            try
            {
                DataTable dt = ExecuteQuery(q);
                if (dt == null || dt.Rows.Count == 0) return -1;
                return Convert.ToInt32(dt.Rows[0][0]);
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// For non-fund items, Rates reads vHistTradeFixRates and OriginalRates reads HistTrade,
        /// both with their own OHLC and volume. For fund items (type code "f"), HistFunds supplies
        /// one LastTrade value copied into all four price columns, with Volume fixed at 0. For
        /// example, RateMult 0.01 and LastTrade 250 give 2.5 in each column for Rates and 250 for
        /// OriginalRates.
        /// </summary>
        private DataTable QueryRates(string itemEnumType, string symbol, LanralinHist.HistoricDataKind reqDataKind, int dtStart, int dtEnd)
        {
            Trace.Assert(reqDataKind == LanralinHist.HistoricDataKind.Rates || reqDataKind == LanralinHist.HistoricDataKind.OriginalRates, "bad data kind (not rates/fixrates)");

            string q;
            if (itemEnumType != "f")
            {
                string view = reqDataKind == LanralinHist.HistoricDataKind.Rates ? "vHistTradeFixRates" : "HistTrade";
                q = string.Format(@"SELECT Dt AS Dt0, Open, High, Low, LastTrade, Volume 
                                        FROM {0} WHERE Seccode = '{1}'", view, SqlText(symbol));
            }
            else
            {//if funds, fix rates = just multiply by mult, else take as is
                //fund rates are currency/unit, while original rates is currency%. so we
                //need to divide by 100 the original rates (which are stored as %)
                q = "select seccode, Dt AS Dt0, \r\n[RateMult] * [LastTrade] As [Open], \r\n[RateMult] * [LastTrade] As High, \r\n[RateMult] * [LastTrade] As Low, \r\n[RateMult] * [LastTrade] As LastTrade, \r\n0 AS Volume \r\n  FROM HistFunds WHERE Seccode = '{0}'";
                if (reqDataKind == LanralinHist.HistoricDataKind.OriginalRates)
                {
                    // Strips every multiplier prefix so each column becomes the bare [LastTrade];
                    // doing it before string.Format keeps Replace from touching the inserted
                    // symbol text.
                    q = q.Replace("[RateMult] *", string.Empty);
                }
                q = string.Format(q, SqlText(symbol));
            }
            // WithDtColumns requires Dt0 to arrive as an integer day count, which both branches
            // select from Dt.
            return WithDtColumns(ExecuteQuery(q));
        }
        /// <summary>
        /// Same view and prices as Rates, but the Volume slot carries the Value column, so chart
        /// code reading Volume gets traded value instead of quantity.
        /// </summary>
        private DataTable QueryValue(string symbol, LanralinHist.HistoricDataKind reqDataKind, int dtStart, int dtEnd)
        {
            Trace.Assert(reqDataKind == LanralinHist.HistoricDataKind.Value, "bad data kind (not value)");
            string q = string.Format(@"SELECT Dt AS Dt0, Open, High, Low, LastTrade, Value as Volume 
                                        FROM vHistTradeFixRates WHERE Seccode = '{0}'", SqlText(symbol));
            return WithDtColumns(ExecuteQuery(q));
        }
        /// <summary>
        /// Copies one HistBonds column into all four price columns and takes Volume from HistTrade.
        /// The inner join on symbol and date keeps only days present in both tables, and rows are
        /// filtered on BrutoYield being non-null even when Duration is requested.
        /// </summary>
        private DataTable QueryBonds(string symbol, LanralinHist.HistoricDataKind reqDataKind, int dtStart, int dtEnd)
        {
            Trace.Assert(reqDataKind == LanralinHist.HistoricDataKind.Yields || reqDataKind == LanralinHist.HistoricDataKind.Duration, "bad data kind (not yields/duration)");
            string valueField = reqDataKind == LanralinHist.HistoricDataKind.Yields ? "BrutoYield" : "BrutoDuration";

            string q =
@"SELECT	hb.Seccode,
			hb.[Dt] AS Dt0,
			hb.[{0}] AS Open,hb.[{0}] AS High,hb.[{0}] AS Low,hb.[{0}] AS LastTrade,
			ht.[Volume] AS Volume			  
FROM [HistTrade] ht
INNER JOIN [HistBonds] hb ON hb.Seccode = ht.Seccode AND hb.[Dt] = ht.Dt
WHERE	hb.[BrutoYield] IS NOT NULL 
        AND	hb.Seccode = '{1}'";

            // Here {0} is the column name and {1} the symbol, the reverse of the order in
            // QueryBondSynDiff.
            q = string.Format(q, valueField, SqlText(symbol));
            return WithDtColumns(ExecuteQuery(q));
        }

        /// <summary>
        /// Uses SynDiff by default and switches to InfExpect when the item type is Linked or None.
        /// Rows are kept only where the chosen column is non-null and the date also exists in
        /// HistTrade.
        /// </summary>
        private DataTable QueryBondSynDiff(string symbol, LanralinHist.HistoricDataKind reqDataKind, int dtStart, int dtEnd)
        {
            Trace.Assert(reqDataKind == LanralinHist.HistoricDataKind.HistSpread, "bad data kind (not HistSpread)");
            string valueField = "SynDiff";
            ItemInfo info = ItemInfo.Empty;
            if (CoreServ != null) info = CoreServ.GetItemInfo(symbol, "");
            if (info.ItemType == ItemType.Linked || info.ItemType == ItemType.None)
                valueField = "InfExpect";

            string q =
@"SELECT	hb.Seccode,
			hb.Dt AS Dt0,
			hb.{1} AS Open,hb.{1} AS High,hb.{1} AS Low,hb.{1} AS LastTrade,
			ht.Volume AS Volume			  
FROM HistTrade ht
INNER JOIN HistBonds hb ON hb.Seccode = ht.Seccode AND hb.Dt = ht.Dt
WHERE	hb.{1} IS NOT NULL 
        AND	hb.Seccode = '{0}'";

            // Placeholder {0} is the symbol and {1} the column, used both in the select list and
            // in the IS NOT NULL filter.
            q = string.Format(q, SqlText(symbol), valueField);
            return WithDtColumns(ExecuteQuery(q));
        }

        /// <summary>
        /// Without the "sm" permission this returns a table with no columns at all, not even Dt, so
        /// callers must handle that shape. Otherwise the value is net buy minus sell turnover,
        /// copied into all four price columns. The left join keeps every HistTrade day; days with
        /// no SmartMoney row get 0.
        /// </summary>
        private DataTable QuerySmartMony(string symbol, LanralinHist.HistoricDataKind reqDataKind, int dtStart, int dtEnd)
        {
            // The permission check comes before the kind assertion and before any query, so a
            // denied caller never reaches the database.
            if (!CoreServ.AllowPermission("", "sm", false))
                return new DataTable();
            Trace.Assert(
                 reqDataKind == LanralinHist.HistoricDataKind.SmartMoneyT ||
                 reqDataKind == LanralinHist.HistoricDataKind.SmartMoneyM ||
                 reqDataKind == LanralinHist.HistoricDataKind.SmartMoneyF ||
                 reqDataKind == LanralinHist.HistoricDataKind.SmartMoneyP ||
                 reqDataKind == LanralinHist.HistoricDataKind.SmartMoneyE ||
                 reqDataKind == LanralinHist.HistoricDataKind.SmartMoneyN ||
                 reqDataKind == LanralinHist.HistoricDataKind.SmartMoneyO ||
                 reqDataKind == LanralinHist.HistoricDataKind.SmartMoneyZ
             , "bad data kind (not SmartMoney)");

            string qSql = "";

            if (reqDataKind != LanralinHist.HistoricDataKind.SmartMoneyT)
            {
                // SmartMoneyM has no case, so the prefix stays empty and the expression reads the
                // unprefixed turnoverBuyNIS and turnoverSellNIS columns.
                string targAbbr = "";
                switch (reqDataKind)
                {
                    case LanralinHist.HistoricDataKind.SmartMoneyF: targAbbr = "F_"; break;
                    case LanralinHist.HistoricDataKind.SmartMoneyP: targAbbr = "P_"; break;
                    case LanralinHist.HistoricDataKind.SmartMoneyE: targAbbr = "E_"; break;
                    case LanralinHist.HistoricDataKind.SmartMoneyN: targAbbr = "N_"; break;
                    case LanralinHist.HistoricDataKind.SmartMoneyO: targAbbr = "O_"; break;
                    case LanralinHist.HistoricDataKind.SmartMoneyZ: targAbbr = "Z_"; break;
                }
                // ifnull turns a missing side into 0 instead of letting NULL void the difference;
                // for example, buy 500 and sell NULL give 500, and buy 500 and sell 200 give 300.
                var targExp = string.Format("(ifnull(sm.{0}turnoverBuyNIS, 0.0) - ifnull(sm.{0}turnoverSellNIS, 0.0))", targAbbr);
                qSql =
@"SELECT   ht.Seccode,
				ht.Dt AS Dt0,
				 {1} AS Open
				,{1} AS High
				,{1} AS Low
				,{1} AS LastTrade,
				ht.Volume AS Volume		
FROM HistTrade ht
LEFT OUTER JOIN SmartMoney sm ON sm.id = ht.Seccode AND sm.Dt = ht.Dt
WHERE ht.Seccode =  '{0}'";

                qSql = string.Format(qSql, SqlText(symbol), targExp);
            }
            else
            {//SmartMoneyT

                // Sums the unprefixed net with the six prefixed nets; for example, an unprefixed
                // net of 100 and an F_ net of -40, with the others empty, give 60.
                var sumtExp =
@"( 
        (ifnull(sm.turnoverBuyNIS, 0.0) - ifnull(sm.turnoverSellNIS, 0.0)) 
      + (ifnull(sm.F_turnoverBuyNIS, 0.0) - ifnull(sm.F_turnoverSellNIS, 0.0))
      + (ifnull(sm.P_turnoverBuyNIS, 0.0) - ifnull(sm.P_turnoverSellNIS, 0.0))
      + (ifnull(sm.E_turnoverBuyNIS, 0.0) - ifnull(sm.E_turnoverSellNIS, 0.0))
      + (ifnull(sm.N_turnoverBuyNIS, 0.0) - ifnull(sm.N_turnoverSellNIS, 0.0))
      + (ifnull(sm.O_turnoverBuyNIS, 0.0) - ifnull(sm.O_turnoverSellNIS, 0.0))
      + (ifnull(sm.Z_turnoverBuyNIS, 0.0) - ifnull(sm.Z_turnoverSellNIS, 0.0))
)";

                qSql =
@"SELECT	ht.Seccode,
				ht.Dt AS Dt0,
				 {1} AS Open
				,{1} AS High
				,{1} AS Low
				,{1} AS LastTrade,
				ht.Volume AS Volume			  
FROM HistTrade ht
LEFT OUTER JOIN SmartMoney sm ON sm.id = ht.Seccode AND sm.Dt = ht.Dt
WHERE	ht.Seccode =  '{0}'";

                qSql = string.Format(qSql, SqlText(symbol), sumtExp);
            }
            return WithDtColumns(ExecuteQuery(qSql));
        }
        /// <summary>
        /// Maps each short-sale kind to one ShortSaleBalance column, copies it into all four price
        /// columns, and sets Volume to 0. ReportDate is read as text, so the string date converter
        /// is used.
        /// </summary>
        private DataTable QueryShortBalance(string symbol, LanralinHist.HistoricDataKind reqDataKind, int dtStart, int dtEnd)
        {
            Trace.Assert(
                 reqDataKind == LanralinHist.HistoricDataKind.ShortWeekBalance ||
                 reqDataKind == LanralinHist.HistoricDataKind.ShortPrevBalance ||
                 reqDataKind == LanralinHist.HistoricDataKind.ShortWeekBalanceNisK ||
                 reqDataKind == LanralinHist.HistoricDataKind.ShortBalanceToDailyTurnOver ||
                 reqDataKind == LanralinHist.HistoricDataKind.ShortWeekChgDiff ||
                 reqDataKind == LanralinHist.HistoricDataKind.ShortWeekChgInSale ||
                 reqDataKind == LanralinHist.HistoricDataKind.ShortWeekChgInBuy
             , "bad data kind (not ShortBalance)");

            // ShortWeekBalance has no case below and keeps this default column.
            string field = "WeeklyBalance";
            switch (reqDataKind)
            {
                case LanralinHist.HistoricDataKind.ShortPrevBalance:
                    field = "PrevBalance"; break;
                case LanralinHist.HistoricDataKind.ShortWeekBalanceNisK:
                    field = "WeeklyBalanceIn1000Nis"; break;
                case LanralinHist.HistoricDataKind.ShortBalanceToDailyTurnOver:
                    field = "BalanceToDailyTurnOver"; break;
                case LanralinHist.HistoricDataKind.ShortWeekChgDiff:
                    field = "WeeklyChangeDiff"; break;
                case LanralinHist.HistoricDataKind.ShortWeekChgInSale:
                    field = "WeeklyChangeInSale"; break;
                case LanralinHist.HistoricDataKind.ShortWeekChgInBuy:
                    field = "WeeklyChangeInBuy"; break;
            }

            string qSql =
@"SELECT	Seccode
				,ReportDate AS Dt0
				,{1} AS Open
				,{1} AS High
				,{1} AS Low
				,{1} AS LastTrade
				,0 AS Volume			  
FROM ShortSaleBalance
WHERE	Seccode =  '{0}'";

            qSql = string.Format(qSql, SqlText(symbol), field);
            // Unlike the other builders, Dt0 here is parsed from text rather than converted from a
            // day count.
            return WithStringDtColumns(ExecuteQuery(qSql));
        }

        /// <summary>
        /// The view already supplies OHLC and volume columns, so no value is copied across columns.
        /// </summary>
        private DataTable QueryOptions(string symbol, LanralinHist.HistoricDataKind reqDataKind, int dtStart, int dtEnd)
        {
            Trace.Assert(reqDataKind == LanralinHist.HistoricDataKind.ImpliedVolatility, "bad data kind (not impliedVolatility)");

            string q = string.Format(@"SELECT Dt AS Dt0, Open, High, Low, LastTrade, Volume
                                        FROM vOptionsHistData WHERE Seccode = '{0}'", SqlText(symbol));
            return WithDtColumns(ExecuteQuery(q));
        }
        /// <summary>
        /// Kinds other than the three listed return null, with no assertion. MarketValueSec is
        /// scaled by 1000 (12.5 becomes 12500), except for items whose Enum is "Option". The inner
        /// join drops dates missing from the joined table, and rows come sorted by ascending date.
        /// </summary>
        private DataTable QueryHistValues(string symbol, LanralinHist.HistoricDataKind reqDataKind, int dtStart, int dtEnd)
        {
            string valueFieldName = null;
            double multi = 1;
            switch (reqDataKind)
            {
                case LanralinHist.HistoricDataKind.MarketValue: valueFieldName = "MarketValueSec"; multi = 1000; break;
                case LanralinHist.HistoricDataKind.PERatio: valueFieldName = "PE_OwnersRatio"; break;
                case LanralinHist.HistoricDataKind.PBVRatio: valueFieldName = "PBV_OwnersRatio"; break;
            }
            if (string.IsNullOrEmpty(valueFieldName))
            {
                return null;
            }

            string mainTable = "HistTrade";
            string valueSelect = "ht.Volume As Volume";
            var queryStr = string.Format("SELECT Enum FROM vSecsEnumType WHERE Seccode = '{0}'", SqlText(symbol));
            // This lookup uses vSecsEnumType word values such as "MutualFund", not the
            // single-letter codes from the core server used elsewhere.
            var itemViewType = (string)ExecuteScalar(queryStr);
            // With no row, ExecuteScalar returns null; replacing it with the empty string keeps
            // the Equals calls below from throwing.
            if (itemViewType == null) itemViewType = string.Empty;
            if (itemViewType.Equals("MutualFund", StringComparison.CurrentCultureIgnoreCase))
            {
                // Mutual funds are joined against HistFunds instead, and their Volume is fixed at
                // 0.
                mainTable = "HistFunds";
                valueSelect = "0 as Volume";
            }
            if (itemViewType.Equals("Option", StringComparison.CurrentCultureIgnoreCase))
            {
                multi = 1;
            }

            string query = string.Format(@"Select hv.Dt AS Dt0,
                   hv.{0} * {1} As Open,
                   hv.{0} * {1} As High,
                   hv.{0} * {1} As Low,
                   hv.{0} * {1} As LastTrade, 
                   {4}
            From HistValues hv 
            INNER JOIN {3} ht ON hv.Seccode = ht.Seccode AND hv.Dt = ht.Dt
            where hv.{0} IS NOT NULL AND hv.Seccode='{2}'
            ORDER BY hv.Dt ASC", valueFieldName, multi, SqlText(symbol), mainTable, valueSelect);
            return WithDtColumns(ExecuteQuery(query));
        }
        /// <summary>
        /// NavRate reads the NavRate column and RedemptionRate reads LastTrade; both are multiplied
        /// by RateMult and copied into all four price columns, with Volume 0. Any other kind
        /// returns null.
        /// </summary>
        private DataTable QueryFundValues(string symbol, LanralinHist.HistoricDataKind reqDataKind, int dtStart, int dtEnd)
        {
            if (reqDataKind != LanralinHist.HistoricDataKind.RedemptionRate && reqDataKind != LanralinHist.HistoricDataKind.NavRate)
                return null;

            string valueFieldName = "NavRate";
            if (reqDataKind == LanralinHist.HistoricDataKind.RedemptionRate) valueFieldName = "LastTrade";

            string q = "select seccode, Dt AS Dt0, \r\n[RateMult] * [{1}] As [Open], \r\n[RateMult] * [{1}] As High, \r\n[RateMult] * [{1}] As Low, \r\n[RateMult] * [{1}] As LastTrade, \r\n0 AS Volume \r\n  FROM HistFunds WHERE Seccode = '{0}'";
            q = string.Format(q, SqlText(symbol), valueFieldName);
            DataTable ret = ExecuteQuery(q);
            return WithDtColumns(ret);
        }

        /// <summary>
        /// Adds Dt as the Unix epoch plus Dt0 whole days, so a Dt0 of 3 gives epoch plus three
        /// days. The table is changed in place and returned. The cast to long requires each Dt0 to
        /// be a SQLite integer; a NULL or real value throws InvalidCastException.
        /// </summary>
        private DataTable WithDtColumns(DataTable dt)
        {
            dt.Columns.Add("Dt", typeof(DateTime));
            var dt1970 = new DateTime(1970, 1, 1);
            foreach (DataRow row in dt.Rows)
            {
                long val = (long)row["Dt0"];
                row["Dt"] = dt1970.AddDays(Convert.ToDouble(val));
            }
            return dt;
        }
        /// <summary>
        /// Tries four exact patterns in order, using current-culture formatting since the provider
        /// is null; text matching none of them gets DateTime.MinValue rather than an exception. The
        /// table is changed in place.
        /// </summary>
        private DataTable WithStringDtColumns(DataTable dtable)
        {
            dtable.Columns.Add("Dt", typeof(DateTime));
            foreach (DataRow row in dtable.Rows)
            {
                string boys = row["Dt0"].ToString();
                DateTime xold = DateTime.MinValue;
                if (!DateTime.TryParseExact(boys, new[] { "yyyy-MM-dd", "yyyy/MM/dd", "dd-MM-yyyy", "dd/MM/yyyy" }, null, DateTimeStyles.None, out xold))
                {
                    xold = DateTime.MinValue;
                }
                row["Dt"] = xold;
            }
            return dtable;
        }

        /// <summary>
        /// Of the data queries here, only this one applies the date range. BETWEEN is inclusive on
        /// whole-day counts, so events on both boundary days are returned.
        /// </summary>
        public DataTable GetEvents(string symbol, DateTime? start, DateTime? end, LanralinHist.HistoricEvents? filter)
        {
            NormalizeDateTime(ref start, ref end);
            int d_start = DateTimeToInt(start);
            int d_end = DateTimeToInt(end);
            string q = string.Format(@"SELECT Dt AS Dt0, Kind, Value FROM vDividends
                                           WHERE Seccode = '{0}'
                                           AND Dt BETWEEN {1} AND {2}", SqlText(symbol), d_start, d_end);
            return WithDtColumns(ExecuteQuery(q));
        }

        /// <summary>
        /// Gets intra-day price and volume for given symbol.
        /// </summary>
        public DataTable GetIntraDayData(string symbol, DateTime? start, DateTime? end)
        {
            NormalizeDateTime(ref start, ref end);
            // A numeric symbol is embedded as a bare integer literal, so "1081" becomes 1081; any
            // other symbol is escaped and quoted, so ABC becomes 'ABC'.
            string seccode = long.TryParse(symbol, out long code) ? code.ToString(CultureInfo.InvariantCulture) : "'" + SqlText(symbol) + "'";
            string qStr = "SELECT Seccode ,Time AS Time0 ,Rate AS Open,High,Low,[Close],Volume ,IsJumbo FROM IntraDay WHERE Seccode = " + seccode + " ORDER BY [Time] ASC";
            DataTable dt = ExecuteQuery(qStr);
            // Time0 counts seconds since the Unix epoch, unlike the day counts used by the daily
            // tables; for example, 3600 becomes epoch plus one hour.
            dt.Columns.Add("Time", typeof(DateTime));
            var dt1970 = new DateTime(1970, 1, 1);
            foreach (DataRow row in dt.Rows)
            {
                row["Time"] = dt1970.AddSeconds(Convert.ToInt64(row["Time0"]));
            }
            return dt;
        }

        /// <summary>
        /// Fills only the missing bounds and leaves supplied values untouched; it does not check
        /// that start precedes end.
        /// </summary>
        private void NormalizeDateTime(ref DateTime? start, ref DateTime? end)
        {
            if (!start.HasValue)
                start = new DateTime(1998, 1, 1);
            if (!end.HasValue)
                end = new DateTime(2050, 12, 31);
        }

        /// <summary>
        /// Whole days since the Unix epoch, truncated toward zero, so the time of day is dropped:
        /// epoch plus 1.75 days gives 1. A null argument throws InvalidOperationException.
        /// </summary>
        private int DateTimeToInt(DateTime? dt)
        {
            var refDate = new DateTime(1970, 1, 1);
            return (int)((dt.Value - refDate).TotalDays);
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal: O'X becomes
        /// O''X. Null passes through and formats as empty text.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Opens a fresh connection per call and closes it in finally, even when Open or the query
        /// throws. It returns the first column of the first row, or null when there are no rows.
        /// </summary>
        public object ExecuteScalar(string query)
        {
            var conn = new SQLiteConnection(this.connString_, true);
            try
            {
                using (var cmd = new SQLiteCommand(query, conn))
                {
                    conn.Open();
                    return cmd.ExecuteScalar();
                }
            }
            finally
            {
                conn.Close();
            }
        }

        #region ILanralinHistDbAdapter interface
        /// <summary>
        /// A null or empty connStr falls back to the stored connection string. On failure, the SQL
        /// text is logged and the exception is rethrown to the caller.
        /// </summary>
        public void DoVacuum(string connStr)
        {
            if (string.IsNullOrEmpty(connStr))
                connStr = connString_;
            var conn = new SQLiteConnection(connStr, true);
            const string query = @"vacuum";
            try
            {
                using (SQLiteCommand cmd = conn.CreateCommand())
                {
                    conn.Open();
                    cmd.CommandText = query;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                AceLogger.WriteError("sqlite error: fail execute query '{0}'", query);
                throw ex;
            }
            finally
            {
                conn.Close();
            }
            return;
        }
        #endregion

        /// <summary>
        /// SQLiteDataAdapter.Fill opens the closed connection itself, and the finally block closes
        /// it afterwards. On failure, the SQL text is logged and the exception is rethrown, so
        /// callers never receive a partly filled table.
        /// </summary>
        private DataTable InternalExecuteQuery(string query)
        {
            var conn = new SQLiteConnection(this.connString_, true);
            var dataTable = new DataTable();
            try
            {
                using (var cmd = new SQLiteCommand(query, conn))
                {
                    var myAdapter = new SQLiteDataAdapter(cmd);
                    myAdapter.Fill(dataTable);
                }
            }
            catch (Exception ex)
            {
                AceLogger.WriteError("sqlite error: fail execute query '{0}'", query);
                throw ex;
            }
            finally
            {
                conn.Close();
            }
            return dataTable;
        }

        /// <summary>
        /// Timing wrapper that returns the result unchanged; queries taking 1000 ms or more are
        /// logged with their full SQL text, so 999 ms goes unlogged and 1000 ms is logged.
        /// </summary>
        private DataTable ExecuteQuery(string query)
        {
            var sw = new Stopwatch();
            sw.Start();
            var dt = InternalExecuteQuery(query);
            sw.Stop();
            var d = sw.ElapsedMilliseconds;
            if (d >= 1000) Logger.WriteVerbose("Slow query {0} - took {1} ms", query, d);
            return dt;
        }
    }
}

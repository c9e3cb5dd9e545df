/*
 * Runs three stored procedures: historic rates, dividend events and intraday data. Each result is
 * filled into a new DataTable named from the symbol. InitializeComponent builds the connection,
 * the commands with their named parameters, and the adapters that own those commands. The
 * constructor then points the connection at the caller's database. Each query method writes its
 * arguments into the prebuilt parameters by name and calls the adapter's Fill. GetHistoricData
 * also reads back an output parameter after the call.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using static Lanralin.Core.HistRate.LanralinHist;
using System.Collections.Generic;

namespace Lanralin.Core.HistRate
{
    /// <summary>
    /// Wraps three stored procedures over one shared connection; each call reuses the same command
    /// objects, so concurrent calls on one instance would overwrite each other's parameter values.
    /// </summary>
    public sealed class LanralinHistSQL : Component, ILanralinHistDbAdapter
    {
        private SqlCommand _cmdGethistData;
        private SqlDataAdapter _daHistData;
        private SqlCommand _cmdEvents;
        private SqlDataAdapter _daHistEvents;
        /// <summary>
        /// Runs dbo.GetIntraDayData and serves as the select command of _daIntraDay.
        /// </summary>
        private SqlCommand sqlSelectCommand1;
        private SqlDataAdapter _daIntraDay;
        /// <summary>
        /// All three commands share this connection. Fill opens a closed connection for the call
        /// and closes it again afterwards.
        /// </summary>
        private SqlConnection _connection;

        public ICoreServer CoreServ { get; private set; }

        public LanralinHistSQL(String connString, ICoreServer serv)
        {
            InitializeComponent();
            // Replaces the connection string set by InitializeComponent, so that call must come
            // first.
            _connection.ConnectionString = connString;
            CoreServ = serv;
        }
        
        public DateTime GetLastUpdateDate()
        {

            return DateTime.MinValue;
        }

        public int GetMaxPackage()
        {
            return -1;
        }
        
        public DataTable GetHistoricData(out HistoricDataKind dataKind, String symbol, HistoricDataKind reqDataKind, DateTime? dtStart, DateTime? dtEnd)
        {
            // Null or empty symbol returns null without touching the database; callers must handle
            // a null table.
            if (String.IsNullOrEmpty(symbol))
            {
                dataKind = HistoricDataKind.Rates;
                return null;
            }

            // An out parameter must be assigned on every path, so Rates is set here as the default
            // before the query runs.
            dataKind = HistoricDataKind.Rates;
            DataTable dt = new DataTable(String.Format("Hist_{0}", symbol));
            
            // Auto and Rates map to two independent bits; any other requested kind sends both as
            // false.
            var getAuto = reqDataKind == HistoricDataKind.Auto;
            // Example: Auto sends @byItemType=1 and @fixedRates=0, while Rates sends 0 and 1.
            var getRates = reqDataKind == HistoricDataKind.Rates;
            // This is the same object as _cmdGethistData, because InitializeComponent makes it the
            // adapter's select command.
            var cmd = this._daHistData.SelectCommand;

            cmd.Parameters["@symbol"].Value = symbol;
            // A null DateTime? is passed as the parameter value, leaving the range open on that
            // side.
            cmd.Parameters["@dtStart"].Value = dtStart;
            cmd.Parameters["@dtEnd"].Value = dtEnd;
            cmd.Parameters["@byItemType"].Value = getAuto;
            cmd.Parameters["@fixedRates"].Value = getRates;

            // Fill adds rows to dt and returns even when the procedure yields none, so a table
            // with zero rows means no data rather than a failure.
            this._daHistData.Fill(dt);
            // The output parameter is read only after Fill; the procedure may leave it null, in
            // which case Rates is reported. A string that does not name an enum member makes
            // Enum.Parse throw.
            var val = cmd.Parameters["@dataKind"].Value;
            if (val != null && val != DBNull.Value)
            {
                dataKind = (HistoricDataKind)(Enum.Parse(typeof(HistoricDataKind), val as String));
            }
            return dt;
        }

        /// <summary>
        /// Unlike GetHistoricData, this method does not check the symbol: a null or empty symbol
        /// still runs the query, and the table is named "Intraday_".
        /// </summary>
        public DataTable GetIntraDayData(String symbol, DateTime? start, DateTime? end)
        {
            DataTable dt = new DataTable(String.Format("Intraday_{0}", symbol));

            var cmd = this._daIntraDay.SelectCommand;
            cmd.Parameters["@symbol"].Value = symbol;
            cmd.Parameters["@dtStart"].Value = start;
            cmd.Parameters["@dtEnd"].Value = end;
            this._daIntraDay.Fill(dt);
            return dt;
        }

        public DataTable GetEvents(String symbol, DateTime? start, DateTime? end, HistoricEvents? filter)
        {
            // Stays null when no filter is given, so @filter is then set to null.
            String strFilter = null;

            // With no filter the parameter stays null; with one, every enum value sharing a bit
            // with it is joined by commas, e.g. two matching flags give "A,B" by their names.
            if (filter != null)
            {
                var allowedEvents = from HistoricEvents o in Enum.GetValues(typeof(HistoricEvents))
                                    where (o & filter.Value) != 0
                                    select o.ToString();

                strFilter = String.Join(",", allowedEvents.ToArray());
            }
            // Parameters are set on _cmdEvents, which is the select command of _daHistEvents
            // filled below.
            SqlCommand cmd = this._cmdEvents;
            cmd.Parameters["@symbol"].Value = symbol;
            cmd.Parameters["@dtStart"].Value = start;
            cmd.Parameters["@dtEnd"].Value = end;
            cmd.Parameters["@filter"].Value = strFilter;

            // A new table is made for each call, so rows from earlier calls never carry over.
            DataTable d = new DataTable(String.Format("HistEvents_{0}", symbol));

            this._daHistEvents.Fill(d);

            return d;            
        }

        public void DoVacuum(String connStr)
        {
        }

        public Object ExecuteScalar(String query)
        {
            return null;
        }

        /// <summary>
        /// Parameter names given here are the keys the query methods use to look parameters up.
        /// Renaming or removing one makes those lookups throw. The connection string set here is
        /// always replaced by the constructor.
        /// </summary>
        private void InitializeComponent()
        {
            this._connection = new SqlConnection();
            this._cmdGethistData = new SqlCommand();
            this._daHistData = new SqlDataAdapter();
            this._cmdEvents = new SqlCommand();
            this._daHistEvents = new SqlDataAdapter();
            this.sqlSelectCommand1 = new SqlCommand();
            this._daIntraDay = new SqlDataAdapter();

            // _connection
            this._connection.ConnectionString = "Data Source=dbserver.example;Initial Catalog=aochist;Integrated Security=True";
            this._connection.FireInfoMessageEventOnUserErrors = false;

            // _cmdGethistData
            this._cmdGethistData.CommandText = "dbo.GetHistoricData";
            this._cmdGethistData.CommandType = CommandType.StoredProcedure;
            this._cmdGethistData.Connection = this._connection;
            this._cmdGethistData.Parameters.AddRange(new SqlParameter[] {
                new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null),
                new SqlParameter("@dataKind", SqlDbType.NVarChar, 30, ParameterDirection.Output, false, 0, 0, "", DataRowVersion.Current, null),
                new SqlParameter("@symbol", SqlDbType.NVarChar, 15),
                new SqlParameter("@dtStart", SqlDbType.DateTime, 8, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Current, "NULL"),
                new SqlParameter("@dtEnd", SqlDbType.DateTime, 8, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Current, "NULL"),
                new SqlParameter("@byItemType", SqlDbType.Bit, 1, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Current, "1"),
                new SqlParameter("@fixedRates", SqlDbType.Bit, 1, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Current, "1")});

            // _daHistData
            this._daHistData.SelectCommand = this._cmdGethistData;

            // _cmdEvents
            this._cmdEvents.CommandText = "dbo.GetDividends";
            this._cmdEvents.CommandType = CommandType.StoredProcedure;
            this._cmdEvents.Connection = this._connection;
            this._cmdEvents.Parameters.AddRange(new SqlParameter[] {
                new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null),
                new SqlParameter("@symbol", SqlDbType.NVarChar, 15),
                new SqlParameter("@dtStart", SqlDbType.DateTime, 8, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Current, "NULL"),
                new SqlParameter("@dtEnd", SqlDbType.DateTime, 8, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Current, "NULL"),
                new SqlParameter("@filter", SqlDbType.NVarChar, 255, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Current, "NULL")});

            // _daHistEvents
            this._daHistEvents.SelectCommand = this._cmdEvents;

            // sqlSelectCommand1
            this.sqlSelectCommand1.CommandText = "dbo.GetIntraDayData";
            this.sqlSelectCommand1.CommandType = CommandType.StoredProcedure;
            this.sqlSelectCommand1.Connection = this._connection;
            this.sqlSelectCommand1.Parameters.AddRange(new SqlParameter[] {
                new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null),
                new SqlParameter("@symbol", SqlDbType.NVarChar, 15),
                new SqlParameter("@dtStart", SqlDbType.DateTime, 8),
                new SqlParameter("@dtEnd", SqlDbType.DateTime, 8)});

            // _daIntraDay
            this._daIntraDay.SelectCommand = this.sqlSelectCommand1;
            this._daIntraDay.TableMappings.AddRange(new DataTableMapping[] {
                new DataTableMapping("Table", "GetIntraDayData", new DataColumnMapping[] {
                    new DataColumnMapping("Seccode", "Seccode"),
                    new DataColumnMapping("Time", "Time"),
                    new DataColumnMapping("Rate", "Rate"),
                    new DataColumnMapping("High", "High"),
                    new DataColumnMapping("Low", "Low"),
                    new DataColumnMapping("Close", "Close"),
                    new DataColumnMapping("Volume", "Volume"),
                    new DataColumnMapping("IsJumbo", "IsJumbo")})});
        }
    }


}

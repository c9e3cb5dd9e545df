/*
 * Declares enumerations naming historical-rate fields, statistic functions and connection types,
 * plus the internal adapter contract for historical access. Through that contract callers get
 * events, daily or intraday tables and scalar query results, the last update date, database
 * vacuuming and the highest package number.
 */
using System;
using System.Data.SQLite;
using System.Data;
using Lanralin;

using fastJSON;
using System.IO.Packaging;

namespace Lanralin.Core.HistRate
{
    	public enum HistField
	    {
		    None,		//0
		    Close,		//1, As LastTrade in Intraday
		    Open,		//2
		    Low,		//3
		    High,		//4
		    Volume,		//5
		    Change,		//6
            Value,      //7
            ChangeLn,      //8
	    }

    	public enum HistStatFunction
	    {
		    None,		//0
		    Min,		//1,
		    Max,		//2,
		    Sum,		//3
		    Avg,		//4
		    StdDev,     //5
            Var,        //6
            Median,     //7
            MinAt,      //8
            MaxAt,      //9
	    }


        public enum LanralinHistConnectionType
        {
            Network,
            Packages,
            Local,
            Internet,
            LocalNoCopy
        }

        internal interface ILanralinHistDbAdapter
        {
            ICoreServer CoreServ { get; }
            DataTable GetEvents(string symbol, DateTime? start, DateTime? end, LanralinHist.HistoricEvents? filter);
            /// <summary>
            /// The out dataKind is kept apart from reqDataKind, so the adapter can report which
            /// kind the returned table actually holds when it differs from the one asked for.
            /// </summary>
            DataTable GetHistoricData(out LanralinHist.HistoricDataKind dataKind, string symbol, LanralinHist.HistoricDataKind reqDataKind, DateTime? dtStart, DateTime? dtEnd);
            DataTable GetIntraDayData(string symbol, DateTime? start, DateTime? end);
            object ExecuteScalar(string query);

            DateTime GetLastUpdateDate();

            void DoVacuum(string connStr);

            int GetMaxPackage();
        }
}

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Linq;
using WelvaTia;

namespace Lanralin.Core
{
    /// <summary>
    /// The core's financial statements data (queries of type "SA" in the query configuration): the
    /// companies, and each company's balance rows (one per report date), which the report builder
    /// turns into report sections. Listeners are told when the companies are (re)loaded.
    /// </summary>
    public class SADataProvider
    {
        public enum InitilizeStat { NotInitialized, Initialized, Failed }

        public static readonly SADataProvider Instance = new SADataProvider();

        const string QueryType = "SA";
        const string PartBalanceComment = "מוזן חלקית";
        ICoreServer m_Core;
        List<ISADataProviderListener> m_Listeners = new List<ISADataProviderListener>();
        Dictionary<int, DataTable> m_CompanyBalancesTables = new Dictionary<int, DataTable>();
        HashSet<string> m_Dbs = new HashSet<string>();
        ReportBuilder m_RepBuilder;

        SADataProvider()
        {
            InitStat = InitilizeStat.NotInitialized;
        }

        public InitilizeStat InitStat { get; private set; }

        public bool Initialized
        {
            get { return InitStat == InitilizeStat.Initialized; }
        }

        public DataTable CompaniesTable { get; private set; }

        public ReportBuilder RepBuilder
        {
            get
            {
                if (m_RepBuilder == null)
                    m_RepBuilder = new ReportBuilder();
                return m_RepBuilder;
            }
        }

        /// <summary>The databases the SA queries read, whose change notifications reload the data.</summary>
        public IEnumerable<string> Dbs
        {
            get { lock (m_Dbs) return m_Dbs.ToArray(); }
        }

        public void AddListener(ISADataProviderListener listener)
        {
            lock (m_Listeners)
                if (listener != null && !m_Listeners.Contains(listener))
                    m_Listeners.Add(listener);
        }

        /// <summary>Loads the companies (query "acompany"); listeners are told when it ends.</summary>
        public void Initialize(ICoreServer core)
        {
            m_Core = core;
            DataTable companies = LoadTable("acompany", -1);
            if (companies != null)
                companies.PrimaryKey = new[] { companies.Columns["ID"] };
            CompaniesTable = companies;
            InitStat = companies != null && companies.Rows.Count > 0 ? InitilizeStat.Initialized : InitilizeStat.Failed;
            ISADataProviderListener[] listeners;
            lock (m_Listeners)
                listeners = m_Listeners.ToArray();
            foreach (var l in listeners)
            {
                l.SAProviderFinishInitialize();
                l.SAProviderDataChanged();
            }
        }

        /// <summary>Drops the companies and balances; they load again on the next use.</summary>
        public void Refresh()
        {
            InitStat = InitilizeStat.NotInitialized;
            CompaniesTable = null;
            lock (m_CompanyBalancesTables)
                m_CompanyBalancesTables.Clear();
        }

        /// <summary>
        /// The query's rows, from the database the configuration names for it; a "$companyid" in
        /// the query is passed as a parameter.
        /// </summary>
        DataTable LoadTable(string id, int companyId)
        {
            string db, query, conn;
            if (!QueryConfig.Instance.GetQuery(QueryType, id, out db, out query) || query == null)
            {
                AceLogger.WriteError("SADataProvider: no query {0}", id);
                return null;
            }
            lock (m_Dbs)
                m_Dbs.Add(db);
            if (!LanralinDbQueryExecuter.TryGetConnectionString(db, out conn) || conn == null)
            {
                AceLogger.WriteError("SADataProvider: unknown db {0}", db);
                return null;
            }
            DbConnection con = LanralinDbQueryExecuter.IsSqLiteConnectionString(conn) ? new SQLiteConnection(conn) : new SqlConnection(conn);
            try
            {
                using (DbCommand cmd = con.CreateCommand())
                {
                    cmd.CommandText = query.Replace("$companyid", "@companyid");
                    if (companyId >= 0)
                    {
                        DbParameter p = cmd.CreateParameter();
                        p.ParameterName = "@companyid";
                        p.Value = companyId;
                        cmd.Parameters.Add(p);
                    }
                    con.Open();
                    DataTable dt = new DataTable();
                    using (DbDataReader reader = cmd.ExecuteReader())
                        dt.Load(reader);
                    return dt;
                }
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex, "SADataProvider: fail to run query " + id);
                return null;
            }
            finally
            {
                con.Close();
            }
        }

        /// <summary>The company's balance rows (query "vabaln"), kept until Refresh.</summary>
        public DataTable GetCompanyBalanceTable(int companyId)
        {
            lock (m_CompanyBalancesTables)
            {
                DataTable dt;
                if (m_CompanyBalancesTables.TryGetValue(companyId, out dt))
                    return dt;
                if (!IsValidCompanyId(companyId))
                    return null;
                dt = LoadTable("vabaln", companyId);
                if (dt != null)
                    m_CompanyBalancesTables[companyId] = dt;
                return dt;
            }
        }

        public bool IsValidCompanyId(int companyId)
        {
            var companies = CompaniesTable;
            return Initialized && companies != null && companies.Rows.Find(companyId) != null;
        }

        /// <summary>-1 when the issuer has no company.</summary>
        public int GetCompanyId(int issuerId)
        {
            var companies = CompaniesTable;
            if (!Initialized || companies == null)
                return -1;
            foreach (DataRow row in companies.Rows)
                if (Convert.ToInt32(row["Issuer"]) == issuerId)
                    return Convert.ToInt32(row["ID"]);
            return -1;
        }

        public ReportKind GetReportKind(int companyId)
        {
            DataTable dt = GetCompanyBalanceTable(companyId);
            if (dt == null || dt.Rows.Count == 0)
                return ReportKind.Undefined;
            string kind = dt.Rows[0]["Comp_kind"].ToString();
            return kind.Length == 1 ? SaConvert.ToReportKind(kind[0]) : ReportKind.Undefined;
        }

        /// <summary>
        /// The section of the balance rows for the period kind: ratios and summary are worked out
        /// from all the company's values, the other sections read their own fields.
        /// </summary>
        public DataTable GetReportSection(DataTable balances, ReportSection section, PeriodKind period)
        {
            if (balances == null)
                return null;
            DataTable rep = RepBuilder.GetReportSectionTable(section, balances);
            if (rep == null)
                return null;
            if (section == ReportSection.Ratios || section == ReportSection.Summary)
            {
                Dictionary<string, int> codes;
                DataTable all = RepBuilder.GetQuartesCompBalTable(balances, out codes);
                all = Period(all, period);
                return section == ReportSection.Ratios
                    ? RepBuilder.FillRatiosValues(rep, all, codes, period)
                    : RepBuilder.FillSummaryValues(rep, all, codes, period);
            }
            return Period(rep, period);
        }

        DataTable Period(DataTable dt, PeriodKind period)
        {
            if (period == PeriodKind.CalcQuarter)
                return RepBuilder.CalcQuarterdata(dt);
            if (period == PeriodKind.CalcYearly)
                return RepBuilder.Calc4Quartersdata(dt);
            return dt;
        }

        /// <summary>The report dates of the company, ascending; with full only the fully entered ones.</summary>
        List<DateTime> GetBalanceDates(int companyId, bool full)
        {
            var ret = new List<DateTime>();
            DataTable dt = GetCompanyBalanceTable(companyId);
            if (dt == null)
                return ret;
            foreach (DataRow row in dt.Rows)
            {
                DateTime d;
                if (!DateTimeParser.TryParseExact(row["Date_balance"].ToString(), out d))
                    continue;
                if (full && IsPartBalance(row))
                    continue;
                ret.Add(d);
            }
            ret.Sort();
            return ret;
        }

        static bool IsPartBalance(DataRow row)
        {
            return row.Table.Columns.Contains("Comments") && row["Comments"].ToString().Contains(PartBalanceComment);
        }

        /// <summary>The report of the date was entered only in part (its comments say so).</summary>
        public bool IsPartBalanceReport(int companyId, DateTime balanceDate)
        {
            DataTable dt = GetCompanyBalanceTable(companyId);
            if (dt == null)
                return false;
            foreach (DataRow row in dt.Rows)
            {
                DateTime d;
                if (DateTimeParser.TryParseExact(row["Date_balance"].ToString(), out d) && d.Date == balanceDate.Date)
                    return IsPartBalance(row);
            }
            return false;
        }

        public DateTime GetLastQtrDate(int companyId, bool full)
        {
            var dates = GetBalanceDates(companyId, full);
            return dates.Count == 0 ? DateTime.MinValue : dates[dates.Count - 1];
        }

        /// <summary>The quarter number (SaConvert.ToQuarter) of the company's last report; -1 when none.</summary>
        public int GetLastQtrNumber(int companyId, bool full)
        {
            DateTime last = GetLastQtrDate(companyId, full);
            return last == DateTime.MinValue ? -1 : SaConvert.ToQuarter(last);
        }

        /// <summary>The date of the company's report of the quarter number; MinValue when it has none.</summary>
        public DateTime GetCompanyQtrDate(int companyId, int quarter)
        {
            if (quarter < 0)
                return DateTime.MinValue;
            DateTime d = SaConvert.ToDate(quarter);
            return GetBalanceDates(companyId, false).Contains(d) ? d : DateTime.MinValue;
        }
    }
}

/*
 * Holds one shared provider, created lazily, that loads the company list, the branch list and the
 * quarter link assets on a background thread through configured queries. The provider also
 * registers itself with the core client. Balance tables are loaded per company on first request
 * and cached until Refresh replaces the cache. Report sections, report kind, currency and dates
 * all come from those cached tables and the report builder. Listeners hear when a load finishes
 * and then that data changed. Lookups return null, -1, false or empty values until a load finds at
 * least one company.
 */
using System;
using System.Diagnostics;

using System.Data;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Threading;

using Lanralin;
using Lanralin.Core;
using Lanralin.CoreClient;
using WelvaTia;


namespace Solvelin.Ace.UI
{
	public class SADataProvider : ICoreInfoUser
	{
		private static SADataProvider m_Instance = null;
		private static object m_SyncLock = new Object();

		/// <summary>
		/// Query type passed with each query id to QueryConfig, which returns the database and
		/// query text.
		/// </summary>
		private string m_QueryType = "SA";

		/// <summary>
		/// Set to 1 by CompareExchange while InitializeData runs, so that only one load runs at a
		/// time.
		/// </summary>
		private static int m_InInitialize = 0;

		/// <summary>
		/// Set when a load is asked for; a running load checks it on exit and loads once more.
		/// </summary>
		private static int m_ReloadRequested = 0;

		/// <summary>
		/// Keyed by quarter date and rebuilt from scratch on each load.
		/// </summary>
		private Dictionary<DateTime, QuarterLinkAssets> m_QuarterLinkAssets;
		private int m_SysLastQuarter = 0;

		private DataTable m_CompaniesListTable = null;
		/// <summary>
		/// Per-company cache, locked on the dictionary itself; Refresh swaps in an empty one so
		/// tables reload on demand.
		/// </summary>
		private Dictionary<int, DataTable> m_CompanyBalancesTables = new Dictionary<int, DataTable>();

		private List<ISADataProviderListener> m_Listeners = new List<ISADataProviderListener>();

		private BranchDictionary m_Branches = null;

		private ReportBuilder m_RepBuilder = null;

		/// <summary>
		/// Starts a load at once; Initialized stays false until that load finds companies.
		/// </summary>
		protected SADataProvider()
		{
			Initialized = false;
			StartInitialize();
		}

		/// <summary>
		/// Double-checked lock: the second null test stops two threads that both passed the first
		/// one from each creating and registering an instance.
		/// </summary>
		protected static SADataProvider GetInstance()
		{
			if (m_Instance == null)
			{
				lock (m_SyncLock)
				{
					if (m_Instance == null)
					{
						m_Instance = new SADataProvider();
						CoreClient.Instance.RegisterCoreClientUser(m_Instance);
					}
				}
			}
			return m_Instance;
		}

		// Public Functions
		public void StartInitialize()
		{
			// The load runs off the caller's thread, so listener callbacks arrive on this worker
			// thread.
			Thread t = new Thread(new ThreadStart(InitializeData));
			t.Name = "SAProvider Init";
			t.Start();
		}

		// Properties
		public static SADataProvider Instance
		{
			get
			{
				return GetInstance();
			}
		}

		/// <summary>
		/// Gates every lookup method; it becomes true only after a load that returns a non-empty
		/// company table.
		/// </summary>
		public bool Initialized { get; private set; }

		/// <summary>
		/// The builder is created and initialized on first use, then reused.
		/// </summary>
		public ReportBuilder RepBuilder
		{
			get
			{
				if (m_RepBuilder == null)
					m_RepBuilder = new ReportBuilder();
				// the statements' fields files are read at the first use, as the core's financial
				// calculators do
				if (!m_RepBuilder.Initialized)
					m_RepBuilder.Initialize();
				return m_RepBuilder;
			}
		}

		public DataTable CompaniesTable
		{
			get { return m_CompaniesListTable; }
		}

		public BranchDictionary Branches
		{
			get { return m_Branches; }
		}

		public int SysLastQuarter
		{
			get { return m_SysLastQuarter; }
			set { m_SysLastQuarter = value; }
		}

		private Dictionary<DateTime, QuarterLinkAssets> QuarterLinkAssets
		{
			get { return m_QuarterLinkAssets; }
		}

		private bool GetQuery(string id, out string db, out string query)
		{
			return QueryConfig.Instance.GetQuery(m_QueryType, id, out db, out query);
		}

		private void InitializeData()
		{
			// When not connected nothing is loaded, and Initialized keeps its value, which is
			// false after a Refresh.
			if (CoreClient.Instance.GetConnectionStatus() != ConnectionStatus.Connected)
				return;

			// A second call while a load is running returns at once and leaves a request for the
			// running load to load again; the finally block clears the flag on every exit path.
			Interlocked.Exchange(ref m_ReloadRequested, 1);
			if (Interlocked.CompareExchange(ref m_InInitialize, 1, 0) == 1)
				return;
			// Clears the request this call itself just set, so that only requests made during this
			// load cause another pass.
			Interlocked.Exchange(ref m_ReloadRequested, 0);

			try
			{
				string db;
				string queryEx;

				// A missing query ends the load early without notifying listeners; the finally
				// block still releases the flag.
				if (!GetQuery("acompany", out db, out queryEx))
					return;
				if (queryEx == null)
					return;

				this.m_CompaniesListTable = LoadTable(db, queryEx);

				if (m_CompaniesListTable != null)
				{
					DataColumn[] primaryKeys = new DataColumn[1];
					primaryKeys[0] = (m_CompaniesListTable.Columns["ID"]);

					m_CompaniesListTable.PrimaryKey = primaryKeys;
				}

				if (!GetQuery("acompcat", out db, out queryEx))
					return;
				if (queryEx == null)
					return;

				DataTable branchesTable = LoadTable(db, queryEx);

				if (branchesTable != null)
				{
					DataColumn[] primaryKeys = new DataColumn[1];
					primaryKeys[0] = (branchesTable.Columns["Code"]);

					branchesTable.PrimaryKey = primaryKeys;
					// A new dictionary is built only when the branch query returns a table;
					// otherwise the previous branches stay.
					m_Branches = new BranchDictionary();

					foreach (DataRow dr in branchesTable.Rows)
					{
						int fi = Convert.ToInt32(dr["Code"]);

						string copy = Convert.ToString(dr["Anaf"]);

						m_Branches.Add(fi, new Branch(fi, copy));
					}
				}
				// Quarter assets are cached before Initialized is set and listeners are told, so
				// listeners can read them.
				CacheQuarterLinkAssets();
				Initialized = ((m_CompaniesListTable != null) && (m_CompaniesListTable.Rows.Count > 0));
				// Listeners are notified even when the company table is empty and Initialized is
				// false.
				OnFinishInintialize();
			}
			finally
			{
				// Released before the reload check so the recursive call can claim it again; the
				// reload then runs on this same thread.
				m_InInitialize = 0;
				if (Interlocked.Exchange(ref m_ReloadRequested, 0) == 1)
					InitializeData();
			}
		}


		// Listener functions
		public void AddListener(ISADataProviderListener listener)
		{
			// Null and duplicate listeners are ignored.
			if (listener == null || m_Listeners.Contains(listener))
				return;
			m_Listeners.Add(listener);
		}

		public void RemoveListener(ISADataProviderListener listener)
		{
			if (listener == null || !m_Listeners.Contains(listener))
				return;
			m_Listeners.Remove(listener);
		}

		private void OnDBChanged()
		{
			for (int i = 0; i < m_Listeners.Count; ++i)
				m_Listeners[i].SAProviderDataChanged();
		}

		public string LastValue { get; set; }

		/// <summary>
		/// Reads the LastPackage attribute of the LanralinDay element. The first number seen is
		/// only recorded, because m_LastPackage is still 0. After that, a larger number triggers
		/// Refresh. Example: 0 then 15 records 15 without a refresh; 16 then refreshes; 14 or a
		/// non-numeric value is ignored.
		/// </summary>
		public void ProcessResult(XElement elm)
		{
			if (elm == null)
				return;
			try
			{
				XElement lanralinDayTag = elm.Element("LanralinDay");

				if (lanralinDayTag == null)
					return;

				XAttribute attr = lanralinDayTag.Attribute("LastPackage");

				if (attr == null)
					return;

				int lastPackage = 0;
				if (Int32.TryParse(attr.Value, out lastPackage) && lastPackage > m_LastPackage)
				{
					bool needRefresh = (m_LastPackage != 0);

					Logger.WriteInfo("SADataProvider - db was updated (last pkg {0}) - need refresh={1}", lastPackage, needRefresh);

					m_LastPackage = lastPackage;

					if (needRefresh)
						Refresh();
				}
			}
			catch (Exception ex)
			{
				// Parse and refresh errors are logged and swallowed, so the caller never sees
				// them.
				AceLogger.WriteException(ex);
			}
		}

		public void OnConnected()
		{
			Refresh();
		}

		/// <summary>
		/// Zero means no package number has been seen yet.
		/// </summary>
		private int m_LastPackage = 0;

		public void OnPermissions()
		{
		}

		/// <summary>
		/// Clears Initialized and the company table first, so lookups give their no-data results
		/// until the new load finishes. Branches and quarter assets stay until the load replaces
		/// them.
		/// </summary>
		private void Refresh()
		{
			Logger.WriteVerbose("Refreshing Super-Analyst Data provider");
			Initialized = false;
			m_CompaniesListTable = null;
			m_CompanyBalancesTables = new Dictionary<int, DataTable>();
			StartInitialize();
		}


		#region Events

		/// <summary>
		/// Each listener gets the finish call before any listener gets the data-changed call.
		/// </summary>
		private void OnFinishInintialize()
		{
			for (int i = 0; i < m_Listeners.Count; ++i)
				m_Listeners[i].SAProviderFinishInitialize();

			OnDBChanged(); // Finish Initialize causes data refresh as well
		}
		#endregion


		// Private Functions

		private void CacheQuarterLinkAssets()
		{
			// The map is replaced first, so a failed query leaves it empty rather than stale.
			m_QuarterLinkAssets = new Dictionary<DateTime, QuarterLinkAssets>();

			string db;
			string queryEx;

			if (!GetQuery("aqtrindx", out db, out queryEx))
				return;
			if (queryEx == null)
				return;

			DataTable dt = LoadTable(db, queryEx);

			if (dt == null)
				return;


			int lastQuarter;
			QuarterLinkAssets qra = new QuarterLinkAssets();
			try
			{
				foreach (DataRow dr in dt.Rows)
				{
					DateTime quarterDate;
					// A row is added only when all five fields parse; other rows are skipped
					// silently.
					if (Double.TryParse(dr["CAD_rate"].ToString(), out qra.CADRate) &&
						Double.TryParse(dr["Cpi"].ToString(), out qra.Cpi) &&
						Double.TryParse(dr["Dollar_rate"].ToString(), out qra.DollarRate) &&
						Int32.TryParse(dr["Qtr"].ToString(), out qra.Quarter) &&
						DateTimeParser.TryParseExact(dr["Qtr_date"].ToString(), out quarterDate))
					{
						// A duplicate date trips the assert, and Add then throws
						// ArgumentException; the catch below logs it, which stops the loop and
						// skips the SysLastQuarter update.
						Trace.Assert(!QuarterLinkAssets.ContainsKey(quarterDate));
						QuarterLinkAssets.Add(quarterDate, qra);
					}
				}

				// Takes Qtr from the last row, so the query's row order decides SysLastQuarter; an
				// empty table throws here and the catch logs it.
				if (Int32.TryParse(dt.Rows[dt.Rows.Count - 1]["Qtr"].ToString(), out lastQuarter))
					SysLastQuarter = lastQuarter;
			}
			catch (Exception ex)
			{
				AceLogger.WriteException(ex, "SADataProvider: fail to get CacheQuarterLinkAssets");
			}
		}

		/// <summary>
		/// A date with no cached entry throws KeyNotFoundException from the dictionary indexer.
		/// </summary>
		public QuarterLinkAssets GetQuarterLinkAssets(DateTime qtrDate)
		{
			return QuarterLinkAssets[qtrDate];
		}


		/// <summary>
		/// The lock covers the check, the query and the insert, so concurrent callers for one
		/// company run the query only once.
		/// </summary>
		private DataTable GetCompanyBalanceTable(Int32 companyId)
		{
			lock (m_CompanyBalancesTables)
			{
				if (!IsValidCompanyId(companyId))
					return null;

				if (m_CompanyBalancesTables.ContainsKey(companyId))
					return m_CompanyBalancesTables[companyId];

				Logger.WriteLine("SADataProvider.GetCompanyBalanceTable() - start");

				string db;
				string queryEx;

				if (!GetQuery("vabaln", out db, out queryEx))
					return null;
				if (queryEx == null)
					return null;

				// Escape makes the dollar sign literal, and every occurrence is replaced; for
				// example "Id = $companyid" with 42 becomes "Id = 42".
				queryEx = System.Text.RegularExpressions.Regex.Replace(queryEx, System.Text.RegularExpressions.Regex.Escape("$companyid"), companyId.ToString());

				DataTable dt = LoadTable(db, string.Format(queryEx));

				// A null result is not cached, so the next call queries again.
				if (dt == null)
				{
					AceLogger.WriteError("SADataProvider.GetCompanyBalanceTable() - returned null for {0}", companyId);
					return null;
				}

				m_CompanyBalancesTables.Add(companyId, dt);

				Logger.WriteLine("SADataProvider.GetCompanyBalanceTable() - end");

				return dt;
			}
		}

		/// <summary>
		/// The error message is discarded; callers see only the returned table.
		/// </summary>
		private DataTable LoadTable(String db, String selectStatement)
		{
			String errorMessage;
			return LanralinDBQueryClient.ExecuteQuery(db, selectStatement, out errorMessage);
		}


		/// <summary>
		/// An unknown company yields an empty list, but a known company with no balance rows yields
		/// null, so callers must handle both.
		/// </summary>
		public List<ReportSection> GetAvailableReportSections(int companyId)
		{
			if (!IsValidCompanyId(companyId))
				return new List<ReportSection>();

			DataTable dt = GetCompanyBalanceTable(companyId);

			if (dt == null || dt.Rows.Count == 0)
				return null;

			return RepBuilder.GetAvailableReportSections(dt);
		}

		public ReportKind GetReportKind(int companyId)
		{
			if (!IsValidCompanyId(companyId))
				return ReportKind.Undefined;

			DataTable dt = GetCompanyBalanceTable(companyId);

			if (dt == null || dt.Rows.Count == 0)
				return ReportKind.Undefined;

			ReportKind repkind;
			try
			{
				// Comp_kind must be exactly one character; char.Parse throws otherwise, and the
				// catch maps that to Undefined.
				repkind = SaConvert.ToReportKind(char.Parse(dt.Rows[0]["Comp_kind"].ToString()));
			}
			catch
			{
				repkind = ReportKind.Undefined;
				AceLogger.WriteError("SADataProvider: fail to parse ReportKind value");
			}
			return repkind;
		}

		public DataTable GetReportSection(int companyId, ReportSection repSection, PeriodKind reportKind)
		{
			if (!IsValidCompanyId(companyId))
				return null;

			DataTable dt = GetCompanyBalanceTable(companyId);

			if (dt == null)
				return null;

			DataTable repSectionTable = RepBuilder.GetReportSection(repSection, dt);

			// Ratios are computed from the whole balance table rearranged by quarter, after the
			// same period conversion; other sections convert only their own table.
			if (repSection == ReportSection.Ratios)
			{
				// calclulate quarter data
				Dictionary<string, int> quartersCodes;
				// create main datatable
				DataTable mainDT = RepBuilder.GetQuartesCompBalTable(dt, out quartersCodes);

				// Period kinds other than CalcQuarter and CalcYearly leave the data unconverted.
				if (reportKind == PeriodKind.CalcQuarter)
					mainDT = RepBuilder.CalcQuarterdata(mainDT);
				else if (reportKind == PeriodKind.CalcYearly)
					mainDT = RepBuilder.Calc4Quartersdata(mainDT);

				// Calc Ratio from the other data
				repSectionTable = RepBuilder.FillRatiosValues(repSectionTable, mainDT, quartersCodes, reportKind);

				return repSectionTable;
			}

			// calculate PeriodKind
			if (reportKind == PeriodKind.CalcQuarter)
				repSectionTable = RepBuilder.CalcQuarterdata(repSectionTable);
			else if (reportKind == PeriodKind.CalcYearly)
				repSectionTable = RepBuilder.Calc4Quartersdata(repSectionTable);

			return repSectionTable;
		}

		/// <summary>
		/// Validity is checked inside GetCompanyBalanceTable; no table gives NIS, and an empty
		/// table throws at Rows[0], which the catch also maps to NIS.
		/// </summary>
		internal Currency GetReportCurrency(int companyId)
		{
			DataTable dt = GetCompanyBalanceTable(companyId);

			if (dt == null)
				return Currency.NIS;

			Currency currency;
			try
			{
				currency = (Currency)Enum.Parse(typeof(Currency), dt.Rows[0]["Currency"].ToString());
			}
			catch
			{
				currency = Currency.NIS;
				AceLogger.WriteError("SADataProvider: fail to parse ReportCurrency value");
			}

			return currency;
		}

		/// <summary>
		/// Returns DateTime.MinValue when there are no rows or Date_CPI does not parse.
		/// </summary>
		internal DateTime GetCpiDate(int companyId)
		{
			DataTable dt = GetCompanyBalanceTable(companyId);

			if (dt == null || dt.Rows.Count == 0)
				return DateTime.MinValue;

			DateTime date;
			if (!DateTimeParser.TryParseExact(dt.Rows[0]["Date_CPI"].ToString(), out date))
			{
				date = DateTime.MinValue;
				AceLogger.WriteError("SADataProvider: fail to parse CpiDate value");
			}

			return date;
		}

		/// <summary>
		/// Same rules as GetCpiDate, applied to the Date_balance column.
		/// </summary>
		internal DateTime GetBalDate(int companyId)
		{
			DataTable dt = GetCompanyBalanceTable(companyId);

			if (dt == null || dt.Rows.Count == 0)
				return DateTime.MinValue;

			DateTime date;
			if (!DateTimeParser.TryParseExact(dt.Rows[0]["Date_balance"].ToString(), out date))
			{
				date = DateTime.MinValue;
				AceLogger.WriteError("SADataProvider: fail to parse BalDate value");
			}

			return date;
		}


		public String GetCompanyName(int companyId)
		{
			if (!IsValidCompanyId(companyId))
				return null;

			DataRow[] dr = CompaniesTable.Select(String.Format("ID = {0}", companyId));

			// Reached only if no row matches even though IsValidCompanyId just found one.
			if (dr.Length < 1)
				throw new AceException(String.Format("You have specified a bad company ID: {0}", companyId));

			return dr[0]["Name"].ToString();
		}

		public String GetCompanyFullName(int companyId)
		{
			if (!IsValidCompanyId(companyId))
				return null;

			DataRow[] dr = CompaniesTable.Select(String.Format("ID = {0}", companyId));

			if (dr.Length < 1)
				throw new AceException(String.Format("You have specified a bad company ID: {0}", companyId));

			return dr[0]["FullName"].ToString();
		}

		/// <summary>
		/// Returns -1 when not initialized, when no row matches or when ID is not numeric; when
		/// several rows share an issuer, the first row wins.
		/// </summary>
		public int GetCompanyId(int issuerId)
		{
			if (!Initialized || CompaniesTable == null)
				return -1;

			DataRow[] drs = CompaniesTable.Select(String.Format("Issuer = {0}", issuerId));

			if (drs.Length < 1)
				return -1;

			int companyId;
			if (!Int32.TryParse(drs[0]["ID"].ToString(), out companyId))
				return -1;

			return companyId;
		}

		public Branch GetBranch(int companyId)
		{
			if (!Initialized || CompaniesTable == null)
				return (null);

			DataRow[] dr = CompaniesTable.Select(String.Format("ID = {0}", companyId));

			if (dr == null || dr.Length < 1)
				return null;

			int branchID = Convert.ToInt32(dr[0]["Anaf"]);

			return Branches[branchID];
		}

		/// <summary>
		/// Matches by a DataTable filter string on ID; before initialization every id is invalid.
		/// </summary>
		public bool IsValidCompanyId(int companyId)
		{
			if (!Initialized || CompaniesTable == null)
				return false;

			if (CompaniesTable.Select(String.Format("ID = {0}", companyId)).Length < 1)
				return false;

			return true;
		}

		private object ExecuteScalar(String db, String query)
		{
			string errorMessage;
			// Like LoadTable, this discards the error message.
			return LanralinDBQueryClient.ExecuteScalar(db, query, out errorMessage);
		}
	}
}

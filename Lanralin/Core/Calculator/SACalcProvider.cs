/*
 * Serves financial-report field values for items. InitFields defines one "fin"-prefixed field per
 * report-section field, plus a "lkt" group in which each field is bound to a DB field, a section,
 * a period kind and a date. CalculateAndGetData sends "lkt" requests to GetLeketData, which builds
 * its own finkind/findate parameters and calls CalculateAndGetDataInternal; other groups go to
 * CalculateAndGetDataInternal directly. That method parses the section and period kind, fetches an
 * SAItemReport and turns findate into a balance-date column. It then writes every row of that
 * report to the context with SetOutput and reads the requested field back from the cache.
 * m_FullyEnabled, refreshed from the "fn" permission, limits listing and calculation to the "lkt"
 * group when false.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Lanralin;
using Lanralin.Core;
using Lanralin.Core.Calculator;

namespace Lanralin.Core.Calculator
{
	#region class SACalcProvider
	//-----------------------------------------------------------------
	//class SACalcProvider
	//-----------------------------------------------------------------
	public class SACalcProvider : BaseCalcProvider
	{
		#region private data
		/// <summary>
		/// Set from AllowPermission in Initialize and OnPermissionsChanged; when false, only fields
		/// of LeketGroup are listed and calculated.
		/// </summary>
		private bool m_FullyEnabled;
		/// <summary>
		/// Group of the fields defined by DefineLeketFields; CalculateAndGetData routes it to
		/// GetLeketData instead of the section path.
		/// </summary>
		const string LeketGroup = "lkt";

		private ParamsList EmptyParamsList = new ParamsList();
		/// <summary>
		/// Maps "fin" plus symbol to the data type taken from the value formatter; FillFieldsValues
		/// skips rows with no entry here and uses the type to convert cell values.
		/// </summary>
		private Dictionary<string, Type> m_FldToType = new Dictionary<string, Type>();
		/// <summary>
		/// Lowercased DB field name to lowercased symbol; a report row whose fieldSymbol has no
		/// entry here uses that name itself as the symbol.
		/// </summary>
		Dictionary<string, string> DBFieldToSymbol = new Dictionary<string, string>();

		/// <summary>
		/// Prepended to every report symbol, and to a lkt field's DB field name when its underlying
		/// value is requested.
		/// </summary>
		string m_FldPrefix = "fin";
		/// <summary>
		/// Third lkt date (Q4 one year before the last quarter's year). For lkt requests it is
		/// replaced by m_ReplacePrevYearLastReport when it resolves to the same balance date as
		/// m_Befor4Reports. This keeps the third value from repeating the second. Example: last
		/// quarter in 2023 gives 31/12/2022 for "q4/y1"; if "-4" also yields 31/12/2022, "q4/y2"
		/// (31/12/2021) is used.
		/// </summary>
		string m_PrevYearLastReport = "q4/y1";
		string m_ReplacePrevYearLastReport = "q4/y2";
		string m_Befor4Reports = "-4";

		/// <summary>
		/// Filled by DefineLeketField; GetLeketData looks fields up here by symbol, and Add throws
		/// on a repeated symbol.
		/// </summary>
		Dictionary<string, LeketField> m_LeketFields = new Dictionary<string, LeketField>();
		#endregion private data

		#region constructor
		//-----------------------------------------------------------------
		public SACalcProvider(ParamManager2 paramManager)
			: base("sacalc", paramManager)
		{
			m_FldValHoldDur = m_NPFldValHoldDur = -1;
			// Registers finkind and findate under "main", which GetParams returns for every group
			// except "default".
			defineGroupsParams();
		}
		#endregion constructor

		//-----------------------------------------------------------------
		private bool AllowPermission()
		{
			// With no core server the provider is never fully enabled.
			return CoreServ != null &&
				   CoreServ.AllowPermission("", /*Attribute*/"fn", false);
		}

		//-----------------------------------------------------------------
		public override bool IsSuitableForItem(string userId, string fieldsGroup, Item item)
		{
			// Every item is accepted; permission gating happens in GetAllFields and
			// CalculateAndGetData.
			return true;
		}

		//-----------------------------------------------------------------
		public override string GetAttribute()
		{
			// A null base attribute yields just "sacalc", otherwise "base,sacalc".
			string a = base.GetAttribute();
			if (a == null)
				a = "";
			else
				a += ",";

			return a + "sacalc";
		}

		//-----------------------------------------------------------------
		public override FieldInfoList GetAllFields(string userId)
		{
			// Without full permission only lkt fields are listed, or an empty list if that group
			// was never defined.
			if (!m_FullyEnabled)
			{
				FieldInfoList fil = new FieldInfoList();
				FieldsGroup fgLkT;
				if (!CalcFieldGroups.TryGetValue(LeketGroup, out fgLkT))
					return fil;

				fil.AddRange(fgLkT.Values.ToArray());
				return fil;
			}

			return base.GetAllFields(userId);
		}

		//-----------------------------------------------------------------
		public override bool Initialize(ICoreServer server)
		{
			bool res = base.Initialize(server);
			// AllowPermission reads CoreServ, so it runs after base.Initialize.
			m_FullyEnabled = AllowPermission();
			SAItemDataManager.Instance.Initialize(CoreServ);
			return res;
		}

		//-----------------------------------------------------------------
		public void OnPermissionsChanged()
		{
			// Without a server the current permission state is kept unchanged.
			if (CoreServ == null)
				return;

			m_FullyEnabled = AllowPermission();
		}

		//-----------------------------------------------------------------
		protected override void OnCalculate(string userId, string fieldsGroup, Item item, string Symbol,
			Context context, ParamsValues pvalues)
		{
		}

		//-----------------------------------------------------------------
		public override string CachedMemoryString()
		{
			string res = base.CachedMemoryString();
			res += string.Format(" SADataItems={0} ReportKindDic={1}",
				SAItemDataManager.Instance.SADataItemsCount,
				SAItemDataManager.Instance.ReportKindDictionaryCount);
			return res;
		}

		//-----------------------------------------------------------------
		protected override object CalculateAndGetData(string userId, Item item, Field f, Context context, ParamsValues pvalues, bool parmless, string fieldsGroup)
		{
			// Without full permission every group except lkt reports NotFound.
			if (!m_FullyEnabled && fieldsGroup != LeketGroup)
				return CoreResult.NotFound;

			if (fieldsGroup == LeketGroup)
				return GetLeketData(userId, item, f, context, pvalues, parmless);
			else
				return CalculateAndGetDataInternal(userId, item, f, context, pvalues, parmless, fieldsGroup);
		}

		//-----------------------------------------------------------------
		private object CalculateAndGetDataInternal(string userId, Item item, Field f, Context context, ParamsValues pvalues, bool parmless, string fieldsGroup, bool isOrgLeketField = false)
		{
			object ret = CoreResult.NotAvailable;
			// A value stored by an earlier fill of the same report for this item and context is
			// returned without recomputation.
			if (GetCachedFieldValue(item, f, context, pvalues, out ret))
				return ret;

			// Only symbols matching "^fin" are handled here.
			if (f == null || f.Symbol != (rx_i)"^fin")
				return CoreResult.NotAvailable;

			string fieldssect = Ext.FastToLower(fieldsGroup);

			ReportSection rsect;
			// The fields group name is the report section; unknown names and Undefined fail.
			if (!TryParseReportSection(fieldssect, out rsect) || rsect == ReportSection.Undefined)
				return CoreResult.NotAvailable;

			object o;
			// A missing finkind becomes "", which TryParsefinkind maps to CalcYearly.
			if (!pvalues.TryGetValue("finkind", out o) || o == null)
				o = "";

			PeriodKind fink;
			bool full;
			if (!TryParsefinkind(o.ToString(), out fink, out full))
				return CoreResult.NotAvailable;

			SAItemReport saireport = SAItemDataManager.Instance.GetSAItemReport(userId, item, rsect, fink);
			// A missing report is NotAvailable for items the manager marks bad, otherwise
			// NotInCache.
			if (saireport == null || saireport.ReportTable == null)
				return SAItemDataManager.Instance.IsBadItem(item) ? CoreResult.NotAvailable : CoreResult.NotInCache;

			return CalculateAndSetData(userId, item, f, context, pvalues, parmless, fieldsGroup, saireport, full, isOrgLeketField);
		}

		//-----------------------------------------------------------------
		private object CalculateAndSetData(string userId, Item item, Field f, Context context, ParamsValues pvalues, bool parmless, string fieldsGroup, SAItemReport saireport, bool fullReport, bool isOrgLeketField = false)
		{
			// A parameterless ("underscore") call is accepted only for the "default" group. Every
			// other group needs finkind and findate, so it gets an error string.
			if (parmless && fieldsGroup != "default")
				return "!error!UND!Bad Underscore field";

			object ret = CoreResult.NotAvailable;

			object o;
			if (!pvalues.TryGetValue("findate", out o) || o == null)
				o = "";

			DateTime balanceDate;
			bool qtrNumber;
			string findate = o.ToString();
			// Only lkt requests (isOrgLeketField) may swap "q4/y1" for "q4/y2", and only when it
			// would repeat the "-4" date; see m_PrevYearLastReport.
			if (isOrgLeketField && findate == m_PrevYearLastReport && IsEqualBalanceDates(findate, m_Befor4Reports, saireport, fullReport))
				findate = m_ReplacePrevYearLastReport;
			if (!TryGetReqColumnName(findate, saireport, fullReport, out balanceDate, out qtrNumber))
				return CoreResult.NotAvailable;
			if (qtrNumber) //If balanceDate is qtr number (not an absolute date) then use only the "plain" report
				fullReport = false;

			// The default group outputs only company details, while other groups output every row
			// of the section report for the resolved date.
			if (fieldsGroup == "default")
				FillDefaulFieldsValues(userId, item, f, context, pvalues, saireport);
			else
				FillFieldsValues(saireport, balanceDate, fullReport, item, context, pvalues);
	   
			// The requested field is read back from what the fill stored; if the fill produced no
			// value for it, the result is CalcError.
			if (!GetCachedFieldValue(item, f, context, pvalues, out ret))
				return CoreResult.CalcError;

			SAItemDataManager.Instance.RemoveReportKind(saireport); //remove from manager after GetCachedFieldValue() because SAItemReport may belong only to memory during calc into context

			return ret;
		}

		//-----------------------------------------------------------------
		private bool IsEqualBalanceDates(string d1, string d2, SAItemReport saireport, bool fullReport)
		{
			DateTime balanceDate1;
			bool qtrNumber1;
			// Both texts are resolved with the same report and full flag; if either fails to
			// resolve, the dates count as different.
			if (!TryGetReqColumnName(d1, saireport, fullReport, out balanceDate1, out qtrNumber1))
				return false;

			DateTime balanceDate2;
			bool qtrNumber2;
			if (!TryGetReqColumnName(d2, saireport, fullReport, out balanceDate2, out qtrNumber2))
				return false;

			return balanceDate1 == balanceDate2;
		}

		//-----------------------------------------------------------------
		private void FillDefaulFieldsValues(string userId, Item item, Field f, Context context, ParamsValues pvalues, SAItemReport saireport)
		{
			// Writes four company outputs whichever field was requested.
			SetOutput(context, item, pvalues, "finckind", saireport.Company.RepKind.ToString());
			SetOutput(context, item, pvalues, "fincname", saireport.Company.Name);
			SetOutput(context, item, pvalues, "fincfullname", saireport.Company.FullName);
			SetOutput(context, item, pvalues, "finccompnum", saireport.Company.CompanyId);
		}

		//-----------------------------------------------------------------
		private void FillFieldsValues(SAItemReport saireport, DateTime balanceDate, bool fullReport, Item item, Context context, ParamsValues pvalues)
		{
			DataTable dt = saireport.ReportTable;
			// Report columns are named by month and two-digit year, e.g. balance date 31/12/2022
			// reads column "12/22".
			string datestr = balanceDate.ToString("MM/yy");

			bool getData = true;
			// In full mode, a date with a partial balance report reads no cells, so every relevant
			// field gets NoValue.
			if (fullReport && SADataProvider.Instance.IsPartBalanceReport(saireport.Company.CompanyId, balanceDate))
				getData = false;

			string column_symbol = "fieldSymbol";
			foreach(DataRow row in dt.Rows)
			{
				// An exception while handling one row skips only that row's output.
				try
				{
					// Example: fieldSymbol "X" mapped in DBFieldToSymbol to "y" is output as
					// "finy"; an unmapped "X" gives "finx".
					string fldsym = Ext.FastToLower(row[column_symbol].ToString());
					string firsym;
					if (!DBFieldToSymbol.TryGetValue(fldsym, out firsym) || String.IsNullOrEmpty(firsym))
						firsym = fldsym;
					string sym = m_FldPrefix + firsym;
					Type t;
					// Rows for symbols not defined as fields or without a type are not output.
					if (!IsFldExist(sym) || !m_FldToType.TryGetValue(sym, out t))
						continue;

					object fldval = null;

					DPField dpfld = null;
					// A missing FieldProperties column or a non-DPField value leaves dpfld null,
					// which counts as relevant.
					try { dpfld = row["FieldProperties"] as DPField; }
					catch {}
					if (!IsFieldRelevantToCompany(saireport.Company, dpfld))
						fldval = CoreResult.Irrelevant; 
					else
					{
						if (getData)
						{
							// A missing date column gives null, stored as NoValue.
							try { fldval = row[datestr]; }
							catch { fldval = null; }
						}

						if (fldval == null)
							fldval = CoreResult.NoValue;
						else if (t == typeof(double))
						{
							double d = DbValToDouble(fldval);
							fldval = d;
							if (double.IsNaN(d) || double.IsInfinity(d))
								fldval = CoreResult.NoValue;
						}
						else if (t == typeof(DateTime))
						{
							DateTime dt1 = DbValToDateTime(fldval);
							fldval = dt1;
							if (dt1 == DateTime.MinValue || dt1 == DateTime.MaxValue)
								fldval = CoreResult.NoValue;
						}
					}

					SetOutput(context, item, pvalues, sym, fldval);
				}
				catch {}
			}
		}

		//-----------------------------------------------------------------
		private bool IsFieldRelevantToCompany(Company company, DPField dpfld)
		{
			// A field is irrelevant only when it names a non-empty CompKind that does not match
			// the company's report kind text.
			if (dpfld == null)
				return true;

			if (!string.IsNullOrEmpty(dpfld.CompKind))
				return dpfld.CompKind == (rx_i)company.RepKind.ToString();

			return true;
		}

		//-----------------------------------------------------------------
		private double DbValToDouble(object o)
		{
			// Null, empty or unparsable values give NaN, which FillFieldsValues turns into
			// NoValue.
			if (o == null)
				return Double.NaN;
			if (o is double) 
				return (double)o;

			string s = o.ToString();
			double res;
			if (String.IsNullOrEmpty(s) || !Double.TryParse(s, out res))
				return Double.NaN;

			return res;
		}

		//-----------------------------------------------------------------
		private DateTime DbValToDateTime(object o)
		{
			// Null, empty or unparsable values give DateTime.MinValue, which FillFieldsValues
			// turns into NoValue.
			if (o == null)
				return DateTime.MinValue;
			if (o is DateTime)
				return (DateTime)o;

			string s = o.ToString();
			DateTime res;
			if (String.IsNullOrEmpty(s) || !DateTimeParser.TryParseExact(s, out res))
				return DateTime.MinValue;

			return res;
		}

		//-----------------------------------------------------------------
		private bool TryGetReqColumnName(string findate0, SAItemReport saireport, bool full,
			out DateTime balanceDate, out bool qtrNumber)
		{
			Company c = saireport.Company;
			qtrNumber = false;
			balanceDate = DateTime.MinValue;

			// Resolves findate text to a balance date; an empty text means "0", the latest
			// quarter.
			string findate = Ext.FastToLower(findate0);
			if (findate == "")
				findate = "0";

			// A positive integer n means December of year n ("22" gives 31/12/2022). Zero or a
			// negative value is an offset from the company's last quarter number ("-4" is four
			// quarters back) and sets qtrNumber.
			if (findate == (rx)@"^-?\d+$") //Qtr number
			{
				int ind = int.Parse(rx.D0);
				if (ind > 0)
				{
					balanceDate = GetDateTime(12, ind);
					return true;
				}

				int qtrnumber = SADataProvider.Instance.GetLastQtrNumber(c.CompanyId, full);
				if (qtrnumber < 0)
					return false;
				qtrNumber = true;
				qtrnumber += ind;
				balanceDate = SADataProvider.Instance.GetCompanyQtrDate(c.CompanyId, qtrnumber);
				if (balanceDate == DateTime.MinValue)
					return false;
				return true;
			}
			else if (findate == (rx)@"^(\d\d)[-\./](\d\d(\d\d)?)$") //Date  MM/YY  or  MM/YYNN
			{
				int M = int.Parse(rx.D1);
				int y = int.Parse(rx.D2);
				balanceDate = GetDateTime(M, y);
				return true;
			}
			else if (findate == (rx_i)@"^(q)([1-4])[-\./]?(\d\d(\d\d)?)$" ||
					 findate == (rx_i)@"^(\d\d(\d\d)?)[-\./]?(q)([1-4])$")
			{
				string qs, ys;
				if (rx.D1 == "q")
				{
					qs = rx.D2;
					ys = rx.D3;
				}
				else
				{
					qs = rx.D4;
					ys = rx.D1;
				}

				int M = int.Parse(qs);
				M *= 3;
				int y = int.Parse(ys);
				balanceDate = GetDateTime(M, y);
				return true;
			}
			else if (findate == (rx_i)@"^((q)([1-4]))?[-\./]?y(\d+)$") //last quarter    q3y3  means before 3 years
			{
				string qs;
				if (rx.D2 == "q")
					qs = rx.D3;
				else
					qs = "4";
				string ys = rx.D4;

				int M = int.Parse(qs);
				M *= 3;
				int ind = int.Parse(ys);

				DateTime lastQtr = SADataProvider.Instance.GetLastQtrDate(c.CompanyId, full);
				if (lastQtr == DateTime.MinValue)
					return false;

				balanceDate = GetDateTime(M,lastQtr.Year-ind);
				return true;
			}
			else
			{
				DateTime dt;
				// Any other text is parsed as an absolute date.
				if (DateTimeParser.TryParseExact(findate, out dt))
				{
					balanceDate = dt;
					return true;
				}
			}

			return false;
		}

		//-----------------------------------------------------------------
		private DateTime GetDateTime(int M, int y)
		{
			// Years below 50 become 20xx and 50–99 become 19xx, e.g. 49 gives 2049 and 50 gives
			// 1950; larger years are kept.
			if (y < 50)
				y += 2000;
			else if (y < 100)
				y += 1900;

			// Example: (2, 24) gives 29/02/2024.
			int D = DateTime.DaysInMonth(y, M); //last day of the month
			return new DateTime(y, M, D);
		}


		//-----------------------------------------------------------------
		protected override void InitFields()
		{
			// Report fields are defined per non-Undefined section, with the lowercased section
			// name as group, before the lkt fields.
			if (!SADataProvider.Instance.RepBuilder.Initialized)
				SADataProvider.Instance.RepBuilder.Initialize();

			ReportSectionDPFieldDictionary rsdpflddic = SADataProvider.Instance.RepBuilder.ReportFields.ReportSecionFields;

			foreach (var section in rsdpflddic.Keys)
			{
				if (section == ReportSection.Undefined)
					continue;

				DPFieldList dpfldlist = rsdpflddic[section];
				string sect = Ext.FastToLower(section.ToString());
				for (int i = 0; i<dpfldlist.Count; ++i)
					DefineDPField(dpfldlist[i], sect);
			}

			DefineLeketFields();
		}

		//-----------------------------------------------------------------
		private void DefineSectionDPField(ReportSectionDictionary sections, ReportSection rs, Dictionary<string, DPField> dbfields)
		{
			if (rs == ReportSection.Undefined)
				return;

			string sect = Ext.FastToLower(rs.ToString());
			ListOfFields lflds = sections[rs];
			for (int i = 0; i < lflds.Count; ++i)
			{
				DPField dpfld;
				if (dbfields.TryGetValue(lflds[i].FieldName,out dpfld))
					DefineDPField(dpfld, sect);
			}
		}

		//-----------------------------------------------------------------
		protected override ParamsList GetParams(string fieldsGroup)
		{
			// The default group takes no parameters; every other group uses the "main" list.
			if (fieldsGroup == "default")
				return EmptyParamsList;
			return base.GetParams("main");
		}

		//-----------------------------------------------------------------
		private void defineGroupsParams()
		{
			DefineParam("finkind", "main");
			DefineParam("findate", "main");
		}

		//-----------------------------------------------------------------
		protected override bool IgnoreParamForGroup(string p, string fieldsGroup)
		{
			// The default group ignores every parameter.
			if (fieldsGroup == "default")
				return true;

			return base.IgnoreParamForGroup(p, fieldsGroup);
		}

		//-----------------------------------------------------------------
		private bool IsFldExist(string symbol)
		{
			return FieldToGroup.ContainsKey(symbol);
		}

		//-----------------------------------------------------------------
		private void DefineDPField(DPField dpfld, string section)
		{
			// A formatter with no data type makes the field a Double.
			Formatter valfmt = SAFormatters.Dictionary[dpfld.ValFmt];
			Type fldtype = valfmt.GetDataType();
			if (fldtype == null)
				fldtype = typeof(Double);

			string sect = section;

			string dbfld = Ext.FastToLower(dpfld.DBField);
			string fieldsym = Ext.FastToLower(dpfld.Symbol);

			// A DB field name defined more than once keeps its first symbol mapping.
			if (!DBFieldToSymbol.ContainsKey(dbfld))
				DBFieldToSymbol.Add(dbfld, fieldsym);

			string sym = m_FldPrefix + fieldsym;

			// A symbol defined in more than one section keeps its first section; later ones are
			// logged and skipped.
			if (IsFldExist(sym))
			{
				Logger.WriteVerbose("SACalcPrpvider: {0} at ({1}) already exist - ignored", dpfld.Symbol, section);
				return;
			}

			m_FldToType.Add(sym, fldtype);

			string caption = dpfld.Caption;
			// In captions "^" becomes a space; headers fall back to the caption and "^" becomes
			// "|".
			caption = caption.Replace("^", " ");
			string header = dpfld.Header;
			if (String.IsNullOrEmpty(header))
				header = dpfld.Caption;
			header = header.Replace("^", "|");

			DefineField(sym, caption, fldtype, valfmt, false, sect, header);
		}

		//-----------------------------------------------------------------
		private bool TryParseReportSection(string s, out ReportSection rsection)
		{
			// The section text is matched lowercased; "default" maps to ReportSection.Default,
			// which passes the Undefined check.
			rsection = ReportSection.Undefined;
			if (String.IsNullOrEmpty(s))
				return false;

			switch (Ext.FastToLower(s))
			{
				case "balance":
					rsection = ReportSection.Balance;
					return true;
				case "profitandloss":
					rsection = ReportSection.ProfitAndLoss;
					return true;
				case "cashflow":
					rsection = ReportSection.Cashflow;
					return true;
				case "capital":
					rsection = ReportSection.Capital;
					return true;
				case "ratios":
					rsection = ReportSection.Ratios;
					return true;
				case "default":
					rsection = ReportSection.Default;
					return true;
				case "summary":
					rsection = ReportSection.Summary;
					return true;
				default:
					return false;
			}
		}

		//-----------------------------------------------------------------
		private bool TryParsefinkind(string s0, out PeriodKind fink, out bool full)
		{
			// A leading "f" sets full and the rest is parsed: "", "y", "4q" or "year" give
			// CalcYearly, "a" or "acc" Accumulated, "q" or "qtr" CalcQuarter. E.g. "fq" is full
			// CalcQuarter, and "f" alone is full CalcYearly.
			string s = Ext.FastToLower(s0);

			full = false;
			if (s == (rx_i)"^f") //Full report
			{
				full = true;
				s = rx.Post;
			}

			fink = PeriodKind.Accumulated;
			if (s == "" || s == "y" || s == "4q" || s == "year")
			{
				fink = PeriodKind.CalcYearly;
				return true;
			}
			else if (s == "a" || s == "acc")
				return true;
			else if (s == "q" || s == "qtr")
			{
				fink = PeriodKind.CalcQuarter;
				return true;
			}

			return false;
		}

		//-----------------------------------------------------------------
		public override void OnNotification(string msg)
		{
			foreach (string db in SADataProvider.Instance.Dbs)
			{
				// A notification for a known database clears this provider's cache and the item
				// data, and refreshes the data provider; base handling always follows.
				if (msg == CoreResult.lanralinDbNotify.ToString(db))
				{
					ClearCache();
					SAItemDataManager.Instance.Cleanup();
					SADataProvider.Instance.Refresh();
				}
			}

			base.OnNotification(msg);
		}

		//-----------------------------------------------------------------
		private void DefineLeketFields()
		{
			// Each set gets three fields suffixed 1 to 3, for the latest quarter, four quarters
			// back and Q4 of the previous year.
			string[] dates = new string[] { "0", m_Befor4Reports, m_PrevYearLastReport };

			DefineLeketFieldSet("internal_balance_date", "{0}תאריך מאזן", "Date_balance", "Capital", FormatType.FMT_DATE, dates);
			DefineLeketFieldSet("internal_equity", "{0}הון עצמי", "Shareholder_equity", "Balance", FormatType.FMT_DEF_VAL, dates);
			DefineLeketFieldSet("internal_total_assets", "סהכ מאזן{0}", "Total_balance", "Balance", FormatType.FMT_DEF_VAL, dates);
			DefineLeketFieldSet("internal_sales", "מכירות{0}", "Revenues", "ProfitAndLoss", FormatType.FMT_DEF_VAL, dates);
			DefineLeketFieldSet("internal_gross_profit", "רווח גולמי{0}", "Gross_profit", "ProfitAndLoss", FormatType.FMT_DEF_VAL, dates);
			DefineLeketFieldSet("internal_net_income", "רווח נקי{0}", "Net_earnings", "ProfitAndLoss", FormatType.FMT_DEF_VAL, dates);
			DefineLeketFieldSet("internal_cash_flow_operations", "תזרים פעילות שוטפת{0}", "CF_oper_act", "Cashflow", FormatType.FMT_DEF_VAL, dates);
			DefineLeketFieldSet("internal_current_ratio", "יחס שוטף{0}", "r_curr", "Ratios", FormatType.FMT_DEF_VAL, dates);
			DefineLeketFieldSet("internal_liabilities_noshare", "התחייבויות ללא הון{0}", "Liabl_no_share", "Balance", FormatType.FMT_DEF_VAL, dates);
			DefineLeketFieldSet("internal_credit_gov", "אשראי ממשלתי{0}", "Credit_to_government", "Balance", FormatType.FMT_DEF_VAL, dates);
			DefineLeketFieldSet("internal_credit_pub", "אשראי ציבורי{0}", "Credit_to_public", "Balance", FormatType.FMT_DEF_VAL, dates);
			DefineLeketFieldSet("internal_ins_claims", "תביעות תלויות{0}", "Liabilities_financial", "Balance", FormatType.FMT_DEF_VAL, dates);

			// This field has no DB field and is answered directly by GetLeketData from the
			// company's report kind.
			DefineField("internal_financial_statement_type", "סוג דוח כספי", typeof(string), new Formatter(""), true, LeketGroup, null);
		}

		//-----------------------------------------------------------------
		private void DefineLeketFieldSet(string symbol, string captionFormat, string dbField, string section, FormatType valFmt, string[] dates)
		{
			for (int i = 0; i < dates.Length; ++i)
			{
				// Example: "internal_sales" gives "internal_sales1" to "internal_sales3" with
				// captions formatted from the same number. Kind "a" means Accumulated.
				string num = (i + 1).ToString();
				DefineLeketField(new LeketField()
				{
					Symbol = symbol + num,
					Caption = string.Format(captionFormat, num),
					DBField = dbField,
					Section = section,
					ValFmt = valFmt,
					Kind = "a",
					Date = dates[i]
				});
			}
		}

		//-----------------------------------------------------------------
		private void DefineLeketField(LeketField f)
		{
			Formatter valfmt = SAFormatters.Dictionary[f.ValFmt];
			Type fldtype = valfmt.GetDataType();
			if (fldtype == null)
				fldtype = typeof(Double);

			DefineField(f.Symbol, f.Caption, fldtype, valfmt, false, LeketGroup, f.Header);
			m_LeketFields.Add(f.Symbol, f);
		}

		//-----------------------------------------------------------------
		private object GetLeketData(string userId, Item item, Field f, Context context, ParamsValues pvalues0, bool parmless)
		{
			if (f == null)
				return CoreResult.NotAvailable;

			object ret = CoreResult.NotAvailable;
			// GetLeketData: cached values stored under the caller's parameters are returned
			// directly.
			if (GetCachedFieldValue(item, f, context, pvalues0, out ret))
				return ret;

			if (f.Symbol == "internal_financial_statement_type")
			{
				string kind = GetLeketReportKind(userId, item);
				if (kind == null)
					return CoreResult.NotAvailable;

				SetOutput(context, item, pvalues0, f.Symbol, kind);
				return kind;
			}

			LeketField lf;
			if (!m_LeketFields.TryGetValue(f.Symbol, out lf))
				return CoreResult.InternalError;

			// Parameters come from the lkt definition, not from the caller; the result is stored
			// under the caller's parameters.
			ParamsValues pvalues = new ParamsValues();
			if (lf.Kind != null)
				pvalues["finkind"] = lf.Kind;
			if (lf.Date != null)
				pvalues["findate"] = lf.Date;

			// Example: "internal_sales2" requests field "finRevenues" in section "ProfitAndLoss"
			// with finkind "a" and findate "-4".
			ret = CalculateAndGetDataInternal(userId, item, new Field(m_FldPrefix + lf.DBField), context, pvalues, parmless, lf.Section, true);
			// Error results are not stored, so a later call tries again.
			if (!CoreResult.IsCoreError(ret))
				SetOutput(context, item, pvalues0, f.Symbol, ret);

			return ret;
		}

		//-----------------------------------------------------------------
		private string GetLeketReportKind(string userId, Item item)
		{
			int issuerNumber = SAItemDataManager.Instance.GetItemIssuerNumber(userId, item);
			if (issuerNumber < 0)
				return null;

			if (SADataProvider.Instance.InitStat == SADataProvider.InitilizeStat.NotInitialized)
				SADataProvider.Instance.Initialize(CoreServ);

			if (SADataProvider.Instance.InitStat != SADataProvider.InitilizeStat.Initialized)
				return null;

			int companyId = SADataProvider.Instance.GetCompanyId(issuerNumber);
			if (companyId < 0)
				return null;

			switch (SADataProvider.Instance.GetReportKind(companyId))
			{
				case ReportKind.Undefined:
					return null;
				case ReportKind.Bank:
					return "B";
				case ReportKind.Insurance:
					return "I";
				default:
					return "R";
			}
		}
	}
	#endregion //class SACalcProvider

	/// <summary>
	/// Kind and Date become the finkind and findate parameters when GetLeketData requests the
	/// underlying report field.
	/// </summary>
	internal class LeketField : DPField
	{
		public string Kind;
		public string Date;
	}
}

/*
 * Builds an in-memory table of bond records keyed by asset code, filled either from a delimited
 * text file or from two database queries, and includes a small XOR-based reader for files that may
 * be stored scrambled. Both loaders share one schema, parsed from a "name = type" string into a
 * field-to-type map. Each raw value is converted by its type, the resulting record map is checked
 * against the schema, and tbr_from_sa turns it into a BondRec. When convert_tbr_from_sa finds any
 * conversion data, the BondRec is replaced by a ConvertBondRec, and only the first record seen for
 * each code is kept. Calendars are looked up by name in the BizDaysDictionary given to the
 * constructor, and any exception while building a record drops just that record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanralin.FinMath.Bond;
using System.Text.RegularExpressions;
using FensaVio;
using System.Data;
using System.IO;
using System.Text;
using System.Diagnostics.CodeAnalysis;

namespace Lanralin.Core
{
    // <summary>
    // hold list of bond recs pertaining to index info, linkage
    // for use on various place in program (Simulator, Maammad etc)
    // </summary>
    public class BondRecDictionary : Dictionary<int, Lanralin.FinMath.Bond.BondRec>
    {
        /// <summary>
        /// Key passed to the VelvirioPerm reader when LoadFromFile opens a non-private file.
        /// </summary>
        static string PWD = "BND";

        /// <summary>
        /// Calendar source. tbr_from_sa and convert_tbr_from_sa look calendars up here by names
        /// such as "ISR_BIZ", built from a record's country.
        /// </summary>
        BizDaysDictionary m_BizDaysCollection;

        /// <summary>
        /// Each column is aliased to the exact field name in m_BondFieldsSyntax, because loadFromDB
        /// matches result columns to schema types by column name and ignores columns it cannot
        /// match. Country and the two Prev_pedion fields come back as empty text, so tbr_from_sa
        /// falls back to the default country. Rate_Mult is the constant 1.0, so each database bond
        /// gets a flow multiplier of 1.
        /// </summary>
        string BondsInfoQuery = @"
select [Code] Asset_code
,[Name] as _Name 
,[First_coupon] First_coupon 
,[Redumption_date] Redumption_date 
,[Second_coupon_date] Second_coupon_date 
,[Start_principal_date] Start_principal_date 
,[Principal_pct_per_year] Principal_pct_per_year 
,[Principal_pct_last_year] Principal_pct_last_year 
,[Linked_asset] Linked_asset 
,[Linkage_pct] Linkage_pct 
,[Base_madad] Base_madad 
,[Coupon_pct_per_year] Coupon_pct_per_year 
,[Early_redumption_date] Early_redumption_date 
,[Forced_early_redumption] Forced_early_redumption 
,[Bond_issue_date] Bond_issue_date 
,[X_days] X_days 
,null as First_x_date  
,[Is_variable_coupon] Is_variable_coupon 
,[Base_coupon_code] Base_coupon_code 
,[Bias_to_base] Bias_to_base 
,[Min_coupon] Min_coupon 
,[Current_coupon] Current_coupon 
,[Current_coupon_date] Current_coupon_date 
,[Bonds_series] Bonds_series 
,[Sector] Sector 
,[Kind] Kind 
,[Tax] Tax 
,[Bonds_amount] Bonds_amount 
,[Rate] Rate 
,[Silver] Silver 
,[Convert_base_code_1] Convert_base_code_1 
,[Convert_base_code_2] Convert_base_code_2 
,[Convert_rel_1] Convert_rel_1 
,[Convert_rel_2] Convert_rel_2 
,[Convert_last_date] Convert_last_date 
,Const_tazrim 
,[Remark] Remark 
,[Maalot_grade] Maalot_grade 
,[Priv_grade] Priv_grade 
,[Rec_status] Rec_status 
,[Third_coupon_date] Third_coupon_date 
,[Fourth_coupon_date] Fourth_coupon_date 
,[First_payment_date_after_issue] First_payment_date_after_issue 
,[Is_pedion_per_day] Is_pedion_per_day 
,'' as Country 
,'' as Prev_pedion_date 
,'' as Prev_pedion_date_in_xdate 
,[Capital_gain_tax] Capital_gain_tax 
,[Negative_linkage] Negative_linkage 
,[Disagio_rate] Disagio_rate 
,1.0 as Rate_Mult 

from [BondsCooked]
";

        /// <summary>
        /// Per-bond payment rows. loadFromDB fetches them once and then selects the rows for one
        /// code at a time, attaching them to the matching BondRec.
        /// </summary>
        string BondsFlowQuery = @"
SELECT [Code]
      ,[Date]
      ,[Pidion]
      ,[Coupon]
  FROM [BondsFlowCooked] 
";

        /// <summary>
        /// Fallback base date for the linked index, set on cpi-linked bonds whose LinkAssetBaseDate
        /// is still DateTime.MinValue.
        /// </summary>
        DateTime m_BaseMadadDate = new DateTime(1998, 12, 1);

        /// <summary>
        /// Only stores the calendar source. No records exist until LoadFromFile or loadFromDB is
        /// called.
        /// </summary>
        public BondRecDictionary(BizDaysDictionary bdays)
        {
            m_BizDaysCollection = bdays;
        }

        // ---------------------------------------------------------
        public bool LoadFromFile(string fileName, string regex, bool isPrivate, double cpimult, out string err)
        {
            // get first line order
            string bond_fields_def_line = m_BondFieldsSyntax;
            // Builds the schema map from m_BondFieldsSyntax. A nonempty error text ends the load
            // with false before the file is opened.
            Dictionary<string, string> fields_inf;
            err = get_fields_type(out fields_inf, bond_fields_def_line);
            if (!string.IsNullOrEmpty(err))
            {
                return false;
            }

            List<string> fields_from_file = new List<string>();
            // Private files are read as plain OEM-encoded text with '#' comments stripped. Other
            // files are first tried through the XOR reader and then as plain text.
            if (isPrivate)
            {
                if (!read_commented_file(fileName, out fields_from_file) ||
                    fields_from_file.Count == 0)
                {
                    err = string.Format("bond file {0} not found or empty file", fileName);
                    return false;
                }
            }
            else
            {
                string content;
                // do_it returns true for any existing file, even one that was never scrambled, so
                // success here only means the file was read. The rx_i comparison on the content
                // decides whether the result is accepted.
                bool is_plain = VelvirioPerm.pz_read_decrypt_perm_file(fileName, out content, BondRecDictionary.PWD); // do not log

                if (!is_plain || content != (rx_i)"Asset_code!")
                {
                    // Fallback for files stored unscrambled: the raw text replaces the decoded
                    // content and must pass the same rx_i check to count as readable.
                    content = FensaVio.Misc.ReadTextFile(fileName);
                    is_plain = (content != null) && (content == (rx_i)"Asset_code!");
                }


                // Splits on LF or CRLF, so a file ending in a newline yields a final empty line.
                // That line later splits into one field and is skipped when the header has more
                // than one field.
                string[] lines = content == null
                    ? new string[0]
                    : System.Text.RegularExpressions.Regex.Split(content, @"\r?\n");
                for (int i = 0; i < lines.Length; i++)
                {
                    fields_from_file.Add(lines[i]);
                }


                if (!is_plain || fields_from_file.Count == 0)
                {
                    err = string.Format("bond file {0} not found or empty file", fileName);
                    return false;
                }
            }

            // Counts lines with the header included. A file of more than 5000 lines, or of none,
            // throws a CoupException instead of returning false with an error text.
            if (fields_from_file.Count > 5000 || fields_from_file.Count == 0)
            {
                throw new CoupException(string.Format("wrong bond recs ({0})", fields_from_file.Count));
            }

            bool is_old = false;
            if (isPrivate && !System.Text.RegularExpressions.Regex.IsMatch(fields_from_file[0], "Asset_code"))
            {
                fields_from_file.Insert(0, get_old_fields_order());
                is_old = true;
            }

            string fields_line = fields_from_file[0];
            // A leading '!' is dropped before splitting, so "!Asset_code;_Name" and
            // "Asset_code;_Name" give the same field list when regex is ";".
            fields_line = Regex.Replace(fields_line, "^!", "");
            // The caller's regex is the column separator for the header and for every data line,
            // so names and values line up only by position.
            string[] flds_list = Regex.Split(fields_line, regex);


            if (flds_list.Length == 0)
            {
                err = "wrong fields list on " + fileName;
                return false;
            }

            // fill missing fields
            Dictionary<string, object> missing_val_fields;
            // Schema fields absent from the header get default values, computed once here and
            // reused for every row. set_var_val on empty text gives "" for s and d, 0.0 for v and
            // 0 for i.
            get_missing_recs_val(out missing_val_fields, flds_list, fields_inf);


            // for each line until EOF ...
            for (int i = 1; i < fields_from_file.Count; i++)
            {
                string line = fields_from_file[i];
                line = Regex.Replace(line, "^!", "");
                string[] flds = Regex.Split(line, regex);
                if (flds.Length < 1)
                {
                    continue;
                }

                if ((isPrivate) && (is_old))
                {
                    this.fill_old_rec_vals(ref flds);
                }


                // Rows whose field count differs from the header are dropped silently, since
                // values are matched to names only by position.
                if (flds.Length != flds_list.Length)
                {
                    // wrong line format?
                    continue;
                }

                bool fields_type_match = true;
                Dictionary<string, object> bond_rec = new Dictionary<string, object>();
                for (int flds_idx = 0; flds_idx < flds.Length; flds_idx++)
                {
                    string fld_name = flds_list[flds_idx];
                    // get field type
                    string fld_type;
                    // Header columns that are unnamed or not in the schema are ignored, so extra
                    // columns in the file are simply left out of the record.
                    if (string.IsNullOrEmpty(fld_name) || !fields_inf.TryGetValue(fld_name, out fld_type))
                    {
                        continue;
                    }

                    string sval = flds[flds_idx];
                    object val;
                    // One value that fails to parse for its type, such as "1.2.3" in a v field,
                    // drops the whole row.
                    if (!set_var_val(out val, sval, fld_type))
                    {
                        fields_type_match = false;
                        break;
                    }
                    // add value to map
                    bond_rec.Add(fld_name, val);
                }

                if (!fields_type_match)
                {
                    continue;
                }


                // no val in file for specified field - get the defailt value
                foreach (string missing_fld_name in missing_val_fields.Keys)
                {
                    // Fills only what the row lacks. For example, a file without Rate_Mult gets
                    // 0.0 here, which tbr_from_sa then turns into a multiplier of 1.
                    if (!bond_rec.ContainsKey(missing_fld_name))
                    {
                        bond_rec.Add(missing_fld_name, missing_val_fields[missing_fld_name]);
                    }
                }
                // A record key outside the schema aborts the whole load with an exception rather
                // than skipping the row.
                if (!verify_bonds_info(bond_rec, fields_inf))
                {
                    throw new CoupException("wrong bond rec");
                }

                BondRec b;
                // tbr_from_sa leaves b null when any step inside it throws, and such rows are
                // skipped.
                tbr_from_sa(out b, bond_rec, isPrivate, cpimult);
                if (b != null)
                {
                    // convert ?
                    ConvertBondRec b_convert;
                    // Replaces the plain record with a ConvertBondRec only when some conversion
                    // field is set.
                    if ((b != null) && convert_tbr_from_sa(out b_convert, b, bond_rec))
                    {
                        b = b_convert;
                    }

                    int idx = Convert.ToInt32(bond_rec["Asset_code"]);

                    // The first record per code wins. Later rows with the same Asset_code are
                    // dropped without notice, which also keeps Dictionary.Add from throwing.
                    if (!this.ContainsKey(idx))
                    {
                        base.Add(idx, b);
                    }
                }
            }

            // err is cleared on success even when rows were skipped, so skipped rows leave no
            // trace in the result.
            err = null;
            return true;
        }

        // ---------------------------------------------------------
        Dictionary<string, object> fix_kind4_fields_vals(Dictionary<string, object> bond_rec)
        {
            /*
             * Kind = 4 ; is mistake and actualy it's kind = 2 (principal in last payment).
             * need to replace textbox that text : New Kind + new Calcs Date base on New date:
             * Close coupon dates: Second_coupon date  = '01/01/1970'
             * Close Redemptin date: first_payment_date_after_issue  = Maturity date.
             * */
            try
            {
                // A missing or non-numeric Kind throws into the catch, and the null result makes
                // loadFromDB skip the bond.
                int kind = Convert.ToInt32(bond_rec["Kind"]);
                if (kind != 4)
                {
                    // Records of any other kind pass through unchanged, as the same map instance.
                    return bond_rec;
                }


                // Rewrites the map in place: Kind becomes 2, the first payment after issue takes
                // the redemption date text, and the second coupon date becomes empty text. That
                // empty text then flows into coupon slot 0 in tbr_from_sa.
                bond_rec["Kind"] = 2;
                // set Redumption_date
                bond_rec["First_payment_date_after_issue"] = bond_rec["Redumption_date"];
                // set Second_coupon date
                bond_rec["Second_coupon_date"] = "";
            }
            catch (Exception)
            {
                return null;
            }

            return bond_rec;
        }

        /// <summary>
        /// Loads all bonds from two queries on the "main" connection. The info query gives one
        /// record per row, and the flow query gives fixed payment rows attached by code. If either
        /// query fails or returns no rows, the load ends with false and adds nothing.
        /// </summary>
        public bool loadFromDB(double cpimult, out string err)
        {
            err = null;
            string qBondsInfo = this.BondsInfoQuery;

            Logger.WriteVerbose("BondRecDictionary: get bonds info from db ({0})", qBondsInfo);

            DataTable dtr = LanralinDbQueryExecuter.ExecuteQuery("main", qBondsInfo, out err, false);
            if ((dtr == null) || (dtr.Rows.Count == 0))
            {
                AceLogger.WriteError("bad query result for bonds info {0} ({1})", qBondsInfo, err);
                return false;
            }

            string qBondsFlow = this.BondsFlowQuery;


            DataTable dtrfc = LanralinDbQueryExecuter.ExecuteQuery("main", qBondsFlow, out err, false);
            if ((dtrfc == null) || (dtrfc.Rows.Count == 0))
            {
                AceLogger.WriteError("bad query result for bonds flow {0} ({1})", qBondsFlow, err);
                return false;
            }

            // get first line order
            string bond_fields_def_line = m_BondFieldsSyntax;
            Dictionary<string, string> fields_inf;
            err = get_fields_type(out fields_inf, bond_fields_def_line);
            if (!string.IsNullOrEmpty(err))
            {
                return false;
            }

            // <fieldname, fieldtype>
            Dictionary<string, string> colName2fieldType = new Dictionary<string, string>();
            // Maps each result column to its schema type, or to null when the column has no schema
            // entry. Such null-typed columns are left out of every record.
            foreach (DataColumn dtc in dtr.Columns)
            {
                string fld_type;
                string dtcColName = dtc.ColumnName;
                if (!fields_inf.TryGetValue(dtcColName, out fld_type))
                {
                    fld_type = null;
                }
                colName2fieldType.Add(dtcColName, fld_type);
            }



            // for each line until EOF ...
            foreach (DataRow dr in dtr.Rows)
            {
                bool fields_type_match = true;
                Dictionary<string, object> bond_rec = new Dictionary<string, object>();

                foreach (string fld_name in colName2fieldType.Keys)
                {
                    if (string.IsNullOrEmpty(fld_name))
                    {
                        continue;
                    }

                    object dbv = dr[fld_name];
                    // Database nulls become empty text, so they parse like blank file cells: 0 for
                    // numbers, and "" for text and dates.
                    if (dbv == DBNull.Value)
                    {
                        dbv = "";
                    }
                    string sbDbVal = dbv.ToString();

                    // get field type
                    string fld_type;
                    if (!string.IsNullOrEmpty(fld_type = colName2fieldType[fld_name]))
                    {
                        object val;
                        if (!set_var_val(out val, sbDbVal, fld_type))
                        {
                            fields_type_match = false;
                            break;
                        }

                        // add value to map
                        bond_rec.Add(fld_name, val);
                    }
                }
                // The code is read before the kind fix so that the skip message can name the bond.
                int bondCode = Convert.ToInt32(bond_rec["Asset_code"]);
                // The kind 4 rewrite is applied only on this path. File records keep the kind they
                // were read with.
                bond_rec = this.fix_kind4_fields_vals(bond_rec);
                if (bond_rec == null)
                {
                    Logger.WriteVerbose("BondRecDictionary: failed to fix bond kind = 4 for bond {0} - ignored", bondCode);
                    continue;
                }

                if (!fields_type_match)
                {
                    continue;
                }

                if (!verify_bonds_info(bond_rec, fields_inf))
                {
                    throw new CoupException("wrong bond rec");
                }

                BondRec b;
                // Database bonds are always marked as not private.
                tbr_from_sa(out b, bond_rec, false/*isPriv*/, cpimult);
                if (b != null)
                {
                    // convert ?
                    ConvertBondRec b_convert;
                    if ((b != null) && convert_tbr_from_sa(out b_convert, b, bond_rec))
                    {
                        b = b_convert;
                    }

                    // Looks up this bond's payment rows by code in the already-fetched flow table.
                    // When there are none, Select returns an empty array, so FixedFlow becomes ""
                    // and replaces the Const_tazrim value set by tbr_from_sa.
                    DataRow[] rows = dtrfc.Select(string.Format("code = {0}", bondCode));
                    if (rows != null)
                    {
                        string linefeed = "";
                        for (int rIdx = 0; rIdx < rows.Length; rIdx++)
                        {
                            DBBondFlowRec dbcurrRow = DBBondFlowRec.FromDataRow(rows[rIdx]);
                            if (dbcurrRow == null)
                            {
                                // A flow row that DBBondFlowRec cannot read stops the whole load
                                // with false. The bonds added before it stay in the dictionary.
                                err = "wrong bond DB Const flow rec";
                                return false;
                            }
                            b.DbConstFlow.Add(dbcurrRow);
                            if (!string.IsNullOrEmpty(linefeed))
                            {
                                // The separator is the four characters backslash, r, backslash, n,
                                // not a real line break. For two rows A and B, FixedFlow reads
                                // "A\r\nB" as a single line of text.
                                linefeed += "\\r\\n";
                            }
                            linefeed += dbcurrRow.ToString();
                        }
                        b.FixedFlow = linefeed;
                    }

                    // As in LoadFromFile, the first row per code wins.
                    if (!this.ContainsKey(bondCode))
                    {
                        base.Add(bondCode, b);
                    }
                }
            }

            err = null;
            return true;
        }

        // ------------------------------------
        void tbr_from_sa(out BondRec b, Dictionary<string, object> new_rec, bool is_priv, double cpimult)
        {
            // Everything runs inside one try. A missing key or a failed conversion throws, and the
            // catch leaves b null and logs the message at critical level.
            try
            {
                b = new BondRec();
                b.IsPrivate = is_priv;


                // An empty country falls back to "ISR", so a record with no country uses the
                // "ISR_BIZ" and "ISR_TRADE" calendars.
                string country = new_rec["Country"].ToString();
                if (string.IsNullOrEmpty(country))
                {
                    country = "ISR";
                }

                b.BizHolidaysName = country + "_BIZ";
                b.TradeHolidaysName = country + "_TRADE";


                // Business-day calendar used to build all of the record's coupon and redemption
                // dates.
                BizDays bizDays = m_BizDaysCollection[b.BizHolidaysName];
                BizDays tradeDays = m_BizDaysCollection[b.TradeHolidaysName];
                b.SetHolidays(bizDays, tradeDays);


                b.Code = Convert.ToInt32(new_rec["Asset_code"]);
                b.Name = new_rec["_Name"].ToString();
                b.FirstCoupon = Convert.ToDouble(new_rec["First_coupon"]);
                b.NextCouponDates = new List<CouponDate>();
                // Coupon dates are added as second, third and fourth coupon, in slots 0, 1 and 2.
                // The cngilon/cnkfir fixup below relies on this order.
                b.NextCouponDates.Add(new CouponDate(bizDays, new_rec["Second_coupon_date"].ToString()));
                b.StartPrincipalDate = new CouponDate(bizDays, new_rec["Start_principal_date"].ToString());
                b.PrincipalPercentPerYear = Convert.ToDouble(new_rec["Principal_pct_per_year"]);
                b.Principal_PercentFinalYear = Convert.ToDouble(new_rec["Principal_pct_last_year"]);
                b.LinkAsset = new_rec["Linked_asset"].ToString();
                b.LinkagePercent = Convert.ToDouble(new_rec["Linkage_pct"]);
                b.LinkAssetBaseValue = Convert.ToDouble(new_rec["Base_madad"]);
                b.CouponPerYear = Convert.ToDouble(new_rec["Coupon_pct_per_year"]);

                b.BondIssueDate = new CouponDate(bizDays, new_rec["Bond_issue_date"].ToString());

                // Enum.Parse accepts the numeric text of the stored int, so "0" maps to the member
                // whose value is 0.
                b.IsVariableCoupon = (BondRec.VariableCouponType)Enum.Parse(typeof(BondRec.VariableCouponType),
                    new_rec["Is_variable_coupon"].ToString());
                b.VariableCouponLinkAsset = new_rec["Base_coupon_code"].ToString();
                b.BiasToVariableInterest = Convert.ToDouble(new_rec["Bias_to_base"]);
                b.MinVariableCoupon = Convert.ToDouble(new_rec["Min_coupon"]);
                b.NextVariableCoupon = Convert.ToDouble(new_rec["Current_coupon"]);

                b.SeriesName = new_rec["Bonds_series"].ToString();
                b.Sector = Convert.ToInt32(new_rec["Sector"]);
                b.BondKind = (BondRec.BondType)Enum.Parse(typeof(BondRec.BondType),
                    new_rec["Kind"].ToString());
                b.Tax = Convert.ToDouble(new_rec["Tax"]);
                b.ParValue = Convert.ToDouble(new_rec["Bonds_amount"]);
                b.FixedFlow = new_rec["Const_tazrim"].ToString();
                b.MaalotRating = new_rec["Maalot_grade"].ToString();
                b.PrivateRating = new_rec["Priv_grade"].ToString();
                b.CapitalGainTax = Convert.ToDouble(new_rec["Capital_gain_tax"]);
                // A capital gain tax of 0, which is also what a blank cell parses to, is replaced
                // by 20.
                if (b.CapitalGainTax == 0)
                {
                    b.CapitalGainTax = 20;
                }

                b.DisagioRate = Convert.ToDouble(new_rec["Disagio_rate"]);

                object mult;
                // The multiplier starts at 1 and is taken from Rate_Mult when present. Values of
                // 0, below 0 or NaN are forced back to 1, so a blank Rate_Mult parsed as 0.0 ends
                // as 1.
                b.FlowMult = 1;
                if (new_rec.TryGetValue("Rate_Mult", out mult))
                {
                    b.FlowMult = Convert.ToDouble(mult);
                }

                if (double.IsNaN(b.FlowMult) || b.FlowMult <= 0)
                {
                    b.FlowMult = 1;
                }



                b.CouponKind = (BondRec.CouponComputationKind)Enum.Parse(typeof(BondRec.CouponComputationKind),
                    new_rec["Is_pedion_per_day"].ToString());

                b.MoveXForward = true;
                b.XDateKind = BondRec.BondXDateKind.xdateSpecDays;
                // X_days is an optional '*', an optional sign and optional digits. "*-3" gives the
                // first-Wednesday kind, a backward move and 3 days. "5" gives specific days,
                // forward, 5. "" matches with all groups empty and gives specific days, forward,
                // 0. Non-matching text keeps the defaults with 0 days.
                Match m_XDays = Regex.Match(new_rec["X_days"].ToString(), @"^(\*?)([-\+)]?)(\d*)$");
                if (m_XDays.Success)
                {
                    // xday rule
                    if (m_XDays.Groups[1].Value == "*")
                    {
                        b.XDateKind = BondRec.BondXDateKind.xfirstWednesday;
                    }
                    else
                    {
                        b.XDateKind = BondRec.BondXDateKind.xdateSpecDays;
                    }

                    // xday forward / backward
                    b.MoveXForward = m_XDays.Groups[2].Value != "-";
                    // xday value
                    string xDaysSpecDays = m_XDays.Groups[3].Value;
                    if (string.IsNullOrEmpty(xDaysSpecDays))
                    {
                        b.XDays = 0;
                    }
                    else
                    {
                        b.XDays = Convert.ToInt32(xDaysSpecDays);
                    }
                }
                else
                {
                    b.XDays = 0;
                }



                b.NegInflation = false;
                object tf;
                if (new_rec.TryGetValue("Negative_linkage", out tf) && tf != null)
                {
                    // Negative linkage is on only when the stored value prints as "1"; 0 or 2
                    // leave it off.
                    b.NegInflation = tf.ToString() == "1";
                }

                // -----
                b.FirstPaymentDateAfterIssue = new CouponDate(bizDays, new_rec["First_payment_date_after_issue"].ToString());
                b.ForcedEarlyRedemptionDate = new CouponDate(bizDays, new_rec["Forced_early_redumption"].ToString());
                b.RedemptionDate = new CouponDate(bizDays, new_rec["Redumption_date"].ToString());
                b.EarlyRedemptionDate = new CouponDate(bizDays, new_rec["Early_redumption_date"].ToString());
                b.NextCouponDates.Add(new CouponDate(bizDays, new_rec["Third_coupon_date"].ToString()));
                b.NextCouponDates.Add(new CouponDate(bizDays, new_rec["Fourth_coupon_date"].ToString()));
                // -----
                b.Remark = new_rec["Remark"].ToString();


                // For bonds whose variable coupon base is "cngilon" or "cnkfir", each coupon slot
                // whose date is DateTime.MinValue is rebuilt from the redemption date, with
                // AddMonths called with 3, 6 and 9 for slots 0, 1 and 2. All three slots exist
                // here because they were all added above.
                if (b.VariableCouponLinkAsset == "cngilon" ||
                    b.VariableCouponLinkAsset == "cnkfir")
                {
                    if (b.NextCouponDates[0].Date == DateTime.MinValue)
                    {
                        b.NextCouponDates[0] = new CouponDate(b.RedemptionDate);
                        b.NextCouponDates[0].AddMonths(3);
                    }
                    if (b.NextCouponDates[1].Date == DateTime.MinValue)
                    {
                        b.NextCouponDates[1] = new CouponDate(b.RedemptionDate);
                        b.NextCouponDates[1].AddMonths(6);
                    }
                    if (b.NextCouponDates[2].Date == DateTime.MinValue)
                    {
                        b.NextCouponDates[2] = new CouponDate(b.RedemptionDate);
                        b.NextCouponDates[2].AddMonths(9);
                    }

                }
                // Trailing dates equal to DateTime.MinValue are trimmed, so a bond with only a
                // second coupon date ends with one entry. An unset date lying between set ones
                // stays in the list.
                while ((b.NextCouponDates.Count > 0) && (b.NextCouponDates[b.NextCouponDates.Count - 1].Date == DateTime.MinValue))
                {
                    b.NextCouponDates.RemoveAt(b.NextCouponDates.Count - 1);
                }


                // Linkage assets record fixups
                #region Linkage assets record fixups
                if (b.GetLinkAsset() == "cpi")
                {
                    if (b.LinkAssetBaseDate == DateTime.MinValue)
                    {
                        b.LinkAssetBaseDate = m_BaseMadadDate;
                    }
                    if (!double.IsNaN(b.LinkAssetBaseValue))
                    {
                        b.LinkAssetBaseValue *= cpimult;
                    }
                }
                #endregion
            }
            catch (Exception e)
            {
                // Both loaders test b for null and skip the record.
                b = null;
                Logger.WriteCritical(e.Message);
                return;
            }
        }

        // ------------------------
        bool convert_tbr_from_sa(out ConvertBondRec b, BondRec base_br, Dictionary<string, object> new_rec)
        {
            // A ConvertBondRec is always built from the plain record first, then discarded if no
            // conversion data is found.
            b = new ConvertBondRec(base_br);
            bool isConv = false;
            object conv;
            // Any nonzero code or ratio marks the bond as convertible. With all four at 0 and an
            // empty last date, the result is false and b is null.
            if (new_rec.TryGetValue("Convert_base_code_1", out conv))
            {
                b.convert_base_code_1 = Convert.ToInt32(conv);
                isConv = b.convert_base_code_1 != 0;
            }
            if (new_rec.TryGetValue("Convert_base_code_2", out conv))
            {
                b.convert_base_code_2 = Convert.ToInt32(conv);
                isConv = isConv || b.convert_base_code_2 != 0;
            }

            if (new_rec.TryGetValue("Convert_rel_1", out conv))
            {
                b.convert_rel_1 = Convert.ToDouble(conv);
                isConv = isConv || b.convert_rel_1 != 0;
            }
            if (new_rec.TryGetValue("Convert_rel_2", out conv))
            {
                b.convert_rel_2 = Convert.ToDouble(conv);
                isConv = isConv || b.convert_rel_2 != 0;
            }
            if (new_rec.TryGetValue("Convert_last_date", out conv))
            {
                string convSday = conv.ToString();
                // A non-empty last date is enough by itself to mark the bond convertible. It is
                // read with the calendar named by the new record's BizHolidaysName.
                if (!string.IsNullOrEmpty(convSday))
                {
                    isConv = true;
                    BizDays holiday = m_BizDaysCollection[b.BizHolidaysName];
                    b.convert_last_date = new CouponDate(holiday, convSday);
                }
            }

            if (!isConv)
            {
                b = null;
            }


            return isConv;
        }

        // ------------------- funcs -----------------------
        bool verify_bonds_info(Dictionary<string, object> recs, Dictionary<string, string> fields_inf)
        {

            // Checks only that each record key is a schema field. It neither requires every schema
            // field to be present nor checks value types.
            foreach (string fname in recs.Keys)
            {
                if (!fields_inf.ContainsKey(fname))
                {
                    return false;
                }
            }
            return true;
        }

        // ---------------------------------------------------------
        bool set_var_val(out object v, string sval, string kind)
        {
            // Text and date fields are stored as the raw string. Dates are turned into CouponDate
            // values later, in tbr_from_sa.
            if (kind == "s" || kind == "d")
            {
                v = sval;
                return true;
            }


            // Blank gives 0.0. Otherwise double.TryParse uses the current culture, so "12.5" gives
            // 12.5 only where '.' is the decimal mark.
            if (kind == "v")
            {
                double d = 0;
                if (!string.IsNullOrEmpty(sval))
                {
                    if (!double.TryParse(sval, out d))
                    {
                        v = null;
                        return false;
                    }
                }
                v = d;
                return true;
            }

            // Integer field: blank gives 0, "42" gives 42, and "abc" fails.
            if (kind == "i")
            {
                int i = 0;
                if (!string.IsNullOrEmpty(sval))
                {
                    if (!int.TryParse(sval, out i))
                    {
                        v = null;
                        return false;
                    }
                }
                v = i;
                return true;
            }
            // Flag field: parsed as an int, then any nonzero value is true, so "2" gives true and
            // blank gives false.
            if (kind == "b")
            {
                int i = 0;
                if (!string.IsNullOrEmpty(sval))
                {
                    if (!int.TryParse(sval, out i))
                    {
                        v = null;
                        return false;
                    }
                }
                v = i != 0;
                return true;
            }

            // An unknown type letter returns false with a null value.
            v = null;
            return false;
        }

        // ------------------------
        void fill_old_rec_vals(ref string[] fields)
        {
            throw new CoupException("The method or operation is not implemented.");
        }

        // ---------------------------------------------------------
        void get_missing_recs_val(out Dictionary<string, object> missing_flds, string[] flds_list, Dictionary<string, string> fields_inf)
        {
            missing_flds = new Dictionary<string, object>();
            Dictionary<string, string> all_flds = new Dictionary<string, string>();
            // Add throws on a repeated name, so a header that names a column twice aborts the load
            // with an exception.
            for (int i = 0; i < flds_list.Length; i++)
            {
                all_flds.Add(flds_list[i], "");
            }

            // move over all fields and search if field exists in given %flds_list  
            // if not - take default value
            foreach (string fld_name in fields_inf.Keys)
            {
                // Each schema field not named in the header gets the default produced by parsing
                // empty text with its type.
                if (!all_flds.ContainsKey(fld_name))
                {
                    object obj;
                    set_var_val(out obj, "", fields_inf[fld_name]);
                    missing_flds.Add(fld_name, obj);
                }
            }
        }

        // -------------------------------------------
        string get_old_fields_order()
        {
            throw new CoupException("The method or operation is not implemented.");
        }


        // ---------------------------
        bool read_commented_file(string fname, out List<string> lines)
        {
            // A missing file yields an empty list and false, which LoadFromFile reports as not
            // found or empty.
            if (!System.IO.File.Exists(fname))
            {
                lines = new List<string>();
                return false;
            }
            // Lines are decoded with the code page given by Hebrew.OemCodePage, not the default
            // encoding.
            Encoding oem = Encoding.GetEncoding(Hebrew.OemCodePage);
            string[] rl = System.IO.File.ReadAllLines(fname, oem);
            lines = new List<string>();
            for (int i = 0; i < rl.Length; i++)
            {
                // The greedy match cuts at the last '#', so "12;abc # note" becomes "12;abc " and
                // "a#b#c" becomes "a#b". Lines without '#' stay as they are.
                lines.Add(Regex.Replace(rl[i], "^(.*)#.*$", "$1"));
            }
            return true;
        }

        // ---------------------------------------------------------
        string get_fields_type(out Dictionary<string, string> fields_inf, string syntax)
        {
            fields_inf = new Dictionary<string, string>();
            // Entries are split on ';', so the trailing ';' in m_BondFieldsSyntax yields an empty
            // last piece. That piece has no '=' and is skipped by the match below.
            string[] flds = Regex.Split(syntax, ";");
            if (flds.Length == 0)
            {
                return "bond file fields syntax error";
            }

            for (int i = 0; i < flds.Length; i++)
            {
                string fld = flds[i];
                // A lazy first group with \s* on both sides of '=' separates name from type, so
                // "Rate =v" gives name "Rate" and type "v". A repeated name would make Add throw.
                Match m = Regex.Match(fld, @"^(.*?)\s*=\s*(.*?)$");
                if (m.Success)
                {
                    string fname = m.Groups[1].Value;
                    string ftype = m.Groups[2].Value;
                    fname.Trim();
                    ftype.Trim();
                    fields_inf.Add(fname, ftype);

                }

            }

            // Success is signalled by an empty string, which callers test with
            // string.IsNullOrEmpty.
            return string.Empty;
        }


        /// <summary>
        /// Schema shared by both loaders. Each ';'-separated entry is "name = type", where s is
        /// text, d is date text, v is a double and i is an integer. Names must match file header
        /// names and query aliases exactly.
        /// </summary>
        static string m_BondFieldsSyntax = "Asset_code = i;_Name = s;First_coupon = v;Redumption_date = d;Second_coupon_date = d;Start_principal_date = d;Principal_pct_per_year = v;Principal_pct_last_year = v;Linked_asset = s;Linkage_pct = v;Base_madad = v;Coupon_pct_per_year = v;Early_redumption_date = d;Forced_early_redumption = d;Bond_issue_date = d;X_days = s;First_x_date = d;Is_variable_coupon = i;Base_coupon_code = s;Bias_to_base = v;Min_coupon = v;Current_coupon = v;Current_coupon_date = d;Bonds_series = s;Sector = i;Kind = i;Tax = v;Bonds_amount = v;Rate =v;Silver = s;Convert_base_code_1 = i;Convert_base_code_2 = i;Convert_rel_1 = v;Convert_rel_2 = v;Convert_last_date = d;Const_tazrim = s;Remark = s;Maalot_grade = s;Priv_grade = s;Rec_status = i;Third_coupon_date = d;Fourth_coupon_date = d;First_payment_date_after_issue = d;Is_pedion_per_day = i;Country = s;Prev_pedion_date = d;Prev_pedion_date_in_xdate = d;Capital_gain_tax = v;Negative_linkage = i;Disagio_rate = v;Rate_Mult = v;";
    }

    /// <summary>
    /// retrive permission in Bonds/Benchmark lists from file as velvirio encrypted
    /// or as plain text 
    /// </summary>
    public static class VelvirioPerm
    {
        /// <summary>
        /// XORs each character code with the password character at the same position modulo the
        /// password length. With a 3-character password, positions 0 to 4 use password characters
        /// 0, 1, 2, 0, 1. Every character of both strings must fit in a byte, or Convert.ToByte
        /// throws.
        /// </summary>
        static string xor_str_w_pwd(string line, string password)
        {
            string res_2 = string.Empty;
            byte[] sBytes = new byte[line.Length];

            for (int i = 0; i < line.Length; i++)
            {
                int idx = i % password.Length;
                byte k = Convert.ToByte(password[idx]);
                byte l = Convert.ToByte(line[i]);
                k = Convert.ToByte(k ^ l);
                sBytes[i] = k;
            }

            char[] chars = new char[sBytes.Length];
            // The XORed bytes are turned back into text with Encoding.Default, so characters above
            // 127 depend on the system's default code page.
            Encoding enc = Encoding.Default;
            enc.GetChars(sBytes, 0, chars.Length, chars, 0);
            res_2 = new string(chars);
            return res_2;
        }
        /// <summary>
        /// Returns false only when the file is missing. Any existing file is read and XORed, so
        /// true says nothing about whether the content was scrambled.
        /// </summary>
        static bool do_it(string fname, out string ret, string pwd)
        {
            ret = string.Empty;
            if (!File.Exists(fname))
            {
                Logger.WriteVerbose(string.Format("fibiperm: file not exist '{0}'", fname));
                return false;
            }
            string res = string.Empty;
            byte[] file_bytes = File.ReadAllBytes(fname);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < file_bytes.Length; i++)
            {
                // Each byte becomes the char with the same code, 0 to 255, which keeps every char
                // within Convert.ToByte's range in xor_str_w_pwd.
                sb.Append(Convert.ToChar(file_bytes[i]));
            }

            ret = xor_str_w_pwd(sb.ToString(), pwd);
            return true;
        }

        #region Ace2
        /// <summary>
        /// Runs the same XOR pass as the decrypt entry point, because XOR with the same key undoes
        /// itself at the byte level.
        /// </summary>
        public static bool pz_read_encrypt_perm_file(string fname, out string ret_str, string pwd) {
            return do_it(fname, out ret_str, pwd);
        }

        /// <summary>
        /// Used by LoadFromFile for non-private bond files. The result still has to pass the
        /// content check there.
        /// </summary>
        public static bool pz_read_decrypt_perm_file(string fname, out string ret_str, string pwd) { 
            return do_it(fname, out ret_str, pwd);
        }
        #endregion

    }
}

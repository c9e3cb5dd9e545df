/*
 * Turns a company's balance table (one row per balance date, carrying Comp_kind, Date_balance and
 * one column per field) into display tables with one row per report field and one string column
 * per balance date, named in MM/yy form. Initialize loads the field catalogue and the section
 * hierarchy from two XML files, and the table-building methods read both. The two quarter methods
 * take a section table and return a recomputed copy. GetQuartesCompBalTable builds a transposed
 * table of every known field plus a name-to-row map, which FillRatiosValues and FillSummaryValues
 * use to fill ratio and summary cells in place. SaConvert converts between section and kind codes,
 * their names, and quarter indexes.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Lanralin;
using FensaVio;

namespace Lanralin.Core
{
    /// <summary>
    /// Holds the loaded field catalogue and section hierarchy and builds the report tables from
    /// them; one instance serves all calls once Initialize has succeeded.
    /// </summary>
    public class ReportBuilder
    {
        /// <summary>
        /// Field catalogue keyed by field name and filled from SAFields.xml by Initialize; its
        /// entries supply the captions, formatter names and the IsBalField and IsAccField flags
        /// used below.
        /// </summary>
        FldFile m_ReportFields = new FldFile();
        /// <summary>
        /// Section hierarchy filled from FieldsHierarchy.xml by Initialize; it decides which
        /// sections exist for a report kind and which fields each section lists, with their depth
        /// and caption overrides.
        /// </summary>
        FldHierFile m_ReportFieldsHierarchy = new FldHierFile();

        public ReportBuilder()
        {
            Initialized = false;
        }

        /// <summary>
        /// Becomes true only after both XML files have loaded; the private setter means only this
        /// class changes it.
        /// </summary>
        public bool Initialized { get; private set; }

        /// <summary>
        /// Once it has succeeded, later calls return at once. Initialized is set only after both
        /// loads, so a failure leaves it false and a later call retries both files.
        /// </summary>
        public void Initialize()
        {
            if (Initialized)
                return;

            // Both configuration files sit in a SuperAnalyst folder under the application data
            // path that AceFile.Instance gives.
            string appdata = AceFile.Instance.AceAppData;
            string SuperAnalystFolder = Path.Combine(appdata, "SuperAnalyst");
            string fieldsPath = Path.Combine(SuperAnalystFolder, "SAFields.xml");
            string hierarchyPath = Path.Combine(SuperAnalystFolder, "FieldsHierarchy.xml");

            try
            {
                // The fields load before the hierarchy; if the second load throws, the fields stay
                // loaded but Initialized stays false, so the next call loads both again.
                m_ReportFields.LoadFromXml(fieldsPath);
                m_ReportFieldsHierarchy.LoadFromXml(hierarchyPath);
                Initialized = true;
            }
            catch (Exception ex)
            {
                // Any load failure is rethrown as AceException with the original as the inner
                // exception, so callers see one exception type for missing or unreadable
                // configuration.
                throw new AceException("ReportBuilder constructor failed (configuration file/s is/are missing). It will prevent you from using the FinantialReport control.", ex);
            }
        }

        /// <summary>
        /// Returns the same catalogue instance the builder itself uses, not a copy, so changes made
        /// through it affect later tables.
        /// </summary>
        internal FldFile ReportFields
        {
            get { return m_ReportFields; }
        }

        /// <summary>
        /// Returns the builder's own hierarchy instance, shared with internal callers.
        /// </summary>
        internal FldHierFile ReportFieldsHierarchy
        {
            get { return m_ReportFieldsHierarchy; }
        }

        /// <summary>
        /// Reads the report kind from the Comp_kind cell of the first row, so the table needs at
        /// least one row and that cell must hold exactly one character for char.Parse. Letters
        /// outside SaConvert's table give ReportKind.Undefined.
        /// </summary>
        public List<ReportSection> GetAvailableReportSections(DataTable curCompABalTable)
        {
            ReportKind repKind = SaConvert.ToReportKind(char.Parse(curCompABalTable.Rows[0]["Comp_kind"].ToString()));
            return m_ReportFieldsHierarchy.GetAvailableReportSections(repKind);
        }

        /// <summary>
        /// Builds the display table for a section defined by the hierarchy: six fixed columns, then
        /// one string column per parseable Date_balance, then one row per field of the section in
        /// hierarchy order. Only balance fields get date cells; other rows keep just their title,
        /// depth and formatters.
        /// </summary>
        public DataTable GetReportSection(ReportSection repSection, DataTable curCompABalTable)
        {
            DataTable result = new DataTable();
            result.Columns.Add("fieldSymbol", typeof(string));
            result.Columns.Add("title", typeof(string));
            result.Columns.Add("depth", typeof(int));
            result.Columns.Add("FieldProperties", typeof(DPField));
            result.Columns.Add("ValFormatter", typeof(Formatter));
            result.Columns.Add("PercFormatter", typeof(Formatter));

            // With no balance rows the caller still gets the full fixed schema, just without date
            // columns or field rows.
            if (curCompABalTable.Rows.Count < 1)
                return result;

            ReportKind repKind = SaConvert.ToReportKind(char.Parse(curCompABalTable.Rows[0]["Comp_kind"].ToString()));

            // Date columns follow the order of the balance rows. Rows whose Date_balance fails
            // DateTimeParser.TryParseExact get no column, and the value loop below skips them the
            // same way, so the two stay in step. Two rows in the same month and year produce the
            // same column name, which DataColumnCollection.Add rejects with an exception.
            foreach (DataRow curRow in curCompABalTable.Rows)
            {
                DataColumn dc = new DataColumn();
                dc.DataType = typeof(string);
                DateTime dt;
                if (DateTimeParser.TryParseExact(curRow["Date_balance"].ToString(), out dt))
                {
                    // A balance dated 30 June 2021 gives the name "06/21". DateTime.ToString
                    // treats '/' as the culture's date separator, and the period-column matches in
                    // the later methods expect a slash.
                    dc.ColumnName = dt.ToString("MM/yy");
                    result.Columns.Add(dc);
                }
            }

            // The field list comes from the hierarchy for this kind and section; each entry's
            // FieldName is both the catalogue key and the column name in the balance table.
            ListOfFields curSectionFields = m_ReportFieldsHierarchy.GetReportSectionFields(repKind, repSection);
            foreach (FieldView curField in curSectionFields)
            {
                DataRow dr = result.NewRow();
                // The symbol is stored in lower case, while lookups below still use FieldName as
                // given.
                dr["fieldSymbol"] = curField.FieldName.ToLower();
                string title;
                // A non-empty caption override from the hierarchy takes precedence over the
                // catalogue caption.
                if (string.IsNullOrEmpty(curField.CaptionOverrideValue))
                    title = m_ReportFields.Fields[curField.FieldName].Caption;
                else
                    title = curField.CaptionOverrideValue;
                // Only a non-null title has the rx expression appended to it.
                if (title != null)
                    title += (rx)@"\^" / " ";
                dr["title"] = title;
                dr["depth"] = curField.Depth;
                dr["FieldProperties"] = m_ReportFields.Fields[curField.FieldName];
                // Formatters are looked up by the field's ValFmt and PercFmt names in
                // SAFormatters.Dictionary and stored on the row, so the display can format each
                // cell.
                dr["ValFormatter"] = SAFormatters.Dictionary[m_ReportFields.Fields[curField.FieldName].ValFmt];
                dr["PercFormatter"] = SAFormatters.Dictionary[m_ReportFields.Fields[curField.FieldName].PercFmt];

                // Only balance fields take values from the balance table; for other fields the
                // date cells are left unset.
                if (m_ReportFields.Fields[curField.FieldName].IsBalField)
                {
                    foreach (DataRow curRow in curCompABalTable.Rows)
                    {
                        // An error on a single cell is swallowed and leaves that cell unset, so
                        // one bad value does not stop the rest of the row.
                        try
                        {
                            DateTime dt;
                            if (!DateTimeParser.TryParseExact(curRow["Date_balance"].ToString(), out dt))
                                continue;

                            // A field that is not a column of the balance table shows an empty
                            // string rather than an unset cell.
                            object val = "";
                            if (curCompABalTable.Columns.Contains(curField.FieldName))
                                val = curRow[curField.FieldName];
                            // The column name is rebuilt from the date the same way it was when
                            // the columns were added, so each value lands under its own balance
                            // date.
                            dr[dt.ToString("MM/yy")] = val;
                        }
                        catch(Exception ex)
                        {  }
                    }
                }

                result.Rows.Add(dr);
            }

            return result;
        }

        /// <summary>
        /// Variant that uses the catalogue's own section lists instead of the hierarchy. It has no
        /// depth column, and a field's values show only if its CompKind fits the report kind. For
        /// ReportSection.Undefined it returns null before touching the table.
        /// </summary>
        public DataTable GetReportSectionTable(ReportSection repSection, DataTable curCompABalTable)
        {
            if(repSection == ReportSection.Undefined)
                return null;

            DataTable result = new DataTable();
            result.Columns.Add("fieldSymbol", typeof(string));
            result.Columns.Add("title", typeof(string));
            result.Columns.Add("FieldProperties", typeof(DPField));
            result.Columns.Add("ValFormatter", typeof(Formatter));
            result.Columns.Add("PercFormatter", typeof(Formatter));

            if (curCompABalTable.Rows.Count < 1)
                return result;

            ReportKind repKind = SaConvert.ToReportKind(char.Parse(curCompABalTable.Rows[0]["Comp_kind"].ToString()));
            // The kind's enum name is what CompKind is compared with below.
            string compKind = repKind.ToString();

            foreach (DataRow curRow in curCompABalTable.Rows)
            {
                DataColumn dc = new DataColumn();
                dc.DataType = typeof(string);
                DateTime dt;
                if (DateTimeParser.TryParseExact(curRow["Date_balance"].ToString(), out dt))
                {
                    dc.ColumnName = dt.ToString("MM/yy");
                    result.Columns.Add(dc);
                }
            }
            // Section fields come from the catalogue's ReportSecionFields list; DBField serves
            // both as the symbol and as the balance-table column name.
            DPFieldList curSectionFields = m_ReportFields.ReportSecionFields.GetSectionFields(repSection);

            foreach (DPField curField in curSectionFields)
            {
                DataRow dr = result.NewRow();
                dr["fieldSymbol"] = curField.DBField.ToLower();
                string title = curField.Caption;
                if (title != null)
                    title += (rx)@"\^" / " ";
                dr["title"] = title;
                dr["FieldProperties"] = curField;
                dr["ValFormatter"] = SAFormatters.Dictionary[curField.ValFmt];
                dr["PercFormatter"] = SAFormatters.Dictionary[curField.PercFmt];

                // A field with no CompKind applies to every kind; otherwise its CompKind must
                // match the kind name, compared through rx_i. A balance field that does not match
                // still gets a row, but with empty strings in all date cells.
                bool valid = string.IsNullOrEmpty(curField.CompKind) || curField.CompKind == (rx_i)compKind;

                if (curField.IsBalField)
                {
                    foreach (DataRow curRow in curCompABalTable.Rows)
                    {
                        try
                        {
                            DateTime dt;
                            if (!DateTimeParser.TryParseExact(curRow["Date_balance"].ToString(), out dt))
                                continue;

                            object val = "";
                            if (valid && curCompABalTable.Columns.Contains(curField.DBField))
                                val = curRow[curField.DBField];
                            dr[dt.ToString("MM/yy")] = val;
                        }
                        catch (Exception ex)
                        { }
                    }
                }

                result.Rows.Add(dr);
            }

            return result;
        }

        /// <summary>
        /// Returns a new table with the same columns in which each numeric accumulating row holds
        /// per-quarter figures: a period cell's value minus the value in the column three months
        /// earlier in the same year.
        /// </summary>
        public System.Data.DataTable CalcQuarterdata(System.Data.DataTable quartersTable)
        {
            System.Data.DataTable result = new System.Data.DataTable();
            // Only column names and types are copied; the rows are rebuilt below.
            foreach (System.Data.DataColumn col in quartersTable.Columns)
                result.Columns.Add(new System.Data.DataColumn(col.ColumnName, col.DataType));

            foreach (System.Data.DataRow row in quartersTable.Rows)
            {
                System.Data.DataRow newRow = result.NewRow();
                // FieldProperties and ValFormatter are the columns the section tables fill; the
                // as-casts give null for anything else, and such rows are copied unchanged.
                DPField f = row["FieldProperties"] as DPField;
                Formatter fmt = row["ValFormatter"] as Formatter;

                foreach (System.Data.DataColumn col in quartersTable.Columns)
                {
                    var ColumnName = col.ColumnName;
                    // Rows are copied as they are unless the field is an accumulating field whose
                    // formatter reports double as its data type.
                    if (f == null || fmt == null || !f.IsAccField || fmt.GetDataType() != typeof(double))
                    {
                        newRow[col.ColumnName] = row[col.ColumnName];
                    }
                    else if (ColumnName != (rx)@"^(\d+)/(\d+)$")
                    {
                        newRow[col.ColumnName] = row[col.ColumnName];
                    }
                    else
                    {
                        int m = int.Parse(rx.D1);
                        string yr = rx.D2;
                        // March ends the first quarter, so its value already covers a single
                        // quarter and is copied.
                        if (m == 3)
                        {
                            newRow[col.ColumnName] = row[col.ColumnName];
                        }
                        else
                        {
                            m -= 3;
                            // After subtracting 3, m is at most 9 for months up to 12, so the
                            // leading "0" rebuilds the MM form: "12/21" looks up "09/21".
                            string colName = $"0{m}/{yr}";
                            int index = quartersTable.Columns.IndexOf(colName);
                            // If the earlier quarter has no column, the cell becomes an empty
                            // string.
                            if (index < 0)
                            {
                                newRow[col.ColumnName] = "";
                            }
                            else
                            {
                                // Example: 06/21 holds 150 and 03/21 holds 100, so the new 06/21
                                // cell is 50. If either side converts to NaN, the cell is an empty
                                // string instead.
                                double val = FensaVio.Misc.ConvertToDouble(row[col.ColumnName]);
                                double colVal = FensaVio.Misc.ConvertToDouble(row[colName]);
                                object rVal = "";
                                if (!double.IsNaN(val) && !double.IsNaN(colVal))
                                    rVal = val - colVal;
                                newRow[col.ColumnName] = rVal;
                            }
                        }
                    }
                }

                result.Rows.Add(newRow);
            }
            return result;
        }

        /// <summary>
        /// Returns a new table in which each numeric accumulating period cell becomes a
        /// four-quarter total: the value, plus the previous December's value, minus the previous
        /// year's value for the same month. Other rows and columns are copied, as in
        /// CalcQuarterdata.
        /// </summary>
        public System.Data.DataTable Calc4Quartersdata(System.Data.DataTable quartersTable)
        {
            System.Data.DataTable result = new System.Data.DataTable();
            foreach (System.Data.DataColumn col in quartersTable.Columns)
                result.Columns.Add(new System.Data.DataColumn(col.ColumnName, col.DataType));

            foreach (System.Data.DataRow row in quartersTable.Rows)
            {
                System.Data.DataRow newRow = result.NewRow();
                DPField f = row["FieldProperties"] as DPField;
                Formatter fmt = row["ValFormatter"] as Formatter;

                foreach (System.Data.DataColumn col in quartersTable.Columns)
                {
                    var ColumnName = col.ColumnName;
                    if (f == null || fmt == null || !f.IsAccField || fmt.GetDataType() != typeof(double))
                    {
                        newRow[col.ColumnName] = row[col.ColumnName];
                    }
                    else if (ColumnName != (rx)@"^(\d+)/(\d+)$")
                    {
                        newRow[col.ColumnName] = row[col.ColumnName];
                    }
                    else
                    {
                        double val = FensaVio.Misc.ConvertToDouble(row[col.ColumnName]);
                        // A value that converts to NaN gives DBNull here, where CalcQuarterdata
                        // would give an empty string.
                        if (double.IsNaN(val))
                            newRow[col.ColumnName] = System.DBNull.Value;
                        else
                        {
                            int m = int.Parse(rx.D1);
                            string yr = rx.D2;
                            int y = int.Parse(yr);
                            // December already covers the whole year, so it is copied.
                            if (m == 12)
                            {
                                newRow[col.ColumnName] = row[col.ColumnName];
                            }
                            else
                            {
                                // The previous year is rebuilt as two digits, so "09" gives 8 and
                                // then "08". For "00", y becomes -1, the names built from it match
                                // no column, and the cell ends as DBNull.
                                y -= 1;
                                yr = y.ToString();
                                if (y < 10) yr = "0" + yr;
                                // colNamePrev is the same month a year earlier and colNamePV is
                                // the previous December; the "0" prefix fits single-digit months.
                                string colNamePrev = $"0{m}/{yr}";
                                string colNamePV = $"12/{yr}";

                                double val0 = double.NaN;
                                double val1 = double.NaN;

                                // Lookups check the result's columns, which carry the same names
                                // as the source, and the values are then read from the source row.
                                int index = result.Columns.IndexOf(colNamePV);
                                if (index >= 0)
                                    val1 = FensaVio.Misc.ConvertToDouble(row[colNamePV]);

                                index = result.Columns.IndexOf(colNamePrev);
                                if (index >= 0)
                                    val0 = FensaVio.Misc.ConvertToDouble(row[colNamePrev]);

                                // A missing or non-numeric value in either previous-year column
                                // gives DBNull.
                                if (double.IsNaN(val1) || double.IsNaN(val0))
                                    newRow[col.ColumnName] = System.DBNull.Value;
                                else
                                {
                                    // Example: 06/21 is 40, 12/20 is 100 and 06/20 is 30. The
                                    // second half of 2020 is 100 - 30 = 70, so the cell becomes 40
                                    // + 70 = 110.
                                    double prevVal = val1 - val0;
                                    newRow[col.ColumnName] = val + prevVal;
                                }
                            }
                        }
                    }
                }

                result.Rows.Add(newRow);
            }
            return result;
        }

        /// <summary>
        /// Transposes the balance table into one row per catalogue field that appears as a column,
        /// with one string column per parseable balance date. It fills rowNameToIndex with each
        /// lowercased field name's row index, which the two Fill methods use to find their inputs.
        /// </summary>
        public System.Data.DataTable GetQuartesCompBalTable(System.Data.DataTable curCompABalTable, out Dictionary<string, int> rowNameToIndex)
        {
            System.Data.DataTable result = new System.Data.DataTable();
            result.Columns.Add("FieldProperties", typeof(DPField));
            result.Columns.Add("ValFormatter", typeof(Formatter));

            foreach (DataRow curRow in curCompABalTable.Rows)
            {
                DataColumn dc = new DataColumn();
                dc.DataType = typeof(string);
                DateTime dt;
                if (DateTimeParser.TryParseExact(curRow["Date_balance"].ToString(), out dt))
                {
                    dc.ColumnName = dt.ToString("MM/yy");
                    result.Columns.Add(dc);
                }
            }

            rowNameToIndex = new Dictionary<string, int>();

            foreach (DataColumn curCol in curCompABalTable.Columns)
            {
                DataRow dr = result.NewRow();
                var colName = curCol.ColumnName;
                DPField f = null;
                // Date_balance gets no row, and neither does any column the catalogue does not
                // know, Comp_kind included unless the catalogue lists it.
                if (colName == "Date_balance" || !m_ReportFields.Fields.TryGetValue(colName, out f))
                    continue;

                dr["FieldProperties"] = f;
                if (f != null)
                {
                    Formatter fmt = null;
                    // A ValFmt with no registered formatter leaves ValFormatter unset instead of
                    // throwing.
                    if (SAFormatters.Dictionary.TryGetValue(f.ValFmt, out fmt))
                        dr["ValFormatter"] = fmt;
                }

                // balance fields
                foreach (DataRow curRow in curCompABalTable.Rows)
                {
                    // Unlike the section tables, every known field's values are copied whatever
                    // its IsBalField flag; a cell that fails is left unset.
                    try
                    {
                        DateTime dt;
                        if (!DateTimeParser.TryParseExact(curRow["Date_balance"].ToString(), out dt))
                            continue;

                        object val = "";
                        val = curRow[colName];
                        dr[dt.ToString("MM/yy")] = val;
                    }
                    catch (Exception ex)
                    { }
                }

                result.Rows.Add(dr);
                // Keys are lowercased, so two columns whose names differ only in case would reach
                // Dictionary.Add with the same key, which throws ArgumentException.
                rowNameToIndex.Add(colName.ToLower(), result.Rows.Count - 1);
            }

            return result;
        }

        /// <summary>
        /// Computes ratio cells in place in ratiosTable and returns the same instance. For each row
        /// with a DPField and each period column, it picks a formula by the field's DBField and
        /// reads inputs for the same column from allTable through rowNameToIndex. Flow figures are
        /// scaled by the MonthToMult factor for that column's month.
        /// </summary>
        public System.Data.DataTable FillRatiosValues(System.Data.DataTable ratiosTable, System.Data.DataTable allTable, Dictionary<string, int> rowNameToIndex, PeriodKind periodKind)
        {
            foreach (System.Data.DataRow rrow in ratiosTable.Rows)
            {
                DPField f = rrow["FieldProperties"] as DPField;
                if (f == null)
                    continue;
                foreach (System.Data.DataColumn col in ratiosTable.Columns)
                {
                    // Only columns named like "06/21" are computed; the fixed columns are skipped.
                    if (col.ColumnName != (rx)@"^(\d+)/(\d+)$")
                        continue;
                    int m = int.Parse(rx.D1);
                    // mult scales a figure covering part of a year to a yearly basis; see
                    // MonthToMult.
                    double mult = MonthToMult(m, periodKind);

                    try
                    {
                        // A DBField the switch does not handle keeps its current cell value, which
                        // is written back unchanged.
                        object val = rrow[col.ColumnName];
                        var rr = f.DBField;
                        // A missing input comes back as NaN from GetFieldRowValue and carries
                        // through the double arithmetic into the cell. A zero divisor gives
                        // Infinity or NaN rather than an exception.
                        switch (rr)
                        {
                            case "r_profit_before_tax2sh"://%	רווח לפני מס / הון מניות: 	H18/H32
                                double profBTax = GetFieldRowValue(rowNameToIndex, "Profit_before_tax", allTable, col.ColumnName);
                                double sholderEq = GetFieldRowValue(rowNameToIndex, "Shareholder_equity", allTable, col.ColumnName);
                                // Example: profit 50 and equity 1000 in "06/21" with mult 2 give
                                // 50 / 1000 * 2 = 0.1.
                                val = profBTax / sholderEq * mult;
                                break;
                            case "r_net2tot_bal"://%	 רווח נקי  / סה''כ מאזן: 	H16/H24
                                double netEarn = GetFieldRowValue(rowNameToIndex, "Net_earnings", allTable, col.ColumnName);
                                double totBal = GetFieldRowValue(rowNameToIndex, "Total_balance", allTable, col.ColumnName);
                                val = netEarn / totBal * mult;
                                break;
                            case "r_cust_cycle":
                                double revenues2 = GetFieldRowValue(rowNameToIndex, "Revenues", allTable, col.ColumnName);
                                double customer = GetFieldRowValue(rowNameToIndex, "Customer", allTable, col.ColumnName);
                                val = revenues2 / customer * mult;
                                break;
                            case "r_recv_n_cust_days"://	 מחזור לקוחות + ח"פ - ימים: 	((H9+H11)*365)/H15
                                double revenues3 = GetFieldRowValue(rowNameToIndex, "Revenues", allTable, col.ColumnName);
                                double customr = GetFieldRowValue(rowNameToIndex, "Customer", allTable, col.ColumnName);
                                double recv = GetFieldRowValue(rowNameToIndex, "Receivable", allTable, col.ColumnName);

                                // Example: receivables 200, customers 100 and revenues 1000 in
                                // "06/21" with mult 2 give 365 * 300 / 2000 = 54.75 days.
                                val = (365 * (recv + customr)) / (revenues3 * mult);
                                break;
                            case "r_ROA": // = revenues/total balance
                                double revenues = GetFieldRowValue(rowNameToIndex, "Revenues", allTable, col.ColumnName);
                                double totBalance = GetFieldRowValue(rowNameToIndex, "Total_balance", allTable, col.ColumnName);
                                val = revenues / totBalance * mult;
                                break;
                            case "r_inventory_cycle":
                                double salescost = GetFieldRowValue(rowNameToIndex, "Cost_of_sales", allTable, col.ColumnName);
                                double inv = GetFieldRowValue(rowNameToIndex, "Inventory", allTable, col.ColumnName);
                                val = salescost / inv * mult;
                                break;
                            case "r_recv_days":
                                double revenues1 = GetFieldRowValue(rowNameToIndex, "Revenues", allTable, col.ColumnName);
                                double recv1 = GetFieldRowValue(rowNameToIndex, "Receivable", allTable, col.ColumnName);
                                val = ((365 * recv1) / (revenues1 * mult));                                break;
                            case "r_net_profit":
                                double netearning = GetFieldRowValue(rowNameToIndex, "Net_earnings", allTable, col.ColumnName);
                                double revenues4 = GetFieldRowValue(rowNameToIndex, "Revenues", allTable, col.ColumnName);
                                // Margin ratios like this one divide two figures for the same
                                // period, so mult is not applied.
                                val = netearning / revenues4;
                                break;
                            case "r_oper_profit":
                                double operprofit = GetFieldRowValue(rowNameToIndex, "Oper_profit", allTable, col.ColumnName);
                                double revenues5 = GetFieldRowValue(rowNameToIndex, "Revenues", allTable, col.ColumnName);
                                val = operprofit / revenues5;
                                break;
                            case "r_gross_profit":
                                double grossearning = GetFieldRowValue(rowNameToIndex, "Gross_profit", allTable, col.ColumnName);
                                double revenues6 = GetFieldRowValue(rowNameToIndex, "Revenues", allTable, col.ColumnName);
                                val = grossearning / revenues6;
                                break;
                            case "r_dividend2net": // divident paid / net earnings
                                double dividend = GetFieldRowValue(rowNameToIndex, "CF_dividend", allTable, col.ColumnName);
                                double netearning1 = GetFieldRowValue(rowNameToIndex, "Net_earnings", allTable, col.ColumnName);
                                val = dividend / netearning1;
                                break;
                            case "r_liq2revenues":// = Liquidity / revenues
                                double liquee = GetFieldRowValue(rowNameToIndex, "Securities_and_cash", allTable, col.ColumnName);
                                double revenues7 = GetFieldRowValue(rowNameToIndex, "Revenues", allTable, col.ColumnName);
                                val = liquee / (revenues7 * mult);
                                break;
                            case "r_liq2tot_bal":// = Liquidity / Total balance
                                double liquee1 = GetFieldRowValue(rowNameToIndex, "Securities_and_cash", allTable, col.ColumnName);
                                double totbalance = GetFieldRowValue(rowNameToIndex, "Total_balance", allTable, col.ColumnName);
                                val = liquee1 / totbalance;
                                break;
                            case "r_dividend":// = divident paid / market value
                                // The dividend is taken as an absolute value here, so its sign in
                                // the cash-flow data does not affect this ratio; r_dividend2net
                                // uses it as stored.
                                double dividend2 = System.Math.Abs(GetFieldRowValue(rowNameToIndex, "CF_dividend", allTable, col.ColumnName));
                                double mv = GetFieldRowValue(rowNameToIndex, "cNa_market_val", allTable, col.ColumnName);
                                val = dividend2 / mv;
                                break;
                            case "r_debt":
                                double opprof = GetFieldRowValue(rowNameToIndex, "Oper_profit", allTable, col.ColumnName);
                                double fexp = GetFieldRowValue(rowNameToIndex, "Finance_expenses", allTable, col.ColumnName);
                                val = opprof / fexp;
                                break;
                            case "r_fast":
                                double currAss = GetFieldRowValue(rowNameToIndex, "Curr_asset", allTable, col.ColumnName);
                                double inventory = GetFieldRowValue(rowNameToIndex, "Inventory", allTable, col.ColumnName);
                                double currLib = GetFieldRowValue(rowNameToIndex, "Curr_liability", allTable, col.ColumnName);
                                val = (currAss - inventory) / currLib;
                                break;
                            case "r_curr":
                                double currAss1 = GetFieldRowValue(rowNameToIndex, "Curr_asset", allTable, col.ColumnName);
                                double currLib1 = GetFieldRowValue(rowNameToIndex, "Curr_liability", allTable, col.ColumnName);
                                val = currAss1 / currLib1;
                                break;
                            case "r_liq":
                                double secu = GetFieldRowValue(rowNameToIndex, "Securities_and_cash", allTable, col.ColumnName);
                                double currLib2 = GetFieldRowValue(rowNameToIndex, "Curr_liability", allTable, col.ColumnName);
                                val = secu / currLib2;
                                break;
                            case "r_liq2total":
                                double currAss2 = GetFieldRowValue(rowNameToIndex, "Curr_asset", allTable, col.ColumnName);
                                double currLib3 = GetFieldRowValue(rowNameToIndex, "Curr_liability", allTable, col.ColumnName);
                                double totBalance1 = GetFieldRowValue(rowNameToIndex, "Total_balance", allTable, col.ColumnName);
                                val = (currAss2 - currLib3) / totBalance1;
                                break;
                            case "r_book2total":
                                double sholder = GetFieldRowValue(rowNameToIndex, "Shareholder_equity", allTable, col.ColumnName);
                                double totBalance2 = GetFieldRowValue(rowNameToIndex, "Total_balance", allTable, col.ColumnName);
                                val = sholder / totBalance2;
                                break;
                            case "r_total2libal":
                                double currLib4 = GetFieldRowValue(rowNameToIndex, "Curr_liability", allTable, col.ColumnName);
                                double libLib1 = GetFieldRowValue(rowNameToIndex, "Long_term_liabl", allTable, col.ColumnName);
                                double sholder2 = GetFieldRowValue(rowNameToIndex, "Shareholder_equity", allTable, col.ColumnName);
                                val = (currLib4 + libLib1) / sholder2;
                                break;
                            case "r_net2book":
                                double netearning2 = GetFieldRowValue(rowNameToIndex, "Net_earnings", allTable, col.ColumnName);
                                double sholderequity = GetFieldRowValue(rowNameToIndex, "Shareholder_equity", allTable, col.ColumnName);
                                val = netearning2 * mult / sholderequity;
                                break;
                            case "r_pe_flow":
                                double mark = GetFieldRowValue(rowNameToIndex, "cNa_market_val", allTable, col.ColumnName);
                                double cfoperact = GetFieldRowValue(rowNameToIndex, "CF_oper_act", allTable, col.ColumnName);
                                val = mark / (cfoperact * mult);
                                break;
                            case "r_flow2intrest":
                                double cfoperact1 = GetFieldRowValue(rowNameToIndex, "CF_oper_act", allTable, col.ColumnName);
                                double fexpen = GetFieldRowValue(rowNameToIndex, "Finance_expenses", allTable, col.ColumnName);
                                val = cfoperact1 / fexpen;
                                break;
                            case "r_flow2total":
                                double cfoperact2 = GetFieldRowValue(rowNameToIndex, "CF_oper_act", allTable, col.ColumnName);
                                double totbal = GetFieldRowValue(rowNameToIndex, "Total_balance", allTable, col.ColumnName);
                                val = cfoperact2 * mult / totbal;
                                break;
                            case "r_flow2rev":
                                double cfoperact3 = GetFieldRowValue(rowNameToIndex, "CF_oper_act", allTable, col.ColumnName);
                                double revenues9 = GetFieldRowValue(rowNameToIndex, "Revenues", allTable, col.ColumnName);
                                val = cfoperact3 / revenues9;
                                break;
                            case "r_pe_revenues":
                                double marketval = GetFieldRowValue(rowNameToIndex, "cNa_market_val", allTable, col.ColumnName);
                                double revenues10 = GetFieldRowValue(rowNameToIndex, "Revenues", allTable, col.ColumnName);
                                val = marketval / (revenues10 * mult);
                                break;
                            case "r_pe_asset":
                                bool inclMinIntr = false;

                                double marketval1 = GetFieldRowValue(rowNameToIndex, "cNa_market_val", allTable, col.ColumnName);
                                double sholderEquity = GetFieldRowValue(rowNameToIndex, "Shareholder_equity", allTable, col.ColumnName);
                                if (inclMinIntr)
                                {
                                    double minIntr = GetFieldRowValue(rowNameToIndex, "Minority_interest", allTable, col.ColumnName);
                                    if (double.IsNaN(minIntr))
                                        minIntr = 0.0;
                                    sholderEquity -= minIntr;
                                }
                                val = marketval1 / sholderEquity;
                                break;
                            case "r_pe_oper":
                                double marketval2 = GetFieldRowValue(rowNameToIndex, "cNa_market_val", allTable, col.ColumnName);
                                double operpro = GetFieldRowValue(rowNameToIndex, "Oper_profit", allTable, col.ColumnName);
                                val = marketval2 / (operpro * mult);
                                break;
                            case "r_pe_profit":
                                double marketval3 = GetFieldRowValue(rowNameToIndex, "cNa_market_val", allTable, col.ColumnName);
                                double netearn = GetFieldRowValue(rowNameToIndex, "Net_earnings", allTable, col.ColumnName);
                                double unconsP = GetFieldRowValue(rowNameToIndex, "Uncosolidated_part", allTable, col.ColumnName);
                                // Missing net earnings make the ratio NaN, while a missing
                                // Uncosolidated_part counts as zero. Example: market value 1200,
                                // net earnings 100, Uncosolidated_part 40 and mult 4 give 1200 /
                                // (60 * 4) = 5.
                                if (double.IsNaN(netearn))
                                    val = double.NaN;
                                else
                                {
                                    if (double.IsNaN(unconsP))
                                        unconsP = 0.0;
                                    val = marketval3 / ((netearn - unconsP) * mult);
                                }
                                break;
                        }
                        // The write happens inside the try, so a failing case is logged and leaves
                        // the cell as it was.
                        rrow[col.ColumnName] = val;
                    }
                    catch (Exception ex)
                    {
                        // Only the field name is logged, at verbose level, and the loop goes on
                        // with the next column.
                        Logger.WriteVerbose("failed to calc ratio field {0}", f.DBField);
                    }
                }
            }
            return ratiosTable;
        }

        /// <summary>
        /// Fills text summary cells in place and returns the same ratiosTable. Only rows whose
        /// DBField is IFRS_regulation or Rep_data_scope change. Each of their period cells gets one
        /// of two fixed Hebrew labels, chosen by comparing that period's Comments text in allTable
        /// with a fixed phrase.
        /// </summary>
        public System.Data.DataTable FillSummaryValues(System.Data.DataTable ratiosTable, System.Data.DataTable allTable, Dictionary<string, int> rowNameToIndex, PeriodKind periodKind)
        {
            foreach (System.Data.DataRow rrow in ratiosTable.Rows)
            {
                DPField f = rrow["FieldProperties"] as DPField;
                if (f == null)
                    continue;
                foreach (System.Data.DataColumn col in ratiosTable.Columns)
                {
                    if (col.ColumnName != (rx)@"^(\d+)/(\d+)$")
                        continue;
                    int m = int.Parse(rx.D1);
                    double mult = MonthToMult(m, periodKind);

                    try
                    {
                        object val = null;
                        var rr = f.DBField;
                        switch (rr)
                        {
                            case "IFRS_regulation":
                                string s1 = GetStringFieldRowValue(rowNameToIndex, "Comments", allTable, col.ColumnName);

                                // A missing Comments row or empty cell is compared as empty text
                                // rather than causing a failure.
                                if (s1 == null) s1 = "";

                                // IFRS_regulation compares through rx_i, while Rep_data_scope
                                // below uses rx.
                                bool v = s1 == (rx_i)"תקינה IFRS";
                                val = v ? "כן" : "לא";
                                rrow[col.ColumnName] = val;
                                break;
                                
                            case "Rep_data_scope":
                                string s2 = GetStringFieldRowValue(rowNameToIndex, "Comments", allTable, col.ColumnName);
                                if (s2 == null) s2 = "";

                                bool v2 = s2 == (rx)"מוזן חלקית";
                                val = v2 ? "חלקי" : "מלא";

                                rrow[col.ColumnName] = val;
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteVerbose("failed to calc ratio field {0}", f.DBField);
                    }
                }
            }
            return ratiosTable;
        }

        /// <summary>
        /// Gives the factor that turns a figure for the period ending in month m into a yearly
        /// figure. CalcQuarter always gives 4 and CalcYearly always gives 1. Otherwise the factors
        /// fit year-to-date periods: March 4, June 2, September 4/3 and December 1, with any other
        /// month falling back to 4.
        /// </summary>
        private double MonthToMult(int m, PeriodKind periodKind)
        {
            if (periodKind == PeriodKind.CalcQuarter)
                return 4.0;

            if (periodKind == PeriodKind.CalcYearly)
                return 1.0;

            switch (m)
            {
                case 3:
                    return 4.0;
                case 6:
                    return 2.0;
                case 9:
                    // Nine months scaled by 4/3 give twelve.
                    return (1.0 / 3.0) * 4.0;
                case 12:
                    return 1.0;
                default:
                    return 4.0;
            }
        }

        /// <summary>
        /// Returns the double in column colName of the row that rowNameToIndex gives for fld,
        /// matched in lower case. It returns NaN for an empty name, an unknown name, an index past
        /// the end of the table, or any exception while reading or converting the cell, such as a
        /// missing column.
        /// </summary>
        static double GetFieldRowValue(Dictionary<string, int> rowNameToIndex, string fld
            , System.Data.DataTable table, string colName)
        {
            int rIndex = -1;
            if (string.IsNullOrEmpty(fld) || rowNameToIndex.TryGetValue(fld.ToLower(), out rIndex) == false ||
                table.Rows.Count <= rIndex)
                return double.NaN;

            DataRow dr = table.Rows[rIndex];
            try
            {
                return FensaVio.Misc.ConvertToDouble(dr[colName]);
            }
            catch
            {
                return double.NaN;
            }
        }

        /// <summary>
        /// Same lookup as GetFieldRowValue but returns the cell as text. It returns null in each
        /// case where that method gives NaN, and also for a DBNull cell.
        /// </summary>
        static string GetStringFieldRowValue(Dictionary<string, int> rowNameToIndex, string fld
            , System.Data.DataTable table, string colName)
        {
            int rIndex = -1;
            if (string.IsNullOrEmpty(fld) || rowNameToIndex.TryGetValue(fld.ToLower(), out rIndex) == false ||
                table.Rows.Count <= rIndex)
                return null;

            DataRow dr = table.Rows[rIndex];
            try
            {
                var v = dr[colName];
                if (v == null || v == DBNull.Value)
                    return null;
                return v.ToString();
            }
            catch
            {
                return null;
            }
        }

    }

    /// <summary>
    /// Static conversions between report sections, report kinds, their Hebrew or English names, and
    /// quarter indexes.
    /// </summary>
    public class SaConvert
    {
        /// <summary>
        /// Maps the Hebrew section names to ReportSection; anything else, including null, gives
        /// Undefined.
        /// </summary>
        public static ReportSection ToReportSection(string value)
        {
            switch (value)
            {
                case "מאזן":
                    return ReportSection.Balance;
                case "תזרים":
                    return ReportSection.Cashflow;
                case "הון":
                    return ReportSection.Capital;
                case "רוה\"ס":
                    return ReportSection.ProfitAndLoss;
                case "יחסים":
                    return ReportSection.Ratios;
                case "תמצית":
                    return ReportSection.Summary;
                default:
                    return ReportSection.Undefined;
            }
        }

        /// <summary>
        /// Inverse of ToReportSection for the six named sections. Default, Undefined and any other
        /// value get one fallback label, which ToReportSection turns into Undefined.
        /// </summary>
        public static string ToHebrewString(ReportSection repSec)
        {
            switch (repSec)
            {
                case ReportSection.Balance:
                    return "מאזן";
                case ReportSection.Capital:
                    return "הון";
                case ReportSection.Cashflow:
                    return "תזרים";
                case ReportSection.ProfitAndLoss:
                    return "רוה\"ס";
                case ReportSection.Ratios:
                    return "יחסים";
                case ReportSection.Summary:
                    return "תמצית";
                default:
                    return "לא מוגדר";
            }
        }

        /// <summary>
        /// Matches the English enum names exactly and with case. Null or empty gives Default,
        /// whereas unknown text gives Undefined.
        /// </summary>
        public static ReportSection StringReportSection(string s)
        {
            if (string.IsNullOrEmpty(s))
                return ReportSection.Default;

            switch (s)
            {
                case "Balance":
                    return ReportSection.Balance;
                case "ProfitAndLoss":
                    return ReportSection.ProfitAndLoss;
                case "Cashflow":
                    return ReportSection.Cashflow;
                case "Capital":
                    return ReportSection.Capital;
                case "Summary":
                    return ReportSection.Summary;
                case "Ratios":
                    return ReportSection.Ratios;
                case "Default":
                    return ReportSection.Default;
                default:
                    return ReportSection.Undefined;
            }
        }

        /// <summary>
        /// Maps one Hebrew letter, or '*', from the Comp_kind column to a ReportKind; any other
        /// character gives Undefined.
        /// </summary>
        public static ReportKind ToReportKind(char value)
        {
            switch (value)
            {
                case 'ב':
                    return ReportKind.Bank;
                case 'ט':
                    return ReportKind.Insurance;
                case 'ש':
                    return ReportKind.Investments;
                case 'ח':
                    return ReportKind.Oil;
                case 'נ':
                    return ReportKind.RealEstate;
                case 'ר':
                    return ReportKind.Regular;
                case '*':
                    return ReportKind.Mutual;
                default:
                    return ReportKind.Undefined;
            }
        }

        /// <summary>
        /// Converts each character in turn, so the list has one entry per character, in order and
        /// with duplicates kept. An empty string gives an empty list and a null string throws.
        /// </summary>
        public static List<ReportKind> ToReportKind(string values)
        {
            List<ReportKind> result = new List<ReportKind>();
            foreach(char c in values.ToCharArray())
                result.Add(ToReportKind(c));
            return result;
        }

        /// <summary>
        /// Numbers quarter-end dates consecutively from the first quarter of 1980, which is index
        /// 0. Only 31 March, 30 June, 30 September and 31 December pass; other dates throw, and the
        /// time of day is not checked. DateTime.MinValue also maps to 0. Example: 30 June 2021
        /// gives (2021 - 1980) * 4 + 6 / 3 - 1 = 165.
        /// </summary>
        public static int ToQuarter(DateTime dt)
        {
            if (dt == DateTime.MinValue)
                return 0;

            if (dt.Month != 3 || dt.Day != 31)
                if (dt.Month != 6 || dt.Day != 30)
                    if (dt.Month != 9 || dt.Day != 30)
                        if (dt.Month != 12 || dt.Day != 31)
                            throw new Exception("bad index date");

            return (dt.Year - 1980) * 4 + dt.Month / 3 - 1;
        }

        /// <summary>
        /// Inverse of ToQuarter. For 165, the year is 1980 + 165 / 4 = 2021 and the month is (165 %
        /// 4 + 1) * 3 = 6, giving 30 June 2021. Index 0 gives 31 March 1980, so a MinValue passed
        /// through ToQuarter comes back as that date.
        /// </summary>
        public static DateTime ToDate(int quarter)
        {
            // q = (yy - 1980) * 4 + mm / 3 - 1

            int y = 1980 + quarter / 4;
            int m = (quarter % 4 + 1) * 3;
            // Only March and December end on the 31st; June and September get 30.
            int d = m == 3 || m == 12 ? 31 : 30;
            return new DateTime(y, m, d);
        }
    }

    /// <summary>
    /// Dictionary from an int key to Branch, adding no members of its own.
    /// </summary>
    public class BranchDictionary : Dictionary<int, Branch>
    {

    }
}

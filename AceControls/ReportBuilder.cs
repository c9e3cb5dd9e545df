/*
 * Turns a company's periodic balance table, with one row per balance date and one column per
 * field, into report grids. It uses field definitions and a section hierarchy that are loaded from
 * two XML files when a ReportBuilder is constructed. GetReportSection and GetQuartesCompBalTable
 * transpose the balance rows into one grid row per field, with one MM/yy column for each
 * Date_balance that parses. CalcQuarterdata and Calc4Quartersdata copy such a grid and rework
 * accumulated numeric fields into single-quarter or trailing four-quarter values. FillRatiosValues
 * writes ratio cells from a transposed table, finding operand rows through the name-to-index map
 * that GetQuartesCompBalTable returns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Lanralin;
using Lanralin.Core;
using FensaVio;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// ReportBuilder - Super analyst like non printable report specification structure
    /// Input: Cia_nbr
    /// Out:
    ///    ReportFields DataTable
    ///    Section Fill Method
    ///    Report kind filter
    /// </summary>
    public class ReportBuilder
    {
        #region private field(s)

        /// <summary>
        /// Field definitions keyed by field name; a balance column or section field gets a grid row
        /// only when its name is a key in Fields.
        /// </summary>
        FldFile m_ReportFields = new FldFile();
        /// <summary>
        /// Section hierarchy per report kind; it decides which sections a kind offers and which
        /// fields, with depth and optional caption override, each section lists.
        /// </summary>
        FldHierFile m_ReportFieldsHierarchy = new FldHierFile();

        #endregion

        #region public properties

        /// <summary>
        /// Filled once by the constructor; callers may query it directly for sections and their
        /// fields.
        /// </summary>
        public FldHierFile ReportFieldsHierarchy
        {
            get { return m_ReportFieldsHierarchy; }
        }

        #endregion

        public ReportBuilder( )
        {
            // Both configuration files are read from a SuperAnalyst folder under the application
            // data path that AceFile.Instance supplies.
            var configFolder = Path.Combine( AceFile.Instance.AceAppData, "SuperAnalyst" );
            var fldPath = Path.Combine( configFolder, "SAFields.xml" );
            var fldHierPath = Path.Combine( configFolder, "FieldsHierarchy.xml" );

            // If either file fails to load, the error is rethrown as AceException with the
            // original as inner exception, so no ReportBuilder is returned with partial
            // configuration.
            try
            {
                m_ReportFields.LoadFromXml( fldPath );
                m_ReportFieldsHierarchy.LoadFromXml( fldHierPath );
            }
            catch( Exception ex )
            {
                throw new AceException( "ReportBuilder constructor failed (configuration file/s is/are missing). It will prevent you from using the FinantialReport control.", ex );
            }
        }

        /// <summary>
        /// Returns the definition stored under fldName, or null when that name is not a key in the
        /// loaded fields.
        /// </summary>
        public DPField GetDPField( string fldName )
        {
            DPField result = null;
            if( m_ReportFields.Fields.TryGetValue( fldName, out result ) )
                return result;
            return null;
        }

        /// <summary>
        /// Expects at least one row, because the report kind comes only from the first row's
        /// Comp_kind; char.Parse needs exactly one character, and codes SaConvert does not know
        /// give ReportKind.Undefined.
        /// </summary>
        public List<ReportSection> GetAvailableReportSections( DataTable curCompABalTable )
        {
            var CompKind = SaConvert.ToReportKind( char.Parse( curCompABalTable.Rows[ 0 ][ "Comp_kind" ].ToString() ) );
            return m_ReportFieldsHierarchy.GetAvailableReportSections( CompKind );
        }

        /// <summary>
        /// build a custom dtaTable for a specific section (the result is ready for filling the final report grid)
        /// </summary>
        /// <param name="repSection"> </param>
        /// <param name="curCompABalTable"></param>
        /// <returns></returns>
        public DataTable GetReportSection( ReportSection repSection, DataTable curCompABalTable )
        {
            // The five fixed columns come first; one string column per period is appended after
            // them. Each output row then describes one section field with its title, indent depth,
            // definition and two formatters.
            DataTable result = new DataTable( );
            result.Columns.Add( "title", typeof( string ) );
            result.Columns.Add( "depth", typeof( int ) );
            result.Columns.Add( "FieldProperties", typeof( DPField ) );
            result.Columns.Add( "ValFormatter", typeof( Formatter ) );
            result.Columns.Add( "PercFormatter", typeof( Formatter ) );


            // With no balance rows the caller still gets the fixed columns, just with no rows.
            if( curCompABalTable.Rows.Count < 1 ) //empty
                return result;

            // Every balance row is treated as having the same kind as the first row.
            var CompKind = SaConvert.ToReportKind( char.Parse( curCompABalTable.Rows[ 0 ][ "Comp_kind" ].ToString() ) );
            foreach( DataRow curBalRow in curCompABalTable.Rows )
            {
                DataColumn newRow = new DataColumn( );
                newRow.DataType = typeof( string );
                DateTime dt;
                // Only rows whose Date_balance parses get a column; for example a balance dated 31
                // March 2023 becomes column "03/23". Two balance rows in the same month would
                // produce the same name, which DataTable rejects with an exception.
                if( DateTimeParser.TryParseExact( curBalRow[ "Date_balance" ].ToString(), out dt ) )
                {
                    newRow.ColumnName = dt.ToString( "MM/yy" );
                    result.Columns.Add( newRow );
                }
                else
                    continue;
            }

            // Rows come out in the order the hierarchy lists the fields for this kind and section.
            var curSectionFields = m_ReportFieldsHierarchy.GetReportSectionFields( CompKind, repSection );
            foreach( var curSectionFld in curSectionFields )
            {
                DPField dpField;
                // Section fields with no definition in m_ReportFields are skipped and get no row.
                if( m_ReportFields.Fields.TryGetValue( curSectionFld.FieldName, out dpField ) )
                {
                    DataRow curRow = result.NewRow( );
                    // A non-empty caption override from the section entry takes precedence over
                    // the field's own caption.
                    var title = string.IsNullOrEmpty(curSectionFld.CaptionOverrideValue) ? dpField.Caption : curSectionFld.CaptionOverrideValue;
                    if (title != null)
                        title = title + new rx("\\^") / " ";
                    curRow["title"] = title;
                    curRow["depth"] = curSectionFld.Depth;
                    curRow["FieldProperties"] = dpField;
                    // Both formatters are picked from SAFormatters.Dictionary by the field's
                    // ValFmt and PercFmt keys.
                    curRow["ValFormatter"] = SAFormatters.Dictionary[ dpField.ValFmt ];
                    curRow["PercFormatter"] = SAFormatters.Dictionary[ dpField.PercFmt ];
                    //field comes from Comp_Annual_Bal


                    if( m_ReportFields.Fields[curSectionFld.FieldName].IsBalField )
                    {

                        // Only balance fields receive period values; other rows keep just their
                        // descriptive columns, with empty period cells.
                        foreach( DataRow curBalRow in curCompABalTable.Rows )
                        {
                            try
                            {
                                DateTime dt;
                                // Rows with an unparsable date are skipped here just as in the
                                // column loop, so every value lands in a column that exists.
                                if( !DateTimeParser.TryParseExact( curBalRow[ "Date_balance" ].ToString(), out dt ) )
                                    continue;

                                object curField = "";
                                // When the balance table has no column for this field, each period
                                // cell gets an empty string instead of a value.
                                if( curCompABalTable.Columns.Contains( curSectionFld.FieldName ) )
                                    curField = curBalRow[ curSectionFld.FieldName ];
                                // An exception while writing one cell is caught and ignored,
                                // leaving that cell unset while the remaining periods are still
                                // filled.
                                curRow[ dt.ToString( "MM/yy" ) ] = curField;
                            }
                            catch( Exception ex )
                            {

                            }
                        }
                    }
                    result.Rows.Add( curRow );
                }
                else
                    continue;
            }

            return result;
        }

        /// <summary>
        /// Returns a new table with the same columns and turns cumulative values into
        /// single-quarter values. Only rows whose field has IsAccField set and whose value
        /// formatter reports a double type are changed; every other row and every non-period column
        /// is copied as is, and the input is left unmodified. Rows are read through FieldProperties
        /// and ValFormatter, so the input must have both columns.
        /// </summary>
        public DataTable CalcQuarterdata(DataTable quartersTable )
        {
            var resTable = new DataTable();
            foreach( DataColumn col in quartersTable.Columns )
              resTable.Columns.Add( new DataColumn( col.ColumnName, col.DataType) );

            foreach( DataRow row in quartersTable.Rows )
            {
                var r = resTable.NewRow();
                var DPField = row[ "FieldProperties" ] as DPField;
                var valFmt = row[ "ValFormatter" ] as Formatter;
                foreach( DataColumn col in quartersTable.Columns )
                {
                    var colName = col.ColumnName;
                    if( DPField == null || valFmt == null || DPField.IsAccField == false || valFmt.GetDataType() != typeof( Double ) )
                    {
                        r[col.ColumnName] = row[ col.ColumnName ];
                        continue;
                    }
                    // Column names are compared through rx with a two-number pattern such as
                    // 09/23; names that do not match, such as title or depth, are copied
                    // unchanged.
                    var th = new rx( @"^(\d+)/(\d+)$" );
                    if( colName != th )
                    {
                        r[ col.ColumnName ] = row[ col.ColumnName ];
                        continue;
                    }
                    // The year stays as text so it can be reused verbatim in the earlier column's
                    // name.
                    int month = int.Parse( rx.D1 );
                    string year = rx.D2;
                    // A March column already holds a single quarter and is copied; any other month
                    // subtracts the column three months earlier.
                    if( month == 3 )
                        r[ col.ColumnName ] = row[ col.ColumnName ];
                    else
                    {
                        month -= 3;
                        // Example: column 09/23 gives month 6 and back column "06/23"; with values
                        // 90 and 60 the cell becomes 30. The fixed "0" prefix fits the back months
                        // 3, 6 and 9 that the quarter-end columns 06, 09 and 12 produce.
                        var monthBack = String.Format( "0{0}/{1}", month, year );
                        // When the earlier quarter has no column in the table, the cell is set to
                        // an empty string.
                        if( quartersTable.Columns.IndexOf( monthBack ) < 0 )
                            r[ col.ColumnName ] = "";
                        else
                        {
                            var currentVal = row[ col.ColumnName ].ConvertToDouble();
                            var dat3monthsBackVal = row[ monthBack ].ConvertToDouble();
                            object val = "";
                            // If either value converts to NaN, the cell becomes an empty string
                            // rather than a number.
                            if( double.IsNaN( currentVal ) == false && double.IsNaN( dat3monthsBackVal ) == false )
                                val = currentVal - dat3monthsBackVal;
                            r[col.ColumnName] = val;
                        }
                    }
                }
                resTable.Rows.Add( r );
            }
            return resTable;
        }

        /// <summary>
        /// Copies the table like CalcQuarterdata, again rewriting only accumulated double-formatted
        /// fields, but produces trailing four-quarter sums. December is copied as is, and any other
        /// month m of year y becomes value(m/y) + value(12/(y-1)) - value(m/(y-1)). Example: 06/23
        /// = 40, 12/22 = 100 and 06/22 = 30 give 40 + 100 - 30 = 110.
        /// </summary>
        public DataTable Calc4Quartersdata(DataTable quartersTable )
        {
            var resTable = new DataTable();
            foreach( DataColumn col in quartersTable.Columns )
              resTable.Columns.Add( new DataColumn( col.ColumnName, col.DataType) );

            foreach( DataRow row in quartersTable.Rows )
            {
                var r = resTable.NewRow();
                var DPField = row[ "FieldProperties" ] as DPField;
                var valFmt = row[ "ValFormatter" ] as Formatter;
                foreach( DataColumn col in quartersTable.Columns )
                {
                    var colName = col.ColumnName;
                    if( DPField == null || valFmt == null || DPField.IsAccField == false || valFmt.GetDataType() != typeof( Double ) )
                    {
                        r[col.ColumnName] = row[ col.ColumnName ];
                        continue;
                    }
                    var th = new rx( @"^(\d+)/(\d+)$" );
                    if( colName != th )
                    {
                        r[ col.ColumnName ] = row[ col.ColumnName ];
                        continue;
                    }
                    var currentVal = row[ col.ColumnName ].ConvertToDouble();
                    // A current value that is not a number gives DBNull, whereas CalcQuarterdata
                    // writes an empty string in the same situation.
                    if (double.IsNaN(currentVal))
                    {
                        r[ col.ColumnName ] = DBNull.Value;
                        continue;
                    }
                    int month = int.Parse( rx.D1 );
                    string year = rx.D2;
                    int yearNbr = int.Parse( year );
                    if( month == 12 ) 
                        r[ col.ColumnName ] = row[ col.ColumnName ];
                    else
                    {
                        // The previous year is rebuilt as text; years below 10 get a leading zero,
                        // so "05" becomes "04" and still matches the two-digit MM/yy column names.
                        yearNbr--;
                        year = yearNbr.ToString();
                        if( yearNbr < 10 )
                            year = "0" + year;
                        var thisMonth = String.Format( "0{0}/{1}", month, year );
                        var year4QuartersBackMonth = String.Format( "12/{0}", year );
                        double dec = double.NaN;
                        double year4quartersBackVal = double.NaN;
                        // Each earlier value stays NaN unless its column exists, so a missing
                        // column and a non-numeric cell are handled the same way below.
                        if( quartersTable.Columns.IndexOf( year4QuartersBackMonth ) >= 0 )
                            year4quartersBackVal = row[ year4QuartersBackMonth ].ConvertToDouble();
                        if ( quartersTable.Columns.IndexOf( thisMonth ) >= 0 )
                            dec = row[ thisMonth ].ConvertToDouble();
                        // Both the previous December and the same month of the previous year are
                        // required; if either is missing or NaN, the cell becomes DBNull.
                        if ( double.IsNaN( year4quartersBackVal ) || double.IsNaN( dec ) )
                        {
                            r[ col.ColumnName ] = DBNull.Value;
                            continue;
                        }
                        var val4Quarters = year4quartersBackVal - dec;
                      r[col.ColumnName] =  currentVal +val4Quarters;
                    }
                }
                resTable.Rows.Add( r );
            }
            return resTable;
        }

        /// <summary>
        /// create a datatble with dpFields+all avaialble compAnnualBal periods  ready for filling with allfields
        /// </summary>
        /// <param name="curCompABalTable"></param>
        /// <param name="rowNameToIndex"></param>
        /// <returns></returns>
        public DataTable GetQuartesCompBalTable( DataTable curCompABalTable, out Dictionary<string,int> rowNameToIndex )
        {
            // Builds the transposed table that FillRatiosValues reads. It has two fixed columns,
            // one MM/yy string column per parsable Date_balance, and one row per balance column
            // that is a known field. Through rowNameToIndex it also returns each kept field name,
            // in lowercase, mapped to its row index.
            DataTable result = new DataTable( );
            result.Columns.Add( "FieldProperties", typeof( DPField ) );
            result.Columns.Add( "ValFormatter", typeof( Formatter ) );

            // Same period-column rule as GetReportSection: unparsable dates are skipped, and two
            // dates in one month throw on the duplicate column name.
            foreach( DataRow curBalRow in curCompABalTable.Rows )
            {
                DataColumn newRow = new DataColumn( );
                newRow.DataType = typeof( string );
                DateTime dt;
                if( DateTimeParser.TryParseExact( curBalRow[ "Date_balance" ].ToString(), out dt ) )
                {
                    newRow.ColumnName = dt.ToString( "MM/yy" );
                    result.Columns.Add( newRow );
                }
                else
                    continue;
            }
            rowNameToIndex = new Dictionary<string, int>();
            foreach( DataColumn col in curCompABalTable.Columns )
            {
                DataRow curRow = result.NewRow( );
                var fieldName = col.ColumnName;
                DPField dpField = null;
                // Date_balance itself, and columns without a field definition, get no row; the
                // DataRow created above is simply never added.
                if( fieldName == "Date_balance" || !m_ReportFields.Fields.TryGetValue( fieldName, out dpField ) ) 
                    continue;
                curRow[ "FieldProperties" ] = dpField;
                if( dpField != null )
                {
                    Formatter Formatter = null;
                    // The value formatter is set only when its key exists; otherwise the cell
                    // stays empty, and both quarter calculations then copy that row unchanged.
                    if( SAFormatters.Dictionary.TryGetValue( dpField.ValFmt, out Formatter ) )
                        curRow[ "ValFormatter" ] = Formatter;
                }

                //field comes from Comp_Annual_Bal
                foreach( DataRow curBalRow in curCompABalTable.Rows )
                {
                    try
                    {
                        DateTime dt;
                        if( !DateTimeParser.TryParseExact( curBalRow[ "Date_balance" ].ToString(), out dt ) )
                            continue;

                        // Every kept field is read from its own column, which exists because the
                        // loop runs over the balance table's columns; errors for a single cell are
                        // ignored.
                        object curField = "";
                        curField = curBalRow[ fieldName ];
                        curRow[ dt.ToString( "MM/yy" ) ] = curField;
                    }
                    catch (Exception ex)
                    {

                    }
                }
                    
                result.Rows.Add( curRow );
                // Keys are lowercased, and GetFieldRowValue lowercases its name too, so lookups
                // ignore case; two balance columns that differ only in case would make Add throw.
                rowNameToIndex.Add(fieldName.ToLower(), result.Rows.Count - 1 );
            }
            return result;
        }

        /// <summary>
        /// calc ratios by Super Analyst formulas
        /// </summary>
        /// <param name="ratiosTable"></param>
        /// <param name="allTable"></param>
        /// <param name="rowNameToIndex"></param>
        /// <param name="periodKind"></param>
        /// <returns></returns>
        public DataTable FillRatiosValues( DataTable ratiosTable, DataTable allTable, Dictionary<string, int> rowNameToIndex, PeriodKind periodKind )
        {
            // Fills every period cell of each ratio row in place and returns the same table. The
            // formula is chosen by the row's DBField, and each operand is read from allTable in
            // the column with the same name, located through rowNameToIndex. The ratio table and
            // allTable must therefore share their MM/yy column names.
            foreach( DataRow ratRow in ratiosTable.Rows )
            {
                DPField DPField = ratRow["FieldProperties"] as DPField;
                // Rows with no field definition are left as they are.
                if( DPField == null ) continue;

                foreach( DataColumn col in ratiosTable.Columns )
                {
                    var th = new rx( @"^(\d+)/(\d+)$" );
                    if (col.ColumnName != th) 
                        continue;
                    int monthNumber = int.Parse( rx.D1 );

                    // Per-column factor from MonthToMult, applied only by formulas that scale a
                    // period value.
                    var mont2Mult = MonthToMult(monthNumber, periodKind);
                    try
                    {
                        object curVal = null;
                        // All operands are doubles, so a missing operand arrives as NaN from
                        // GetFieldRowValue and a zero divisor yields infinity or NaN instead of
                        // throwing. A DBField with no case here leaves curVal null.
                        switch( DPField.DBField )
                        {
                            case "r_profit_before_tax2sh":
                                    var beforeTax = GetFieldRowValue( rowNameToIndex, "Profit_before_tax", allTable, col.ColumnName );
                                    var sh = GetFieldRowValue( rowNameToIndex, "Shareholder_equity", allTable, col.ColumnName );
                                    // Example: profit before tax 30 at 06/23 with equity 300 and
                                    // factor 2 gives 30 / 300 * 2 = 0.2.
                                    curVal = beforeTax / sh * mont2Mult;
                                    break;

                            case "r_net2tot_bal":
                                //(רוהס עסקי נטו)/ (סה"כ מאזן)
                                var netEarnings = GetFieldRowValue(rowNameToIndex, "Net_earnings", allTable, col.ColumnName);
                                var tots = GetFieldRowValue(rowNameToIndex, "Total_balance", allTable, col.ColumnName);
                                curVal = netEarnings / tots * mont2Mult;
                                break;

                            case "r_cust_cycle":
                                var rev = GetFieldRowValue(rowNameToIndex, "Revenues", allTable, col.ColumnName);
                                var cust = GetFieldRowValue(rowNameToIndex, "Customer", allTable, col.ColumnName);
                                curVal = rev / cust * mont2Mult;
                                break;

                            case "r_recv_n_cust_days":
                                //(  לקוחות+ ספקים  )*  365 /    (הכנסות  *מכפיל רבעון)
                                var sales = GetFieldRowValue(rowNameToIndex, "Revenues", allTable, col.ColumnName);
                                var cust1 = GetFieldRowValue(rowNameToIndex, "Customer", allTable, col.ColumnName);
                                var recv = GetFieldRowValue(rowNameToIndex, "Receivable", allTable, col.ColumnName);

                                // Example: receivables 40, customers 10 and revenues 500 at 06/23
                                // with factor 2 give 365 * 50 / 1000 = 18.25.
                                curVal = 365*(recv + cust1) / (sales * mont2Mult);
                                break;

                            case "r_ROA":
                                //(הכנסות)/ (סה"כ מאזן)
                                var sales1 = GetFieldRowValue(rowNameToIndex, "Revenues", allTable, col.ColumnName);
                                var mazan = GetFieldRowValue(rowNameToIndex, "Total_balance", allTable, col.ColumnName);
                                curVal = sales1 / mazan*mont2Mult;
                                break;

                            case "r_inventory_cycle":
                                //(עלות המכירות)/ (מלאי)
                                var cogs = GetFieldRowValue(rowNameToIndex, "Cost_of_sales", allTable, col.ColumnName);
                                var invent = GetFieldRowValue(rowNameToIndex, "Inventory", allTable, col.ColumnName);
                                curVal = cogs / invent*mont2Mult;
                                break;

                            case "r_recv_days":
                                var sales2 = GetFieldRowValue(rowNameToIndex, "Revenues", allTable, col.ColumnName);
                                var receivable = GetFieldRowValue(rowNameToIndex, "Receivable", allTable, col.ColumnName);
                                curVal = 365 * receivable/ (sales2 * mont2Mult);
                                break;

                            case "r_net_profit":
                                //רוה"ס בעסקי נטו/ הכנסות
                                var sales3 = GetFieldRowValue(rowNameToIndex, "Revenues", allTable, col.ColumnName);
                                var netEarning2 = GetFieldRowValue(rowNameToIndex, "Net_earnings", allTable, col.ColumnName);
                                // Ratios of two figures from the same period, such as margins and
                                // balance-sheet proportions, are not multiplied by the factor.
                                curVal = netEarning2/sales3;
                                break;

                            case "r_oper_profit":
                                var operProfit = GetFieldRowValue(rowNameToIndex, "Oper_profit", allTable, col.ColumnName);
                                var sales4Col = GetFieldRowValue(rowNameToIndex, "Revenues", allTable, col.ColumnName);
                                curVal = operProfit / sales4Col;
                                break;

                            case "r_gross_profit":
                                var rows = GetFieldRowValue(rowNameToIndex, "Gross_profit", allTable, col.ColumnName);
                                var sales4 = GetFieldRowValue(rowNameToIndex, "Revenues", allTable, col.ColumnName);
                                curVal = rows / sales4;
                                break;

                            case "r_dividend2net":
                                var div1 = GetFieldRowValue(rowNameToIndex, "CF_dividend", allTable, col.ColumnName);
                                var netEarning1 = GetFieldRowValue(rowNameToIndex, "Net_earnings", allTable, col.ColumnName);
                                curVal = div1 / netEarning1;
                                break;

                            case "r_liq2revenues":
                                var q1 = GetFieldRowValue(rowNameToIndex, "Securities_and_cash", allTable, col.ColumnName);
                                var revenues = GetFieldRowValue(rowNameToIndex, "Revenues", allTable, col.ColumnName);
                                curVal = q1/((revenues)*mont2Mult);
                                break;

                            case "r_liq2tot_bal":
                                //(ני"ע + מזומן)/ (סה"כ מאזן)
                                var liq2tot = GetFieldRowValue(rowNameToIndex, "Securities_and_cash", allTable, col.ColumnName);
                                var totBal = GetFieldRowValue(rowNameToIndex, "Total_balance", allTable, col.ColumnName);

                                curVal = liq2tot / totBal;
                                break;

                            case "r_dividend":
                                // The absolute value is used, so a negative cash-flow dividend
                                // still gives a positive ratio.
                                var dividents = Math.Abs(GetFieldRowValue(rowNameToIndex, "CF_dividend", allTable, col.ColumnName));
                                var marketVal = GetFieldRowValue(rowNameToIndex, "cNa_market_val", allTable, col.ColumnName);

                                curVal = dividents/ marketVal;//by super analist does not use accum factors diffrently (allways use CF_dividend)
                                break;

                            case "r_debt":
                                //(רוה"ס תפעולי)/ (חוב)
                                var operProfit1 = GetFieldRowValue(rowNameToIndex, "Oper_profit", allTable, col.ColumnName);
                                var debt = GetFieldRowValue(rowNameToIndex, "Finance_expenses", allTable, col.ColumnName);
                                curVal = operProfit1 / debt;
                                break;

                            case "r_fast":
                                //(רכוש שוטף - מלאי) / (התחייבויות שוטפות)
                                var shotef = GetFieldRowValue(rowNameToIndex, "Curr_asset", allTable, col.ColumnName);
                                var mlai = GetFieldRowValue(rowNameToIndex, "Inventory", allTable, col.ColumnName);
                                var hit = GetFieldRowValue(rowNameToIndex, "Curr_liability", allTable, col.ColumnName);
                                curVal = (shotef - mlai) / hit;
                                break;

                            case "r_curr":
                                //(רכוש שוטף)/ (התחייבויות שוטפות)
                                var shft = GetFieldRowValue(rowNameToIndex, "Curr_asset", allTable, col.ColumnName);
                                var hit1 = GetFieldRowValue(rowNameToIndex, "Curr_liability", allTable, col.ColumnName);
                                curVal = shft / hit1;
                                break;

                            case "r_liq":
                                //(ני"ע + מזומן)/ (התחייבויות שוטפות)
                                var liq = GetFieldRowValue(rowNameToIndex, "Securities_and_cash", allTable, col.ColumnName);
                                var hit2 = GetFieldRowValue(rowNameToIndex, "Curr_liability", allTable, col.ColumnName);
                                curVal = liq / hit2;
                                break;

                            case "r_liq2total":
                                //(רכוש שוטף - חוב שוטף)/ (סה"כ מאזן(
                                var liq2total = GetFieldRowValue(rowNameToIndex, "Curr_asset", allTable, col.ColumnName);
                                var hit3 = GetFieldRowValue(rowNameToIndex, "Curr_liability", allTable, col.ColumnName);
                                var m = GetFieldRowValue(rowNameToIndex, "Total_balance", allTable, col.ColumnName);

                                curVal = (liq2total - hit3) / m;
                                break;

                            case "r_book2total":
                                //(הון עצמי)/ (סה"כ מאזן)
                                var HonAtzmi = GetFieldRowValue(rowNameToIndex, "Shareholder_equity", allTable, col.ColumnName);
                                var v2 = GetFieldRowValue(rowNameToIndex, "Total_balance", allTable, col.ColumnName);
                                curVal = HonAtzmi / v2;
                                break;

                            case "r_total2libal":
                                var totccurrliab = GetFieldRowValue(rowNameToIndex, "Curr_liability", allTable, col.ColumnName);
                                var longTerm = GetFieldRowValue(rowNameToIndex, "Long_term_liabl", allTable, col.ColumnName);
                                var equity2 = GetFieldRowValue(rowNameToIndex, "Shareholder_equity", allTable, col.ColumnName);
                                curVal = (totccurrliab + longTerm) / equity2;
                                break;

                            case "r_net2book":
                                //(רוה"ס לבעלי מניות + מיעוט)/ הון עצמי	
                                var netForScha = GetFieldRowValue(rowNameToIndex, "Net_earnings", allTable, col.ColumnName);
                                var hon = GetFieldRowValue(rowNameToIndex, "Shareholder_equity", allTable, col.ColumnName);
                                curVal = netForScha*mont2Mult / hon;
                                break;

                            case "r_pe_flow":
                                //שווי שוק / תזרים מזומנים

                                var vNow = GetFieldRowValue(rowNameToIndex, "cNa_market_val", allTable, col.ColumnName);
                                var hon1 = GetFieldRowValue(rowNameToIndex, "CF_oper_act", allTable, col.ColumnName);
                                curVal = vNow / (hon1 * mont2Mult);
                                break;

                            case "r_flow2intrest":
                                //(תזרים מזומנים)/ (הוצאות מימון)
                                var hon2 = GetFieldRowValue(rowNameToIndex, "CF_oper_act", allTable, col.ColumnName);
                                var fin = GetFieldRowValue(rowNameToIndex, "Finance_expenses", allTable, col.ColumnName);
                                curVal = hon2 / fin;
                                break;

                            case "r_flow2total":
                                //(תזרים מזומנים)/ (סה"כ מאזן)
                                var hon3 = GetFieldRowValue(rowNameToIndex, "CF_oper_act", allTable, col.ColumnName);
                                var tot = GetFieldRowValue(rowNameToIndex, "Total_balance", allTable, col.ColumnName);
                                curVal = hon3 * mont2Mult / tot;
                                break;

                            case "r_flow2rev":
                                //(תזרים מזומנים)/ (הכנסות)
                                var hon4 = GetFieldRowValue(rowNameToIndex, "CF_oper_act", allTable, col.ColumnName);
                                var rev1 = GetFieldRowValue(rowNameToIndex, "Revenues", allTable, col.ColumnName);
                                curVal = hon4 / rev1;
                                break;

                            case "r_pe_revenues":
                                //(שווי שוק)/ (הכנסות)
                                var hon5 = GetFieldRowValue(rowNameToIndex, "cNa_market_val", allTable, col.ColumnName);
                                var rew = GetFieldRowValue(rowNameToIndex, "Revenues", allTable, col.ColumnName);
                                curVal = hon5 / (rew * mont2Mult);
                                break;

                            case "r_pe_asset":
                                //(שווי שוק)/ (הון עצמי - מיעוט)
                                var jjIsBank = 0;
                                var hon6 = GetFieldRowValue(rowNameToIndex, "cNa_market_val", allTable, col.ColumnName);
                                var jj7 = GetFieldRowValue(rowNameToIndex, "Shareholder_equity", allTable, col.ColumnName);
                                if (jjIsBank != 0)
                                {
                                    var cia_mioot = GetFieldRowValue(rowNameToIndex, "Minority_interest", allTable, col.ColumnName);
                                    if (double.IsNaN(cia_mioot))
                                        cia_mioot = 0;
                                    jj7 = jj7 - cia_mioot;
                                }
                                curVal = hon6 / jj7;
                                break;

                            case "r_pe_oper":
                                //(שווי שוק)/ (רווה"ס תפעולי)
                                var hon8 = GetFieldRowValue(rowNameToIndex, "cNa_market_val", allTable, col.ColumnName);
                                var jj9 = GetFieldRowValue(rowNameToIndex, "Oper_profit", allTable, col.ColumnName);
                                curVal = hon8 / (jj9 * mont2Mult);
                                break;

                            case "r_pe_profit":
                            {
                                //(שווי שוק)/ (רווה"ס בעסקי נטו  - חלק בלתי מאוחד  )
                                var marketVal2 = GetFieldRowValue(rowNameToIndex, "cNa_market_val", allTable, col.ColumnName);
                                var netEarnings3 = GetFieldRowValue(rowNameToIndex, "Net_earnings", allTable, col.ColumnName);
                                var uncosolid = GetFieldRowValue(rowNameToIndex, "Uncosolidated_part", allTable, col.ColumnName);
                                // Missing net earnings give NaN directly, while a missing
                                // unconsolidated part counts as zero. Example: market value 1000,
                                // net 60, unconsolidated 10 and factor 2 give 1000 / (50 * 2) =
                                // 10.
                                if (double.IsNaN(netEarnings3))
                                    curVal = double.NaN;
                                else
                                {
                                    if( double.IsNaN( uncosolid ) )
                                        uncosolid = 0;
                                    curVal = marketVal2 / ((netEarnings3 - uncosolid) * mont2Mult);
                                }
                                break;
                            }
                        }
                        ratRow[col.ColumnName] = curVal;
                    }
                    catch (Exception ex)
                    {
                        // A failure in one cell is logged with the field's DBField, and the loop
                        // continues with the next column.
                        Lanralin.Logger.WriteVerbose("failed to calc ratio field {0}", DPField.DBField);
                    }
                }

            }
            return ratiosTable;
        }

        /// <summary>
        /// Returns the factor for a period column. PeriodKind.CalcQuarter always gives 4 and
        /// CalcYearly always gives 1. Otherwise the month decides, so that month times factor
        /// equals 12: 3 → 4, 6 → 2, 9 → 4/3, 12 → 1, and any other month falls back to 4.
        /// </summary>
        private double MonthToMult( int m, PeriodKind periodKind )
        {
            if (periodKind ==  PeriodKind.CalcQuarter )
               return 4d;
            if( periodKind == PeriodKind.CalcYearly )
                return 1d;
            switch( m )
            {
                case 3:  return 4;
                case 6:  return 2;
                case 9:  return 4.0/3;
                case 12: return 1;
                default: return 4;
            }
        }


        /// <summary>
        /// Returns field fld's value in column colName as a double, or NaN when fld is empty, is
        /// not in the map, has an index past the table's end, or when reading or converting the
        /// cell throws.
        /// </summary>
        private static double GetFieldRowValue( Dictionary<string, int> rowNameToIndex, string fld, DataTable table, String colName )
        {
            int index = -1;
            if (   String.IsNullOrEmpty( fld )  || !rowNameToIndex.TryGetValue( fld.ToLower(), out index ) || table.Rows.Count <= index )
                return Double.NaN;

            var row = table.Rows[ index ];
            try
            {
                return row[ colName ].ConvertToDouble();
            }
            catch
            {
                return Double.NaN;
            }
        }
    }
}

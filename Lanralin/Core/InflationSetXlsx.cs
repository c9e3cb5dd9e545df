using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using FensaVio;


namespace Lanralin.Core
{
    public class InflationSetXlsx
    {
        public InflationSetXlsx(string fname) {
            FileName = fname;
        }
        public string FileName { get; private set; }
        public string ISetId { get; private set; }
        public string ISetName { get; private set; }
        public string CpiSeason { get; private set; }
        public string NextMonthInf { get; private set; }
        public string YearlyInf { get; private set; }
        public string NegativeProspectusAfterDate { get; private set; }
        public string PeriodInfs { get; private set; }
        public bool IsValid { get; private set; }
        public DateTime FileTime { get; private set; }

        public bool Load() {
            try {
                if (!File.Exists(FileName))
                    return false;
                FileTime = File.GetLastWriteTime(FileName); // return last write time, which is creation time of new (excel) file
                // IsValid is only updated when the file exists and no exception escapes. Otherwise
                // it keeps its previous value.
                IsValid = InternalLoad(FileName);
                return IsValid;
            }
            catch (Exception exp) {
                AceLogger.WriteException(exp,
                    $"fail to load xls inflation set file {FileName}");
                return false;
            }
        }

        private bool InternalLoad(string srcFileName) {
            var map = InflationSetXlsxManager.Instance.FieldsMap;
            // OpenXml can't handle opening files from some kind of cache (creating
            // datetime-named folder under C:\Users\<user-name>\AppData\Local\Microsoft\Windows\INetCache\IE),
            // so it locks the excel file, an then the autocash rendering process suffers,
            // so we first copy the file to temp location
            string tmpFile =
                Path.Combine(Path.GetTempPath(), $"AceExcelAcc-{Guid.NewGuid().ToString()}.xlsx");
            Logger.WriteInfo("Copying excel source file {0} to '{1}' to avoid locking issues", 
                srcFileName, tmpFile);
            try {
                // A failed copy is only logged. The open below then fails on the missing temp file
                // and reports the load as failed.
                File.Copy(srcFileName, tmpFile);
            }
            catch (Exception exp) {
                AceLogger.WriteException(exp, "fail to copy to tmp file");
            }

            Logger.WriteVerbose("Opening iset xlsx file {0}", tmpFile);
            try {
                // Opens the temp copy read-only, so the source spreadsheet is never held open.
                using (SpreadsheetDocument document = SpreadsheetDocument.Open(tmpFile, false)) {
                    WorkbookPart wbPart = document.WorkbookPart;
                    var sheet = GetInsetSheet(wbPart);
                    if (sheet == null)
                        return false;
                    var wsPart = (WorksheetPart)wbPart.GetPartById(sheet.Id);

                    // iset id is the iset file name
                    ISetId = Path.GetFileNameWithoutExtension(srcFileName);
                    string s;
                    // Every field is required. The first missing cell stops the load, and fields
                    // read before it keep their new values.
                    if (GetCellValue(wbPart, wsPart, map.ISetName, out s))
                        ISetName = s + " (משותף)";
                    else return false;

                    if (GetCellValue(wbPart, wsPart, map.Season, out s))
                        CpiSeason = s;
                    else return false;

                    if (GetCellValue(wbPart, wsPart, map.NextMonth, out s))
                        NextMonthInf = s;
                    else return false;

                    if (GetCellValue(wbPart, wsPart, map.YearlyInf, out s))
                        YearlyInf = s;
                    else return false;

                    if (GetCellValue(wbPart, wsPart, map.NegInfDate, out s))
                        NegativeProspectusAfterDate = s;
                    else return false;

                    if (GetPeriodCellsValues(wbPart, wsPart, map.PeriodsInfStart, out s))
                        PeriodInfs = s;
                    else return false;
                }
            }
            catch (Exception exp) {
                AceLogger.WriteException(exp, $"fail to read iset xls file {srcFileName}");
                return false;
            }

            return true;
        }

        public List<ParamInfo> GetInfSetParamsInfo() {
            var list = new List<ParamInfo>();
            // Replaces the list created on the line above. Parameters are returned in a fixed
            // order, and unloaded values are null.
            list = new List<ParamInfo>();
            list.Add(ParamInfo.GetParamInfo("cpiseason", "עונתיות אינפ'",
                CpiSeason));
            list.Add(ParamInfo.GetParamInfo("nextmonthinf", "אינפ' חודש הבא",
                NextMonthInf));
            list.Add(ParamInfo.GetParamInfo("yearlyinf", "אינפ' שנתית",
                YearlyInf));
            list.Add(ParamInfo.GetParamInfo("negativeprospectusafterdate",
                "חשב עם אינפ' שלילית מ", NegativeProspectusAfterDate));
            list.Add(ParamInfo.GetParamInfo("periodinfs", "אינפ' מפורטת",
                PeriodInfs));

            return list;
        }

        /// <summary>
        /// return all non-empty period cells from first cell down to the last row
        /// </summary>
        /// <param name="wbPart"></param>
        /// <param name="wsPart"></param>
        /// <param name="firstCellName"></param>
        /// <param name="retValue"></param>
        /// <returns></returns>
        private static bool GetPeriodCellsValues(WorkbookPart wbPart,
          WorksheetPart wsPart, string firstCellName, out string retValue) {
            retValue = null;
            var sheetData = wsPart.Worksheet.GetFirstChild<SheetData>();
            var rows = sheetData.Elements();
            int rowsCount = Math.Max(rows.Count(), rows.OfType<Row>()
                .Select(r => r.RowIndex != null ? (int)r.RowIndex.Value : 0)
                .DefaultIfEmpty(0).Max());
            string colName = "D";
            int firstRowInd = 1;
            if (!string.IsNullOrEmpty(firstCellName)) {
                // Splits a reference such as "D7" into column "D" and row 7. A name with no
                // trailing digits fails, while an empty name keeps the defaults of column D and
                // row 1.
                Match m = new Regex(@"(\d+)$").Match(firstCellName);
                if(m.Success) {
                    colName = firstCellName.Substring(0, m.Index);
                    if (!int.TryParse(m.Groups[1].Value, out firstRowInd))
                        return false;
                }
                else
                    return false;
            }

            StringBuilder sb = new StringBuilder();
            // Scans from the configured start row to the last row number present in the sheet.
            // Each lookup is a full cell search, so the loop grows
            // quadratically with sheet size.
            for (int rowInd = firstRowInd - 1; rowInd < rowsCount; rowInd++) {
                string s = string.Format("{0}{1}", colName, rowInd+1);
                string cellVal;
                // append all non-empty cells
                if (GetCellValue(wbPart, wsPart, s, out cellVal) &&
                    !string.IsNullOrEmpty(cellVal)) {
                        sb.Append(cellVal);
                }
            }
            retValue = sb.ToString();
            // Values are joined with no separator, so each cell is expected to end with its own
            // ';'. Only the single trailing ';' of the last cell is removed, e.g. "1.2;" + "0.8;"
            // gives "1.2;0.8".
            retValue = Regex.Replace(retValue, ";$", "");
            return true;
        }

        private static Sheet GetInsetSheet( WorkbookPart wbPart ) {
            if (wbPart == null)
                return null;
            Sheet defaultSheet = null;
            foreach (Sheet s in wbPart.Workbook.Sheets) {
                if (defaultSheet == null)
                    defaultSheet = s;
                // A sheet named "infset", in any case, wins. Otherwise the first sheet of the
                // workbook is used.
                if (string.Compare("infset", s.Name, true)==0)
                    return s;
            }
            return defaultSheet;
        }

        /// <summary>
        /// Given a cell name, gets the cell from the spreadsheet.
        /// </summary>
        /// <param name="wsPart">The WorksheetPart of the sheet that contains the cell.</param>
        /// <param name="cellName">The name of the cell to get.</param>
        /// <returns>The cell, or null if not found.</returns>
        private static Cell GetCell(WorksheetPart wsPart, string cellName) {
            // An empty cell name means there is no cell, so the caller treats it as a missing
            // field.
            if (string.IsNullOrEmpty(cellName))
                return null;
            // Get the cell with the matching name. 
            return wsPart.Worksheet.Descendants<Cell>().
              Where(c => string.Compare(c.CellReference, cellName, true) == 0).FirstOrDefault();
        }

        /// <summary>
        /// Given a cell name, gets the cell value from the spreadsheet.
        /// </summary>
        /// <param name="wbPart">The WorkbookPart of the workbook that contains the cell.</param>
        /// <param name="wsPart">The WorksheetPart of the sheet that contains the cell.</param>
        /// <param name="cellName">The name of the cell for which to get the value.</param>
        /// <returns>The value of the cell.</returns>
        private static bool GetCellValue(WorkbookPart wbPart,
            WorksheetPart wsPart, string cellName, out string retValue) {
            retValue = null;
            Cell c = GetCell(wsPart, cellName);
            // A missing cell fails the lookup, while a present cell with no value succeeds with an
            // empty string.
            if (c == null)
                return false;
            retValue = GetCellValue(wbPart, c);
            return true;
        }

        /// <summary>
        /// Return the cell value of the <paramref name="cell"/>
        /// </summary>
        /// <param name="wbPart"></param>
        /// <param name="cell"></param>
        /// <returns></returns>
        private static string GetCellValue(WorkbookPart wbPart, Cell cell) {
            // If the cell represents an integer number, you're done. 
            // For dates, this code returns the serialized value that 
            // represents the date. The code handles strings and booleans
            // individually. For shared strings, the code looks up the corresponding
            // value in the shared string table. For booleans, the code converts 
            // the value into the words true or false.

            // Get the shared string table. 
            SharedStringTable stringTable
                = wbPart.GetPartsOfType<SharedStringTablePart>().First().SharedStringTable;
            CellFormats cellFormats
                = wbPart.GetPartsOfType<WorkbookStylesPart>().First().Stylesheet.CellFormats;

            // The type of the cell determines how to get the value.
            if (cell.DataType == null) {
                if (cell.CellValue == null)
                    return string.Empty;
                CellFormat cellFormat = null;
                if (cell.StyleIndex != null)
                    cellFormat =
                        cellFormats.Descendants<CellFormat>().
                            ElementAt(Convert.ToInt32(cell.StyleIndex.Value));
                // Built-in number formats 14 to 22 are the date and time formats. A plain numeric
                // cell with one of these styles is turned into a local DateTime string instead of
                // the raw serial number.
                if (cellFormat != null
                    && cellFormat.NumberFormatId >= 14 && cellFormat.NumberFormatId <= 22)
                    // time not supported, currenty this is only used for dates
                    return DateTime.FromOADate(
                        Convert.ToDouble(cell.CellValue.Text)).ToString();
                else
                    return cell.CellValue.Text;
            }
            else if (cell.DataType.Value == CellValues.SharedString) {
                // A shared-string cell holds an index into the shared string table, not the text
                // itself.
                return
                    stringTable.ChildElements[Convert.ToInt32(cell.CellValue.Text)].InnerText;
            }
            else if (cell.DataType.Value == CellValues.Boolean) {
                // Open XML stores booleans as "1" or "0".
                if (cell.CellValue.Text == "1")
                    return "true";
                else
                    return "false";
            }
            else if (cell.DataType.Value == CellValues.Date) {
                return DateTime.FromOADate(Convert.ToDouble(cell.CellValue.Text)).ToString();
            }
            else if (cell.CellValue != null)
                return cell.CellValue.Text;
            else
                return string.Empty;
        }
    }

    public class InflationSetXlsxMap
    {
        public string ISetName = "B1";
        public string Season = "B2";
        public string NextMonth = "B3";
        public string YearlyInf = "B4";
        public string NegInfDate = "B5";
        public string PeriodsInfStart = "D7";

        public InflationSetXlsxMap() {
        }

        /// <summary>
        /// A parse failure is ignored here, and the default positions stay.
        /// </summary>
        public InflationSetXlsxMap(string s) {
            Parse(s);
        }

        public bool Parse(string s) {
            // An empty map text counts as success and keeps the default cell positions.
            if (string.IsNullOrEmpty(s))
                return true;
            string[] a = s.Split(',');
            // Needs at least six comma-separated cell names in field order: name, season, next
            // month, yearly, negative date, period start. Extra entries must still be valid but
            // are ignored.
            if (a.Length < 6)
                return false;
            for (int i = 0; i < a.Length; i++) {
                a[i] = a[i].Trim();
                // Any invalid entry rejects the whole map, and no field is changed, because
                // assignment happens only after every entry passes.
                if (!IsLigalCellName(a[i]))
                    return false;
            }

            ISetName = a[0];
            Season = a[1];
            NextMonth = a[2];
            YearlyInf = a[3];
            NegInfDate = a[4];
            PeriodsInfStart = a[5];
            return true;
        }

        public static bool IsLigalCellName(string s) {
            return
                !string.IsNullOrEmpty(s) && Regex.IsMatch(s, @"^\w+\d+$");
        }

        public static bool TryLoadFromFile(string fname, out InflationSetXlsxMap ret) {
            ret = null;
            try {
                if (string.IsNullOrEmpty(fname) || !File.Exists(fname))
                    return false;
                string s = FensaVio.Misc.ReadTextFile(fname); // utf-8 is default
                if (string.IsNullOrEmpty(s))
                    return false;
                ret = new InflationSetXlsxMap();
                // A map that fails to parse yields false with ret still set, so callers must check
                // the result before using ret.
                if (!ret.Parse(s))
                    return false;
                return true;
            }
            catch (Exception exp) {
                AceLogger.WriteException(exp, "fail to load infset map file " + fname);
                ret = null;
                return false;
            }
        }
    }
}

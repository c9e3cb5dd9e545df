/*
 * Inspects and rewrites DDE-linked Open XML workbooks with the Open XML SDK. LoadAndGetDDE walks
 * the workbook's external link parts and fills m_DdeInfoList, keyed by a running 1-based counter
 * in the form M2kFormula looks up from the [n]! prefix of a formula. ProcessCell hands each
 * formula to M2kFormula.ReplaceFormula, writes back or removes the result, and collects into
 * m_CellsWithM2kFields the cells whose values name a field, which UpdayteM2kFieldCell translates.
 * ClearExternalRef removes the recorded DDE links, and CalcRebuild sets full recalculation on
 * load. The collections live on the instance across calls, and Clear empties them for reuse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml;

namespace Solvelin.Ace.Excel
{
    public partial class AceXlsXConvertor : IAceExcelConvertor
    {
        private const string LogPrefix = "Mdde convertor-";

        /// <summary>
        /// Outcome of ProcessCell for one cell: formula left alone, rewritten, or removed.
        /// </summary>
        private enum Action
        {
            None,
            Update,
            Delete
        }

        public AceXlsXConvertor()
        {

        }

        #region private member

        /// <summary>
        /// References without $ signs (e.g. "B7") to cells that converted formulas used in place of
        /// a field name; filled by ProcessCell and read by UpdayteM2kFieldCell. Being a set, it
        /// holds a cell named by many formulas only once.
        /// </summary>
        private HashSet<String> m_CellsWithM2kFields;
        /// <summary>
        /// Every element of every external link part in document order, keyed from 1; entries are
        /// null for elements that are not M2k or Trade1 DDE links, so keys stay aligned with the
        /// counter.
        /// </summary>
        private SortedList<int, DdeInfo> m_DdeInfoList;
        private Dictionary<string, int[]> m_Log4Sheet;

        #endregion

        #region public members

        public bool Is2007 => true;

        /// <summary>
        /// Empties rather than discards the collections; each may still be null if nothing has
        /// created it yet.
        /// </summary>
        public void Clear()
        {
            if (m_DdeInfoList != null)
                m_DdeInfoList.Clear();
            if (m_CellsWithM2kFields != null)
                m_CellsWithM2kFields.Clear();
            if (m_Log4Sheet != null)
                m_Log4Sheet.Clear();
        }

        /// <summary>
        /// Returns null on success or an error text. Macro comes only from the xlsm extension; Type
        /// comes from the DDE links, falling back to CheckRtd only when none is M2k or Trade1.
        /// </summary>
        public string CheckFile(string fileName, out ExcelFileProps props)
        {
            props = new ExcelFileProps();
            if (fileName.EndsWith("xlsm", StringComparison.CurrentCultureIgnoreCase))
            {
                props.Macro = true;
            }
            SpreadsheetDocument doc = null;
            string aDupFileName = null;
            try
            {
                doc = SpreadsheetDocument.Open(fileName, false);
            }
            catch (Exception)
            {
                // Any open failure falls back to a copy under the name Sys.GetNewFileName returns;
                // the copy is deleted in the finally block below, or right away if it cannot be
                // opened either.
                aDupFileName = Sys.GetNewFileName(fileName, null);
                if (String.IsNullOrEmpty(aDupFileName) || !Sys.TryCopyFile(fileName, aDupFileName))
                    return $"Failed to to open or copy {fileName}.";
                try
                {
                    doc = SpreadsheetDocument.Open(aDupFileName, false);
                }
                catch (Exception ex)
                {
                    doc?.Close();
                    DelExistFile(aDupFileName);
                    return $"Failed to open {aDupFileName} or duplicate file {ex.Message}";
                }
            }
            try
            {
                // With checkOnly set, the walk stops at the first M2k or Trade1 link, so the
                // instance's DDE list is only partly filled after a check.
                props.Type = LoadAndGetDDE(doc.WorkbookPart, true);
                if (props.Type == ExcelFileType.None)
                    props.Type = CheckRtd(doc.WorkbookPart);
                return null;
            }
            catch (Exception ex)
            {
                return "Failed to pre-open Xls: " + ex.Message;
            }
            finally
            {
                doc?.Close();
                DelExistFile(aDupFileName);
            }
        }

        /// <summary>
        /// Best-effort removal of the temporary copy: null names are skipped and delete errors
        /// swallowed, so cleanup does not replace the check's own result.
        /// </summary>
        private void DelExistFile(string fileName)
        {
            if (fileName != null && File.Exists(fileName))
                try
                {
                    File.Delete(fileName);
                }
                catch
                {
                }
        }

        #endregion

        #region private method

        /// <summary>
        /// totalNo needs at least three slots: [0] cells with a formula, [1] formulas rewritten,
        /// [2] formulas removed. ReplaceFormula rewrites cellInfo in place and this method copies
        /// the result back into the cell.
        /// </summary>
        private Action ProcessCell(M2kFormula m2k, Cell cell, int[] totalNo)
        {
            if (cell.CellFormula == null)
                return Action.None;
            var oldFormula = cell.CellFormula.Text;
            if (string.IsNullOrEmpty(oldFormula))
                return Action.None;
            totalNo[0]++;
            var dataType = cell.DataType?.InnerText;
            CellInfo cellInfo = new CellInfo(cell.CellReference, oldFormula, dataType);
            string txtPrefix = string.Format("{0} cell [{1}] - [{2}] ({3})", LogPrefix, cellInfo.Reference, cellInfo.Formula, cellInfo.CellType);
            string err;
            // A false result with no error text means the formula had nothing to convert, which is
            // logged only at verbose level.
            if (!m2k.ReplaceFormula(cellInfo, out err))
            {
                if (!string.IsNullOrEmpty(err))
                    Lanralin.Logger.WriteError("Failed  to change -{0}", err);
                else
                    Lanralin.Logger.WriteVerbose(txtPrefix);
                return Action.None;
            }
            // An empty result means the whole formula is dropped (for example a global DDE topic);
            // the cell keeps its cached value but loses its formula.
            if (string.IsNullOrEmpty(cellInfo.Formula))
            {
                cell.CellFormula.Remove();
                Lanralin.Logger.WriteVerbose("{0} - remove cell.", txtPrefix);
                totalNo[2]++;
                return Action.Delete;
            }
            Lanralin.Logger.WriteVerbose("{0} - changed to [{1}] ({2})", txtPrefix, cellInfo.Formula, cellInfo.CellType);
            cell.CellFormula.Text = cellInfo.Formula;
            // The data type is changed only when M2kFormula set one and it differs, creating the
            // attribute if the cell had none.
            if (cellInfo.CellType != null)
            {
                if (cell.DataType == null)
                    cell.DataType = new DocumentFormat.OpenXml.EnumValue<CellValues>();
                if (!cellInfo.CellType.Equals(cell.DataType.InnerText))
                    cell.DataType.InnerText = cellInfo.CellType;
            }
            // References met in the formula are kept so UpdayteM2kFieldCell can translate the
            // field names held in those cells.
            if (cellInfo.RefToM2kField != null)
            {
                foreach (var refCell in cellInfo.RefToM2kField)
                {
                    if (!m_CellsWithM2kFields.Contains(refCell))
                        m_CellsWithM2kFields.Add(refCell);
                }
            }
            totalNo[1]++;
            return Action.Update;
        }

        // return the file 2010+ is m2k file
        private ExcelFileType LoadAndGetDDE(WorkbookPart wbPart, bool checkOnly)
        {
            // Returns M2kDde or Trade1Dde for a recognized DDE service; without checkOnly every
            // link is recorded, and the type of the last recognized link wins.
            ExcelFileType ret = ExcelFileType.None;
            if (wbPart == null || wbPart.Workbook == null)
                return ret;
            var externRef = wbPart.Workbook.ExternalReferences;
            if (externRef == null)
                return ret;
            m_DdeInfoList = new SortedList<int, DdeInfo>();
            int indx = 0;
            foreach (var e in externRef)
            {
                var id = ((ExternalReference)e).Id.Value;
                var rExt = wbPart.GetPartById(id) as ExternalWorkbookPart;
                if (rExt != null && rExt.ExternalLink != null)
                {
                    foreach (var r in rExt.ExternalLink.Elements())
                    {
                        // The counter runs across all external references and counts every child
                        // element, so a link's key is its 1-based position among all of them; e.g.
                        // two parts with two elements each give keys 1, 2, 3 and 4.
                        indx++;
                        if (r is DdeLink)
                        {
                            var ddeLink = (DdeLink)r;
                            if (Regex.IsMatch(ddeLink.DdeService.Value, @"soltavel|mivzak", RegexOptions.IgnoreCase))
                            {
                                ret = ExcelFileType.M2kDde;
                                if (checkOnly)
                                    return ret;
                                m_DdeInfoList.Add(indx, new DdeInfo(ddeLink.DdeService.Value, ddeLink.DdeTopic.Value, id));
                            }
                            else if (Regex.IsMatch(ddeLink.DdeService.Value, @"tradeone", RegexOptions.IgnoreCase))
                            {
                                ret = ExcelFileType.Trade1Dde;
                                if (checkOnly)
                                    return ret;
                                m_DdeInfoList.Add(indx, new DdeInfo(ddeLink.DdeService.Value, ddeLink.DdeTopic.Value, id));
                            }
                            else
                                m_DdeInfoList.Add(indx, null);
                        }
                        else
                            m_DdeInfoList.Add(indx, null);
                    }
                }
            }
            return ret;
        }

        private Cell GetCell(SheetData sheetData, string cellReference)
        {
            var theCell = sheetData.Descendants<Cell>().Where(x => x.CellReference == cellReference).FirstOrDefault();
            if (theCell == null)
                return null;
            return theCell;
        }

        /// <summary>
        /// Returns the displayed text of a cell: raw value, shared string, "true" or "false", or a
        /// date string. Both First() calls throw if the workbook lacks a shared string or styles
        /// part, even for cells that need neither.
        /// </summary>
        private static string GetCellValue(WorkbookPart wbPart, Cell cell)
        {
            var stringTable = wbPart.GetPartsOfType<SharedStringTablePart>().First().SharedStringTable;
            var cellFormats = wbPart.GetPartsOfType<WorkbookStylesPart>().First().Stylesheet.CellFormats;
            if (cell.DataType == null)
            {
                if (cell.CellValue == null)
                    return null;
                CellFormat cellFormat = null;
                if (cell.StyleIndex != null)
                {
                    cellFormat = cellFormats.Descendants<CellFormat>().ElementAt(Convert.ToInt32(cell.StyleIndex.Value));
                }
                // Built-in number format ids 14 to 22 are the standard date and time formats, so
                // the number is an OLE Automation date serial and is shown as a DateTime string in
                // the current culture.
                if (cellFormat != null && cellFormat.NumberFormatId >= 14 && cellFormat.NumberFormatId <= 22)
                {
                    return DateTime.FromOADate(Convert.ToDouble(cell.CellValue.Text)).ToString();
                }
                return cell.CellValue.Text;
            }
            // from msdn - https://msdn.microsoft.com/en-us/library/office/ff478138.aspx
            switch (cell.DataType.Value)
            {
                case CellValues.SharedString:
                    //
                    // Get the cell value from the SharedStringTable. Pass the 
                    // index number of the value to its InnerText method that
                    // gets the contents of the Spreadsheet.SharedStringItem
                    // that is at that index position in the collection. Return
                    // that string value to the calling application.  
                    //
                    // Invoke the ChildElements property of the SharedStringTable
                    // object to return the collection of Open XML elements that
                    // comprise the entire shared string table part. Pass the 
                    // index number to identify the specific Open XML element 
                    // whose contents you want to retrieve. Use the InnerText 
                    // method on that element to get the text string stored as
                    // the child of that element.
                    //
                    return stringTable.ChildElements[Convert.ToInt32(cell.CellValue.Text)].InnerText;
                case CellValues.Boolean:
                    //
                    // Get the cell value from the CellValue element.
                    //
                    switch (cell.CellValue.Text)
                    {
                        case "1":
                            return "true";
                        default:
                            return "false";
                    }
                case CellValues.Date:
                    return DateTime.FromOADate(Convert.ToDouble(cell.CellValue.Text)).ToString();
                default:
                    if (cell.CellValue != null)
                        return cell.CellValue.Text;
                    return null;
            }
        }

        /// <summary>
        /// For each collected reference, reads the cell's value and, when GetAceField finds a
        /// mapping, overwrites it with the Ace field name as plain text. Returns how many cells
        /// changed; missing or empty cells are logged and skipped.
        /// </summary>
        private int UpdayteM2kFieldCell(M2kFormula m2kFormula, SheetData sheetData, WorkbookPart wbPart)
        {
            int ret = 0;
            if (m_CellsWithM2kFields == null)
                return ret;
            foreach (var c in m_CellsWithM2kFields)
            {
                Lanralin.Logger.WriteInfo("{0} start process cell {1} with m2k field number", LogPrefix, c);
                var cell = GetCell(sheetData, c);
                if (cell == null || cell.CellValue == null || cell.CellValue.Text == null)
                {
                    Lanralin.Logger.WriteError("{0} -bad cellReference or Cell dont have value - cannot update field cell", LogPrefix);
                    continue;
                }
                string s = GetCellValue(wbPart, cell);
                var aceField = m2kFormula.GetAceField(ref s);
                if (aceField != null)
                {
                    Lanralin.Logger.WriteInfo("{0} - cell [{1}] - Update field [{2}] to [{3}] ", LogPrefix, cell.CellReference, cell.CellValue.Text, s);
                    cell.CellValue = new CellValue(s);
                    // The value is now literal text, so the type must become String; otherwise a
                    // former SharedString cell would read the new text as a string-table index.
                    cell.DataType = CellValues.String;
                    ret++;
                }
            }
            return ret;
        }

        /// <summary>
        /// Removes from each recorded external link part the DdeLink elements whose service and
        /// topic match a recorded link, and deletes the part once it has no children left.
        /// </summary>
        private void ClearExternalRef(WorkbookPart wbPart)
        {
            if (m_DdeInfoList == null)
                return;
            foreach (var d in m_DdeInfoList.Values)
            {
                if (d != null && d.Id != null)
                {
                    var part = wbPart.GetPartById(d.Id) as ExternalWorkbookPart;
                    if (part != null) // delete dde link process
                    {
                        var el = part.ExternalLink;
                        // Matches are collected first and removed afterwards, because removing
                        // children while enumerating Elements() would change the sequence being
                        // enumerated.
                        List<DdeLink> rms = new List<DdeLink>();
                        foreach (DdeLink o in el.Elements<DdeLink>())
                        {
                            if (o.DdeService == d.Service && o.DdeTopic == d.Topic)
                                rms.Add(o);
                        }
                        foreach (DdeLink o in rms)
                        {
                            part.ExternalLink.RemoveChild(o);
                        }
                        if (el.Count() == 0)
                            wbPart.DeletePart(part);
                    }
                }
            }
        }

        /// <summary>
        /// Makes Excel recalculate every formula when it opens the file, since rewritten formulas
        /// still carry their old cached values.
        /// </summary>
        private void CalcRebuild(WorkbookPart wb)
        {
            wb.Workbook.CalculationProperties.ForceFullCalculation = true;
            wb.Workbook.CalculationProperties.FullCalculationOnLoad = true;
        }

        #endregion

    }
}

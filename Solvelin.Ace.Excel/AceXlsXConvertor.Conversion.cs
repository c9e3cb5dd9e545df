using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Solvelin.Ace.Excel
{
    public partial class AceXlsXConvertor
    {
        /// <summary>
        /// Writes a copy of srcFile to destFile whose formulas are Ace formulas. sheetName and
        /// cellReference, when given, limit the work to that sheet and cell; the old links are then
        /// kept, because other cells may still use them. Returns null on success, otherwise an
        /// error text; a failed output file is deleted.
        /// </summary>
        public string ConvertToAce(string srcFile, string destFile, string sheetName, string cellReference)
        {
            if (!Sys.TryCopyFile(srcFile, destFile))
                return $"Failed to copy {srcFile} to {destFile}";
            SpreadsheetDocument doc = null;
            try
            {
                doc = SpreadsheetDocument.Open(destFile, true);
                var wbPart = doc.WorkbookPart ?? throw new Exception("the file holds no workbook");
                var type = LoadAndGetDDE(wbPart, false);
                if (type == ExcelFileType.None)
                    type = CheckRtd(wbPart);
                Lanralin.Logger.WriteInfo("{0} file {1} type {2}", LogPrefix, srcFile, type);
                var m2k = new M2kFormula(true, m_DdeInfoList, type);
                m_Log4Sheet = new Dictionary<string, int[]>();
                int changed = 0;
                foreach (var sheet in wbPart.Workbook.Sheets.Elements<Sheet>())
                {
                    if (sheetName != null && !sheetName.Equals(sheet.Name.Value, StringComparison.CurrentCultureIgnoreCase))
                        continue;
                    var wsPart = wbPart.GetPartById(sheet.Id) as WorksheetPart;
                    var sheetData = wsPart?.Worksheet.GetFirstChild<SheetData>();
                    if (sheetData == null)
                        continue;
                    m_CellsWithM2kFields = new HashSet<string>();
                    // [0] formulas, [1] updated, [2] removed, [3] field cells updated
                    var totalNo = new int[4];
                    m_Log4Sheet[sheet.Name] = totalNo;
                    var cells = cellReference == null ? sheetData.Descendants<Cell>().ToList() : new List<Cell> { GetCell(sheetData, cellReference) };
                    foreach (var cell in cells.Where(c => c != null))
                        ProcessCell(m2k, cell, totalNo);
                    totalNo[3] = UpdayteM2kFieldCell(m2k, sheetData, wbPart);
                    changed += totalNo[1] + totalNo[2] + totalNo[3];
                    Lanralin.Logger.WriteInfo("{0} sheet [{1}]: {2} formulas, {3} updated, {4} removed, {5} field cells updated",
                        LogPrefix, sheet.Name, totalNo[0], totalNo[1], totalNo[2], totalNo[3]);
                }
                if (m_Log4Sheet.Count == 0)
                    throw new Exception($"sheet {sheetName} not found");
                if (sheetName == null && cellReference == null)
                {
                    ClearExternalRef(wbPart);
                    RemoveDeletedExternalRefs(wbPart);
                }
                if (changed > 0)
                {
                    // The chain lists the formula cells of the old file; Excel rebuilds it.
                    if (wbPart.CalculationChainPart != null)
                        wbPart.DeletePart(wbPart.CalculationChainPart);
                    if (wbPart.Workbook.CalculationProperties == null)
                        wbPart.Workbook.CalculationProperties = new CalculationProperties();
                    CalcRebuild(wbPart);
                }
                doc.Close();
                doc = null;
                return null;
            }
            catch (Exception ex)
            {
                doc?.Close();
                DelExistFile(destFile);
                return $"Failed to convert {srcFile}: {ex.Message}";
            }
        }

        /// <summary>
        /// Looks in the formulas of every sheet for RTD calls to "gto" (Trade1) or "terminal".
        /// </summary>
        private ExcelFileType CheckRtd(WorkbookPart wbPart)
        {
            if (wbPart == null)
                return ExcelFileType.None;
            var rtd = new Regex("rtd\\s*\\(\\s*[\"'](gto|terminal)[\"']", RegexOptions.IgnoreCase);
            foreach (var wsPart in wbPart.WorksheetParts)
            {
                foreach (var f in wsPart.Worksheet.Descendants<CellFormula>())
                {
                    var m = rtd.Match(f.Text);
                    if (m.Success)
                        return m.Groups[1].Value.Equals("gto", StringComparison.OrdinalIgnoreCase) ? ExcelFileType.Trade1Rtd : ExcelFileType.TerminalRtd;
                }
            }
            return ExcelFileType.None;
        }

        /// <summary>
        /// Drops the workbook's references to the link parts that ClearExternalRef deleted and
        /// renumbers the [n]! indexes of the formulas that use the links left.
        /// </summary>
        private void RemoveDeletedExternalRefs(WorkbookPart wbPart)
        {
            var refs = wbPart.Workbook.ExternalReferences;
            if (refs == null)
                return;
            var newIndex = new Dictionary<int, int>();
            int n = 0;
            foreach (var r in refs.Elements<ExternalReference>().ToList())
            {
                n++;
                if (wbPart.Parts.Any(p => p.RelationshipId == r.Id))
                    newIndex[n] = newIndex.Count + 1;
                else
                    r.Remove();
            }
            if (newIndex.Count == n)
                return;
            if (newIndex.Count == 0)
                refs.Remove();
            foreach (var wsPart in wbPart.WorksheetParts)
            {
                foreach (var f in wsPart.Worksheet.Descendants<CellFormula>())
                    f.Text = Regex.Replace(f.Text, @"\[(\d+)\]!", m => newIndex.TryGetValue(int.Parse(m.Groups[1].Value), out int k) ? $"[{k}]!" : m.Value);
            }
        }
    }
}

/*
 * Tests the Excel checks and conversion on small workbooks written with the Open XML SDK into a
 * temporary folder that the constructor creates and Dispose removes. MakeWorkbook writes one sheet
 * of four formula cells and, unless told otherwise, two DDE external links. The first test has
 * CheckFile classify a DDE workbook, an RTD-only workbook and a text file. The second runs
 * ConvertToAce from the converter's own folder, then reopens the output to check the rewritten
 * formulas, the removed links and the recalculation flag.
 */
using System;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Mdde2AceWin;
using Solvelin.Ace.Excel;
using Xunit;

namespace Tests
{
    public class ExcelTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so the Guid gives each test a folder of its
        /// own; the "N" format writes the Guid as 32 hex digits with no hyphens.
        /// </summary>
        readonly string m_Dir = Path.Combine(Path.GetTempPath(), "exceltests-" + Guid.NewGuid().ToString("N"));

        public ExcelTests() => Directory.CreateDirectory(m_Dir);

        /// <summary>
        /// The recursive delete removes every file the test wrote, so all documents must be closed
        /// by then.
        /// </summary>
        public void Dispose() => Directory.Delete(m_Dir, true);

        /// <summary>
        /// A workbook with a terminal RTD call in C1 and, with dde, two DDE links, SOLTAVEL|ONL ([1]) and
        /// SOLTAVEL|GLOBAL ([2]), used by A1 and B1.
        /// </summary>
        string MakeWorkbook(string name, bool dde = true)
        {
            string path = Path.Combine(m_Dir, name);
            // Disposing the document saves the package, and the early return for dde false passes
            // through that disposal too, so both kinds of workbook reach the disk.
            using (var doc = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook))
            {
                var wb = doc.AddWorkbookPart();
                wb.Workbook = new Workbook();
                var ws = wb.AddNewPart<WorksheetPart>();
                // A1 and D1 use link [1] and B1 uses link [2]; A1 and B1 carry cached values,
                // which lets the conversion test see that B1 keeps 7 after its formula goes.
                ws.Worksheet = new Worksheet(new SheetData(new Row(
                    new Cell { CellReference = "A1", CellFormula = new CellFormula("[1]!'LAST 1234'"), CellValue = new CellValue("100") },
                    new Cell { CellReference = "B1", CellFormula = new CellFormula("[2]!upds_no1"), CellValue = new CellValue("7") },
                    new Cell { CellReference = "C1", CellFormula = new CellFormula("RTD(\"terminal\",,\"ta.tase.55\",\"bid\")") },
                    new Cell { CellReference = "D1", CellFormula = new CellFormula("([1]!'LAST 1234')-([1]!'LAST 55')") }) { RowIndex = 1 }));
                // A sheet is tied to its worksheet part through the part's relationship id.
                wb.Workbook.Append(new Sheets(new Sheet { Name = "Sheet1", SheetId = 1, Id = wb.GetIdOfPart(ws) }));
                if (!dde)
                    return path;
                // ONL's part and reference are added first, which makes it link [1] and GLOBAL
                // link [2].
                var onl = wb.AddNewPart<ExternalWorkbookPart>();
                onl.ExternalLink = new ExternalLink(new DdeLink { DdeService = "SOLTAVEL", DdeTopic = "ONL" });
                var global = wb.AddNewPart<ExternalWorkbookPart>();
                global.ExternalLink = new ExternalLink(new DdeLink { DdeService = "SOLTAVEL", DdeTopic = "GLOBAL" });
                wb.Workbook.Append(new ExternalReferences(new ExternalReference { Id = wb.GetIdOfPart(onl) }, new ExternalReference { Id = wb.GetIdOfPart(global) }));
            }
            return path;
        }

        [Fact]
        public void CheckFindsDdeAndRtdLinksAndReportsAFileThatIsNoWorkbook()
        {
            var conv = Form1.Create(MakeWorkbook("dde.xlsx"));
            // A null result means CheckFile found no error; the details come back through props.
            Assert.Null(conv.CheckFile(Path.Combine(m_Dir, "dde.xlsx"), out ExcelFileProps props));
            Assert.Equal(ExcelFileType.M2kDde, props.Type);
            Assert.False(props.Macro);
            // With no links, only C1's RTD call is left, and the file is expected to be
            // TerminalRtd.
            string rtd = MakeWorkbook("rtd.xlsx", false);
            Assert.Null(conv.CheckFile(rtd, out props));
            Assert.Equal(ExcelFileType.TerminalRtd, props.Type);

            string text = Path.Combine(m_Dir, "text.xlsm");
            File.WriteAllText(text, "no workbook");
            // The .xlsm file holds plain text, so CheckFile must return an error, yet props still
            // reports Macro.
            Assert.NotNull(Form1.Create(text).CheckFile(text, out props));
            Assert.True(props.Macro);
            // Only the test's own file may match "text*", so the failed check must leave no other
            // file beside it.
            Assert.Equal(new[] { text }, Directory.GetFiles(m_Dir, "text*"));
        }

        [Fact]
        public void ConvertWritesAceFormulasAndDropsTheDdeLinks()
        {
            string src = MakeWorkbook("dde.xlsx"), dest = Path.Combine(m_Dir, "out.xlsx");
            // CurrentDirectory is process-wide, so it is restored in finally even when the
            // conversion throws.
            string cwd = Environment.CurrentDirectory;
            // M2kFormula reads its field maps from the working folder, where the program runs.
            Environment.CurrentDirectory = Path.GetDirectoryName(typeof(AceXlsXConvertor).Assembly.Location);
            try
            {
                Assert.Null(Form1.Create(src).ConvertToAce(src, dest, null, null));
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
            }
            using (var doc = SpreadsheetDocument.Open(dest, false))
            {
                var wb = doc.WorkbookPart;
                // Cells are keyed by reference; ToDictionary throws on a repeated reference, so
                // the output must keep one cell per address.
                var cells = wb.WorksheetParts.Single().Worksheet.Descendants<Cell>().ToDictionary(c => c.CellReference.Value);
                Assert.Equal("ACE(1234,\"last\")", cells["A1"].CellFormula.Text);
                // The link to the GLOBAL topic is dropped: the formula goes, the value stays.
                Assert.Null(cells["B1"].CellFormula);
                Assert.Equal("7", cells["B1"].CellValue.Text);
                Assert.Equal("ACE(55,\"bid\")", cells["C1"].CellFormula.Text);
                // Brackets around the whole formula go; these two pairs each hold one link and stay.
                Assert.Equal("(ACE(1234,\"last\"))-(ACE(55,\"last\"))", cells["D1"].CellFormula.Text);
                Assert.Null(wb.Workbook.ExternalReferences);
                Assert.Empty(wb.ExternalWorkbookParts);
                // The converted workbook asks for a full recalculation on load, so the new ACE
                // formulas are computed when it is opened.
                Assert.True(wb.Workbook.CalculationProperties.FullCalculationOnLoad.Value);
            }
        }
    }
}

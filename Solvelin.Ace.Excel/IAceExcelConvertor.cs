/*
 * Declares the kinds of Excel source a file can be classified as, and the contract for checking a
 * file and converting a sheet to a new file.
 */
namespace Solvelin.Ace.Excel
{
    public enum ExcelFileType
    {
        None = 0,
        M2kDde = 1,
        Trade1Dde = 2,
        Trade1Rtd = 3,
        TerminalRtd = 4,
    }
    public interface IAceExcelConvertor
    {
        bool Is2007 { get; }
        string CheckFile(string fileName, out ExcelFileProps props);

        //retunrs the file name 
        string ConvertToAce(string srcFile, string destFie, string sheetName, string cellReference);
        void Clear();
    }
}

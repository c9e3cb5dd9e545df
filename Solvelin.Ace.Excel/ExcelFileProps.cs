/*
 * Result of CheckFile: detected link type and whether macros were found.
 */
namespace Solvelin.Ace.Excel
{
    public class ExcelFileProps
    {
        public ExcelFileType Type;
        public bool Macro;
    }
}

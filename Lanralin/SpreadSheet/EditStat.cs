namespace Lanralin.SpreadSheet
{
    /// <summary>
    /// Edit status of the sheets.
    /// </summary>
    public enum EditStat
    {
        /// <summary>
        /// Zero is the default, so a workbook whose status was never set reads as calc read-only.
        /// </summary>
        CalcReadOnly = 0,
        BeforeEdit = 1,
        AfterEdit = 2,
        AfterSaveAndLoad = 3
    }
}

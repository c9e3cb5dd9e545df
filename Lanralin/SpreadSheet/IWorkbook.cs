using System;

namespace Lanralin.SpreadSheet
{
    /// <summary>
    /// A wrapper for the Spread.
    /// </summary>
    public interface IWorkbook : IDisposable
    {
        /// <summary>
        /// Get/set the loaded file.
        /// </summary>
        string LoadedFileName { get; set;}

        /// <summary>
        /// Get sheets of the Workbook.
        /// </summary>
        IWorksheet[] Sheets { get; }

        /// <summary>
        /// Get true if cell changed
        /// </summary>
        bool CellChanged { get; }

        /// <summary>
        /// Load an ACE sheet file to book.
        /// </summary>
        /// <param name="fileName">The full path of the book.</param>
        /// <returns> True if loaded successfully.</returns>
        bool LoadFromFile(string fileName);

        /// <summary>
        /// Returns true if the file is in sys path.
        /// </summary>
		bool IsSysFile { get; }

		/// <summary>
		/// Accessor to ACE active sheet data.
		/// We need this to carry soem optimization during calc
		/// </summary>
		IWorksheet ActiveSheetData { get; }
		/// <summary>
		/// Edit status of Sheets.
		/// </summary>
		EditStat EditStat { get; set;}
    }
}

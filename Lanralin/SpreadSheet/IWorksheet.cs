using System;
using System.Collections.Generic;
using FarPoint.Win.Spread.Model;

namespace Lanralin.SpreadSheet
{
    /// <summary>
    /// A wrapper for the Spread worksheet
    /// </summary>
    public interface IWorksheet : IDisposable
    {
        /// <summary>
        /// Number of rows that has value or formula
        /// </summary>
        int NonEmptyRowCount { get; }

        /// <summary>
        /// Number of columns that has value or formula
        /// </summary>
        int NonEmptyColumnCount { get; }
  
        /// <summary>
        /// Get value from sheet cell
        /// </summary>
        /// <param name="cellLocation">The location of the cell.</param>
        /// <returns>the value in cell or null if not found</returns>
        object GetCellValue(CellLocation cellLocation);

        /// <summary>
        /// Get value from sheet cell
        /// </summary>
        /// <param name="Row">The cell's row.</param>
        /// <param name="Column">The cell's column.</param>
        /// <returns>the value in the cell. Input is the row and column</returns>
        object GetCellValue(int Row,int Column);

        /// <summary>
        /// Get formula from sheet cell
        /// </summary>
        /// <param name="cellLocation">The location of the cell.</param>
        /// <returns>the formula in the cell.</returns>
        string GetCellFormula(CellLocation cellLocation);
		
        /// <summary>
        /// Get formula from sheet cell
        /// </summary>
        /// <param name="Row">The cell's row.</param>
        /// <param name="Column">The cell's column.</param>
        /// <returns>the formula in the cell. Input is the row and column</returns>
        string GetCellFormula(int Row,int Column);
		
        /// <summary>
        /// Set a value in worksheet cell
        /// </summary>
        /// <param name="cellLocation">The location of the cell.</param>
        /// <param name="val">value to set.</param>
        void SetCellValue(CellLocation cellLocation, object val);

        /// <summary>
        /// Set a value in a sheet cell
        /// </summary>
        /// <param name="Row">The cell's row.</param>
        /// <param name="Column">The cell's column.</param>
        /// <param name="val"> 
        /// Value to set. Input is the row and column
        /// </param>
        void SetCellValue(int Row,int Column,object val);
		
        /// <summary>
        /// Set a formula in a sheet cell
        /// </summary>
        /// <param name="cellLocation">The location of the cell.</param>
        /// <param name="formula">The formula to be calculated.</param>
        void SetCellFormula(CellLocation cellLocation, string formula);

        /// <summary>
        /// Set a formula in a sheet cell
        /// </summary>
        /// <param name="Row">The cell's row.</param>
        /// <param name="Column">The cell's column.</param>
        /// <param name="formula">The formula to be calculated. </param>
        void SetCellFormula(int Row,int Column,string formula);

        /// <summary>
        /// Allow Oss to recalculate the sheet.
        /// </summary>
		void Recalculate();

        /// <summary>
        /// Allow Oss to recalculate the full sheet.
        /// </summary>
        void RecalculateAll();

        ///<summary>
        /// Add user functions to sheet context.
        /// </summary>
        /// <param name="func"> new function</param>
        void AddCustomFunction(AceCustomFuncBase func);

        /// <summary>
        /// Search all function occurance.
        /// NOTE: Call before any a call to AddCustomFunction 
        /// which changes row and col count.
        /// </summary>
        /// <param name="funcName"> function name</param>
        /// <returns> list of cells that hold it </returns>
        List<CellLocation> SearchForFunctions(string funcName);
    }
}

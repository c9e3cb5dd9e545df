using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using FensaVio;
using FarPoint.Win.Spread.Model;
using FarPoint.Win.Spread;


namespace Lanralin.SpreadSheet
{
    public class Worksheet : IWorksheet
    {
        /// <summary>
        /// The Spread actual sheet data model.
        /// </summary>
        private DefaultSheetDataModel m_SheetData;
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="sheetDataModel"> The data model of the sheet.</param>
        public Worksheet(ISheetDataModel sheetDataModel)
        {
            // A model that is not a DefaultSheetDataModel leaves the field null, and every later
            // call on this sheet then throws.
            m_SheetData = sheetDataModel as DefaultSheetDataModel;
        }
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="sheetDataModel"> The data model of the sheet.</param>
        public Worksheet(DefaultSheetDataModel sheetDataModel)
        {
            m_SheetData = sheetDataModel;
        }

        /// <summary>
        /// Get the data model of the actual sheet.
        /// </summary>
        public DefaultSheetDataModel DataModel
        {
            get
            {
                return m_SheetData;
            }
        }

        /// <summary>
        /// Number of rows that has value or formula
        /// </summary>
        public int NonEmptyRowCount
        {
            get { return m_SheetData.NonEmptyRowCount; }
        }
        /// <summary>
        /// Number of columns that has value or formula
        /// </summary>
        public int NonEmptyColumnCount
        {
            get { return m_SheetData.NonEmptyColumnCount; }
        }
        /// <summary>
        /// Add functions to the sheet.
        /// </summary>
        /// <param name="func"></param>
        public void AddCustomFunction(AceCustomFuncBase func)
        {
            m_SheetData.AddCustomFunction(func);
        }
        /// <summary>
        /// Get value from sheet cell.
        /// </summary>
        /// <param name="cellLocation">The location of the cell.</param>
        /// <returns>The value in the cell.</returns>
        public object GetCellValue(CellLocation cellLocation)
        {
            return m_SheetData.GetValue(cellLocation.Row, cellLocation.Column);
        }
        /// <summary>
        /// Get value from sheet cell.
        /// </summary>
        /// <param name="row">The value's row.</param>
        /// <param name="column">The value's column.</param>
        /// <returns>The value in the cell.</returns>
        public object GetCellValue(int row, int column)
        {
            return m_SheetData.GetValue(row, column);
        }
        /// <summary>
        /// Get formula from sheet cell
        /// </summary>
        /// <param name="cellLocation">The location of the cell.</param>
        /// <returns>the formula in the cell.</returns>
        public string GetCellFormula(CellLocation cellLocation)
        {
            return m_SheetData.GetFormula(cellLocation.Row, cellLocation.Column);
        }
        /// <summary>
        /// Get formula from sheet cell
        /// </summary>
        /// <param name="Row">The cell's row.</param>
        /// <param name="Column">The cell's column.</param>
        /// <returns>the formula in the cell. Input is the row and column</returns>
        public string GetCellFormula(int row, int column)
        {
            return m_SheetData.GetFormula(row, column);
        }
        /// <summary>
        /// Set a value in a sheet cell.
        /// </summary>
        /// <param name="cellLocation">The location of the cell.</param>
        /// <param name="val">value to set.</param>
        public void SetCellValue(CellLocation cellLocation, object val)
        {
            m_SheetData.SetValue(cellLocation.Row, cellLocation.Column, val);
        }
        /// <summary>
        /// Set a value in a sheet cell.
        /// </summary>
        /// <param name="Row">The cell's row.</param>
        /// <param name="Column">The cell's column.</param>
        /// <param name="val"> Value to set</param>
        public void SetCellValue(int row, int column, object val)
        {
            m_SheetData.SetValue(row, column, val);
        }
        /// <summary>
        /// Set a formula in a sheet cell.
        /// </summary>
        /// <param name="cellLocation">The location of the cell.</param>
        /// <param name="formula">The formula to be calculated.</param>
        public void SetCellFormula(CellLocation cellLocation, string formula)
        {
            m_SheetData.SetFormula(cellLocation.Row, cellLocation.Column, formula);
        }
        /// <summary>
        /// Set a formula in a sheet cell.
        /// </summary>
        /// <param name="Row">The cell's row.</param>
        /// <param name="Column">The cell's column.</param>
        /// <param name="formula">The formula to be calculated. </param>
        public void SetCellFormula(int row, int column, string formula)
        {
            m_SheetData.SetFormula(row, column, formula);
        }
        /// <summary>
        /// Recalculate the whole sheet.
        /// </summary>
        public void RecalculateAll()
        {
            m_SheetData.RecalculateAll();
        }
        /// <summary>
        /// Recalculate the sheet.
        /// </summary>
		public void Recalculate()
		{
			m_SheetData.Recalculate();
		}

        /// <summary>
        /// Searach for functions in cells of sheetDataModel.
        /// </summary>
        /// <param name="funcName"> function name to compare</param>
        public List<CellLocation> SearchForFunctions(string funcName) 
        {
            // Returns null, not an empty list, when no cell matches, so callers must check for
            // null.
            List<CellLocation> retVal = null;

            // The name is used as a regex pattern and matched anywhere in the formula text, so a
            // name is also found inside longer names and string literals. Example: ALERT matches a
            // formula that calls NEWALERT.
            Regex regex = new Regex(funcName, RegexOptions.IgnoreCase);
            // The engine's next non-empty scan takes the previous index and returns -1 at the end,
            // so -1 starts the scan at the first row.
            int i = -1;
            while ((i = m_SheetData.NextNonEmptyRow(i)) != -1)
            {
                int j  = -1;
                while ((j = m_SheetData.NextNonEmptyColumnInRow(i, j)) != -1)
                {
                    string formula = m_SheetData.GetFormula(i, j);
                    if (!string.IsNullOrEmpty(formula))
                    {
                        if (regex.IsMatch(formula))
                        {
                            if (retVal == null) retVal = new List<CellLocation>();

                            retVal.Add(new CellLocation(i, j));
                        }
                    }
                }
            }
            return retVal;
            
        }
        /// <summary>
        /// Dispose the sheet.
        /// </summary>
        public void Dispose()
        {
        }

        #region statics

        /// <summary>
        /// Transform a column index into ExecellColumnName
        /// </summary>
        /// <param name="columnNumber">The column Index</param>
        /// <returns></returns>
        static public string GetExcelColumnName(int columnNumber)
        {
            int dividend = columnNumber;
            string columnName = String.Empty;
            // Zero or a negative number gives an empty name.
            while (dividend > 0)
            {
                // Columns are 1-based with no zero digit, so one is subtracted before each step.
                // Example: 28 gives modulo 1 and B, then (28-1)/26 = 1 gives A, so AB.
                int modulo = (dividend - 1) % 26;
                columnName = System.Convert.ToChar(65 + modulo).ToString() + columnName;
                dividend = (dividend - modulo) / 26;
            }
            return columnName;
        }

        /// <summary>
        /// Escape a string for uses as parameter to Ace functions.
        /// Mainly it will double all quote symbols into string.
        /// (For allow storage per SpreadSheets format)
        /// null strings allowed
        /// </summary>
        /// <param name="paramString">The parameter That the callre wants translate.</param>
        public static string EscapeFunctionParam(string paramString)
        {
            if (string.IsNullOrEmpty(paramString))
            {
                // Null and empty input both return an empty string, never null.
                return string.Empty;
            }
            // Now replace all single double quote with two double quotes
            return paramString.Replace("\"", "\"\"");
        }


        #endregion
    }
}

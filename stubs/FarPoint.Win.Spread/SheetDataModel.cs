// Stand-in for FarPoint Spread's sheet model (FarPoint.Win.Spread.dll), which no package registry
// serves. Own code written from the project's callers: a sheet that holds cell values and formulas,
// evaluates the formulas with the calc engine stand-in (FarPoint.CalcEngine) and the functions
// registered on it, and reads and writes its cells as XML (FarPoint.Win.Serializer).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using FarPoint.CalcEngine;
using FarPoint.Win.Spread.Model;

namespace FarPoint.Win.Spread.Model
{
    /// <summary>Cell access of a sheet, by zero-based row and column.</summary>
    public interface ISheetDataModel
    {
        object GetValue(int row, int column);
        void SetValue(int row, int column, object value);
        string GetFormula(int row, int column);
        void SetFormula(int row, int column, string formula);
    }

    /// <summary>
    /// The cells of a sheet. A formula cell's value is what its last calculation gave; every
    /// calculation evaluates all formulas, a referenced formula cell before the cell that reads it (a
    /// circular reference reads the value of the previous calculation). With AutoCalculation on, a
    /// change of a cell calculates the sheet.
    /// </summary>
    public class DefaultSheetDataModel : ISheetDataModel
    {
        private sealed class Cell
        {
            public object Value;
            public string Formula;
            public Formula Parsed;
            public int Pass;
            public bool Computing;
        }

        private readonly SortedDictionary<int, SortedDictionary<int, Cell>> m_Rows = new SortedDictionary<int, SortedDictionary<int, Cell>>();
        private readonly Dictionary<string, FunctionInfo> m_Functions = new Dictionary<string, FunctionInfo>(StringComparer.OrdinalIgnoreCase);
        private int m_Pass;

        public DefaultSheetDataModel()
        {
            AutoCalculation = true;
        }

        public bool AutoCalculation { get; set; }

        /// <summary>One more than the last row holding a value or a formula.</summary>
        public int NonEmptyRowCount
        {
            get { return m_Rows.Count == 0 ? 0 : m_Rows.Keys.Last() + 1; }
        }

        /// <summary>One more than the last column holding a value or a formula.</summary>
        public int NonEmptyColumnCount
        {
            get { return m_Rows.Count == 0 ? 0 : m_Rows.Values.Max(r => r.Keys.Last()) + 1; }
        }

        /// <summary>Formulas of this sheet can call the function by its name (any case).</summary>
        public void AddCustomFunction(FunctionInfo function)
        {
            m_Functions[function.Name] = function;
        }

        public object GetValue(int row, int column)
        {
            Cell cell = Find(row, column);
            return cell == null ? null : cell.Value;
        }

        /// <summary>Sets a value; the cell's formula, if any, is dropped.</summary>
        public void SetValue(int row, int column, object value)
        {
            Cell cell = GetOrAdd(row, column);
            cell.Value = value;
            cell.Formula = null;
            cell.Parsed = null;
            Changed(row, column, cell);
        }

        public string GetFormula(int row, int column)
        {
            Cell cell = Find(row, column);
            return cell == null ? null : cell.Formula;
        }

        /// <summary>A formula that does not parse gives the cell #NAME?; null or "" clears the cell.</summary>
        public void SetFormula(int row, int column, string formula)
        {
            Cell cell = GetOrAdd(row, column);
            cell.Formula = string.IsNullOrEmpty(formula) ? null : formula;
            cell.Value = null;
            Parse(cell);
            Changed(row, column, cell);
        }

        /// <summary>Parses the formulas read by the serializer; calculates the sheet when asked.</summary>
        public void LoadFormulas(bool calculate)
        {
            foreach (var cell in m_Rows.Values.SelectMany(r => r.Values))
            {
                if (cell.Formula != null && cell.Parsed == null)
                    Parse(cell);
            }
            if (calculate)
                RecalculateAll();
        }

        /// <summary>The next row after the given one (-1 starts) that holds a cell, or -1.</summary>
        public int NextNonEmptyRow(int row)
        {
            foreach (int r in m_Rows.Keys)
            {
                if (r > row)
                    return r;
            }
            return -1;
        }

        /// <summary>The next column after the given one (-1 starts) that holds a cell in the row, or -1.</summary>
        public int NextNonEmptyColumnInRow(int row, int column)
        {
            SortedDictionary<int, Cell> cells;
            if (m_Rows.TryGetValue(row, out cells))
            {
                foreach (int c in cells.Keys)
                {
                    if (c > column)
                        return c;
                }
            }
            return -1;
        }

        /// <summary>Calculates every formula (there is no dependency tracking to narrow it down).</summary>
        public void Recalculate()
        {
            RecalculateAll();
        }

        public void RecalculateAll()
        {
            m_Pass++;
            foreach (var row in m_Rows.ToList())
            {
                foreach (var cell in row.Value.ToList())
                {
                    if (cell.Value.Formula != null)
                        Compute(row.Key, cell.Key, cell.Value);
                }
            }
        }

        private Cell Find(int row, int column)
        {
            SortedDictionary<int, Cell> cells;
            Cell cell;
            if (m_Rows.TryGetValue(row, out cells) && cells.TryGetValue(column, out cell))
                return cell;
            return null;
        }

        private Cell GetOrAdd(int row, int column)
        {
            if (row < 0 || column < 0)
                throw new ArgumentOutOfRangeException(row < 0 ? "row" : "column");
            SortedDictionary<int, Cell> cells;
            if (!m_Rows.TryGetValue(row, out cells))
                m_Rows[row] = cells = new SortedDictionary<int, Cell>();
            Cell cell;
            if (!cells.TryGetValue(column, out cell))
                cells[column] = cell = new Cell();
            return cell;
        }

        private void Changed(int row, int column, Cell cell)
        {
            if (cell.Value == null && cell.Formula == null)
            {
                m_Rows[row].Remove(column);
                if (m_Rows[row].Count == 0)
                    m_Rows.Remove(row);
            }
            if (AutoCalculation)
                RecalculateAll();
        }

        private static void Parse(Cell cell)
        {
            cell.Parsed = null;
            if (cell.Formula == null)
                return;
            try
            {
                cell.Parsed = Formula.Parse(cell.Formula);
            }
            catch (FormatException)
            {
                cell.Value = CalcError.Name;
            }
        }

        private object Compute(int row, int column, Cell cell)
        {
            if (cell.Pass == m_Pass || cell.Computing)
                return cell.Value;
            if (cell.Parsed != null)
            {
                cell.Computing = true;
                try
                {
                    cell.Value = cell.Parsed.Evaluate(new CalcReference(row, column), CellValue, FindFunction);
                }
                finally
                {
                    cell.Computing = false;
                }
            }
            cell.Pass = m_Pass;
            return cell.Value;
        }

        private object CellValue(int row, int column)
        {
            Cell cell = Find(row, column);
            if (cell == null)
                return null;
            return cell.Formula != null ? Compute(row, column, cell) : cell.Value;
        }

        private FunctionInfo FindFunction(string name)
        {
            FunctionInfo f;
            return m_Functions.TryGetValue(name, out f) ? f : null;
        }

        #region XML

        /// <summary>
        /// Writes &lt;name&gt; with one &lt;Cell Row= Column=&gt; per cell: a formula cell holds its
        /// Formula attribute, a value cell its value as text with its Type (Double, Boolean,
        /// DateTime, String).
        /// </summary>
        internal void WriteXml(string name, XmlWriter writer)
        {
            writer.WriteStartElement(name);
            foreach (var row in m_Rows)
            {
                foreach (var c in row.Value)
                {
                    writer.WriteStartElement("Cell");
                    writer.WriteAttributeString("Row", row.Key.ToString(CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("Column", c.Key.ToString(CultureInfo.InvariantCulture));
                    if (c.Value.Formula != null)
                    {
                        writer.WriteAttributeString("Formula", c.Value.Formula);
                    }
                    else
                    {
                        object v = c.Value.Value;
                        writer.WriteAttributeString("Type", v is double || v is bool || v is DateTime ? v.GetType().Name : "String");
                        writer.WriteString(v is DateTime ? ((DateTime)v).ToString("o") : Convert.ToString(v, CultureInfo.InvariantCulture));
                    }
                    writer.WriteEndElement();
                }
            }
            writer.WriteEndElement();
        }

        /// <summary>Reads what WriteXml wrote; formulas wait for LoadFormulas.</summary>
        internal static DefaultSheetDataModel ReadXml(XmlReader reader)
        {
            var model = new DefaultSheetDataModel();
            reader.MoveToContent();
            var element = (XElement)XNode.ReadFrom(reader);
            foreach (XElement c in element.Elements("Cell"))
            {
                Cell cell = model.GetOrAdd((int)c.Attribute("Row"), (int)c.Attribute("Column"));
                cell.Formula = (string)c.Attribute("Formula");
                if (cell.Formula != null)
                    continue;
                switch ((string)c.Attribute("Type"))
                {
                    case "Double": cell.Value = double.Parse(c.Value, CultureInfo.InvariantCulture); break;
                    case "Boolean": cell.Value = bool.Parse(c.Value); break;
                    case "DateTime": cell.Value = DateTime.Parse(c.Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind); break;
                    default: cell.Value = c.Value; break;
                }
            }
            return model;
        }

        #endregion
    }

    /// <summary>A cell or range given in A1 notation; Row and Column are its zero-based first cell.</summary>
    public sealed class CellRange
    {
        private static readonly Regex A1 = new Regex(@"^\$?([A-Za-z]{1,3})\$?([0-9]+)(:\$?[A-Za-z]{1,3}\$?[0-9]+)?$");

        public CellRange(int row, int column)
        {
            Row = row;
            Column = column;
        }

        public int Row { get; private set; }
        public int Column { get; private set; }

        public static bool TryParse(string text, out CellRange range)
        {
            range = null;
            Match m = A1.Match(text ?? "");
            int row;
            if (!m.Success || !int.TryParse(m.Groups[2].Value, out row) || row < 1)
                return false;
            int column = 0;
            foreach (char c in m.Groups[1].Value.ToUpperInvariant())
                column = column * 26 + (c - 'A' + 1);
            range = new CellRange(row - 1, column - 1);
            return true;
        }
    }

    /// <summary>Thrown for a cell reference that does not parse.</summary>
    public class ParseException : Exception
    {
        public ParseException() : base("Cannot parse the cell reference")
        {
        }
    }
}

namespace FarPoint.Win
{
    /// <summary>Writes and reads sheet models as XML elements.</summary>
    public static class Serializer
    {
        public static bool SerializeData(object data, string elementName, XmlWriter writer)
        {
            var model = data as DefaultSheetDataModel;
            if (model == null)
                return false;
            model.WriteXml(elementName, writer);
            return true;
        }

        /// <summary>The reader stands on the model's element.</summary>
        public static object CreateObjectInstanceAndDeserialize(XmlReader reader, Type type)
        {
            if (!typeof(DefaultSheetDataModel).IsAssignableFrom(type))
                throw new NotSupportedException("Cannot deserialize " + type);
            return DefaultSheetDataModel.ReadXml(reader);
        }
    }
}

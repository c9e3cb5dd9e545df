/*
 * Holds a zero-based row and column pair and converts it to and from spreadsheet cell labels.
 * GetLabel writes the one-based "R{row}C{column}" form. TryParse reads that form first and falls
 * back to the Spread CellRange parser, and Parse throws where TryParse fails.
 */
using System;
using System.Text.RegularExpressions;
using Lanralin.Core;
using FarPoint.Win.Spread.Model;

namespace Lanralin.SpreadSheet
{
    public struct CellLocation
    {
        /// <summary>
        /// Marks a failed parse; Parse also rejects a result equal to it.
        /// </summary>
        public static readonly CellLocation None = new CellLocation(-1, -1);

        public int Row;
        public int Column;

        public CellLocation(int row, int column)
        {
            Row = row;
            Column = column;
        }

        public string GetLabel()
        {
            // Adds one to each index, so row 0, column 2 gives "R1C3".
            return string.Format("R{0}C{1}", Row + 1, Column + 1);
        }

        public static bool TryParse(string cellLabel, out CellLocation cl)
        {
            Match m;

            m = Regex.Match(cellLabel, @"^R(\d+)C(\d+)$");

            if (m.Success)
            {
                int  r;
                int  c;

                // Parsed as int; a number too large for int returns false. "R0C1" yields row -1.
                if (!int.TryParse(m.Groups[1].Value, out r) || !int.TryParse(m.Groups[2].Value, out c))
                {
                    cl = CellLocation.None;

                    return false;
                }

                // Labels are one-based, so "R3C2" becomes row 2, column 1.
                r -= 1;
                c -= 1;

                cl = new CellLocation(r, c);

                return true;
            }


            // Any label that does not match the R/C pattern goes to the Spread CellRange parser.
            if (!FarPoint.Win.Spread.Model.CellRange.TryParse(cellLabel, out var cr))
            {
                cl = CellLocation.None;

                return false;
            }

            // Cellrange#Row,Column Resolved 0 base

            cl = new CellLocation(cr.Row, cr.Column);

            return true;
        }

        public static CellLocation Parse(string cellLabel)
        {
            CellLocation cl;

            if (!TryParse(cellLabel, out cl) || cl.Equals(CellLocation.None))
                throw new FarPoint.Win.Spread.Model.ParseException();

            return cl;
        }
    }
}

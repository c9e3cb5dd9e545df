/*
 * Keeps a sparse per-client copy of cell values for one Cluster, as row to column to RTCell in
 * nested concurrent dictionaries. Callers can compare an incoming cell with the one last recorded
 * (Equals), record it (Set), read it back (Get, null when absent) and drop a rectangular region
 * (ClearData). The four bounds and LastAccess are public fields that this class only initializes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Lanralin.Core
{
    internal class ClusterClientData
    {
        private Cluster m_Cluster;
        /// <summary>
        /// All four bounds start at -1 and are never changed by this class.
        /// </summary>
        public int Rowstart = -1;
        public int RowEnd = -1;
        public int ColumnStart = -1;
        public int ColumnEnd = -1;
        public DateTime LastAccess;
        private ConcurrentDictionary<int, ConcurrentDictionary<int, RTCell>> m_Values = new ConcurrentDictionary<int, ConcurrentDictionary<int, RTCell>>();

        public ClusterClientData(Cluster c)
        {
            m_Cluster = c;
            LastAccess = DateTime.Now;
        }

        internal Cluster Cluster
        {
            get
            {
                return m_Cluster;
            }
        }

        /// <summary>
        /// A position with no stored cell yields false, so a first-seen cell always counts as
        /// different; otherwise only Value and Stance are compared.
        /// </summary>
        public bool Equals(int row, int col, RTCell cell)
        {
            ConcurrentDictionary<int, RTCell> rows;
            if (!m_Values.TryGetValue(row, out rows))
                return false;
            RTCell r;
            if (!rows.TryGetValue(col, out r))
                return false;
            if (r.Value != cell.Value || r.Stance != cell.Stance)
                return false;
            return true;
        }

        public void Set(int row, int col, RTCell cell)
        {
            ConcurrentDictionary<int, RTCell> rows;
            if (!m_Values.TryGetValue(row, out rows))
            {
                rows = new ConcurrentDictionary<int, RTCell>();
            }
            rows[col] = cell;
            // Writing the row back stores a newly created inner dictionary; for an existing row it
            // reassigns the same instance.
            m_Values[row] = rows;
        }

        internal RTCell Get(int row, int col)
        {
            ConcurrentDictionary<int, RTCell> rows;
            if (!m_Values.TryGetValue(row, out rows))
                return null;
            RTCell r;
            if (!rows.TryGetValue(col, out r))
                return null;
            return r;
        }

        public void ClearData(int row0, int row1, int col0, int col1)
        {
            List<int> rowsToClean = new List<int>();
            foreach (int row in m_Values.Keys)
            {
                // An upper bound of -1 means no limit: row0=5, row1=-1 clears rows 5 and above,
                // while the lower bounds always apply.
                if (row >= row0 && (row1 == -1 || row <= row1))
                {
                    List<int> colsToClean = new List<int>();
                    foreach (int col in m_Values[row].Keys)
                    {
                        if (col >= col0 && (col1 == -1 || col <= col1))
                        {
                            colsToClean.Add(col);
                        }
                    }
                    foreach (var col in colsToClean)
                    {
                        RTCell rr;
                        m_Values[row].TryRemove(col, out rr);
                    }
                    // Rows left with no columns are removed after the scan, so the outer map keeps
                    // no empty rows.
                    if (m_Values[row].Count == 0)
                        rowsToClean.Add(row);
                }
            }
            foreach (var row in rowsToClean)
            {
                ConcurrentDictionary<int, RTCell> r;
                m_Values.TryRemove(row, out r);
            }
        }
    }
}

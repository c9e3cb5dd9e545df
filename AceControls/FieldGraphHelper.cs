/*
 * Keeps the points of an X/Y/Y2 field graph. Rows from cluster updates are loaded into a raw item
 * list, and DoFilterValues copies them into a sorted filtered list. That pass applies the NaN/zero
 * filter mode and an optional log10 X axis, and it tracks the X and Y ranges. The raw list object
 * is also the lock for the filtered list and the counters, so readers such as GetItemInfoList and
 * GetIndexInfo see a consistent filtered state. The helper owns a client cluster made in its
 * constructor and registered through the Cluster setter; that cluster's updates are only forwarded
 * to an IFieldGraphHelperUser, and points change only through SetUpdates, ClearUpdates or a filter
 * setting. Static helpers pick rounded axis limits, a number format for a value range and an image
 * file name.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Lanralin;
using Lanralin.Core;
using Lanralin.CoreClient;

namespace Solvelin.Ace.UI
{
    /// <summary>Told the updates of a field graph helper's inner cluster.</summary>
    public interface IFieldGraphHelperUser
    {
        /// <summary>
        /// Receives each update that reaches the helper, unchanged; the helper does not load these
        /// into its points by itself.
        /// </summary>
        void OnInnerHelperClusterUpdate(Lanralin.CoreClient.ClusterUpdates updates);
    }

    /// <summary>
    /// Acts as the cluster user of its own inner cluster; every point, range and counter it exposes
    /// is rebuilt from m_ItemInfoList.
    /// </summary>
    public class FieldGraphHelper : IClusterUser
    {
        /// <summary>
        /// Lower and upper axis limits, as produced by GetGraphLimits.
        /// </summary>
        public struct GraphLimit
        {
            public double MinValue, MaxValue;
            public GraphLimit(double min, double max)
            {
                MinValue = min;
                MaxValue = max;
            }
        }

        /// <summary>
        /// Receiver of forwarded updates; when null, OnClusterUpdate drops them.
        /// </summary>
        private IFieldGraphHelperUser m_InnerClusterUser;
        private ClientCluster m_InnerCluster;
        /// <summary>
        /// Raw rows, where cluster row n is stored at index n - 1; this object is also the lock
        /// guarding FilteredList, the range fields and m_NaNOrZeroCount.
        /// </summary>
        private FieldGraphItemList m_ItemInfoList = new FieldGraphItemList();
        private FieldInfo m_AxisXField;
        /// <summary>
        /// Taken from the core client's field info when the axis field is set; the public getters
        /// fall back to a default when this is null.
        /// </summary>
        private Formatter m_AxisXFormatter;
        private FieldInfo m_AxisYField;
        private Formatter m_AxisYFormatter;
        private FieldInfo m_AxisY2Field;
        private Formatter m_AxisY2Formatter;
        /// <summary>
        /// Ranges from the last filter pass; NaN means no point was kept. The Y range also covers
        /// Y2 values.
        /// </summary>
        private double m_MinX = double.NaN;
        private double m_MaxX = double.NaN;
        private double m_MinY = double.NaN;
        private double m_MaxY = double.NaN;
        /// <summary>
        /// Raw points whose X or Y is NaN or zero, counted before filtering, so points the filter
        /// drops are included.
        /// </summary>
        private int m_NaNOrZeroCount;
        private bool m_AxisXLogarithmicDisplay;
        private FieldsGraphControl.PointDataFilter m_DataFilter = FieldsGraphControl.PointDataFilter.NullIsZero;
        /// <summary>
        /// Threshold-to-format table shared by all instances, filled once by InitNumToFmt and read
        /// by GetRecommendedFormat.
        /// </summary>
        private static Dictionary<double, String> m_NumToFmt = new Dictionary<double, String>();

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="client"></param>
        /// <param name="user"></param>
        public FieldGraphHelper(ICoreClient client, IFieldGraphHelperUser user)
        {
            // Created before any filtering so that readers never see a null filtered list.
            FilteredList = new FieldGraphItemList();
            CoreClient = client;
            m_InnerClusterUser = user; // pass for updates
            // Assigned through the Cluster setter, which needs CoreClient for its lock and
            // registers the new cluster only if its Owner is this helper.
            Cluster = CoreClient.CreateCluster("", this);
        }

        /// <summary>
        /// אובייקט הליבה
        /// </summary>
        public ICoreClient CoreClient { get; private set; }

        /// <summary>
        /// מחזיק את השדה המוגדר לציר ה-X
        /// </summary>
        public FieldInfo AxisXField
        {
            get
            {
                return m_AxisXField;
            }
            set
            {
                if (m_AxisXField == value)
                {
                    return;
                }
                m_AxisXField = value;
                // The formatter comes from the core client's info for the same symbol, not from
                // the assigned field object.
                m_AxisXFormatter = CoreClient.GetFieldInfo(m_AxisXField.Symbol).Formatter;
            }
        }

        /// <summary>
        /// מחזיק את שם הכותרת של ציר ה-X
        /// </summary>
        public String AxisXCaption
        {
            get
            {
                // Falls back to the symbol when there is no header; each '|' in the header becomes
                // a space, e.g. 'Strike|Price' reads 'Strike Price'. The Y and Y2 captions follow
                // the same rule.
                if (String.IsNullOrEmpty(AxisXField.Header))
                {
                    return AxisXField.Symbol;
                }
                return AxisXField.Header.Replace("|", " ");
            }
        }

        /// <summary>
        /// מחזיק את הפורמטר של ציר ה-X
        /// </summary>
        public Formatter AxisXFormatter
        {
            get
            {
                // Created on first use with the '0.##' pattern when no field formatter is known,
                // and then kept.
                if (m_AxisXFormatter == null)
                {
                    m_AxisXFormatter = new Formatter("0.##");
                }
                return m_AxisXFormatter;
            }
        }

        /// <summary>
        /// מחליט אם לציר X יש להשתמש בהצגה לוגריתמית או לא
        /// </summary>
        public bool AxisXLogarithmicDisplay
        {
            get
            {
                return m_AxisXLogarithmicDisplay;
            }
            set
            {
                if (m_AxisXLogarithmicDisplay == value)
                {
                    return;
                }
                // Changing the log mode refilters at once, because the filtered X values and the X
                // range depend on it.
                m_AxisXLogarithmicDisplay = value;
                DoFilterValues();
            }
        }

        /// <summary>
        /// מחזיק את השדה המוגדר לציר ה-Y
        /// </summary>
        public FieldInfo AxisYField
        {
            get
            {
                return m_AxisYField;
            }
            set
            {
                if (m_AxisYField == value)
                {
                    return;
                }
                m_AxisYField = value;
                m_AxisYFormatter = CoreClient.GetFieldInfo(m_AxisYField.Symbol).Formatter;
            }
        }

        /// <summary>
        /// מחזיק את שם כותרת ה-Y
        /// </summary>
        public String AxisYCaption
        {
            get
            {
                if (String.IsNullOrEmpty(AxisYField.Header))
                {
                    return AxisYField.Symbol;
                }
                return AxisYField.Header.Replace("|", " ");
            }
        }

        /// <summary>
        /// מחזיק את הפורמטר של ציר ה-Y
        /// </summary>
        public Formatter AxisYFormatter
        {
            get
            {
                if (m_AxisYFormatter == null)
                {
                    m_AxisYFormatter = new Formatter("0.##");
                }
                return m_AxisYFormatter;
            }
        }

        /// <summary>
        /// מחזיק את השדה המוגדר לציר ה-Y2
        /// </summary>
        public FieldInfo AxisY2Field
        {
            get
            {
                return m_AxisY2Field;
            }
            set
            {
                if (m_AxisY2Field == value)
                {
                    return;
                }
                m_AxisY2Field = value;
                // Null is accepted here to remove the Y2 field, and the previous Y2 formatter is
                // then left in place.
                if (m_AxisY2Field != null)
                {
                    m_AxisY2Formatter = CoreClient.GetFieldInfo(m_AxisY2Field.Symbol).Formatter;
                }
            }
        }

        /// <summary>
        /// מחזיק את שם כותרת ציר ה-Y2
        /// </summary>
        public String AxisY2Caption
        {
            get
            {
                if (String.IsNullOrEmpty(AxisY2Field.Header))
                {
                    return AxisY2Field.Symbol;
                }
                return AxisY2Field.Header.Replace("|", " ");
            }
        }

        /// <summary>
        /// מחזיק את הפורמטר של ציר ה-Y2
        /// </summary>
        public Formatter AxisY2Formatter
        {
            get
            {
                if (m_AxisY2Formatter == null)
                {
                    m_AxisY2Formatter = new Formatter("0.##");
                }
                return m_AxisY2Formatter;
            }
        }

        /// <summary>
        /// אחזור רשימת האינדקטסים אחרי הפילטור
        /// </summary>
        /// <returns></returns>
        public FieldGraphItemList GetItemInfoList()
        {
            // Copies under the lock and clones each item, so callers can read or change the result
            // outside the lock without touching FilteredList.
            using (TimedLock.Lock(m_ItemInfoList))
            {
                return FilteredList.Clone() as FieldGraphItemList;
            }
        }

        /// <summary>
        /// מחזיק את מספר האינדקטסים ברשימה
        /// </summary>
        public int ItemsCount
        {
            get
            {
                // Counts the filtered points, not the raw rows.
                using (TimedLock.Lock(m_ItemInfoList))
                {
                    return FilteredList.Count;
                }
            }
        }

        /// <summary>
        /// מחזיק את רשימת האינדקטסים אחרי הפילטור
        /// </summary>
        public FieldGraphItemList FilteredList { get; private set; }

        /// <summary>
        /// ניקוי הרשימה
        /// </summary>
        public void ClearUpdates()
        {
            // The raw rows are cleared first; DoFilterValues then takes the lock again to empty
            // the filtered list and reset the ranges.
            using (TimedLock.Lock(m_ItemInfoList))
            {
                m_ItemInfoList.Clear();
            }
            DoFilterValues();
        }

        /// <summary>
        /// מחזיק את הערך המינימלי של ציר ה-X
        /// </summary>
        public double MinX
        {
            get
            {
                return m_MinX;
            }
        }

        /// <summary>
        /// מחזיק את הערך המקסימלי של ציר ה-X
        /// </summary>
        public double MaxX
        {
            get
            {
                return m_MaxX;
            }
        }

        /// <summary>
        /// מחזיק את הערך המינימלי של ציר ה-Y
        /// </summary>
        public double MinY
        {
            get
            {
                return m_MinY;
            }
        }

        /// <summary>
        /// מחזיק את הערך המקסימלי של ציר ה-Y
        /// </summary>
        public double MaxY
        {
            get
            {
                return m_MaxY;
            }
        }

        /// <summary>
        /// מחזיק את מספר הערכים הנמצאים ב-0 או ב-NaN (הופעל לפילטור)
        /// </summary>
        public int NaNOrZeroCount
        {
            get
            {
                return m_NaNOrZeroCount;
            }
        }

        /// <summary>
        /// מחזיק את סוג הסינון
        /// </summary>
        public FieldsGraphControl.PointDataFilter DataFilter
        {
            get
            {
                return m_DataFilter;
            }
            set
            {
                if (m_DataFilter == value)
                {
                    return;
                }
                m_DataFilter = value;
                // Refilters immediately, because the mode decides which points and ranges are
                // kept.
                DoFilterValues();
            }
        }

        /// <summary>
        /// מחזיר את פרטי האינדקטס לפי מספר
        /// </summary>
        /// <param name="index">אינדקטס</param>
        /// <returns></returns>
        public FieldsGraphItem GetIndexInfo(int index)
        {
            using (TimedLock.Lock(m_ItemInfoList))
            {
                // An index at or past the end gives null. The item returned is the live entry of
                // FilteredList, not a copy.
                if (index >= FilteredList.Count)
                {
                    return null;
                }
                return FilteredList[index];
            }
        }

        /// <summary>
        /// Shared test for the NaN/zero counter and for the NoNullOrZero mode.
        /// </summary>
        private bool IsNaNOrZero(double v)
        {
            return (v == 0 || double.IsNaN(v));
        }

        /// <summary>
        /// מסנן את הערכים
        /// </summary>
        public void DoFilterValues()
        {
            using (TimedLock.Lock(m_ItemInfoList))
            {
                // The filtered list and the counters are reset under the lock, together with the
                // refill.
                if (FilteredList != null)
                {
                    FilteredList.Clear();
                }
                else
                {
                    FilteredList = new FieldGraphItemList();
                }
                m_NaNOrZeroCount = 0;
                m_MinX = double.NaN;
                m_MaxX = double.NaN;
                m_MinY = double.NaN;
                m_MaxY = double.NaN;
                for (int i = 0; i < m_ItemInfoList.Count; i++)
                {
                    FieldsGraphItem raw = m_ItemInfoList[i];
                    // Rows whose symbol column has not arrived yet (Item still null, as
                    // SetItemsCount leaves them) are skipped and not counted.
                    if (raw == null || raw.Item == null)
                    {
                        continue;
                    }
                    // Filtered points are copies, so the raw values stay as received.
                    FieldsGraphItem ix = (FieldsGraphItem)raw.Clone();
                    // Y2 is not tested here, so a NaN or zero Y2 never counts and never drops a
                    // point.
                    bool hasNaNOrZero = IsNaNOrZero(ix.XValue) || IsNaNOrZero(ix.YValue);
                    if (hasNaNOrZero)
                    {
                        m_NaNOrZeroCount++;
                    }
                    switch (m_DataFilter)
                    {
                        // Drops points with a NaN X or Y; zeros are kept, and so is a NaN Y2.
                        case FieldsGraphControl.PointDataFilter.NoNull:
                            {
                                if (double.IsNaN(ix.XValue)) continue;
                                if (double.IsNaN(ix.YValue)) continue;
                                break;
                            }
                        // Drops every point that was counted above.
                        case FieldsGraphControl.PointDataFilter.NoNullOrZero:
                            {
                                if (hasNaNOrZero)
                                {
                                    continue;
                                }
                                break;
                            }
                        default: // FieldsGraphControl.PointDataFilter.NullIsZero:
                            {
                                // NaN values are set to zero in the filtered copy only.
                                if (double.IsNaN(ix.XValue))
                                {
                                    ix.XValue = 0;
                                }
                                if (double.IsNaN(ix.YValue))
                                {
                                    ix.YValue = 0;
                                }
                                if (double.IsNaN(ix.Y2Value))
                                {
                                    ix.Y2Value = 0;
                                }
                                break;
                            }
                    }
                    // Non-positive X cannot be logged: under NoNullOrZero the point is dropped,
                    // and otherwise its X becomes 0, the same value log10(1) gives.
                    if (m_AxisXLogarithmicDisplay)
                    {
                        if (ix.XValue > 0)
                        {
                            // Only the filtered copy is rewritten; e.g. 1000 becomes 3.
                            ix.XValue = Math.Log10(ix.XValue);
                        }
                        else
                        {
                            if (m_DataFilter == FieldsGraphControl.PointDataFilter.NoNullOrZero)
                            {
                                continue;
                            }
                            ix.XValue = 0;
                        }
                    }
                    // The first kept point seeds each range through the NaN test, and later points
                    // widen it; e.g. X values 3, 1, 2 give MinX 1 and MaxX 3.
                    if (double.IsNaN(m_MinX) || (ix.XValue < m_MinX))
                    {
                        m_MinX = ix.XValue;
                    }
                    if (double.IsNaN(m_MaxX) || (ix.XValue > m_MaxX))
                    {
                        m_MaxX = ix.XValue;
                    }
                    if (double.IsNaN(m_MinY) || (ix.YValue < m_MinY))
                    {
                        m_MinY = ix.YValue;
                    }
                    if (double.IsNaN(m_MaxY) || (ix.YValue > m_MaxY))
                    {
                        m_MaxY = ix.YValue;
                    }
                    // Y2 widens the Y range but never seeds it; a NaN Y2, which can pass under
                    // NoNull or NoNullOrZero, compares false and is ignored.
                    if (ix.Y2Value < m_MinY)
                    {
                        m_MinY = ix.Y2Value;
                    }
                    if (ix.Y2Value > m_MaxY)
                    {
                        m_MaxY = ix.Y2Value;
                    }
                    FilteredList.Add(ix);
                }
                // Sorts by ascending X through FieldsGraphItem.CompareTo, so the order follows the
                // possibly log-scaled X.
                FilteredList.Sort();
            }
        }

        /// <summary>
        /// מכין את רשימת האינדקטסים לעדכונים בהתאם לשורות החדשות הצפויות
        /// </summary>
        /// <param name="newCount">מספר השורות החדשות בעדכון הצפוי הבא</param>
        public void SetItemsCount(int newCount)
        {
            // Resizes the raw list to newCount in one locked step; rows that already exist keep
            // their values.
            using (TimedLock.Lock(m_ItemInfoList))
            {
                int add = newCount - m_ItemInfoList.Count;
                if (add == 0)
                {
                    return;
                }
                int intcount;
                if (add > 0)
                {
                    for (intcount = 0; intcount < add; intcount++)
                    {
                        // New rows are placeholders with a null Item, and DoFilterValues skips
                        // them until a column-0 cell sets the symbol.
                        m_ItemInfoList.Add(new FieldsGraphItem(null));
                    }
                    return;
                }
                // Shrinking removes rows from the end: e.g. 5 rows and newCount 3 give
                // RemoveRange(3, 2), which keeps rows 0 to 2.
                int removecount = add * -1;
                m_ItemInfoList.RemoveRange(m_ItemInfoList.Count - removecount, removecount);
            }
        }

        /// <summary>
        /// טעינת כל הנתונים מעדכון
        /// </summary>
        /// <param name="updates"></param>
        public void SetUpdates(ClusterUpdates updates)
        {
            int rowsCount = updates.RowsCount;

            // Sizing takes its own lock before the cells are written in a second locked section.
            // With no rows, the raw list is emptied and nothing else is done.
            SetItemsCount(rowsCount);
            if (rowsCount == 0)
            {
                return;
            }

            using (TimedLock.Lock(m_ItemInfoList))
            {
                foreach (var cellupdate in updates.Cells)
                {
                    // Row 0 holds no point. Row indexes must stay within 1..RowsCount, or the
                    // update throws.
                    if (cellupdate.RowIndex == 0)
                    {
                        continue;
                    }

                    int ixline = cellupdate.RowIndex - 1;
                    if (ixline >= m_ItemInfoList.Count)
                    {
                        throw new AceException("too many rows");
                    }

                    int colIndex = cellupdate.ColumnIndex;
                    FieldsGraphItem ixi = m_ItemInfoList[ixline];
                    if (cellupdate.ColumnIndex == 0)
                    {
                        // Column 0 sets the item by looking up its symbol in the core client; this
                        // is what lets DoFilterValues use the row.
                        ixi.Item = CoreClient.GetItemInfo(cellupdate.Item.Symbol);
                    }
                    else if (colIndex > 0 && colIndex <= 3)
                    {
                        // Columns 1, 2 and 3 hold X, Y and Y2. Text that double.TryParse rejects
                        // under the current culture becomes NaN, which the filter mode then
                        // handles.
                        double newv;
                        if (!double.TryParse(cellupdate.Value, out newv))
                        {
                            newv = double.NaN;
                        }

                        if (colIndex == 1)
                        {
                            ixi.XValue = newv;
                        }
                        else if (colIndex == 2)
                        {
                            ixi.YValue = newv;
                        }
                        else if (colIndex == 3)
                        {
                            ixi.Y2Value = newv;
                        }

                    }
                    else
                    {
                        // Any other column aborts the rest of the update with an exception; cells
                        // already written stay in the raw list and no refilter happens.
                        throw new AceException("bad column index: {0}", cellupdate.ColumnIndex);
                    }
                }
            }
            // Refilters once all cells are in, after the lock is released.
            DoFilterValues();
        }

        /// <summary>
        /// מאשר האם שדה המופיע בגריד הוא שדה נומרי
        /// </summary>
        /// <param name="field"></param>
        /// <returns></returns>
        public static bool IsNumericFieldType(FieldInfo field)
        {
            // A null field gives false; only the double, decimal and Int32 data types count as
            // numeric.
            if (field == null)
            {
                return false;
            }
            return field.DataType == typeof(double)
                || field.DataType == typeof(decimal)
                || field.DataType == typeof(Int32);
        }

        /// <summary>
        /// מחזיק הגדרת גבולות עבור המינימה והמקסימה שהתקבלו
        /// </summary>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <param name="ticks_no"></param>
        /// <returns></returns>
        public static GraphLimit GetGraphLimits(double min, double max, int ticks_no)
        {
            // Tries each step size from smallest to largest. The lower limit is min rounded down
            // to a multiple of the step, and the upper limit is ticks_no steps above it; the first
            // pair that encloses both min and max is returned. E.g. min 3, max 17, 5 ticks: step 2
            // gives 2..12 and step 2.5 gives 2.5..15, both too short, so step 4 gives 0..20.
            GraphLimit ret = new GraphLimit(min, max);
            double[] vars = new double[] { 
                0.001, 0.002, 0.0025, 0.004, 0.005, 0.0075
                , 0.01, 0.015, 0.02, 0.025, 0.05, 0.075
                , 0.1, 0.2, 0.25, 0.5, 1
                , 1.5, 2, 2.5, 4, 5, 6, 8
                , 10, 15, 20, 25, 50, 60, 75
                , 100, 150, 500, 750, 1000, 1500
                , 2000, 3000, 4000
                , 5000, 5500, 6000, 8000
                , 10000, 20000, 30000, 40000, 50000, 80000
                , 100000, 200000, 300000, 400000, 500000, 800000
                , 1000000, 2000000, 4000000, 5000000, 8000000
                , 10000000, 15000000, 20000000, 50000000, 80000000, 100000000
            };
            for (int i = 0; i < vars.GetLength(0); i++)
            {
                ret.MinValue = Math.Floor(min / vars[i]) * vars[i];
                ret.MaxValue = ret.MinValue + (ticks_no * vars[i]);
                if ((min >= ret.MinValue) && (max <= ret.MaxValue))
                {
                    return ret;
                }
            }
            // When no step fits, min and max come back unchanged, or 0..0 when min exceeds max.
            ret = new GraphLimit(min, max);
            if (min > max)
            {
                ret.MaxValue = 0;
                ret.MinValue = 0;
            }
            return ret;
        }
        /// <summary>
        /// Fills the static table once. Entries are separated by '@', and each one splits at '!'
        /// into a numeric threshold and a format string, e.g. '10!...' maps 10 to its format.
        /// Entries without exactly one '!' or with a threshold that does not parse are skipped.
        /// </summary>
        private static void InitNumToFmt()
        {
            if (m_NumToFmt.Count > 0)
            {
                return;
            }
            m_NumToFmt.Clear();
            String s = "1!#,#0.00;-#,#0.00@10!#,#0.0;-#,#0.0."
                    + @"@100000!#,#0.;-#,#0."
                    + @"@10000000!0,K;-0,K";
            string[] a1 = s.Split('@');
            foreach (string item in a1)
            {
                string[] a2 = item.Split('!');
                double d;
                if ((a2.Length == 2) && (double.TryParse(a2[0], out d)))
                {
                    m_NumToFmt.Add(d, a2[1]);
                }
            }
        }

        /// <summary>
        /// מחזיק המלצה של פורמט מספרי בהתאם לערכים שהתקבלו
        /// </summary>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <returns></returns>
        public static String GetRecommendedFormat(double min, double max)
        {
            InitNumToFmt();
            // Only the size of max matters: the first threshold in the table's key order that is
            // at least |max| picks the format. E.g. max -250 gives 250, which exceeds 1 and 10, so
            // the 100000 entry applies. Larger values get a format that scales by a million and
            // adds an M.
            double max1 = Math.Abs(max);
            foreach (double nmin in m_NumToFmt.Keys)
            {
                if (max1 <= nmin)
                {
                    return m_NumToFmt[nmin];
                }
            }
            return @"0,,M;-0,,M";
        }
        /// <summary>
        /// מחזיק הצעת שם לקובץ תמונה
        /// </summary>
        /// <param name="baseName">מחרוזת בסיס לשם הקובץ</param>
        /// <param name="prefix">תוספת לתחילת הקובץ</param>
        /// <param name="ext">תוספת לסוף שם הקובץ</param>
        /// <returns></returns>
        public static String GetDefaultFileName(String baseName, String prefix, String ext)
        {
            // With a prefix the name is base, dash, prefix and extension, e.g. 'chart', 'a',
            // '.png' gives 'chart-a.png'; without one it is base plus extension.
            String resultName = baseName + ext;
            if (!String.IsNullOrEmpty(prefix))
            {
                resultName = String.Format("{0}-{1}{2}", baseName, prefix, ext);
            }
            // The name is made valid and then turned into a write path by AceFile; an empty path
            // falls back to the bare name.
            resultName = AceFile.GetValidFileName(resultName);
            String filePath = AceFile.Instance.GetFilePathForWrite(null, resultName);
            if (String.IsNullOrEmpty(filePath))
            {
                filePath = resultName;
            }
            return filePath;
        }

        /// <summary>
        /// מחזיק את האשכול של הגריד הזה
        /// </summary>
		public ClientCluster Cluster
		{
			get
			{
				return m_InnerCluster;
			}

			set
			{
				if (m_InnerCluster == value)
				{
					return;
				}
                // The swap runs under the core client's sync object, and the old cluster is
                // unregistered before the new one is stored.
                lock (CoreClient.SyncObject)
                {
					if (m_InnerCluster != null)
					{
						CoreClient.UnRegisterCluster(m_InnerCluster);
						m_InnerCluster = null;
					}
					m_InnerCluster = value;
					if (m_InnerCluster != null)
					{
						// A cluster owned by another user is still stored in m_InnerCluster but is
						// not registered.
						if (m_InnerCluster.Owner != this)
							return; // failed to acquire
						CoreClient.RegisterCluster(m_InnerCluster);
					}
				}
            }
		}

        /// <summary>
        /// מנקה את האשכול המחובר לגרף זה
        /// </summary>
        public void ClearCluster()
        {
            // Does nothing when there is no cluster.
            if (Cluster == null)
            {
                return;
            }
            Cluster.Parse("");
        }

        /// <summary>
        /// מעביר עדכון של IFieldGraphHelperUser
        /// </summary>
        /// <param name="updates"></param>
        public void OnClusterUpdate(ClusterUpdates updates)
        {
            // Only forwards the update; the raw and filtered lists are not touched here.
            if (m_InnerClusterUser != null)
            {
                m_InnerClusterUser.OnInnerHelperClusterUpdate(updates);
            }
        }

        /// <summary>
        /// לא קורה
        /// </summary>
        public void OnClusterItemsChanged()
        {
        }

        /// <summary>
        /// לא קורה
        /// </summary>
        public void OnClusterError(string err)
        {
        }

        /// <summary>
        /// לא קורה
        /// </summary>
        public void OnHierarchyChanged()
        {
        }

        /// <summary>
        /// לא קורה
        /// </summary>
        /// <param name="clusterId"></param>
        public void OnClusterId(string clusterId)
        {
        }

        /// <summary>
        /// לא קורה
        /// </summary>
        /// <param name="context"></param>
        public void OnAccountName(string context)
        {
        }

        /// <summary>
        /// מסיים
        /// </summary>
        public void Dispose()
        {
            // Goes through the Cluster setter so that the current cluster is unregistered.
            Cluster = null;
        }

    }
}

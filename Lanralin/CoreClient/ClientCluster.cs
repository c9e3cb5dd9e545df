/*
 * Keeps a client-side copy of a cluster's cell grid, in which row 0 carries the field headers and
 * column 0 carries the item names. Changing items, fields, collapsed headers or the context calls
 * GetNewClusterId, which asks the core to refresh, takes a new id, wipes the symbol-to-index maps
 * and the cell cache, and marks the index maps for clearing on the next update. GetUpdates fetches
 * cells for the bounds stored by SetBounds. OnUpdate turns a response into ClusterCellUpdate
 * records tied to items and fields, records each cell's previous value, caches the cells by (row,
 * column) and notifies the owner. The lock on m_UpdateParams guards the bounds, and the lock on
 * m_UpdatesCache guards the cache and both symbol maps.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Lanralin.Core;
using System.Security.Cryptography;
using System.IO;

namespace Lanralin.CoreClient
{
    public class ClientCluster : Cluster
    {
        /// <summary>
        /// Receives the update, items-changed and error callbacks; Destroy sets it to null, after
        /// which OnUpdate sends no notifications.
        /// </summary>
        private IClusterUser m_Owner;

        /// <summary>
        /// The base gets an empty string while the given id is kept in ClusterId; a new instance
        /// starts with Enabled false.
        /// </summary>
        public ClientCluster(string id, ICoreClient core, IClusterUser owner)
            : base(core, "")
        {
            ClusterId = id;
            m_Owner = owner;
            Enabled = false;
        }

        public string ClusterId { get; set; }
        public IClusterUser Owner { get { return m_Owner; } }
        public string PrevQuery;
        public int LastUpdatesCount;

        #region Update Params
        /// <summary>
        /// Reads and writes m_UpdateParams directly, without taking its lock.
        /// </summary>
        public DateTime LastUpdate
        {
            get { return m_UpdateParams.LastUpdate; }
            set { m_UpdateParams.LastUpdate = value; }
        }

        public int UpdatesInterval
        {
            get { return m_UpdateParams.UpdatesInterval; }
            set { m_UpdateParams.UpdatesInterval = value; }
        }

        public bool Enabled { get; set; }

        /// <summary>
        /// The lock lets GetUpdates copy all four bounds as one consistent set; -1 is the unset
        /// value from ClusterUpdatesParams.
        /// </summary>
        public void SetBounds(int rowStart, int rowEnd, int colStart, int colEnd)
        {
            lock (m_UpdateParams)
            {
                m_UpdateParams.RowStart = rowStart;
                m_UpdateParams.RowEnd = rowEnd;
                m_UpdateParams.ColumnStart = colStart;
                m_UpdateParams.ColumnEnd = colEnd;
            }
        }

        public void GetBounds(out int rowStart, out int rowEnd, out int colStart, out int colEnd)
        {
            lock (m_UpdateParams)
            {
                rowStart = m_UpdateParams.RowStart;
                rowEnd = m_UpdateParams.RowEnd;
                colStart = m_UpdateParams.ColumnStart;
                colEnd = m_UpdateParams.ColumnEnd;
            }
        }

        #endregion

        /// <summary>
        /// Throws when Core is not a CoreClient. The bounds are copied under the lock so the core
        /// call runs without holding it. A core exception is logged and turned into a response
        /// whose Error is set, so callers get a response rather than an exception. LastUpdate is
        /// stamped in both cases.
        /// </summary>
        public CellArrayResponse GetUpdates()
        {
            CoreClient core = Core as CoreClient;
            if (core == null)
            {
                throw new Exception("bad core");
            }

            ClusterUpdatesParams p = m_UpdateParams;
            int rs = -1; int re = -1; int cs = -1; int ce = -1;
            lock (m_UpdateParams)
            {
                rs = p.RowStart;
                re = p.RowEnd;
                cs = p.ColumnStart;
                ce = p.ColumnEnd;
            }

            CellArrayResponse resp;
            try
            {
                resp = core.GetClusterUpdatesInternal(ClusterId, rs, re, cs, ce);
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex, "error getting cluster updates for " + ClusterId);
                resp = new CellArrayResponse() { Error = "!error!EXC!Exception from Core" };
            }
            p.LastUpdate = DateTime.Now;
            return resp;
        }

        /// <summary>
        /// Each structural override calls the base and then GetNewClusterId, so any change drops
        /// the cached grid; AddRange resets once for the whole batch, not once per item.
        /// </summary>
        public override void Add(Item i)
        {
            base.Add(i);
            GetNewClusterId();
        }

        public override void AddRange(IEnumerable<Item> ie)
        {
            base.AddRange(ie);
            GetNewClusterId();
        }

        public override void InsertItem(Item i, int index)
        {
            base.InsertItem(i, index);
            GetNewClusterId();
        }

        public override void AddField(FieldInfo field)
        {
            base.AddField(field);
            GetNewClusterId();
        }

        public override void InsertField(int index, FieldInfo field)
        {
            base.InsertField(index, field);
            GetNewClusterId();
        }

        public override void AddFields(FieldInfoList fields)
        {
            base.AddFields(fields);
            GetNewClusterId();
        }

        public override void InsertFields(int index, FieldInfoList fields)
        {
            base.InsertFields(index, fields);
            GetNewClusterId();
        }

        /// <summary>
        /// Returns without doing anything when Core is not a CoreClient. LastUpdate is set to
        /// MinValue, making the cluster look never updated. m_IndexToItem and m_IndexToField are
        /// not cleared here: m_NeedClearCache defers that to the next OnUpdate, and until then
        /// IndexToItem and IndexToField return null.
        /// </summary>
        public void GetNewClusterId(bool forceNewID = true)
        {
            CoreClient core = Core as CoreClient;
            if (core == null)
            {
                return;
            }

            m_Query = null;
            core.RefreshCluster(this);
            lock (m_UpdateParams)
            {
                m_UpdateParams.LastUpdate = DateTime.MinValue;
            }

            using (TimedLock.Lock(m_UpdatesCache))
            {
                ClusterId = core.GetNoClusterId();
                m_UpdatesCache.Clear();
                m_FieldToIndex.Clear();
                m_ItemToIndex.Clear();
                m_RowsCount = 0;
                m_NeedClearCache = true;
            }
        }

        /// <summary>
        /// Returns early, leaving LastUpdate unchanged, when the response has no cells. The first
        /// pass builds the updates from the current maps and collects header cells, where column 0
        /// gives an item and row 0 gives a field; cell (0,0) counts as both. The second pass lets
        /// those new headers override, so a cell that arrives before its header in the same batch
        /// still resolves. For example, with cells (2,3) then (2,0) "X", cell (2,3) first gets the
        /// old item for row 2 and is then reassigned the ClientItem built from "X".
        /// </summary>
        public void OnUpdate(CellArrayResponse resp)
        {
            if (resp.Cells == null)
            {
                return;
            }

            if (m_NeedClearCache)
            {
                m_IndexToItem.Clear();
                m_IndexToField.Clear();
                m_NeedClearCache = false;
            }

            // Snapshot taken before the maps change, so ClusterItemsChanged can compare old and
            // new items.
            var oldItems = new HashSet<Item>(m_IndexToItem.Select(x => x.Value));
            // A change in row count alone is enough to report that the items changed.
            bool isChangedRows = m_RowsCount != resp.RowsCount;

            Dictionary<int, Item> rowToItem = new Dictionary<int, Item>();
            Dictionary<int, Field> colToField = new Dictionary<int, Field>();
            ClusterUpdates updates = new ClusterUpdates();
            updates.RowsCount = resp.RowsCount;
            updates.Cells = new List<ClusterCellUpdate>();
            foreach (RTCell cell in resp.Cells)
            {
                if (cell.Column == 0)
                {
                    rowToItem[cell.Row] = GetClusterItem(cell.Value);
                }

                if (cell.Row == 0)
                {
                    // Column 0 holds the item names, so grid column 1 maps to Columns[0]; column 0
                    // itself gives index -1 and falls back to the cell text.
                    colToField[cell.Column] = GetClusterField(cell.Value, cell.Column - 1);
                }

                ClusterCellUpdate up = new ClusterCellUpdate();
                up.RowIndex = cell.Row;
                up.ColumnIndex = cell.Column;
                up.Item = IndexToItem(cell.Row);
                up.Field = IndexToField(cell.Column);
                up.Value = cell.Value;
                up.Stance = cell.Stance;
                updates.Cells.Add(up);
            }

            foreach (ClusterCellUpdate cell in updates.Cells)
            {
                if (rowToItem.ContainsKey(cell.RowIndex))
                {
                    cell.Item = rowToItem[cell.RowIndex];
                    m_IndexToItem[cell.RowIndex] = cell.Item;
                }

                if (colToField.ContainsKey(cell.ColumnIndex))
                {
                    cell.Field = colToField[cell.ColumnIndex];
                    m_IndexToField[cell.ColumnIndex] = cell.Field;
                }

                // Read before SetUpdatesCache overwrites the cache, so PrevValue holds the value
                // from an earlier update.
                cell.PrevValue = GetLastUpdatedValue(cell.Item, cell.Field);
            }

            // Rows above the new count are dropped; with RowsCount 5, keys 6 and up go while row 5
            // stays, because row 0 is the header row. m_IndexToField is not trimmed.
            HashSet<int> removedKeys = new HashSet<int>();
            foreach (var k in m_IndexToItem.Keys)
            {
                if (k > updates.RowsCount)
                {
                    removedKeys.Add(k);
                }
            }

            foreach (var k in removedKeys)
            {
                m_IndexToItem.Remove(k);
            }

            // The cache is filled before the owner is called, so GetLastUpdatedValue inside
            // OnClusterUpdate already sees the new values.
            SetUpdatesCache(updates);
            if (m_Owner != null)
            {
                m_Owner.OnClusterUpdate(updates);

                bool itemsChanged = isChangedRows || ClusterItemsChanged(oldItems);
                if (itemsChanged && m_Owner != null)
                    m_Owner.OnClusterItemsChanged();
            }

            LastUpdate = DateTime.Now;
        }

        public void OnError(string err)
        {
            m_Owner.OnClusterError(err);
        }

        /// <summary>
        /// Reports a change when a reset is pending, when the item sets differ in size, or when
        /// they overlap only partly. With old {A,B} and new {A,C}, the counts match but the
        /// intersection has 1 element, not 2, so the result is true. It relies on Item equality,
        /// and ClientItem equality also compares Count and BranchCount.
        /// </summary>
        private bool ClusterItemsChanged(HashSet<Item> oldItems)
        {
            if (m_NeedClearCache)
            {
                return true;
            }

            var setNewItems = new HashSet<Item>(m_IndexToItem.Select(x => x.Value));
            return setNewItems.Count != oldItems.Count || setNewItems.Intersect(oldItems).Count() != oldItems.Count;
        }

        /// <summary>
        /// Null text gives no item; marked header and footer texts become ItemHeader and
        /// ItemFooter, and any other text becomes a ClientItem.
        /// </summary>
        private Item GetClusterItem(string s)
        {
            if (s == null)
            {
                return null;
            }

            if (s == (rx)"^\\^header\\^")
            {
                return new ItemHeader(rx.Post);
            }

            if (s == (rx)"^\\^footer\\^")
            {
                return new ItemFooter(rx.Post);
            }

            return new ClientItem(s);
        }

        /// <summary>
        /// Prefers the local column definition when the index is in range, so the field carries its
        /// FieldInfo; otherwise it builds a plain Field from the text, or returns null for null
        /// text.
        /// </summary>
        private Field GetClusterField(string s, int columnIndex)
        {
            if (columnIndex >= 0 && columnIndex < Columns.Count)
            {
                return new FieldInfo(Columns[columnIndex]);
            }
            return s == null ? null : new Field(s);
        }

        /// <summary>
        /// Returns null while a reset is pending, so stale rows from before GetNewClusterId are
        /// never handed out.
        /// </summary>
        public Item IndexToItem(int idx)
        {
            if (m_NeedClearCache)
            {
                return null;
            }

            Item item;
            return m_IndexToItem.TryGetValue(idx, out item) ? item : null;
        }

        public Field IndexToField(int idx)
        {
            if (m_NeedClearCache)
            {
                return null;
            }

            Field field;
            return m_IndexToField.TryGetValue(idx, out field) ? field : null;
        }

        /// <summary>
        /// Later cells overwrite earlier ones at the same (row, column). Only cells whose item or
        /// field has a symbol update the reverse maps.
        /// </summary>
        private void SetUpdatesCache(ClusterUpdates updates)
        {
            using (TimedLock.Lock(m_UpdatesCache))
            {
                foreach (ClusterCellUpdate cell in updates.Cells)
                {
                    var indexPair = Tuple.Create(cell.RowIndex, cell.ColumnIndex);
                    m_UpdatesCache[indexPair] = cell;

                    if (cell.Item != null && cell.Item.Symbol != null)
                    {
                        SetItemRowIndex(cell);
                    }

                    if (cell.Field != null && cell.Field.FullSymbol != null)
                    {
                        SetFieldColumnIndex(cell);
                    }
                }

                m_RowsCount = updates.RowsCount;
            }
        }

        /// <summary>
        /// Keeps the map one-to-one by evicting other symbols that point at the same column before
        /// assigning. If "B" maps to 3 and a cell brings field "C" at column 3, B is removed and C
        /// maps to 3. A symbol that moves to a new column is simply overwritten. The cost grows
        /// with the map size for every cell.
        /// </summary>
        private void SetFieldColumnIndex(ClusterCellUpdate cell)
        {
            HashSet<string> removedKeys = new HashSet<string>();
            foreach (var kv in m_FieldToIndex)
            {
                if (kv.Key != cell.Field.FullSymbol && kv.Value == cell.ColumnIndex)
                    removedKeys.Add(kv.Key);
            }

            foreach (var k in removedKeys)
            {
                m_FieldToIndex.Remove(k);
            }

            m_FieldToIndex[cell.Field.FullSymbol] = cell.ColumnIndex;
        }

        /// <summary>
        /// Same one-to-one rule as SetFieldColumnIndex, applied to item symbols and row indexes.
        /// </summary>
        private void SetItemRowIndex(ClusterCellUpdate cell)
        {
            HashSet<string> removedKeys = new HashSet<string>();
            foreach (var kv in m_ItemToIndex)
            {
                if (kv.Value == cell.RowIndex && kv.Key != cell.Item.Symbol)
                    removedKeys.Add(kv.Key);
            }

            foreach (var k in removedKeys)
            {
                m_ItemToIndex.Remove(k);
            }

            m_ItemToIndex[cell.Item.Symbol] = cell.RowIndex;
        }

        public string GetLastUpdatedValue(Item item, Field field)
        {
            ClusterCellUpdate update = GetLastUpdatedCell(item, field);
            return update == null ? null : update.Value;
        }

        /// <summary>
        /// Resolves the item symbol to a row, then the field's full symbol to a column, then looks
        /// up that cell. It returns null on null input or when any of the three lookups misses.
        /// </summary>
        public ClusterCellUpdate GetLastUpdatedCell(Item item, Field field)
        {
            if (item == null || field == null)
            {
                return null;
            }
            
            using (TimedLock.Lock(m_UpdatesCache))
            {
                ClusterCellUpdate update;
                int row;
                if (!m_ItemToIndex.TryGetValue(item.Symbol, out row))
                {
                    return null;
                }
                int col;
                if (!m_FieldToIndex.TryGetValue(field.FullSymbol, out col))
                {
                    return null;
                }
                if (!m_UpdatesCache.TryGetValue(Tuple.Create(row, col), out update))
                {
                    return null;
                }
                return update;
            }
        }

        /// <summary>
        /// Returns null whenever a row window is set (either bound at 0 or above), since the maps
        /// then cover only part of the rows. Otherwise it walks rows 1 to m_RowsCount, skipping
        /// missing rows, headers and footers.
        /// </summary>
        public ItemList GetItems()
        {
            if (m_UpdateParams.RowStart >= 0 || m_UpdateParams.RowEnd >= 0)
            {
                return null;
            }

            ItemList items = new ItemList();
            for (int i = 1; i <= m_RowsCount; ++i)// i=0 - header
            {
                Item item;
                if (m_IndexToItem.TryGetValue(i, out item) && !(item is ItemHeader) && !(item is ItemFooter))
                {
                    items.Add(item);
                }
            }

            return items;
        }

        #region Headers
        /// <summary>
        /// HeadersOption is kept free of duplicates. GetNewClusterId runs even when the collapsed
        /// state did not change.
        /// </summary>
        public void SetCollapsedHeader(string header, bool collapsed)
        {
            if (collapsed)
            {
                if (!HeadersOption.Contains(header))
                {
                    HeadersOption.Add(header);
                }
            }
            else
            {
                if (HeadersOption.Contains(header))
                {
                    HeadersOption.Remove(header);
                }
            }
            GetNewClusterId();
        }
        #endregion Headers

        #region private variables
        /// <summary>
        /// Also serves as the lock object for the bounds.
        /// </summary>
        private ClusterUpdatesParams m_UpdateParams = new ClusterUpdatesParams();
        private Dictionary<int, Item> m_IndexToItem = new Dictionary<int, Item>();
        private Dictionary<int, Field> m_IndexToField = new Dictionary<int, Field>();
        /// <summary>
        /// Keyed by (row, column); it holds the latest cell seen at each position.
        /// </summary>
        private Dictionary<Tuple<int, int>, ClusterCellUpdate> m_UpdatesCache = new Dictionary<Tuple<int, int>, ClusterCellUpdate>();
        private Dictionary<string, int> m_ItemToIndex = new Dictionary<string, int>();
        private Dictionary<string, int> m_FieldToIndex = new Dictionary<string, int>();
        private int m_RowsCount;
        /// <summary>
        /// Volatile because GetNewClusterId sets it and OnUpdate, IndexToItem and IndexToField read
        /// it.
        /// </summary>
        private volatile bool m_NeedClearCache;
        #endregion private variables

        #region Context

        /// <summary>
        /// Setting the context resets the cluster the same way a structural change does.
        /// </summary>
        public override Context Context
        {
            get
            {
                return base.Context;
            }
            set
            {
                base.Context = value;
                GetNewClusterId();
            }
        }
        #endregion Context

        /// <summary>
        /// Nulls the owner first, so no callbacks follow, then empties the items and the columns.
        /// </summary>
        public void Destroy()
        {
            m_Owner = null;
            Clear();
            Columns.Clear();
        }
    }

    #region Updates
    /// <summary>
    /// -1 is the unset value for each bound; GetItems treats any bound at 0 or above as a
    /// restricted window. UpdatesInterval is stored here but not read in this class.
    /// </summary>
    public class ClusterUpdatesParams
    {
        public int RowStart = -1;
        public int RowEnd = -1;
        public int ColumnStart = -1;
        public int ColumnEnd = -1;
        public int UpdatesInterval = 200;   // default 200 ms
        public DateTime LastUpdate = DateTime.MinValue;
    }
    #endregion Updates
    /// <summary>
    /// Count and BranchCount stay 0 unless the constructor parses them from the item text.
    /// </summary>
    public class ClientItem : Item
    {
        public int Count;
        public int BranchCount;

        public ClientItem(string s) : base(s) 
        {
            if (s == (rx)"(.)\\^")
            {
                string symbol = rx.Pre + rx.D1;
                string id = rx.Post;
                FullSymbol = symbol;
                if (s == (rx)"\\brow:(\\d+)")
                {
                    Count = int.Parse(rx.D1);
                }
                if (s == (rx)"\\bbranch:(\\d+)")
                {
                    BranchCount = int.Parse(rx.D1);
                }
            }
        }

        /// <summary>
        /// Two ClientItems are equal only when the base says they are equal and both counts also
        /// match; a ClientItem is never equal to a non-ClientItem. ClusterItemsChanged depends on
        /// this through its HashSets.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!base.Equals(obj))
            {
                return false;
            }

            ClientItem other = obj as ClientItem;
            if (other == null)
            {
                return false;
            }

            return Count == other.Count && BranchCount == other.BranchCount;
        }
    }

    /// <summary>
    /// Named list types with only the default and copy constructors.
    /// </summary>
    public class FieldList : List<Field>
    {
        public FieldList() : base() { }

        public FieldList(IEnumerable<Field> collection) : base(collection) { }
    }

    public class ItemList : List<Item>
    {
        public ItemList() : base() { }

        public ItemList(IEnumerable<Item> collection) : base(collection) { }
    }
}

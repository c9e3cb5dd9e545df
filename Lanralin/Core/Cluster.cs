/*
 * Models a query over items as text clauses (FROM elements, SELECT columns, WHERE,
 * TOP/BOTTOM/MIDDLE, SORTBY, CONTEXT, HEADERS and COLLECT) and turns it into a list of headers,
 * items and footers. Parse fills the clause state from text through FCLexer, and ToString writes
 * the state back and caches it in m_Query, which mutators reset to null. Results are built in
 * stages: GetAllItems expands FROM into a flat list, DoFilter filters, ranks and sorts it,
 * DoCollapse adds folding and totals, and DoAggregate computes per-header statistics.
 * GetResultItems returns the latest stage. Expanded lists are also registered in a static cache,
 * so ClearAllCache and ClearCacheForChain can reparse the clusters they affect.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace Lanralin.Core
{
    /// <summary>
    /// Parse, the Context setter, SetContextValue, ExpandHeaders and ClearCollectedValues lock on
    /// the instance. ExpandHeaders, CopyItemsFrom, ClearAllCache and ClearCacheForChain lock the
    /// static expansion cache on itself. Other members take no lock.
    /// </summary>
    public class Cluster
    {
        /// <summary>
        /// Passed to most Core lookups (field definitions, item data, account items) and to filter
        /// evaluation. The single-argument constructor sets it to an empty string.
        /// </summary>
        public string UserId { get; private set; }
        /// <summary>
        /// A Collection of Items
        /// </summary>
        private List<ClusterElement> m_Elements = new List<ClusterElement>(); // Elements
        /// <summary>
        /// Root of the WHERE expression tree. Null means DoFilter keeps every expanded element, and
        /// CheckCondition must not be called.
        /// </summary>
        private ExpNode m_Filter;
        /// <summary>
        /// SELECT list. Besides output, it defines the SimpleFilter view, the columns DoAggregate
        /// runs over and the order of values in each collected record.
        /// </summary>
        private FieldInfoList m_Columns = new FieldInfoList();
        private Context m_Context;
        /// <summary>
        /// Holds the text during Parse and goes back to null only when Parse finishes, so Reload
        /// has work only after a parse that threw part way.
        /// </summary>
        private string m_StringToParse;
        /// <summary>
        /// Cached query text. Null means stale, and the Query getter or ToString rebuilds it from
        /// the clause fields.
        /// </summary>
        protected string m_Query;
        private TopOperator m_topOp = TopOperator.None;
        private int m_topCount;
        private string m_topField;
        /// <summary>
        /// Sort field symbols in order. A trailing '-' marks descending, as written by ParseSort
        /// and read by ToString and SortItem.CompareTo.
        /// </summary>
        private List<string> m_sortFields = new List<string>();
        public bool Unused { get; set; }
        /// <summary>
        /// Words from the HEADERS clause. RemoveHeaders reads "none" and "onelevel". DoCollapse
        /// reads "footer", "only", "none", "nototal", "onlytotal" and "empty", and treats any
        /// header id found here as folded.
        /// </summary>
        private HashSet<string> m_headersOption = new HashSet<string>();

        /// <summary>
        /// True while m_Elements holds only items, headers and footers and there is no context.
        /// While true, AddRange appends items without '+' operators and Remove(Item) can delete an
        /// element outright.
        /// </summary>
        private bool m_simple = true;
        /// <summary>
        /// Whether m_expandedList matches m_Elements. Mutators clear it through the Expanded
        /// property, so the next GetAllItems expands again.
        /// </summary>
        private bool m_expanded;
        /// <summary>
        /// Refreshed from the "unknownitemscluster" core option on every Parse. When true,
        /// ExpandCluster keeps items that Core.GetItemInfo does not know.
        /// </summary>
        private bool m_IncludeUnknownItems;
        /// <summary>
        /// Output of the last complete DoFilter. GetResultItems prefers the collapsed list, then
        /// this one, then the raw expansion.
        /// </summary>
        private List<ClusterElement> m_FilteredList = null;
        /// <summary>
        /// Output of DoCollapse. DoFilter drops it when a filter that hit not-in-cache values
        /// resolves, so the next collapse works on fresh data.
        /// </summary>
        private List<ClusterElement> m_CollapsedList = null;
        public static readonly int MaxClusterUpdates = 10000;
        /// <summary>
        /// Set by DoFilter when any item's filter value was not in cache. While it is set, Done
        /// stays false and DoFilter keeps the previous filtered list.
        /// </summary>
        private bool m_FilterHasNIC;
        private List<ClusterElement> m_expandedList = new List<ClusterElement>();
        /// <summary>
        /// Each tuple pairs an item symbol with its values for all columns, in m_Columns order. A
        /// non-null m_CollectedValues is what IsCollecting means, and the filtered variant is the
        /// sorted copy DoFilter builds from it.
        /// </summary>
        private List<Tuple<string, List<object>>> m_CollectedValues, m_CollectedFilteredValues;
        /// <summary>
        /// Fields compared to decide whether an item's data changed since its last record. Null or
        /// empty makes CollectData use every column except "updatetime".
        /// </summary>
        private List<string> m_CollectFields = null; 
        /// <summary>
        /// Last compared record per item symbol, used by CollectData for change detection and by
        /// GetLastCollectedValue. Parse carries it over when the new text still has COLLECT.
        /// </summary>
        private ConcurrentDictionary<string, List<object>> m_PrevCollectedItems = new ConcurrentDictionary<string, List<object>>();

        // caching...
        private static Dictionary<Cluster, List<ClusterElement>> m_ExpandedClusters = new Dictionary<Cluster, List<ClusterElement>>();
        /// <summary>
        /// Keyed by header id and column, and the empty id holds the total for the whole list.
        /// Filled by DoAggregate and read by GetStat.
        /// </summary>
        private Dictionary<TsFi, object> AggValues = new Dictionary<TsFi, object>();
        /// <summary>
        /// Clusters that are collecting report high priority.
        /// </summary>
        public bool HighPriority { get { return IsCollecting; } }
        /// <summary>
        /// Set at the end of DoAggregate and reset by Parse. It is part of the Done condition.
        /// </summary>
        private bool m_AggDone;

        /// <summary>
        /// Restores a cluster from its JSON form without parsing text. Columns, elements, sort
        /// fields and header options are null-checked, but clusterJson.SimpleFilter is turned into
        /// a list directly and must not be null. m_Query is left null, so the first Query read
        /// writes the text from this state.
        /// </summary>
        public Cluster(ICoreBase core, string userId, ClusterJson clusterJson)
        {
            UserId = userId;
            Core = core;
            if (clusterJson.Columns != null)
                m_Columns.AddRange(clusterJson.Columns);
            if (clusterJson.Elements != null)
                m_Elements.AddRange(clusterJson.Elements);
            // Assigning through the Context property takes the instance lock and clears the cached
            // text.
            Context = clusterJson.Context;
            // The SimpleFilter setter builds m_Filter from the per-field conditions.
            SimpleFilter = clusterJson.SimpleFilter.ToList();
            m_topOp = clusterJson.TopOp;
            m_topCount = clusterJson.TopCount;
            m_topField = clusterJson.TopField;
            if (clusterJson.SortFields != null)
                m_sortFields.AddRange(clusterJson.SortFields);
            if (clusterJson.HeadersOptionList != null)
            {
                foreach (string item in clusterJson.HeadersOptionList)
                {
                    m_headersOption.Add(item);
                }
            }
        }

        /// <summary>
        /// Starts with no elements, columns or filter, and sets Unused to false.
        /// </summary>
        public Cluster(ICoreBase core, string userId)
        {
            Core = core;
            UserId = userId;
            Unused = false;
        }

        public Cluster(ICoreBase core) : this(core, "")
        { 
          
        }

        /// <summary>
        /// Empties the FROM elements and the expansion but leaves columns, filter, top, sort and
        /// context as they are. Expanded becomes true over the emptied expansion list, so
        /// GetAllItems returns it without expanding. m_Query becomes an empty string rather than
        /// null, so ToString returns "" until a mutator resets it.
        /// </summary>
        public virtual void Clear()
        {
            m_Elements.Clear();
            m_expandedList.Clear();
            m_simple = true;
            Expanded = true;
            m_Query = String.Empty;
        }

        public ICoreBase Core { get; private set; }

        public FieldInfoList Columns { get { return m_Columns; } }
        public List<ClusterElement> Elements { get { return m_Elements; } }
        /// <summary>
        /// Setting the context clears the cached text under the instance lock. It does not touch
        /// Expanded or m_simple, so an expansion built under the old context stays in use until
        /// something else resets it.
        /// </summary>
        public virtual Context Context
        {
            get
            {
                return m_Context;
            }
            set
            {
                lock (this)
                {
                    m_Context = value;
                    m_Query = null;
                }
            }
        }
        /// <summary>
        /// Assigning a filter clears the cached text. Nothing here resets DoFilter's results.
        /// </summary>
        public ExpNode Filter { get { return m_Filter; } set { m_Filter = value; m_Query = null; } }
        /// <summary>
        /// A per-column view of the filter: one entry for each column that has a condition in
        /// m_Filter, found with FindLastFieldNode. The setter rebuilds m_Filter from such a list.
        /// </summary>
        public List<SimpleFilterObject> SimpleFilter
        {
            get
            {
                var lst = new List<SimpleFilterObject>();
                // No filter gives an empty list, and columns without a condition produce no entry.
                if (m_Filter == null)
                    return lst;
                foreach (FieldInfo fi in m_Columns)
                {
                    string op;
                    object const1, const2;
                    var n = m_Filter.FindLastFieldNode(fi, out op, out const1, out const2);
                    if (n != null)
                        lst.Add(new SimpleFilterObject { field = fi, op = op, const1 = const1, const2 = const2 });
                }
                return lst;
            }
            set
            {
                m_Filter = null;
                // Entries whose op is null or "none" are dropped first, so a null list, or one
                // holding only such entries, leaves m_Filter null.
                var lst = value != null ? value.Where(f => { return f.op != null && f.op != "none"; }).ToList() : null;
                if (lst == null || lst.Count == 0)
                    return;
                // The first remaining entry becomes the root node, and the rest are merged into
                // it.
                var f1 = lst[0];
                m_Filter = new ExpNode(f1.field, f1.op, f1.const1, f1.const2);
                // An entry for a field already in the tree overwrites that field's last node; any
                // other entry is added with AddFieldOpConstNode. For example [price > 5, qty < 10,
                // price < 8] gives a tree on price and qty whose price condition ends up as < 8.
                for (int i = 1; i < lst.Count; i++)
                {
                    SimpleFilterObject f = lst[i];
                    string op;
                    object const1, const2;
                    ExpNode n = Filter.FindLastFieldNode(f.field, out op, out const1, out const2);
                    if (n != null)
                    {
                        if (f.op == "none")
                            Filter = Filter.RemoveNode(n);
                        else
                            n.Set2FieldOpConstNode(f.field, f.op, f.const1, f.const2);
                    }
                    else if (f.op != "none")
                        Filter = Filter.AddFieldOpConstNode(false, f.field, f.op, f.const1, f.const2);
                }
            }
        }

        /// <summary>
        /// Replaces the column list with a new list filled from the argument, and clears the cached
        /// text.
        /// </summary>
        public void SetColumns(FieldInfoList columns)
        {
            m_Columns = new FieldInfoList();
            AddFields(columns);
            m_Query = null;
        }


        /// <summary>
        /// Of the column mutators, only this one and SetColumns clear m_Query. The insert and range
        /// variants below leave the cached text as it was.
        /// </summary>
        public virtual void AddField(FieldInfo field)
        {
            m_Columns.Add(field);
            m_Query = null;
        }
        /// <summary>
        /// An index equal to Count appends. Anything outside 0..Count throws AceException with the
        /// index and the count.
        /// </summary>
        public virtual void InsertField(int index, FieldInfo field)
        {
            if (index < 0 || index > m_Columns.Count)
                throw new AceException("Cluster InsertField() - bad column index {0} (count={1})", index, m_Columns.Count);
            m_Columns.Insert(index, field);
        }
        public virtual void AddFields(FieldInfoList fields)
        {
            m_Columns.AddRange(fields);
        }
        public virtual void InsertFields(int index, FieldInfoList fields)
        {
            if (index < 0 || index > m_Columns.Count)
                throw new AceException("Cluster InsertFields() - bad column index {0} (count={1})", index, m_Columns.Count);
            m_Columns.InsertRange(index, fields);
        }

        /// <summary>
        /// Reparses the text left by an unfinished Parse. Errors are logged rather than thrown, and
        /// the cluster keeps whatever state the failed parse left.
        /// </summary>
        public void Reload()
        {
            if (m_StringToParse == null)
                return;
            try
            {
                Parse(m_StringToParse);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e, "failed to reload filtered cluster from: " + m_StringToParse);
            }
        }

        /// <summary>
        /// The getter returns the cached text or writes it with ToString. The setter parses new
        /// text and ignores text equal to the cached one. Setting null only marks the text stale,
        /// so the next read regenerates it from the current state.
        /// </summary>
        public string Query
        {
            get
            {
                if (m_Query != null)
                    return m_Query;
                m_Query = ToString();
                return m_Query;
            }
            set
            {
                if (m_Query == value)
                    return;
                m_Query = value;
                if (m_Query != null)
                    Parse(m_Query);
            }
        }

        /// <summary>
        /// Writes a SELECT list as entries of the form field:mod:mod "header" joined by " , ". Only
        /// settings that differ from the core's own definition of the field (core.GetFieldInfo) are
        /// written. For example, a price column with width 12, where the definition has 10 and
        /// nothing else differs, comes out as price:12. Entries with an empty FullSymbol are
        /// skipped.
        /// </summary>
        public static string FieldInfoListTostring(FieldInfoList fields, ICoreBase core)
        {
            string s = "";
            foreach (FieldInfo fi in fields)
            {
                if (!string.IsNullOrEmpty(fi.FullSymbol))
                {
                    if (s != "")
                        s += " , ";
                    FieldInfo fiDef = core.GetFieldInfo(fi.FullSymbol);
                    var text = fi.FullSymbol;
                    // A formatter is written in double quotes only when it has a format string and
                    // differs from the definition's formatter.
                    if (fi.Formatter != null && !String.IsNullOrEmpty(fi.Formatter.FormatString) &&
                        !fi.Formatter.Equals(fiDef.Formatter))
                        text += ":\"" + fi.Formatter + "\"";
                    // Width 0 means unset and is never written.
                    if (fi.Width != 0 && fi.Width != fiDef.Width)
                        text += ":" + fi.Width;
                    if (fi.AggFunc != fiDef.AggFunc)
                    {
                        string agg = fi.AggFunc.ToString();
                        // Weighted aggregates name their weight field after '*', e.g.
                        // price:wavg*volume, which ParseFieldInfoList reads back.
                        if (IsWagg(fi.AggFunc) && fi.WavgField != null)
                            agg += "*" + fi.WavgField.FullSymbol;
                        text += ":" + agg;
                    }
                    // Headers equal to the definition's header, or to either of the two fixed
                    // texts compared here, are not written.
                    if (!string.IsNullOrEmpty(fi.Header) && fi.Header != fiDef.Header && fi.Header != "מתעדכן" && fi.Header != "שגיאה")
                    {
                        string header = fi.Header;
                        // A header containing double quotes has them removed and is wrapped in
                        // single quotes, so the header Big "X" is written 'Big X'. Other headers
                        // are wrapped in double quotes.
                        if (header.Contains('\"'))
                        {
                            header = header.RxReplace(@"""", "");
                            text += " '" + header + "'";
                        }
                        else
                            text += " \"" + header + "\"";
                    }
                    s += text;
                }
            }
            return s;
        }

        /// <summary>
        /// Writes the clauses in a fixed order (SELECT, FROM, WHERE, TOP, SORTBY, CONTEXT, HEADERS,
        /// COLLECT), each after a line break, and caches the result in m_Query. FROM is written
        /// even when there are no elements. Parse accepts the clauses in any order, so text and
        /// state round-trip.
        /// </summary>
        public override string ToString()
        {
            if (m_Query != null)
                return m_Query;

            string tmp = String.Empty;

            if (m_Columns.Count != 0)
            {
                tmp += "SELECT ";
                // A failure while writing the columns is logged, and the whole list is written
                // again. tmp is only appended to after a successful call, so retries don't
                // duplicate text. The twelfth consecutive failure is rethrown, wrapped.
                int retry = 0;
                while (true)
                {
                    try
                    {
                        tmp += FieldInfoListTostring(m_Columns, Core);
                        break;
                    }
                    catch (Exception e)
                    {
                        AceLogger.WriteException(e, "Cluster.ToString() - serializing columns");
                        if (retry++ > 10)
                            throw new Exception("Cluster.tostring() rethrow: ", e);
                    }
                }
            }

            if (!String.IsNullOrEmpty(tmp))
                tmp = tmp + Environment.NewLine + " ";


            tmp += "FROM ";

            string m_elements = "";
            // Elements are written with single spaces between them, operators included, e.g. a + b
            // - c.
            for (int i = 0; i < m_Elements.Count; i++)
            {
                if (m_elements != "")
                    m_elements += " ";
                m_elements += m_Elements[i].ToString();
            }
            tmp += m_elements;

            if (m_Filter != null)
            {
                tmp = tmp + Environment.NewLine + " WHERE ";
                tmp += m_Filter.ToString();
            }
            // TOP, BOTTOM and MIDDLE are followed by the count and the field symbol, e.g. TOP 5
            // price. An operator value outside these three throws.
            if (m_topOp != TopOperator.None)
            {
                tmp = tmp + Environment.NewLine + " ";
                switch (m_topOp)
                {
                    case TopOperator.Top:
                        tmp += "TOP";
                        break;
                    case TopOperator.Bottom:
                        tmp += "BOTTOM";
                        break;
                    case TopOperator.Middle:
                        tmp += "MIDDLE";
                        break;
                    default:
                        throw new AceException("unknown top operator {0}", m_topOp);
                }
                tmp = tmp + " " + m_topCount + " " + m_topField;
            }
            if (m_sortFields.Count > 0)
            {
                tmp = tmp + Environment.NewLine + " SORTBY ";
                string by = "";
                foreach (string ff in m_sortFields)
                {
                    if (by != "")
                        by += ",";
                    string f = ff;
                    string desc = "";
                    // A stored sort field ending in '-' (spaces may follow it) is written as the
                    // field name followed by DESC, and ParseSort turns DESC back into the trailing
                    // '-'.
                    if (f.RxIsMatch(@"\-\s*$"))
                    {
                        f = rx.Pre;
                        desc = " DESC";
                    }
                    by = by + f + desc;
                }
                tmp += by;
            }

            if (m_Context != null)
                tmp = tmp + Environment.NewLine + " CONTEXT '" + m_Context + "'";
            // Header options are written comma-joined, in set order.
            var headers = new HashSet<string>(HeadersOption);
            if (headers.Count > 0)
            {
                tmp = tmp + Environment.NewLine + " HEADERS ";
                tmp += string.Join(",", headers);
            }
            // COLLECT is written whenever the cluster is collecting. The ON list is written only
            // when collect fields exist and are non-empty.
            if (m_CollectedValues != null)
            {
                tmp = tmp + Environment.NewLine + " COLLECT";
                if (m_CollectFields != null && m_CollectFields.Count > 0)
                    tmp = tmp + " ON " + string.Join(",", m_CollectFields);
            }


            m_Query = tmp;
            return tmp;
        }

           /// <summary>
           /// Like ToString but without SELECT, SORTBY and HEADERS. It neither reads nor updates
           /// m_Query, so the text is rebuilt on every call.
           /// </summary>
           public string ToShortString()
        {
            string tmp = String.Empty;
            tmp += "FROM ";

            string m_elements = "";
            for (int i = 0; i < m_Elements.Count; i++)
            {
                if (m_elements != "")
                    m_elements += " ";
                m_elements += m_Elements[i].ToString();
            }
            tmp += m_elements;

            if (m_Filter != null)
            {
                tmp = tmp + Environment.NewLine + " WHERE ";
                tmp += m_Filter.ToString();
            }
            if (m_topOp != TopOperator.None)
            {
                tmp = tmp + Environment.NewLine + " ";
                switch (m_topOp)
                {
                    case TopOperator.Top:
                        tmp += "TOP";
                        break;
                    case TopOperator.Bottom:
                        tmp += "BOTTOM";
                        break;
                    case TopOperator.Middle:
                        tmp += "MIDDLE";
                        break;
                    default:
                        throw new AceException("unknown top operator {0}", m_topOp);
                }
                tmp = tmp + " " + m_topCount + " " + m_topField;
            }
            if (m_Context != null)
                tmp = tmp + Environment.NewLine + " CONTEXT '" + m_Context + "'";

            if (m_CollectedValues != null)
            {
                tmp = tmp + Environment.NewLine + " COLLECT";
                if (m_CollectFields != null && m_CollectFields.Count > 0)
                    tmp = tmp + " ON " + string.Join(",", m_CollectFields);
            }

            return tmp;
        }
        /// <summary>
        /// Builds a new cluster from two by choosing, clause by clause, the first, the second, both
        /// or neither. The result has an empty UserId and no cached text, so reading Query writes
        /// it from the chosen parts.
        /// </summary>
        public static Cluster JoinClusters(ICoreBase core, Cluster c1, Cluster c2,
            JoinAction select, JoinAction from, JoinAction where, JoinAction top,
            JoinAction sortby, JoinAction context, JoinAction headers, JoinAction collect)
        {
            Cluster c = new Cluster(core);

            // Context and top each hold a single setting, so Combine for them is turned into None
            // and the result gets neither.
            if (context == JoinAction.Combine)
                context = JoinAction.None;
            if (top == JoinAction.Combine)
                top = JoinAction.None;



            // Columns
            c.m_Columns = new FieldInfoList();
            // Under Combine, columns, elements and sort fields are the first cluster's entries
            // followed by the second's.
            if (select == JoinAction.First || select == JoinAction.Combine)
                c.m_Columns.AddRange(c1.m_Columns.ToArray());
            if (select == JoinAction.Second || select == JoinAction.Combine)
                c.m_Columns.AddRange(c2.m_Columns.ToArray());

            // Elements
            c.m_Elements = new List<ClusterElement>();
            if (@from == JoinAction.First || @from == JoinAction.Combine)
                c.m_Elements.AddRange(c1.m_Elements.ToArray());
            if (@from == JoinAction.Second || @from == JoinAction.Combine)
            {
                // When both sides contribute elements, a '+' operator joins them, so elements a b
                // and c combine to a b + c.
                if (c.Elements.Count > 0)
                    c.Elements.Add(new ClusterElement("+", ClusterElementKind.Operator));
                c.m_Elements.AddRange(c2.m_Elements.ToArray());
            }


            // Filters are joined as text ("first AND second" under Combine) and parsed again into
            // a new tree, so the result shares no nodes with either source.
            string query = null;
            if (where == JoinAction.First && c1.m_Filter != null)
                query = c1.m_Filter.ToString();
            else if (where == JoinAction.Second && c2.m_Filter != null)
                query = c2.m_Filter.ToString();
            else if (where == JoinAction.Combine)
            {
                if (c1.m_Filter != null)
                    query = c1.m_Filter.ToString();
                if (c2.m_Filter != null)
                {
                    if (query == null)
                        query = c2.m_Filter.ToString();
                    else
                        query = query + " AND " + c2.m_Filter.ToString();
                }
            }
            if (query != null)
            {
                FCLexer lex = new FCLexer(query);
                c.m_Filter = ParseWhere(lex);
            }


            // Top
            Cluster source = null;
            if (top == JoinAction.First)
                source = c1;
            else if (top == JoinAction.Second)
                source = c2;
            if (source != null)
            {
                c.m_topOp = source.m_topOp;
                c.m_topCount = source.m_topCount;
                c.m_topField = source.m_topField;
            }

            c.m_sortFields = new List<string>();
            if (sortby == JoinAction.First || sortby == JoinAction.Combine)
                c.m_sortFields.AddRange(c1.m_sortFields.ToArray());
            if (sortby == JoinAction.Second || sortby == JoinAction.Combine)
                c.m_sortFields.AddRange(c2.m_sortFields.ToArray());

            // The chosen context is copied through its text into a new Context object.
            c.Context = null;
            if (context == JoinAction.First && c1.Context != null)
                c.Context = new Context(c1.Context.ToString());
            if (context == JoinAction.Second && c2.Context != null)
                c.Context = new Context(c2.Context.ToString());

            // Header options: First or Second copies one set, and Combine unions both.
            c.HeadersOption = new HashSet<string>();
            if (headers == JoinAction.First && c1.HeadersOption != null)
                c.HeadersOption = new HashSet<string>(c1.HeadersOption);
            else if (headers == JoinAction.Second && c2.HeadersOption != null)
                c.HeadersOption = new HashSet<string>(c2.HeadersOption);
            else if (headers == JoinAction.Combine)
            {
                if (c1.HeadersOption != null)
                    c.HeadersOption = new HashSet<string>(c1.HeadersOption);
                if (c2.HeadersOption != null)
                {
                    if (c.HeadersOption == null)
                        c.HeadersOption = new HashSet<string>(c2.HeadersOption);
                    else
                        c.HeadersOption.UnionWith(c2.HeadersOption);
                }
            }

            // Collect

            if (collect != JoinAction.None)
            {
                // When either source is collecting, the result collects with an empty record list.
                // Its collect fields come from the chosen sides, and a side without fields adds
                // none.
                if (c1.m_CollectedValues != null || c2.m_CollectedValues != null)
                {
                    c.m_CollectedValues = new List<Tuple<string, List<object>>>();
                    if (c1.m_CollectFields != null || c2.m_CollectFields != null)
                    {
                        c.m_CollectFields = new List<string>();
                        if (collect == JoinAction.First || collect == JoinAction.Combine)
                        {
                            if (c1.m_CollectFields != null)
                                c.m_CollectFields.AddRange(c1.m_CollectFields.ToArray());
                        }

                        if (collect == JoinAction.Second || collect == JoinAction.Combine)
                        {
                            if (c2.m_CollectFields != null)
                                c.m_CollectFields.AddRange(c2.m_CollectFields.ToArray());
                        }
                    }
                }
            }
            // Query
            c.m_Query = null;
            return c;
        }
        /// <summary>
        /// Replaces the whole clause state from query text under the instance lock. Every clause is
        /// cleared first and then read in any order. Each clause may appear at most once, and a
        /// repeat or an unknown keyword throws AceException. If parsing throws, the cluster keeps
        /// the clauses read so far and Reload can retry. On success the text itself, not a rewrite
        /// of it, becomes the cached query.
        /// </summary>
        public void Parse(string s)
        {
            // A null argument throws rather than clearing the cluster.
            if (s == null)
                throw new AceException("Cluster.Parse() - param is null");

            lock (this)
            {
                m_Query = null;
                m_StringToParse = s;
                bool fromFound = false;

                FCLexer lex = new FCLexer(s);
                m_Elements.Clear();
                m_Columns.Clear();
                m_sortFields.Clear();
                m_Filter = null;
                m_topOp = TopOperator.None;
                m_Context = null;
                m_headersOption.Clear();
                // Previous collected records and change-detection state are kept aside, so a
                // reparse whose text still has COLLECT continues from them instead of starting
                // empty.
                List<Tuple<string, List<object>>> prevVals = m_CollectedValues;
                ConcurrentDictionary<string, List<object>> prevItems = m_PrevCollectedItems;
                m_CollectedValues = null;
                m_CollectedFilteredValues = null;
                m_CollectFields = null;
                m_AggDone = false;

                // The option is read again on each parse.
                m_IncludeUnknownItems = Core.Options != null && Core.Options.Contains("unknownitemscluster");

                // Text that doesn't begin with a keyword is read as a FROM clause, so "a + b WHERE
                // ..." works without the word FROM.
                if (lex.PeekToken().TokenKind != FCTokenKind.Keyword)
                {
                    ParseFrom(this, lex);
                    fromFound = true;
                }

                FCToken tok;
                while ((tok = lex.NextToken()).TokenKind != FCTokenKind.EOF)
                {
                    if (tok.Token == "from")
                    {
                        if (fromFound)
                            throw new AceException("multiple from statements in {0}", s);
                        ParseFrom(this, lex);
                        fromFound = true;
                    }
                    else if (tok.Token == "select")
                    {
                        // Duplicate detection relies on each clause's field being empty after the
                        // reset above; a second SELECT, for example, finds columns already
                        // present.
                        if (m_Columns.Count > 0)
                            throw new AceException("multiple select statements in {0}", s);
                        ParseSelect(this, lex, UserId);
                    }
                    else if (tok.Token == "where")
                    {
                        if (m_Filter != null)
                            throw new AceException("multiple where statements in {0}", s);
                        m_Filter = ParseWhere(lex);
                    }
                    else if (tok.Token == "top" || tok.Token == "bottom" || tok.Token == "middle")
                    {
                        if (m_topOp != TopOperator.None)
                            throw new AceException("multiple top/bottom statements in {0}", s);
                        // All three keywords share one TopOperator slot, and ParseTop reads the
                        // same count-and-field syntax for each.
                        m_topOp = TopOperator.Top;
                        if (tok.Token == "bottom")
                            m_topOp = TopOperator.Bottom;
                        if (tok.Token == "middle")
                            m_topOp = TopOperator.Middle;
                        ParseTop(lex);
                    }
                    else if (tok.Token == "sortby")
                    {
                        if (m_sortFields.Count != 0)
                            throw new AceException("multiple sort statements in {0}", s);
                        // ParseSort appends, so the list is cleared before reading.
                        m_sortFields.Clear();
                        ParseSort(lex);
                    }
                    else if (tok.Token == "headers")
                    {
                        if (m_headersOption.Count != 0)
                            throw new AceException("multiple Headers statements in {0}", s);
                        // ParseHeaders adds into the cluster's set through HeadersOption, so a
                        // fresh set is installed first.
                        m_headersOption = new HashSet<string>();
                        ParseHeaders(this, lex);
                    }
                    else if (tok.Token == "context")
                    {
                        if (m_Context != null)
                            throw new AceException("multiple context statements in {0}", s);
                        // The context value must be a string token, e.g. CONTEXT 'text'; any other
                        // token throws.
                        FCToken ctok = lex.NextToken();
                        if (ctok.TokenKind != FCTokenKind.String)
                            throw new AceException("badly formed context: {0}", s);
                        m_Context = new Context(ctok.Value.ToString());
                    }
                    else if (tok.Token == "collect")
                    { 
                        if (m_CollectedValues != null || m_CollectFields != null)
                            throw new AceException("multiple collect statements in {0}", s);
                        // ParseCollect leaves a non-null collect field list, which is what makes a
                        // second COLLECT throw.
                        ParseCollect(this, lex);
                        // Collecting resumes with copies of the records saved above, or with an
                        // empty list if there were none.
                        if (prevVals != null)
                            m_CollectedValues = new List<Tuple<string, List<object>>>(prevVals);
                        else
                            m_CollectedValues = new List<Tuple<string, List<object>>>();
                        m_PrevCollectedItems = new ConcurrentDictionary<string, List<object>>(prevItems);
                    }
                    else if (tok.TokenKind != FCTokenKind.EOF)
                        throw new AceException("unknown filtered cluster keyword? ({0}", tok.Token);
                }
                // The original text is cached verbatim, and m_StringToParse goes back to null to
                // show the parse completed.
                m_Query = m_StringToParse;
                m_StringToParse = null;
            }
        }


        /// <summary>
        /// Used in error messages. A null token is shown as "null".
        /// </summary>
        private static string GetTokVal(FCToken tok)
        {
            if (tok == null)
                return "null";
            return tok.Token;
        }

        /// <summary>
        /// Requires the core and its options to exist and contain "largecluster". Without it,
        /// ParseFrom rejects the item root.
        /// </summary>
        public static bool AllowLargeClusters(ICoreBase core)
        {
            return core != null && core.Options != null && core.Options.Contains("largecluster");
        }

        /// <summary>
        /// Reads FROM elements until a token that is not a context block, identifier, number,
        /// operator or string, typically the next keyword, and returns that token to the lexer.
        /// Identifiers and numbers become items, and operators become operator elements. A quoted
        /// string starting with '=' becomes an item named by the rest of the string; any other
        /// quoted string becomes a header element.
        /// </summary>
        private static void ParseFrom(Cluster cluster, FCLexer lex)
        {
            Context context = null;
            FCToken tok;
            while ((tok = lex.NextToken()).TokenKind != FCTokenKind.EOF)
            {
                if (tok.TokenKind == FCTokenKind.Op && tok.Token == "{")
                {
                    // One Context object serves the whole clause, and later {key:"value"} blocks
                    // add keys to it. Each item stores the context's text as it is when the item
                    // is added, so a block affects only the items after it.
                    if (context == null)
                        context = new Context("");
                    if (!ParseContext(context, lex))
                        throw new AceException("badly formed context in from");
                    continue;
                }
                else if (tok.TokenKind == FCTokenKind.Id || tok.TokenKind == FCTokenKind.Int)
                {
                    // The symbol root, in any letter case, is refused unless large clusters are
                    // allowed.
                    if (Regex.IsMatch(tok.Token, @"^root$", RegexOptions.IgnoreCase) && !AllowLargeClusters(cluster.Core))
                        throw new AceException("ParseFrom: root not allowed");
                    cluster.AddItem(tok.Token, context != null ? context.ToString() : null);
                }
                else if (tok.TokenKind == FCTokenKind.Op)
                {
                    cluster.AddOp(tok.Token);
                }
                else if (tok.TokenKind == FCTokenKind.String)
                {
                    // UnQuote strips the surrounding quotes, so '=abc' adds item abc and 'Totals'
                    // adds a header with that text.
                    var s = UnQuote(tok.Token);
                    if (s.StartsWith("="))
                        cluster.AddItem(s.Substring(1), context != null ? context.ToString() : null);
                    else
                        cluster.AddHeader(s);
                }
                else
                    break;
            }
            // EOF is not pushed back, but any other stopping token is, so Parse's loop sees the
            // keyword.
            if (tok.TokenKind != FCTokenKind.EOF)
                lex.PushBack(tok);
        }
        /// <summary>
        /// Reads the inside of a context block after its opening brace: key ':' string pairs
        /// separated by commas, then '}'. Keys may be identifiers or numbers. It returns false at
        /// the first token that breaks this form, without giving back the tokens already read, so
        /// callers throw. An empty block {} also returns false, because a key is required.
        /// </summary>
        public static bool ParseContext(Context context, FCLexer lex)
        {
            while (true)
            {
                FCToken tok = lex.NextToken();
                if (tok.TokenKind != FCTokenKind.Id && tok.TokenKind != FCTokenKind.Int)
                    return false;
                string key = tok.Token;
                tok = lex.NextToken();
                if (tok.TokenKind != FCTokenKind.Op || tok.Token != ":")
                    return false;
                tok = lex.NextStrToken();
                if (tok.TokenKind != FCTokenKind.String)
                    return false;
                string val = tok.Value as string;
                context[key] = val;
                // A comma continues the list. Anything else ends it and must be the closing brace.
                if (lex.PeekToken().Token != ",")
                    break;
                lex.NextToken();
            }
            if (lex.PeekToken().Token != "}")
                return false;
            lex.NextToken();
            return true;
        }

        /// <summary>
        /// Removes one pair of enclosing quotes: double quotes if the text starts with one,
        /// otherwise single quotes. Text without a matching closing quote is returned unchanged,
        /// e.g. "abc keeps its quote.
        /// </summary>
        private static string UnQuote(string s)
        {
            if (s.RxIsMatch(@"^"""))
            {
                s = s.RxReplace(@"^""(.*)""$", "$1");
            }
            else
            {
                s = s.RxReplace(@"^'(.*)'$", "$1");
            }
            return s;
        }
        /// <summary>
        /// Reads one field name with an optional {…} context block after it. Returns null only at
        /// end of input; any other non-identifier token throws.
        /// </summary>
        private static Field ParseField(FCLexer lex)
        {
            FCToken tok = lex.NextToken();
            if (tok.TokenKind == FCTokenKind.EOF)
                return null;
            if (tok.TokenKind != FCTokenKind.Id)
                throw new AceException("ParseField: bad field: " + tok.Token);
            string name = tok.Token;
            Context context = null;
            if (lex.PeekToken().Token == "{") // context
            {
                lex.NextToken();
                context = new Context("");
                if (!ParseContext(context, lex))
                    throw new AceException("badly formed context in ParseField");
            }
            Field fi = new Field(name);
            fi.Context = context;
            return fi;
        }

        /// <summary>
        /// Reads a comma-separated SELECT list. Each field must exist in the core's field
        /// definitions for the user, or AceException is thrown, and its definition is wrapped in a
        /// new FieldInfo before the text's context and modifiers are set. After the name come any
        /// number of ':' modifiers (a format, a quoted format string, a width or an aggregate name)
        /// and an optional quoted header, e.g. price:12:sum "Total". The first token after an entry
        /// that isn't a comma ends the list and is pushed back.
        /// </summary>
        private static FieldInfoList ParseFieldInfoList(FCLexer lex, ICoreBase core, string userId)
        {
            FieldInfoList list = new FieldInfoList();
            FCToken tok;
            do
            {
                Field field = ParseField(lex);
                // End of input right after a comma, or an empty list, returns what was read so
                // far.
                if (field == null)
                    return list;
                FieldInfo fi = core.GetFieldInfo(field.FullSymbol, userId);
                if (fi == null)
                    throw new AceException("unknown select field: " + field.FullSymbol);
                fi = new FieldInfo(fi);
                fi.Context = field.Context;

                while ((tok = lex.NextToken()).Token == ":")
                {
                    lex.NextTokenAllowFormat();
                    tok = lex.NextToken();

                    if (tok.TokenKind == FCTokenKind.Format)
                        fi.Formatter = new Formatter(tok.Token);
                    else if (tok.TokenKind == FCTokenKind.String)
                        fi.Formatter = new Formatter((string)tok.Value);
                    else if (tok.TokenKind == FCTokenKind.Int)
                    {
                        // Widths are clamped to 1..199, so 0 becomes 1 and 500 becomes 199.
                        int width = (int)tok.Value;
                        if (width > 199)
                            width = 199;
                        if (width < 1)
                            width = 1;
                        fi.Width = width;
                    }
                    else if (tok.TokenKind == FCTokenKind.Id && tok.Token.RxIsMatch(@"^(count|sum|avg|min|max|wavg|wsum|sqr|stddev|none)$"))
                    {
                        // The aggregate name has already matched one of the listed words exactly,
                        // and Enum.Parse maps it to AggFunc ignoring case.
                        fi.AggFunc = (AggFunc)Enum.Parse(typeof(AggFunc), tok.Token, true);
                        // wavg and wsum need '*' and a weight field, e.g. price:wavg*volume.
                        if (tok.Token == "wavg" || tok.Token == "wsum")
                        {
                            tok = lex.NextToken();
                            if (tok.Token != "*")
                                throw new AceException("expected * field after wavg, but found:" + tok.Token);
                            fi.WavgField = ParseField(lex);
                            if (fi.WavgField == null)
                                throw new AceException("expected field after wavg *");
                        }
                    }
                    else
                        throw new AceException("unexpected field modifier after ':' " + tok.Token);
                }
                // The token that ended the modifiers may be the header string. If so, the token
                // after it is the one tested for a comma.
                if (tok.TokenKind == FCTokenKind.String)
                {
                    fi.Header = (string)tok.Value;
                    tok = lex.NextToken();
                }
                list.Add(fi);
            } while (tok.Token == ",");
            lex.PushBack(tok);

            return list;
        }

        /// <summary>
        /// Parses a SELECT list from text. The userId is optional and defaults to the empty string.
        /// </summary>
        public static FieldInfoList ParseFieldInfoList(string s, ICoreBase core, string userId = "")
        {
            FCLexer lex = new FCLexer(s);
            return ParseFieldInfoList(lex, core, userId);
        }
        /// <summary>
        /// Replaces the cluster's columns with the parsed list.
        /// </summary>
        private static void ParseSelect(Cluster cluster, FCLexer lex, string userId)
        {
            cluster.m_Columns = ParseFieldInfoList(lex, cluster.Core, userId);
        }

        /// <summary>
        /// Reads comma-separated identifiers into the cluster's header options. A keyword ends the
        /// clause and is pushed back, and any other non-identifier throws. An option with no comma
        /// after it ends the clause.
        /// </summary>
        private static void ParseHeaders(Cluster cluster, FCLexer lex)
        {
            FCToken tok;
            while (true)
            {
                tok = lex.NextToken();
                if (tok.TokenKind == FCTokenKind.Keyword)
                {
                    lex.PushBack(tok);
                    return;
                }
                if (tok.TokenKind == FCTokenKind.EOF)
                    break;
                if (tok.TokenKind != FCTokenKind.Id)
                    throw new AceException("bad header token ({0})", tok.Token);
                cluster.HeadersOption.Add(tok.Token);
                if (lex.PeekToken().Token != ",")
                    break;
                lex.NextToken();
            }
        }

        /// <summary>
        /// With no ON, the collect field list stays empty, which later makes CollectData compare
        /// every column. After ON, identifiers are read comma-separated, as in ParseHeaders.
        /// </summary>
        private static void ParseCollect(Cluster cluster, FCLexer lex)
        {
            cluster.m_CollectFields = new List<string>();
            if (lex.PeekToken().Token.ToLower() != "on")
                return;
            lex.NextToken();
            FCToken tok;
            while (true)
            {
                tok = lex.NextToken();
                if (tok.TokenKind == FCTokenKind.Keyword)
                {
                    lex.PushBack(tok);
                    return;
                }
                if (tok.TokenKind == FCTokenKind.EOF)
                    break;
                if (tok.TokenKind != FCTokenKind.Id)
                    throw new AceException("bad collect field token ({0})", tok.Token);
                cluster.m_CollectFields.Add(tok.Token);
                if (lex.PeekToken().Token != ",")
                    break;
                lex.NextToken();
            }
        }
        ///////////////////////////////////////////////////
        public bool LoadFromFile(string fileName, out string message)
        {
            // Loads a query stored as the text of an XML file. A document type, if present, must
            // be named Cluster, and the root element must be Cluster. A failed read, a wrong
            // document or a parse exception returns false with a message instead of throwing.
            var doc = new XmlDocument();
            message = string.Empty;

            if (!AceFile.Instance.TryReadUserXmlFile(null, doc, fileName))
            {
                message = "Failed to read cluster file";
                return false;
            }
            if ((doc.DocumentType != null && doc.DocumentType.Name != typeof(Cluster).Name) ||
                    doc.DocumentElement.Name != "Cluster")
            {
                message = String.Format("{0} \nThis file is not a cluster file", fileName);
                return false;
            }
            try
            {
                Parse(doc.DocumentElement.InnerText);
                return true;
            }
            catch (Exception e)
            {
                message = "Exception while loading cluster from file " + fileName;
                AceLogger.WriteException(e);
                return false;
            }
        }
        public TopOperator TopOp
        {
            get { return m_topOp; }
        }
        public int TopCount
        {
            get { return m_topCount; }
        }
        public string TopField
        {
            get { return m_topField; }
        }
        /// <summary>
        /// Sets the top clause directly, without checking the count, and clears the cached text. It
        /// does not reset filtering results.
        /// </summary>
        public void SetTop(TopOperator op, int count, string field)
        {
            m_topOp = op;
            m_topCount = count;
            m_topField = field;
            m_Query = null;
        }
        public void GetTop(out TopOperator op, out int count, out string field)
        {
            op = m_topOp;
            count = m_topCount;
            field = m_topField;
        }

        /// <summary>
        /// Expects a positive integer and a field, e.g. TOP 5 price. A missing or non-integer
        /// count, a count of zero or less, or a missing field throws. The field is stored by its
        /// full symbol.
        /// </summary>
        private void ParseTop(FCLexer lex)
        {
            FCToken tok = lex.NextToken();
            if (tok.TokenKind != FCTokenKind.Int)
                throw new AceException("badly formed TOP: ({0})", GetTokVal(tok));
            m_topCount = (int)tok.Value;
            if (m_topCount <= 0)
                throw new AceException("bad TOP count {0}", m_topCount);
            Field field = ParseField(lex);
            if (field == null)
                throw new AceException("badly formed TOP field");
            m_topField = field.FullSymbol;
        }

        public List<string> SortFields
        {
            get { return m_sortFields; }
        }

        /// <summary>
        /// Reads comma-separated fields, each optionally followed by ASC or DESC in any letter
        /// case, and stores DESC as a trailing '-'. For example SORTBY price DESC, name gives
        /// ["price-", "name"].
        /// </summary>
        private void ParseSort(FCLexer lex)
        {
            while (true)
            {
                Field field = ParseField(lex);
                if (field == null)
                    break;

                string fullSymbol = field.FullSymbol;

                var order = lex.PeekToken().Token.ToLower();
                if (order == "asc" || order == "desc")
                {
                    lex.NextToken();
                    if (order == "desc")
                        fullSymbol += '-';
                }

                m_sortFields.Add(fullSymbol);

                if (lex.PeekToken().Token != ",")
                    break;
                lex.NextToken();
            }
        }

        /// <summary>
        /// Creates an empty context first when none exists, through the property, which clears the
        /// cached text; the Context setter's lock on the same instance is re-entered. Setting a key
        /// on an existing context goes through its indexer and does not clear m_Query.
        /// </summary>
        public void SetContextValue(string key, string val)
        {
            lock (this)
            {
                if (Context == null)
                    Context = new Context("");
                Context[key] = val;
            }
        }
        /// <summary>
        /// Returns null when there is no context.
        /// </summary>
        public string GetContextValue(string key)
        {
            if (Context == null)
                return null;
            return Context[key];
        }

        /// <summary>
        /// The setter swaps in a different set without clearing the cached text.
        /// </summary>
        public HashSet<string> HeadersOption
        {
            get
            {
                return m_headersOption;
            }
            set
            {
                m_headersOption = value;
            }
        }

        /// <summary>
        /// Returns a new list, so changes to it don't reach the options.
        /// </summary>
        public List<string> HeadersOptionList
        {
            get { return m_headersOption.ToList(); }
        }

        /// <summary>
        /// Clears the cached text so that ToString writes the new option.
        /// </summary>
        public void AddHeadersOption(string h)
        {
            m_headersOption.Add(h);
            m_Query = null; // force new query
        }

        /// <summary>
        /// Evaluates the filter for one item and needs a non-null filter. Only a bool true result
        /// passes, so errors and not-in-cache values count as false.
        /// </summary>
        public bool CheckCondition(Item item, Context context = null)
        {
            object val = m_Filter.Eval(new ExpNodeClasterDataField(Core, UserId, item, context));
            return val is bool && (bool)val;
        }

        /// <summary>
        /// Compares FROM elements in order, header options, filter, top settings, sort fields in
        /// order, and context. Columns and collect settings are not compared. A null argument
        /// throws.
        /// </summary>
        public bool SameItems(Cluster cluster)
        {
            if (cluster == null)
                throw new AceException("null cluster");
            if (m_Elements.Count != cluster.m_Elements.Count)
                return false;
            for (int i = 0; i < m_Elements.Count; i++)
            {
                if (!m_Elements[i].Equals(cluster.m_Elements[i]))
                    return false;
            }
            if (!m_headersOption.SetEquals(cluster.m_headersOption))
                return false;
            // Filters are equal when both are null or when IsEqualSlow says so.
            if (m_Filter == null && cluster.m_Filter != null)
                return false;
            if (m_Filter != null && !m_Filter.IsEqualSlow(cluster.m_Filter))
                return false;
            if (m_topOp != cluster.m_topOp)
                return false;
            if (m_topCount != cluster.m_topCount)
                return false;
            if (m_topField != cluster.m_topField)
                return false;
            if (m_sortFields.Count != cluster.m_sortFields.Count)
                return false;
            for (int i = 0; i < m_sortFields.Count; i++)
            {
                if (m_sortFields[i] != cluster.m_sortFields[i])
                    return false;
            }
            if (m_Context == null && cluster.m_Context != null)
                return false;
            if (m_Context != null && !m_Context.Equals(cluster.m_Context))
                return false;
            return true;
        }

        /// <summary>
        /// Takes over another cluster's computed lists (expansion, filtered and collapsed) as new
        /// list copies, along with its simple and expanded flags, without copying its clauses. When
        /// the copied expansion is current, it is registered in the static cache under this
        /// instance, so cache clearing reaches this cluster too.
        /// </summary>
        public void CopyItemsFrom(Cluster cluster)
        {
            if (cluster == null)
                throw new AceException("copy items: null cluster");
            if (cluster.m_expandedList != null)
                this.m_expandedList = new List<ClusterElement>(cluster.m_expandedList);
            else
                this.m_expandedList = null;
            this.m_simple = cluster.m_simple;
            this.m_expanded = cluster.m_expanded;
            if (m_expandedList != null && m_expanded)
            {
                lock (m_ExpandedClusters)
                {
                    m_ExpandedClusters[this] = m_expandedList;
                }
            }
            if (cluster.m_FilteredList != null)
                this.m_FilteredList = new List<ClusterElement>(cluster.m_FilteredList);
            else
                this.m_FilteredList = null;

            if (cluster.m_CollapsedList != null)
                this.m_CollapsedList = new List<ClusterElement>(cluster.m_CollapsedList);
            else
                this.m_CollapsedList = null;
        }

        /// <summary>
        /// Marks the expansion stale, so the next GetAllItems rebuilds it.
        /// </summary>
        public void ClearCache()
        {
            Expanded = false;
        }
        /// <summary>
        /// Appends an item as an Item, Chain or Header element. A '+' joins it to the previous
        /// element when that element isn't already an operator. Headers are stored in
        /// GetHeaderSymbol form, and the element keeps the item's context text.
        /// </summary>
        public virtual void Add(Item i)
        {
            // Chain test
            ItemInfo ii = i as ItemInfo;
            ItemHeader ih = i as ItemHeader;

            var kind = ClusterElementKind.Item;
            var elmemString = i.Symbol;
            if (ii != null && ii.IsChain)
                kind = ClusterElementKind.Chain;
            else if (ih != null)
            {
                kind = ClusterElementKind.Header;
                elmemString = GetHeaderSymbol(ih);
            }

            AddNeededPlusOp();
            m_Elements.Add(new ClusterElement(elmemString, kind, i.GetContextString()));
            m_Query = null;
            Expanded = false;
            CheckIfSimple();
        }
        /// <summary>
        /// Chooses the element kind as Add does and inserts at index. If a '+' has to be inserted
        /// first, the element goes after that operator, so inserting b at 1 into [a] gives [a, +,
        /// b].
        /// </summary>
        public virtual void InsertItem(Item i, int index)
        {
            // Chain test
            ItemInfo ii = i as ItemInfo;
            ItemHeader ih = i as ItemHeader;

            var kind = ClusterElementKind.Item;
            var elemetString = i.Symbol;
            if (ii != null && ii.IsChain)
                kind = ClusterElementKind.Chain;
            else if (ih != null)
            {
                kind = ClusterElementKind.Header;
                elemetString = GetHeaderSymbol(ih);
            }

            int countBefore = m_Elements.Count;
            AddNeededPlusOp(index);
            if (m_Elements.Count > countBefore)
                index++;

            m_Elements.Insert(index, new ClusterElement(elemetString, kind, i.GetContextString()));
            Expanded = false;
            CheckIfSimple();
            m_Query = null;
        }

        /// <summary>
        /// Encodes a header as the level, then '+' when collapsed or '-' otherwise, then
        /// "^symbol^caption". Level 2, collapsed, symbol user.3 and caption X give "2+^user.3^X".
        /// GetHeadId reads the level and symbol back from this form.
        /// </summary>
        public static string GetHeaderSymbol(ItemHeader header)
        {
            return header.Level + (header.Collapsed ? "+" : "-") + "^" + header.Symbol + "^" + header.Caption;
        }

        /// <summary>
        /// While the cluster is simple, plain items are appended with no operators between them,
        /// which ExpandCluster reads as one list. The first chain switches the cluster to
        /// non-simple, and from then on each item is joined with '+'. Adding a, b, chain C and d
        /// gives [a, b, +, C, +, d].
        /// </summary>
        public virtual void AddRange(IEnumerable<Item> ie)
        {
            foreach (Item i in ie)
            {
                // Chain test
                ItemInfo ii = i as ItemInfo;
                bool isChain = ii != null && ii.IsChain;

                string context = null;
                if (i != null && i.Context != null)
                    context = i.Context.ToString();
                if (!isChain && m_simple)
                    m_Elements.Add(new ClusterElement(i.Symbol, ClusterElementKind.Item, context));
                else
                {
                    m_simple = false;
                    AddNeededPlusOp();
                    var kind = isChain ? ClusterElementKind.Chain : ClusterElementKind.Item;
                    m_Elements.Add(new ClusterElement(i.Symbol, kind, context));
                    m_Query = null;
                }
            }

            m_Query = null;
            Expanded = false;
        }

        /// <summary>
        /// Inserts a '+' at idx (the end by default) when the element before idx is not an
        /// operator. Nothing is inserted into an empty list, at position 0 or past the end.
        /// </summary>
        private void AddNeededPlusOp(int idx = -1)
        {
            if (idx == -1)
                idx = m_Elements.Count;
            if (m_Elements.Count == 0 || idx == 0 || m_Elements.Count < idx)
                return;
            if (m_Elements[idx - 1].Kind == ClusterElementKind.Operator)
                return;

            m_Elements.Insert(idx, new ClusterElement("+", ClusterElementKind.Operator, null));
        }

        /// <summary>
        /// Private flag over m_expanded. Setting it false is how mutators mark the expansion stale.
        /// </summary>
        private bool Expanded
        {
            get { return m_expanded; }
            set { m_expanded = value; }
        }
        /// <summary>
        /// Returns true once the expansion is current.
        /// </summary>
        public bool NeedRefresh
        {
            get { return m_expanded; }
        }

        public static int GetExpandedClusterscount()
        {
            return m_ExpandedClusters.Count;
        }

        /// <summary>
        /// Reparses clusters in the static expansion cache from their own query text and removes
        /// them from the cache. With no context, every cached cluster is affected. With a context,
        /// only clusters that have any context of their own or on any FROM element are affected,
        /// whatever its value. Parsing happens after the lock is released, and a failure is logged
        /// per cluster.
        /// </summary>
        public static void ClearAllCache(Context context = null)
        {
            var keys = new List<Cluster>();
            var refresh = new List<Tuple<Cluster, string>>();
            lock (m_ExpandedClusters)
            {
                foreach (Cluster key in m_ExpandedClusters.Keys)
                {
                    if (context == null || ClusterDependsOnContext(key, context))
                    {
                        // The text is taken before clearing, since the Query getter writes it from
                        // the current state; setting Query to null then only marks it stale.
                        refresh.Add(Tuple.Create(key, key.Query));
                        key.Query = null;
                        keys.Add(key);
                    }
                }
                if (context == null)
                    m_ExpandedClusters.Clear();
                else if (keys.Count > 0)
                {
                    foreach (Cluster key in keys)
                        m_ExpandedClusters.Remove(key);
                }
            }
            foreach (var c in refresh)
            {
                try
                {
                    c.Item1.Parse(c.Item2);
                    // Parse does not change the expanded flag, so it is cleared here to force a
                    // fresh expansion.
                    c.Item1.Expanded = false;
                }
                catch (Exception e)
                {
                    AceLogger.WriteException(e, "Cluster.ClearAllCache(): Exception parsing cluster " + c.Item2);
                }
            }
        }

        /// <summary>
        /// Works like ClearAllCache, but only for clusters whose FROM elements name the given
        /// symbol directly. Their expanded flag is cleared inside the lock before they are
        /// reparsed.
        /// </summary>
        public static void ClearCacheForChain(string symbol)
        {
            var keys = new List<Cluster>();
            var refresh = new List<Tuple<Cluster, string>>();
            lock (m_ExpandedClusters)
            {
                foreach (Cluster key in m_ExpandedClusters.Keys)
                {
                    if (ClusterDependsOnChain(key, symbol))
                    {
                        key.Expanded = false;
                        refresh.Add(Tuple.Create(key, key.Query));
                        key.Query = null;
                        keys.Add(key);
                    }
                }
                if (keys.Count > 0)
                {
                    foreach (Cluster key in keys)
                        m_ExpandedClusters.Remove(key);
                }
            }
            foreach (var c in refresh)
            {
                try
                {
                    c.Item1.Parse(c.Item2);
                }
                catch (Exception e)
                {
                    AceLogger.WriteException(e, "Cluster.ClearCacheForChain(): Exception parsing cluster " + c.Item2);
                }
            }
        }
        /// <summary>
        /// True when the cluster's context writes as non-empty text or any FROM element carries
        /// context text.
        /// </summary>
        private static bool ClusterDependsOnContext(Cluster c, Context context)
        {
            if (c.Context != null)
            {
                string bal = c.Context.ToString();
                if (!String.IsNullOrEmpty(bal))
                    return true;
            }
            foreach (ClusterElement e in c.Elements)
            {
                if (!String.IsNullOrEmpty(e.Context))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// An empty symbol matches nothing. Otherwise, any FROM element with exactly that symbol
        /// counts.
        /// </summary>
        private static bool ClusterDependsOnChain(Cluster c, string symbol)
        {
            if (String.IsNullOrEmpty(symbol))
                return false;
            foreach (ClusterElement e in c.Elements)
            {
                if (e.Symbol == symbol)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Expands on demand. The list returned is the cached one, not a copy.
        /// </summary>
        public List<ClusterElement> GetAllItems()
        {
            if (!Expanded)
                ExpandHeaders();
            return m_expandedList;
        }

        /// <summary>
        /// Returns the most processed stage that exists: collapsed, then filtered, then the raw
        /// expansion.
        /// </summary>
        public List<ClusterElement> GetResultItems()
        {
            if (m_CollapsedList != null)
                return m_CollapsedList;
            if (m_FilteredList != null)
                return m_FilteredList;
            if (!Expanded)
                ExpandHeaders();
            return m_expandedList;
        }

        /// <summary>
        /// Complete when collapse and aggregation have run and the last filter pass had no
        /// not-in-cache values.
        /// </summary>
        public bool Done { get { return m_CollapsedList != null && m_AggDone && !m_FilterHasNIC; } }
        /// <summary>
        /// Builds the expansion once per change under the instance lock. The check inside the lock
        /// stops a second thread from repeating work another thread has finished.
        /// </summary>
        private void ExpandHeaders()
        {
            lock (this)
            {
                if (Expanded)
                    return;
                m_expandedList = null;

                lock (m_ExpandedClusters)
                {
                    // Expansions are registered in the static cache keyed by cluster instance. An
                    // entry left from an earlier expansion is dropped so the list is rebuilt.
                    m_ExpandedClusters.Remove(this);
                    m_ExpandedClusters.TryGetValue(this, out m_expandedList);
                }
                // The fresh expansion is trimmed by the HEADERS options and then registered under
                // this instance, which is how ClearAllCache and ClearCacheForChain find the
                // cluster later.
                if (m_expandedList == null)
                {
                    m_expandedList = ExpandCluster();

                    // remove unwanted headers
                    m_expandedList = RemoveHeaders(m_expandedList);
                    lock (m_ExpandedClusters)
                    {
                        m_ExpandedClusters[this] = m_expandedList;
                    }
                }
                Expanded = true;
            }
        }

        /// <summary>
        /// Applies the "none" and "onelevel" header options. "none" keeps only items. "onelevel"
        /// keeps items and headers, but a header directly followed by another header is replaced by
        /// it, so [H1, H2, a, H3, b] becomes [H2, a, H3, b]. Footers and other kinds are dropped in
        /// both modes. With neither option the list is returned as is.
        /// </summary>
        private List<ClusterElement> RemoveHeaders(List<ClusterElement> inList)
        {
            bool removeHeader = m_headersOption.Contains("none");
            bool firstHeaderOnly = m_headersOption.Contains("onelevel");

            if (!removeHeader && !firstHeaderOnly)
                return inList;

            var outList = new List<ClusterElement>();

            foreach (ClusterElement ce in inList)
            {
                if (ce.Kind == ClusterElementKind.Item)
                    outList.Add(ce);

                if (!removeHeader && ce.Kind == ClusterElementKind.Header)
                {
                    // if last inlist item is header remove it from outlist 
                    if (outList.Count > 0 && outList[outList.Count - 1].Kind == ClusterElementKind.Header)
                        outList.RemoveAt(outList.Count - 1);

                    outList.Add(ce);
                }
            }
            return outList;
        }

        /// <summary>
        /// Evaluates FROM left to right with no precedence. Operands collect in lhs until an
        /// operator. The first operator makes them the running result, and each later operator
        /// applies the previous one to it with the operands read since. For [a, b, +, c, -, a]: a
        /// and b start the result, + adds c to give [a, b, c], and at the end - removes a, giving
        /// [b, c]. A unary operator is applied to the result alone, so elements read right after it
        /// are not used. headCount numbers headers so each expanded header gets a distinct id.
        /// </summary>
        private List<ClusterElement> ExpandCluster()
        {
            List<ClusterElement> clusterItems = null;
            List<ClusterElement> lhs = new List<ClusterElement>();
            ClusterOperator lastOp = ClusterOperator.None;
            int headCount = 1;
            foreach (ClusterElement e in m_Elements)
            {
                if (e.Kind == ClusterElementKind.Operator)
                {
                    ClusterOperator op = GetOp(e.Symbol);
                    if (lastOp == ClusterOperator.None)
                        clusterItems = lhs;
                    if (IsClusterUnaryOp(lastOp))
                        ApplyClusterOp(clusterItems, lastOp);
                    else if (lastOp != ClusterOperator.None)
                        ApplyClusterOp(clusterItems, lhs, lastOp);
                    lastOp = op;
                    lhs = new List<ClusterElement>();
                }
                else
                {
                    if (e.Kind == ClusterElementKind.Chain)
                    {
                        string context = e.Context;
                        if (String.IsNullOrEmpty(context) && m_Context != null)
                            context = m_Context.ToString();
                        // The chain symbol '#' stands for the items of the context, read through
                        // ConvertContext.
                        if (e.Symbol == "#")
                            lhs.AddRange(ConvertContext(context, ref headCount));
                        else
                        {
                            ChainNode chain = Core.GetCoreChain(e.Symbol);
                            var c = ConvertChain(chain, 1, headCount++, context);
                            if (c != null && c.Count > 0)
                            {
                                // When the operand already ends with a header, the chain's own
                                // header is dropped so two headers don't sit back to back.
                                if ((lhs.Count > 0) && (lhs[lhs.Count - 1].Kind == ClusterElementKind.Header) &&
                                    (c[0].Kind == ClusterElementKind.Header))
                                    c.RemoveAt(0);
                                lhs.AddRange(c);
                            }
                        }
                    }
                    else if (e.Kind == ClusterElementKind.Header)
                    {
                        // A literal header is written again as expanded ('-') with a numbered id,
                        // so symbol S becomes S.3 when headCount is 3.
                        ItemHeader ihtmp = new ItemHeader(e.Symbol);
                        lhs.Add(new ClusterElement(ihtmp.Level + "-^" + ihtmp.Symbol + "." + headCount++ + "^" + ihtmp.Caption, ClusterElementKind.Header, ihtmp.GetContextString()));
                    }
                    else if (e.Kind == ClusterElementKind.Item)
                    {
                        // Items are kept when Core knows them, when unknown items are allowed, or
                        // for the literal symbol empty.
                        if (m_IncludeUnknownItems || Core.GetItemInfo(e.Symbol, "") != null || e.Symbol == "empty")
                            lhs.Add(e);
                    }
                    else if (e != null && Core.ItemHasPermission(e.Symbol))
                        lhs.Add(e);
                }
            }
            if (lastOp == ClusterOperator.None)
            {
                if (clusterItems != null)
                    throw new AceException("badly formed clusterItem: " + this.UserId + " " + this.ToString());
                return lhs;
            }
            else
            {
                if (IsClusterUnaryOp(lastOp))
                    ApplyClusterOp(clusterItems, lastOp);
                else
                    ApplyClusterOp(clusterItems, lhs, lastOp);
            }
            return clusterItems;
        }

        /// <summary>
        /// These operators act on the running result alone. Every other operator takes a right
        /// operand.
        /// </summary>
        public static bool IsClusterUnaryOp(ClusterOperator op)
        {
            return op == ClusterOperator.ContextIntersect || op == ClusterOperator.ContextUnion || op == ClusterOperator.UnaryUnique;
        }

        /// <summary>
        /// Lists the context's items through Core.GetContextItems. Header items get the symbol
        /// account.N, with the shared counter advanced so later headers stay distinct. Each element
        /// takes the item's own context text or, if it has none, the context passed in. A null
        /// context gives an empty list.
        /// </summary>
        private List<ClusterElement> ConvertContext(string context, ref int headCount)
        {
            var list = new List<ClusterElement>();
            if (context == null)
                return list;
            IEnumerable<Item> items = Core.GetContextItems(UserId, new Context(context), true);
            foreach (Item item in items)
            {
                if (item == null)
                    continue;
                ClusterElement ce;
                ItemHeader ih = item as ItemHeader;
                if (ih != null)
                {
                    ih.Symbol = "account." + headCount++;
                    ce = new ClusterElement(ih.Level + (ih.Collapsed ? "+" : "-") + "^" + ih.Symbol + "^" + ih.Caption, ClusterElementKind.Header, null);
                }
                else
                    ce = new ClusterElement(item.Symbol, ClusterElementKind.Item, null);
                ce.Context = item.Context != null ? item.Context.ToString() : context;
                list.Add(ce);
            }
            return list;
        }

        /// <summary>
        /// Flattens a chain into a header at the given level followed by its items. Sub-chains are
        /// expanded recursively one level deeper, and items are kept only when
        /// Core.ItemHasPermission allows them. Nested headers use the same headCount, so their ids
        /// share one number suffix. An empty or null chain gives null, a null entry throws, and
        /// nesting deeper than level 100 throws.
        /// </summary>
        private List<ClusterElement> ConvertChain(ChainNode chain, int level, int headCount, string context = null)
        {
            if (chain == null || chain.Content == null || chain.Content.Length == 0)
                return null;
            if (level > 100)
                throw new Exception("Cluster.ConvertChain() level too deep - inifinite recursion? " + chain.Symbol);
            List<ClusterElement> list = new List<ClusterElement>();
            // Without a context from the caller, the top chain's own context is used and passed
            // unchanged to every sub-chain.
            if (context == null)
                context = chain.GetContextString();
            ClusterElement header = new ClusterElement(level + "-^" + chain.Symbol + "." + headCount + "^" + chain.Name, ClusterElementKind.Header, context);
            list.Add(header);
            foreach (ItemInfo ii in chain.Content)
            {
                if (ii == null)
                    throw new AceException("badly formed chain");
                if (ii.IsChain)
                {
                    List<ClusterElement> sub = ConvertChain(ii as ChainNode, level + 1, headCount, context);
                    if (sub != null)
                        list.AddRange(sub);
                }
                else if (Core.ItemHasPermission(ii.Symbol))
                    list.Add(new ClusterElement(ii.Symbol, ClusterElementKind.Item, context));
            }
            return list;
        }

        /// <summary>
        /// Applies a binary operator by changing lhs in place.
        /// </summary>
        private void ApplyClusterOp(List<ClusterElement> lhs, List<ClusterElement> rhs, ClusterOperator op)
        {
            int i;
            var symDict = new Dictionary<string, int>();
            int i2 = 0;
            switch (op)
            {
                case ClusterOperator.Add:
                    // Add appends everything, duplicates included.
                    lhs.AddRange(rhs);
                    break;
                case ClusterOperator.Join:
                    // Join puts a fixed header before the right operand when that operand doesn't
                    // start with a header.
                    if (rhs.Count > 0 && rhs[0].Kind != ClusterElementKind.Header)
                        lhs.Add(new ClusterElement("רשימה פרטית", ClusterElementKind.Header, rhs[0].Context));
                    lhs.AddRange(rhs);
                    break;
                case ClusterOperator.Unique:
                    // Unique appends right-hand elements whose symbol isn't already in lhs. The
                    // set isn't updated while appending, so repeats within rhs all go in: [a, b]
                    // and [b, c, c] give [a, b, c, c].
                    for (i = 0; i < lhs.Count; i++)
                        symDict[lhs[i].Symbol] = i;
                    foreach (ClusterElement ce in rhs)
                    {
                        if (!symDict.ContainsKey(ce.Symbol))
                            lhs.Add(ce);
                    }
                    break;
                case ClusterOperator.Subtract:
                    // Subtract removes, for each symbol on the right, only its last occurrence in
                    // lhs, so [a, b, a] minus [a] gives [a, b]. A null symbol makes the dictionary
                    // indexer throw; that is logged and the element is skipped.
                    for (i = 0; i < rhs.Count; i++)
                    {
                        try
                        {
                            symDict[rhs[i].Symbol] = i;
                        }
                        catch (Exception e)
                        {
                            AceLogger.WriteException(e);
                        }
                    }
                    // The scan stops once every symbol has been used. The remaining elements are
                    // then compacted to the front and the tail removed.
                    for (i = lhs.Count - 1; symDict.Count > 0 && i >= 0; i--)
                    {
                        if (symDict.ContainsKey(lhs[i].Symbol))
                        {
                            symDict.Remove(lhs[i].Symbol);
                            lhs[i] = null;
                        }
                    }
                    for (i = 0; i < lhs.Count; i++)
                    {
                        if (lhs[i] != null)
                            lhs[i2++] = lhs[i];
                    }
                    lhs.RemoveRange(i2, lhs.Count - i2);
                    break;
                case ClusterOperator.Intersect:
                    // Intersect keeps headers and the lhs elements whose symbol appears on the
                    // right, in lhs order.
                    for (i = 0; i < rhs.Count; i++)
                        symDict[rhs[i].Symbol] = i;
                    for (i = 0; i < lhs.Count; i++)
                    {
                        if (lhs[i].Kind == ClusterElementKind.Header || symDict.ContainsKey(lhs[i].Symbol))
                        {
                            if (i2 != i)
                                lhs[i2++] = lhs[i];
                            else
                                i2++;
                        }
                    }
                    lhs.RemoveRange(i2, lhs.Count - i2);
                    break;
                case ClusterOperator.Reorder:
                    // Reorder walks consecutive pairs of the right operand. When both are in lhs
                    // and the second stands before the first, it moves the second to just after
                    // the first, so lhs [c, a, b] with rhs [a, c] becomes [a, c, b]. Elements are
                    // located with IndexOf, which relies on ClusterElement equality.
                    for (i = 0; i < rhs.Count - 1; i++)
                    {
                        int idxA = lhs.IndexOf(rhs[i]);
                        int idxB = lhs.IndexOf(rhs[i + 1]);
                        if (idxA != -1 && idxB != -1 && idxA > idxB)
                        {
                            var itemB = lhs[idxB];
                            for (int j = idxB; j < idxA; j++)
                                lhs[j] = lhs[j + 1];
                            lhs[idxA] = itemB;
                        }
                    }
                    break;
                case ClusterOperator.None:
                default:
                    throw new AceException("ClusterOperator unsupported: " + op);
            }
        }

        /// <summary>
        /// Applies a unary operator to the running result in place.
        /// </summary>
        private void ApplyClusterOp(List<ClusterElement> lhs, ClusterOperator op)
        {
            List<ClusterElement> items;
            HashSet<ClusterElement> uniqueSet = new HashSet<ClusterElement>();
            switch (op)
            {
                case ClusterOperator.UnaryUnique:
                    // Drops repeated Item elements, keeping the first, by ClusterElement equality.
                    // Headers and other kinds are always kept.
                    int newCount = 0;
                    for (int i = 0; i < lhs.Count; i++)
                    {
                        if (lhs[i].Kind != ClusterElementKind.Item || !(uniqueSet.Contains(lhs[i])))
                        {
                            uniqueSet.Add(lhs[i]);
                            if (newCount != i)
                                lhs[newCount++] = lhs[i];
                            else
                                newCount++;
                        }
                    }
                    lhs.RemoveRange(newCount, lhs.Count - newCount);
                    break;
                case ClusterOperator.ContextIntersect:
                    // Without a cluster context, both context operators do nothing.
                    if (m_Context != null)
                    {
                        items = GetContextItems();
                        ApplyClusterOp(lhs, items, ClusterOperator.Intersect);
                    }
                    break;
                case ClusterOperator.ContextUnion:
                    if (m_Context != null)
                    {
                        items = GetContextItems();
                        if (items != null && items.Count > 0)
                        {
                            // Account items are appended under a fixed level-1 header whose id is
                            // context.1.
                            ClusterElement header = new ClusterElement("1-^context.1" + "^" + "ניירות בחשבון", ClusterElementKind.Header, Context != null ? Context.ToString() : null);
                            items.Insert(0, header);

                            ApplyClusterOp(lhs, items, ClusterOperator.Add);
                        }
                    }
                    break;
                default:
                    throw new AceException("Unary ClusterOperator unsupported: " + op);
            }
        }

        /// <summary>
        /// Reads the account's items for the cluster context through Core.GetAccountItems. A null
        /// result counts as empty, and null entries are skipped. Each element carries the cluster
        /// context text.
        /// </summary>
        private List<ClusterElement> GetContextItems()
        {
            var list = new List<ClusterElement>();
            if (m_Context == null)
                return list;
            List<Item> items = Core.GetAccountItems(UserId, m_Context);
            if (items == null)
                items = new List<Item>();
            foreach (Item i in items)
            {
                if (i != null)
                    list.Add(new ClusterElement(i.Symbol, ClusterElementKind.Item, m_Context != null ? m_Context.ToString() : null));
            }
            return list;
        }

        /// <summary>
        /// Any context, operator or chain element makes the cluster non-simple.
        /// </summary>
        private void CheckIfSimple()
        {
            if (m_Context != null)
            {
                m_simple = false;
                return;
            }
            m_simple = true;
            for (int i = 0; i < m_Elements.Count; i++)
            {
                var kind = m_Elements[i].Kind;
                if (kind != ClusterElementKind.Item && kind != ClusterElementKind.Header && kind != ClusterElementKind.Footer)
                {
                    m_simple = false;
                    return;
                }
            }
        }

        /// <summary>
        /// Ends by recomputing m_simple after elements were removed.
        /// </summary>
        private void FixCluster()
        {
            do
            {
            } while (FixBeginSubtract());
            FixTrailingOthersHeader();
            FixTrailingOperator();
            CheckIfSimple();
        }
        private bool FixBeginSubtract()
        {
            return false;
        }
        private void FixTrailingOthersHeader()
        {
        }
        private void FixTrailingOperator()
        {
        }

        /// <summary>
        /// Removes an item from FROM. The first matching element that is at the start or right
        /// after a '+' is removed together with that '+', so [a, +, b] minus b gives [a]. Otherwise
        /// a simple cluster deletes the first match, and a non-simple one appends "- item", as a
        /// chain element when Core knows the symbol as a chain. Every path clears the cached text
        /// and the expansion flag.
        /// </summary>
        public void Remove(Item item)
        {
            Expanded = false;
            m_Query = null;
            for (int i = 0; i < m_Elements.Count; i++)
            {
                if (m_Elements[i].Symbol != item.Symbol)
                    continue;
                if ((i == 0) || (m_Elements[i - 1].Kind == ClusterElementKind.Operator && m_Elements[i - 1].Symbol == "+"))
                {
                    m_Elements.RemoveAt(i);
                    if (i > 0)
                        m_Elements.RemoveAt(i - 1);
                    FixCluster();
                    return;
                }
            }
            if (m_simple)
            {
                for (int i = 0; i < m_Elements.Count; i++)
                {
                    if (m_Elements[i].Symbol == item.Symbol)
                    {
                        m_Elements.RemoveAt(i);
                        return;
                    }
                }
                return;
            }
            m_Elements.Add(new ClusterElement("-", ClusterElementKind.Operator));
            var elemKind = ClusterElementKind.Item;
            if (Core.GetCoreChain(item.Symbol) != null)
                elemKind = ClusterElementKind.Chain;
            m_Elements.Add(new ClusterElement(item.Symbol, elemKind));
        }

        /// <summary>
        /// Removes a user header identified by a symbol user.N, where N counts header and chain
        /// elements in FROM from 1. The N-th must have the same caption, or nothing is removed.
        /// With removeChildren, the items and '+' operators after it go too, up to the first
        /// element of another kind. For example [H1, a, +, b, H2] with user.1 and children gives
        /// [H2].
        /// </summary>
        public void Remove(ItemHeader header, bool removeChildren)
        {
            int level = 0;
            if (header == null || !header.Symbol.RxIsMatch(@"^user\.(\d+)$"))
                return;

            m_Query = null;
            level = int.Parse(rx.D1);
            var indexList = new List<int>();
            int indexMain = -1;
            int i = 1;

            for (int index = 0; index < m_Elements.Count; index++)
            {
                ClusterElement e = m_Elements[index];
                if (e.Kind == ClusterElementKind.Chain)
                {
                    i++;
                    continue;
                }
                if (e.Kind != ClusterElementKind.Header)
                    continue;

                if (i++ == level)
                {
                    if (new ItemHeader(e.Symbol).Caption != header.Caption)
                    {
                        // not the same header - cant find that level header
                        return;
                    }
                    indexMain = index;
                    indexList.Add(index); // will delete the header as well
                    break;
                }
            }
            if (indexMain >= 0 & removeChildren)
            {
                for (int index = indexMain + 1; index < m_Elements.Count; index++)
                {
                    ClusterElement e = m_Elements[index];
                    if (e.Kind != ClusterElementKind.Item &&
                        (e.Kind != ClusterElementKind.Operator || e.Symbol != "+"))
                        break;
                    indexList.Add(index);
                }
            }

            // Each removal at indexMain takes the next element, since the ones after it shift down
            // and the collected indexes run consecutively from indexMain.
            foreach (int toRemove in indexList)
            {
                m_Elements.RemoveAt(indexMain);
                Expanded = false;
            }
            FixCluster();
        }

        /// <summary>
        /// Puts items into a fixed order by ending FROM with "&lt; items". A trailing "&lt;"
        /// section from an earlier call is cut off first. When every operator in FROM is '+' or
        /// '&lt;', the elements are replaced by their expansion right away, so for known items [a,
        /// +, b] reordered to b, a becomes [b, a]. Sort fields are cleared so DoFilter's sort
        /// doesn't undo the order.
        /// </summary>
        public void Reorder(IEnumerable<Item> items)
        {
            Expanded = false;
            m_Query = null;
            m_simple = false;
            bool simpleOps = true;
            int indexOfStart = -1;
            for (int i = 0; i < m_Elements.Count; i++)
            {
                ClusterElement e = m_Elements[i];
                // A '<' starts a candidate trailing section, and any later non-item cancels it, so
                // only a '<' followed by items up to the end is cut off.
                if (e.Kind == ClusterElementKind.Operator && e.Symbol == "<")
                    indexOfStart = i;
                else if (e.Kind != ClusterElementKind.Item)
                    indexOfStart = -1;
                if (e.Kind != ClusterElementKind.Item && e.Kind != ClusterElementKind.Header && e.Kind != ClusterElementKind.Footer)
                {
                    if (e.Kind != ClusterElementKind.Operator || !(e.Symbol.RxIsMatch(@"^[+<]$")))
                        simpleOps = false;
                }
            }
            if (indexOfStart >= 0)
                m_Elements.RemoveRange(indexOfStart, m_Elements.Count - indexOfStart);
            m_Elements.Add(new ClusterElement("<", ClusterElementKind.Operator));
            foreach (Item i in items)
                m_Elements.Add(new ClusterElement(i.Symbol, ClusterElementKind.Item));
            if (simpleOps)
            {
                var newList = ExpandCluster();
                m_Elements = newList;
            }
            m_sortFields.Clear();
        }

        /// <summary>
        /// Inverse of GetOp. An operator it doesn't know gives "???".
        /// </summary>
        private static string OpToString(ClusterOperator op)
        {
            switch (op)
            {
                case ClusterOperator.Add: return "+";
                case ClusterOperator.Join: return "/";
                case ClusterOperator.Subtract: return "-";
                case ClusterOperator.Intersect: return "&";
                case ClusterOperator.Reorder: return "<";
                case ClusterOperator.Unique: return "*";
                case ClusterOperator.UnaryUnique: return "!";
                case ClusterOperator.Open: return "(";
                case ClusterOperator.Close: return ")";
                case ClusterOperator.ContextIntersect: return "$&";
                case ClusterOperator.ContextUnion: return "$+";
                default: return "???";
            }
        }
        /// <summary>
        /// Unknown text gives None.
        /// </summary>
        private static ClusterOperator GetOp(string s)
        {
            switch (s)
            {
                case "+": return ClusterOperator.Add;
                case "/": return ClusterOperator.Join;
                case "-": return ClusterOperator.Subtract;
                case "&": return ClusterOperator.Intersect;
                case "<": return ClusterOperator.Reorder;
                case "*": return ClusterOperator.Unique;
                case "!": return ClusterOperator.UnaryUnique;
                case "(": return ClusterOperator.Open;
                case ")": return ClusterOperator.Close;
                case "$&": return ClusterOperator.ContextIntersect;
                case "$+": return ClusterOperator.ContextUnion;
            }
            return ClusterOperator.None;
        }

        internal void AddOp(string s)
        {
            m_Elements.Add(new ClusterElement(s, ClusterElementKind.Operator));
            m_Query = null;
            Expanded = false;
            CheckIfSimple();
        }
        /// <summary>
        /// Adds an item element. The symbol '#', or a symbol Core reports as a chain, becomes a
        /// Chain element so ExpandCluster expands it.
        /// </summary>
        internal void AddItem(string s, string context)
        {
            var e = new ClusterElement(s, ClusterElementKind.Item, context);
            if (s == "#")
                e.Kind = ClusterElementKind.Chain;
            else
            {
                ItemInfo ii = Core.GetItemInfo(s, UserId);
                if (ii != null && ii.IsChain)
                    e.Kind = ClusterElementKind.Chain;
            }
            m_Elements.Add(e);
            m_Query = null;
            Expanded = false;
            CheckIfSimple();
        }

        /// <summary>
        /// The header text is stored as given, without level encoding.
        /// </summary>
        internal void AddHeader(string s)
        {
            m_Elements.Add(new ClusterElement(s, ClusterElementKind.Header));
            m_Query = null;
            Expanded = false;
            CheckIfSimple();
        }

        // ********************
        // Expression evaluation
        // ********************

        private static readonly Dictionary<string, int> OpLevel = new Dictionary<string, int>
            {
                {"", 0},
                {"(", 0}, 
                {")", 0},
                {",", 1},
                {"or", 2},
                {"and", 3},
                {"not", 4},
                {"iserr", 4},
                {"like", 6},
                {"notlike", 6},
                {"contains", 6},
                {"notcontains", 6},
                {"beginswith", 6},
                {"in", 7},
                {"notin", 7},
                {"=", 7},
                {"<>", 7},
                {"<=", 8},
                {">=", 8},
                {"<", 8},
                {">", 8},
                {"+", 9},
                {"-", 9},
                {"*", 10},
                {"/", 10},
                {"**", 11}
            };


        /// <summary>
        /// True when op1 binds no tighter than op2 (levels come from OpLevel), meaning the stacked
        /// op2 must be reduced before op1 goes on the stack. Equal levels reduce, which makes
        /// operators left-associative. The empty string and the parentheses have level 0, so they
        /// reduce everything stacked. An operator missing from the table makes the indexer throw
        /// KeyNotFoundException.
        /// </summary>
        public static bool Op2HigherPrec(string op1, string op2)
        {
            return OpLevel[op1] <= OpLevel[op2];
        }




        /// <summary>
        /// Parses a WHERE expression with an operand stack, an operator stack and seqType, a shape
        /// string with 'n' for an operand, '#' for an operator and '(' for an open parenthesis. A
        /// keyword ends the expression and is pushed back. Before an operator is pushed, stacked
        /// operators that bind at least as tightly are reduced. For a + b * c, nothing reduces at
        /// '*' because it binds tighter than '+'; at the end b * c and then a + (b * c) are built,
        /// leaving seqType "n".
        /// </summary>
        public static ExpNode ParseWhere(FCLexer lex)
        {
            var nodes = new Stack<ExpNode>();
            var opStack = new Stack<string>();
            StringBuilder seqType = new StringBuilder();

            while (true)
            {
                FCToken tok = lex.NextToken();
                string tokStr = tok.Token;
                FCTokenKind tokType = tok.TokenKind;
                if (tokType == FCTokenKind.Keyword)
                {
                    lex.PushBack(tok);
                    tokStr = "";
                    // The keyword is handled as end of input, with an empty operator that reduces
                    // everything.
                    tokType = FCTokenKind.EOF; // fake kind (token kind)
                }

                // Identifiers are read back as fields, with optional context. Number, string and
                // date literals become constant nodes.
                if (tokType != FCTokenKind.EOF && tokType != FCTokenKind.Op)
                {
                    switch (tok.TokenKind)
                    {
                        case FCTokenKind.Id:
                            lex.PushBack(tok);
                            Field field = ParseField(lex);
                            nodes.Push(new ExpNode(field));
                            break;
                        case FCTokenKind.Int:
                            nodes.Push(new ExpNode((int)tok.Value));
                            break;
                        case FCTokenKind.Double:
                            nodes.Push(new ExpNode((double)tok.Value));
                            break;
                        case FCTokenKind.String:
                            nodes.Push(new ExpNode((string)tok.Value));
                            break;
                        case FCTokenKind.DateTime:
                            nodes.Push(new ExpNode((DateTime)tok.Value));
                            break;
                    }
                    seqType.Append('n');
                    continue;
                }

                // Reduction happens only while the shape ends in an operator followed by an
                // operand.
                while (seqType.ToString().EndsWith("#n") && Op2HigherPrec(tokStr, opStack.Peek()))
                {
                    string op = opStack.Pop();
                    ExpNode op2 = null;
                    ExpNode op1 = nodes.Pop();
                    // With no operand before the operator, the operation is unary: the operand
                    // goes to op2 and op1 stays null. Only '-' and the operators ExpNode.IsUnary
                    // accepts may be unary, and the latter may not be binary.
                    if (seqType.Length < 3 || seqType[seqType.Length - 3] != 'n')
                    {
                        op2 = op1;
                        op1 = null;
                    }
                    else
                        op2 = nodes.Pop();
                    if (op1 != null && ExpNode.IsUnary(op)) throw new Exception("Illegal binary NOT operator ");
                    if (op1 == null && op != "-" && !ExpNode.IsUnary(op)) throw new Exception("Illegal unary operator '" + op + "'");
                    // The right operand of in and notin must be a constant node whose value is the
                    // string ",", i.e. a comma list.
                    if (op == "in" || op == "notin")
                    {
                        if (op1.Kind != FilterOp.Const || (op1.Value as string) != ",")
                            throw new Exception("illegal in range operator");
                    }
                    // Two shape characters are consumed. A binary reduction leaves its left 'n' to
                    // stand for the result; a unary one appends a new 'n'.
                    seqType.Length -= 2;
                    if (FixUnary(op, op2, op1))
                        nodes.Push(op2);
                    else
                        nodes.Push(new ExpNode(op, op2, op1));
                    if (op1 == null)
                        seqType.Append('n');
                }
                if (tokType == FCTokenKind.EOF)
                    break;
                else if (tokStr == ")")
                {
                    // The ')' has already reduced everything after the matching '(', so the shape
                    // must end in "(n", which becomes one operand.
                    if (!seqType.ToString().EndsWith("(n"))
                        throw new Exception("illegal unmatched closing paranthesis");
                    seqType.Length -= 2;
                    seqType.Append('n');
                }
                else if (tokStr == "(")
                    seqType.Append(tokStr);
                else
                {
                    seqType.Append('#');
                    opStack.Push(tokStr);
                }
            }
            // A well-formed expression reduces to a single operand with no operators left.
            if (seqType.ToString() != "n")
                throw new Exception("badly formed expression");
            if (nodes.Count != 1 || opStack.Count != 0)
                throw new Exception("internal parse error");
            return nodes.Peek();
        }

        /// <summary>
        /// Folds a unary minus over a numeric constant into the constant, so - 2.5 becomes the
        /// constant -2.5 and the operand node is pushed instead of a new operator node. Other cases
        /// return false and get a normal node.
        /// </summary>
        public static bool FixUnary(string nextop, ExpNode op1, ExpNode op2)
        {
            if (nextop != "-" || op2 != null || op1.Kind != FilterOp.Const)
                return false;
            if (op1.Value is double)
            {
                op1.Value = -((double)op1.Value);
                return true;
            }
            else if (op1.Value is int)
            {
                op1.Value = -((int)op1.Value);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Collecting is on from a COLLECT clause until Parse reads text without one.
        /// </summary>
        public bool IsCollecting { get { return m_CollectedValues != null; } }

        /// <summary>
        /// Readers see DoFilter's sorted copy when it exists, and the raw records otherwise.
        /// </summary>
        private List<Tuple<string, List<object>>> CollectedValues { get { return m_CollectedFilteredValues != null ? m_CollectedFilteredValues : m_CollectedValues; } }

        /// <summary>
        /// Returns CoreResult.NotAvailable when not collecting or when row or column is out of
        /// range. Columns follow m_Columns order.
        /// </summary>
        public object GetCollectedData(int row, int col)
        {
            var colVals = CollectedValues;
            if (colVals == null)
                return CoreResult.NotAvailable;
            if (colVals.Count <= row)
                return CoreResult.NotAvailable;
            List<object> rec = colVals[row].Item2;
            if (rec == null || rec.Count <= col)
                return CoreResult.NotAvailable;
            return rec[col];
        }

        public int CollectedRows { get { if (CollectedValues == null) return 0; return CollectedValues.Count; } }

        /// <summary>
        /// Gives one element per collected record, so an item whose data changed twice appears
        /// three times.
        /// </summary>
        public List<ClusterElement> GetCollectedItems()
        {
            var result = new List<ClusterElement>();
            var collectedValues = CollectedValues;
            if (collectedValues == null)
                return result;

            for (var i = 0; i < collectedValues.Count; i++)
                result.Add(new ClusterElement(collectedValues[i].Item1, ClusterElementKind.Item));
            return result;
        }
        /// <summary>
        /// Records an item's data when it has changed. A record of the collect fields is compared
        /// with the item's last one. If the record is new or different, the values of all columns
        /// are appended to m_CollectedValues and the compared record is saved. With collect field
        /// price, a value of 10 appends, 10 again adds nothing, and 11 appends a second row for the
        /// item. Callers check IsCollecting, since m_CollectedValues must exist.
        /// </summary>
        private void CollectData(string symbol)
        {
            if (m_CollectFields == null || m_CollectFields.Count == 0)
            {
                m_CollectFields = new List<string>();
                for (int i = 0; i < m_Columns.Count; i++)
                {
                    FieldInfo fi = m_Columns[i];
                    if (fi.Symbol == "updatetime")
                        continue;
                    m_CollectFields.Add(fi.FullSymbol);
                }
            }
            var rec = new List<object>();
            string context = Context == null ? null : Context.ToString();
            foreach (var field in m_CollectFields)
                rec.Add(Core.GetData(UserId, symbol, field, context));
            bool changed = true;
            List<object> prevRec;
            if (m_PrevCollectedItems.TryGetValue(symbol, out prevRec))
            {
                if (!CollectedRecordChanged(rec, prevRec))
                    changed = false;
            }
            if (changed)
            {
                var itemData = new List<object>();
                for (int i = 0; i < m_Columns.Count; i++)
                    itemData.Add(Core.GetData(UserId, symbol, m_Columns[i].FullSymbol, context));
                m_CollectedValues.Add(Tuple.Create(symbol, itemData));
                m_PrevCollectedItems[symbol] = rec;
            }
        }
        /// <summary>
        /// Returns the last compared value of one collect field for an item. Returns null if the
        /// field isn't a collect field or the item has no record.
        /// </summary>
        public object GetLastCollectedValue(string item, string field)
        {
            if (m_CollectFields == null || m_CollectFields.Count == 0)
                return null;
            int index = -1;
            for (int i = 0; i < m_CollectFields.Count; i++)
            {
                if (m_CollectFields[i] == field)
                {
                    index = i;
                    break;
                }
            }
            if (index == -1)
                return null;
            List<object> rec;
            if (!m_PrevCollectedItems.TryGetValue(item, out rec) || rec.Count <= index)
                return null;
            return rec[index];
        }
        /// <summary>
        /// Changed when the lengths differ or any position differs by Equals. Two nulls count as
        /// equal.
        /// </summary>
        private static bool CollectedRecordChanged(List<object> rec, List<object> prev)
        {
            if (prev.Count != rec.Count)
                return true;
            for (int i = 0; i < rec.Count; i++)
            {
                if ((rec[i] == null && prev[i] != null) || (rec[i] != null && !rec[i].Equals(prev[i])))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Collects every Item element and skips headers and other kinds.
        /// </summary>
        private void CollectAllItems(List<ClusterElement> src)
        {
            for (int i = 0; i < src.Count; i++)
            {
                if (src[i].Kind == ClusterElementKind.Item)
                    CollectData(src[i].Symbol);
            }
        }
        /// <summary>
        /// Empties the records but keeps collecting on. The change-detection state is replaced, so
        /// every item is recorded again on the next pass.
        /// </summary>
        public void ClearCollectedValues()
        {
            m_PrevCollectedItems = new ConcurrentDictionary<string, List<object>>();
            m_CollectedFilteredValues = null;
            lock (this)
            {
                if (m_CollectedValues != null)
                    m_CollectedValues = new List<Tuple<string, List<object>>>();
            }
        }
        /// <summary>
        /// Builds the filtered list from the expansion. Item elements are kept when the filter
        /// gives true, and are collected when kept. Chains, operators and None elements are
        /// dropped. A header is dropped when the header after it is not deeper, meaning it had no
        /// items. If any item's value was not in cache, the method returns before storing anything
        /// and keeps the previous filtered list. Otherwise TOP is applied, then SORTBY, to the
        /// elements or, when collecting, to the records.
        /// </summary>
        public void DoFilter()
        {
            var srcList = GetAllItems();
            var destList = new List<ClusterElement>();

            Context context = m_Context;
            bool hasNic = false;
            ExpNode filter = m_Filter;

            if (filter == null)
            {
                // Without a filter, every expanded element passes unchanged and all items are
                // collected.
                if (IsCollecting)
                    CollectAllItems(srcList);
                destList = srcList;
            }
            else
                for (int i = 0; i < srcList.Count; i++)
                {
                    ClusterElement ce = srcList[i];
                    bool keep = true;
                    // Context carries forward: an element with its own context sets it for itself
                    // and for later elements that have none.
                    if (!string.IsNullOrEmpty(ce.Context))
                        context = new Context(ce.Context);

                    switch (ce.Kind)
                    {
                        case ClusterElementKind.Item:
                            object val = filter.Eval(new ExpNodeClasterDataField(Core, UserId, new Item(ce.Symbol), context));
                            if (val is bool)
                                keep = (bool)val;
                            else if (CoreResult.IsNic(val))
                            {
                                hasNic = true;
                                keep = false;
                            }
                            else
                                keep = false;
                            if (keep && IsCollecting)
                                CollectData(ce.Symbol);
                            break;
                        case ClusterElementKind.None:
                        case ClusterElementKind.Chain:
                            keep = false;
                            break;
                        case ClusterElementKind.Operator:
                            keep = false;
                            break;
                        case ClusterElementKind.Header:
                            // A header followed by one at the same or a higher level had no items,
                            // so it is removed. A deeper header keeps its parent, e.g. level 1
                            // then level 2.
                            if (destList.Count > 0 && destList[destList.Count - 1].Kind == ClusterElementKind.Header)
                            {
                                int level1;
                                GetHeadId(destList[destList.Count - 1], out level1);
                                int level2;
                                GetHeadId(ce, out level2);
                                if (level2 <= level1)
                                    destList.RemoveAt(destList.Count - 1);
                            }
                            // A header that ends the list is dropped unless it is a user header.
                            if (i == srcList.Count - 1 && !IsUserHead(ce))
                                keep = false;
                            break;
                    }
                    if (keep)
                        destList.Add(ce);
                }

            // When a filter hit not-in-cache values before but not now, the collapsed list is also
            // dropped, so it is rebuilt from the new result.
            if (m_FilterHasNIC && !hasNic)
            {
                if (m_CollapsedList != null)
                    Logger.WriteVerbose("ClusterFilter Had NIC before and now not - clearing collapsed list");
                m_CollapsedList = null;
            }
            m_FilterHasNIC = hasNic;

            if (m_FilterHasNIC)
                return;

            if (m_FilteredList == null)
                m_FilteredList = destList;

            // The list is sorted by the top field, descending for TOP and ascending for BOTTOM and
            // MIDDLE, and FilterTop then keeps the first m_topCount items of each section.
            if (m_topOp != TopOperator.None)
            {
                string field = m_topField;
                if (m_topOp == TopOperator.Top)
                    field += '-';
                var fieldList = new List<string>();
                fieldList.Add(field);
                destList = FilterTop(SortItems(destList, fieldList, context));
            }

            // When collecting, the records are sorted into m_CollectedFilteredValues and the
            // element list keeps its order.
            if (IsCollecting)
                m_CollectedFilteredValues = SortItems(m_CollectedValues, m_sortFields, context);
            else
                destList = SortItems(destList, m_sortFields, context);

            m_FilteredList = destList;
        }

        /// <summary>
        /// Builds the collapsed view of the filtered list, or of the expansion if no filter pass
        /// ran. A stack of open headers holds id, level and context, starting with a level-0 root.
        /// At each header and at the end, open headers at the same or a deeper level are closed. A
        /// closed header with nothing after it is removed; otherwise a footer is added when
        /// "footer" is set, and always for the root unless "nototal" is set. With "footer",
        /// [1-^A^x, p, q] gives the header, p, q, then footers for A and for the root.
        /// </summary>
        public void DoCollapse()
        {
            List<ClusterElement> srcList = m_FilteredList;
            if (m_FilteredList == null)
                srcList = GetAllItems();

            List<ClusterElement> destList = new List<ClusterElement>();
            Stack<Tuple<string, int, string>> onGoingList = new Stack<Tuple<string, int, string>>(); // key,level,id context
            onGoingList.Push(Tuple.Create("", 0, ""));
            // "only" hides items, "none" hides headers, "onlytotal" hides both and leaves the
            // footers, and "empty" keeps headers without content.
            bool simple = HeadersOption.Contains("footer");
            bool noneedForWindow = HeadersOption.Contains("only");
            bool removeHeaders = HeadersOption.Contains("none");
            bool noTotal = HeadersOption.Contains("nototal");
            bool onlytotal = HeadersOption.Contains("onlytotal");
            bool showEmpty = HeadersOption.Contains("empty");
            if (onlytotal)
                removeHeaders = noneedForWindow = true;

            string curContex = Context == null ? "" : Context.ToString();
            bool header2Dig = false;
            bool stop = false;
            for (int i = 0; i <= srcList.Count; i++)
            {
                if (i == srcList.Count ||
                         srcList[i].Kind == ClusterElementKind.Header)
                {
                    int level = 0;
                    string currHeadId = i == srcList.Count ? "" : GetHeadId(srcList[i], out level);
                    string part = i == srcList.Count ? curContex : srcList[i].Context;
                    while (onGoingList.Peek().Item2 >= level)
                    {
                        Tuple<string, int, string> elm = onGoingList.Pop();
                        ClusterElement ceNext = null;
                        string headerCurrIdNext = null;
                        if (destList.Count > 0)
                        {
                            ceNext = destList[destList.Count - 1];
                            int levelnext;
                            headerCurrIdNext = GetHeadId(ceNext, out levelnext);
                        }

                        // A header with no content is still kept when it is folded ('+' after the
                        // level), is a user header, or an option keeps it.
                        if (ceNext != null &&
                          ceNext.Kind == ClusterElementKind.Header &&
                          headerCurrIdNext == elm.Item1 &&
                          !(ceNext.Symbol.RxIsMatch(@"^\d+\+\^")) &&
                          !IsUserHead(ceNext))
                        {
                            if (!showEmpty && !noneedForWindow)
                                destList.RemoveAt(destList.Count - 1);
                        }
                        else if (simple || elm.Item2 == 0)
                        {
                            // Footers are written as level^id^ followed by the fixed total
                            // caption, and carry the context of the header they close.
                            if (elm.Item2 != 0 || !noTotal)
                                destList.Add(new ClusterElement(elm.Item2 + "^" + elm.Item1 + "^" + "סהכ",
                                    ClusterElementKind.Footer, elm.Item3));
                        }

                        // Closing the root anywhere but at the end means a header whose level
                        // reads as 0 appeared in the middle. The error is logged and the collapse
                        // gives up, storing a copy of the source list.
                        if (onGoingList.Count == 0)
                        {
                            stop = true;
                            if (i == srcList.Count)
                                break;
                            AceLogger.WriteError("Cluster.collapse() - unexpected header level {0} in the middle of the cluster", level);
                            destList = new List<ClusterElement>(srcList);
                            break;
                        }
                        header2Dig = false;
                    }
                    if (stop)
                        break;
                    // Headers under a folded header are neither pushed nor shown.
                    if (!header2Dig)
                    {
                        onGoingList.Push(Tuple.Create(currHeadId, level, part));
                        // A header whose id is listed in HEADERS is folded: it is shown with '+'
                        // after its level, and its items are hidden until the next header.
                        header2Dig = HeadersOption.Contains(currHeadId);
                        if (!removeHeaders)
                        {
                            if (header2Dig)
                                destList.Add(new ClusterElement(srcList[i].Symbol.RxReplace(@"^(\d+)-\^", "$1+^"),
                                    ClusterElementKind.Header, srcList[i].Context));
                            else
                                destList.Add(srcList[i]);
                        }
                    }
                }
                else if (srcList[i].Kind == ClusterElementKind.Item && !header2Dig && !noneedForWindow)
                    destList.Add(srcList[i]);
            }
            m_CollapsedList = destList;
        }

        private static bool IsWagg(AggFunc agg)
        {
            return agg == AggFunc.wavg || agg == AggFunc.wsum;
        }

        private class Tss : Tuple<string, string>
        {
            public Tss(string x, string y) : base(x, y) { }

            public static Tss C(string x, string y) { return new Tss(x, y); }
        }

        private class Tsi : Tuple<string, int>
        {
            public Tsi(string x, int y) : base(x, y) { }

            public static Tsi C(string x, int y) { return new Tsi(x, y); }
        }

        private class Tii : Tuple<int, int>
        {
            public Tii(int x, int y) : base(x, y) { }

            public static Tii C(int x, int y) { return new Tii(x, y); }
        }

        /// <summary>
        /// Key type for AggValues. Tuple equality compares both components, so a header id and a
        /// column's FieldInfo find the stored result.
        /// </summary>
        private class TsFi : Tuple<string, FieldInfo>
        {
            public TsFi(string x, FieldInfo y) : base(x, y) { }

            public static TsFi C(string x, FieldInfo y) { return new TsFi(x, y); }
        }
        /// <summary>
        /// Running statistics for one header and column: count, sum, sum of squares, weighted sum
        /// with total weight, numeric and date extremes, and a flag for any not-in-cache value,
        /// which turns every result into NotInCache.
        /// </summary>
        private class Stats
        {
            double min = double.MaxValue;
            double max = double.MinValue;
            double sum;
            double wsum;
            double weights;
            double sum2;
            int count;
            bool nic;
            public void Add(object oval, object oweight = null)
            {
                if (CoreResult.IsNic(oval))
                {
                    nic = true;
                    return;
                }
                // Null values and values whose text starts with the error prefix are ignored.
                if (oval == null || oval.ToString().StartsWith("!error!", StringComparison.Ordinal))
                    return;
                double? val = ExpNode.GetDouble(oval);
                // Non-numeric values only add to the count: non-empty strings add to it, and dates
                // add to it and to the date extremes. NaN is ignored.
                if (val == null)
                {
                    if ((oval is string) && !String.IsNullOrEmpty((string)oval))
                        count++;
                    else if (oval is DateTime)
                        AddDt((DateTime)oval);
                    return;
                }
                double dval = (double)val;
                if (double.IsNaN(dval))
                    return;
                count++;
                sum += dval;
                sum2 += dval * dval;
                // A weight is used only when it is a double, so items without one leave the
                // weighted sum and the weights unchanged.
                if (oweight is double)
                {
                    double dweight = (double)oweight;
                    wsum += dval * dweight;
                    weights += dweight;
                }
                min = Math.Min(min, dval);
                max = Math.Max(max, dval);
            }

            DateTime? minT = null, maxT = null;

            /// <summary>
            /// DateTime.MinValue is treated as no date.
            /// </summary>
            private void AddDt(DateTime dt)
            {
                if (dt == DateTime.MinValue)
                    return;
                count++;

                if (minT == null || minT > dt)
                    minT = dt;

                if (maxT == null || maxT < dt)
                    maxT = dt;
            }

            /// <summary>
            /// Merges a child header's statistics into its parent, so every header ends up covering
            /// all its descendants.
            /// </summary>
            public void Add(Stats s)
            {
                count += s.count;
                sum += s.sum;
                sum2 += s.sum2;
                weights += s.weights;
                wsum += s.wsum;

                min = Math.Min(min, s.min);
                max = Math.Max(max, s.max);

                if (minT != null)
                {
                    if (s.minT != null && (s.minT < minT))
                        minT = s.minT;
                }
                else
                {
                    minT = s.minT;
                }

                if (maxT != null)
                {
                    if (s.maxT != null && (s.maxT > maxT))
                        maxT = s.maxT;
                }
                else
                {
                    maxT = s.maxT;
                }
                if (s.nic)
                    nic = true;
            }

            /// <summary>
            /// Reads one aggregate. With no values, avg, min, max and stddev give 0, and once any
            /// date was seen, min and max give dates. wavg is the weighted sum over the total
            /// weight, or 0 without weights. stddev is the population form, the square root of the
            /// mean of squares minus the square of the mean: 2 and 4 give sqrt(10 - 9) = 1. A
            /// variance at or below 1e-10 gives 0.
            /// </summary>
            public object Get(AggFunc func)
            {
                if (nic)
                    return CoreResult.NotInCache;

                switch (func)
                {
                    case AggFunc.none: throw new AceException("bad agg func");
                    case AggFunc.count: return (double)count;
                    case AggFunc.sum: return sum;
                    case AggFunc.avg: return count > 0 ? sum / count : 0d;
                    case AggFunc.max:
                        if (count <= 0)
                            return 0d;
                        if (maxT != null)
                            return maxT;
                        return max;
                    case AggFunc.min:
                        if (count <= 0)
                            return 0d;
                        if (minT != null)
                            return minT;
                        return min;
                    case AggFunc.wavg: return weights > 0 ? wsum / weights : 0d;
                    case AggFunc.wsum: return wsum;
                    case AggFunc.sqr: return sum2;
                    case AggFunc.stddev:
                        if (count <= 0)
                            return 0d;
                        double v = (sum2 / count) - ((sum / count) * (sum / count));
                        if (v <= 0.0000000001)
                            return 0d;
                        return Math.Sqrt(v);
                    default:
                        throw new AceException("oops");
                }
            }
        }

        /// <summary>
        /// One element being sorted. Branch is the index of its header section, so elements never
        /// cross sections. SortValues caches fetched values by sort-field position.
        /// </summary>
        public class SortItem : IComparable
        {
            public ClusterElement Item;
            public Cluster cluster;
            public Context Context;
            public int Branch;
            public List<object> CollectedValues;
            public List<string> SortFields;
            public List<IComparable> SortValues;

            /// <summary>
            /// Loaded once, in the static constructor, from *.ace files in the CustomSort folder
            /// and keyed by lower-case file name. A file that fails to load is logged and skipped.
            /// </summary>
            private static Dictionary<string, IComparer> m_FieldComparers = new Dictionary<string, IComparer>();

            static SortItem()
            {
                var files = AceFile.Instance.GetUserFiles(null, "CustomSort", "*.ace");
                Logger.WriteInfo("{0} field sort value files found in folder 'CustomSort' (Ace and user folder).", files.Count);
                for (int i = 0; i < files.Count; ++i)
                {
                    var file = files[i].FullName;
                    try
                    {
                        var name = Path.GetFileNameWithoutExtension(file);
                        m_FieldComparers.Add(name.ToLower(), new ExternValueComparer(file));
                    }
                    catch (Exception e)
                    {
                        AceLogger.WriteException(e, string.Format("Failed to load field sort values file {0}", file));
                    }
                }
            }

            /// <summary>
            /// Looks up a custom comparer by the field's symbol, without its context. Returns null
            /// when there is none.
            /// </summary>
            public static IComparer GetFieldComparer(string field)
            {
                var fieldInfo = new Field(field);
                if (!m_FieldComparers.TryGetValue(fieldInfo.Symbol, out IComparer ret))
                    return null;
                return ret;
            }

            /// <summary>
            /// Value i is fetched from Core the first time CompareTo reaches sort field i and
            /// reused after that. A value that is not IComparable is stored as null. A context in
            /// the field text wins over the element's. For collected records, SortValues is filled
            /// in advance, so no Core calls are made.
            /// </summary>
            public IComparable GetData(string field, int index)
            {
                if (SortValues == null)
                    SortValues = new List<IComparable>(SortFields.Count);
                if (index < SortValues.Count)
                    return SortValues[index];

                var fieldInfo = new Field(field);
                string context = null;
                if (fieldInfo.Context != null)
                    context = fieldInfo.Context.Symbol;
                else if (Context != null)
                    context = Context.Symbol;

                var val = cluster.Core.GetData(cluster.UserId, Item.Symbol, fieldInfo.Symbol, context) as IComparable;
                SortValues.Add(val);
                return val;
            }

            /// <summary>
            /// Orders first by section, then puts headers and then footers before items, then
            /// compares sort fields in order, and finally falls back to symbol order. Missing
            /// values and core errors sort last, whatever the direction. A custom comparer is used
            /// when the field has one. Otherwise strings sort after non-strings, numbers compare as
            /// doubles, and other values compare through IComparable, with a type mismatch treated
            /// as less. For price- with values 5 and 9, the double compare gives -1, negated to 1,
            /// so 9 sorts first.
            /// </summary>
            public int CompareTo(object obj)
            {
                SortItem rhs = obj as SortItem;

                var si = this;

                if (rhs == null) return 1;

                if (si.Branch < rhs.Branch) return -1;
                if (si.Branch > rhs.Branch) return 1;

                if (si.Item.Equals(rhs.Item)) return 0;

                if (si.Item.Kind == ClusterElementKind.Header) return -1;
                if (rhs.Item.Kind == ClusterElementKind.Header) return 1;

                if (si.Item.Kind == ClusterElementKind.Footer) return -1;
                if (rhs.Item.Kind == ClusterElementKind.Footer) return 1;

                if (si.SortFields == null)
                    return 0;

                int sortFieldCount = si.SortFields.Count;
                for (int i = 0; i < sortFieldCount; ++i)
                {
                    string f = si.SortFields[i];
                    if (f == null || f == "")
                        continue;

                    bool desc = false;
                    if (f.EndsWith("-"))
                    {
                        desc = true;
                        f = f.Substring(0, f.Length - 1);
                    }

                    IComparable v1 = si.GetData(f, i);
                    IComparable v2 = rhs.GetData(f, i);

                    if (v1 == null && v2 == null)
                        continue;

                    if (v1 == null || CoreResult.IsCoreError(v1)) return 1;
                    if (v2 == null || CoreResult.IsCoreError(v2)) return -1;

                    int res = 0;
                    if (GetFieldComparer(f) is IComparer m_FieldComparer)
                    {
                        res = m_FieldComparer.Compare(v1, v2);
                    }
                    else
                    {
                        if (v1 is string && !(v2 is string))
                            return 1;
                        if (!(v1 is string) && v2 is string)
                            return -1;

                        double? d1 = ExpNode.GetDouble(v1);
                        double? d2 = ExpNode.GetDouble(v2);
                        if (d1 != null && d2 != null)
                            res = ((double)d1).CompareTo((double)d2);
                        else
                        {
                            try
                            {
                                res = v1.CompareTo(v2);
                            }
                            catch (ArgumentException ae)
                            {
                                Logger.WriteVerboseException(ae);                          
                                return -1;
                            }
                        }
                    }

                    if (desc) res = -res;

                    if (res != 0)
                        return res;
                }
                return CompareToEqual(rhs);
            }

            private int CompareToEqual(SortItem si)
            {
                return Item.Symbol.CompareTo(si.Item.Symbol);
            }
        }

        private class ExternValueComparer : IComparer
        {
            private Dictionary<string, int> m_Values = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            public ExternValueComparer(string file)
            {
                if (!File.Exists(file))
                    throw new AceException("Custom Sort File {0} does not exist?!", file);
                // The file is read in the ISO-8859-8-I encoding.
                var rows = File.ReadAllLines(file, Encoding.GetEncoding("ISO-8859-8-I"));
                for (int rowIndex = 0; rowIndex < rows.Length; ++rowIndex)
                {
                    var values = rows[rowIndex].Split(new string[] { "@@@" }, StringSplitOptions.RemoveEmptyEntries);
                    if (values == null || values.Length == 0)
                    {
                        AceLogger.WriteError("Custom Sort File Error: empty line #{0} in file {1}", rowIndex + 1, file);
                        continue;
                    }
                    foreach (var val in values)
                    {
                        var sval = val.Trim();
                        // A repeated value keeps its first rank, and the repeat is logged.
                        if (m_Values.ContainsKey(sval))
                        {
                            AceLogger.WriteError("Custom Sort File Error: Duplicate Value {0} in file {1}", sval, file);
                            continue;
                        }
                        m_Values.Add(sval, rowIndex + 1);
                    }
                }
            }

            /// <summary>
            /// Null sorts before any value. Other values compare by the rank of their text.
            /// </summary>
            public int Compare(object x, object y)
            {
                if (x == null && y == null)
                    return 0;
                if (x == null)
                    return -1;
                if (y == null)
                    return 1;
                var sx = x.ToString();
                var sy = y.ToString();
                if (!m_Values.TryGetValue(sx, out int x_val))
                    x_val = int.MinValue;
                if (!m_Values.TryGetValue(sy, out int y_val))
                    y_val = int.MinValue;

                if (x_val > y_val)
                    return 1;
                else if (y_val > x_val)
                    return -1;

                return 0;
            }
        }

        /// <summary>
        /// Keeps the first m_topCount items after each non-item element, which resets the count.
        /// With a count of 2, [H, a, b, c, H2, d] gives [H, a, b, H2, d].
        /// </summary>
        private List<ClusterElement> FilterTop(List<ClusterElement> filteredItems)
        {
            List<ClusterElement> topItems = new List<ClusterElement>();

            int cnt = 0;
            foreach (ClusterElement ce in filteredItems)
            {
                if (ce.Kind != ClusterElementKind.Item)
                {
                    topItems.Add(ce);
                    cnt = 0;
                }
                else
                {
                    cnt++;
                    if (cnt <= m_topCount)
                        topItems.Add(ce);
                }
            }
            return topItems;
        }

        /// <summary>
        /// Sorts elements with SortItem. The branch number rises at each header, so a header shares
        /// the branch of the items under it, and CompareTo puts it first. Each element uses its own
        /// context or the one passed in. With no sort fields, an unsorted copy is returned.
        /// </summary>
        private List<ClusterElement> SortItems(List<ClusterElement> items, List<string> sortFields, Context context)
        {
            if (sortFields == null || sortFields.Count == 0)
                return new List<ClusterElement>(items);
            List<SortItem> siList = new List<SortItem>();
            int branch = 0;
            foreach (ClusterElement ce in items)
            {
                if (ce.Kind == ClusterElementKind.Header)
                    branch++;
                var si = new SortItem();
                si.Item = ce;
                si.Branch = branch;
                si.SortFields = sortFields;

                Context cx = null;
                if (!String.IsNullOrEmpty(ce.Context))
                    cx = new Context(ce.Context);
                else if (context != null)
                    cx = new Context(context);
                si.Context = cx;
                si.cluster = this;
                siList.Add(si);
            }
            siList.Sort();
            var retList = new List<ClusterElement>();
            foreach (SortItem si in siList)
                retList.Add(si.Item);
            return retList;
        }

        /// <summary>
        /// Sorts collected records by the values already in them. Each sort field, with its
        /// trailing '-' ignored for matching, is mapped to its column position and read from the
        /// record, so Core isn't queried. A sort field that is not a column reads as null and
        /// doesn't decide the order. Rows are read from m_CollectedValues, all in one branch.
        /// </summary>
        private List<Tuple<string, List<object>>> SortItems(List<Tuple<string, List<object>>> collectedValues, List<string> sortFields, Context context)
        {
            if (sortFields == null || sortFields.Count == 0)
                return new List<Tuple<string, List<object>>>(collectedValues);
            List<SortItem> siList = new List<SortItem>();

            var fieldIndex = new Dictionary<string, int>();
            if (sortFields != null)
            {
                foreach (string column in sortFields)
                {
                    var c = column;
                    c = c.RxReplace("-$", "");
                    for (int i = 0; i < m_Columns.Count; i++)
                    {
                        if (c == m_Columns[i].FullSymbol)
                        {
                            fieldIndex.Add(column, i);
                            break;
                        }
                    }
                }
            }

            for (int i = 0; i < m_CollectedValues.Count; i++)
            {
                string symbol = m_CollectedValues[i].Item1;
                var rec = m_CollectedValues[i].Item2;

                var si = new SortItem();
                si.Item = new ClusterElement(symbol, ClusterElementKind.Item);
                si.Branch = 0;
                si.SortFields = sortFields;
                si.Context = context;
                si.CollectedValues = rec;
                si.cluster = this;
                si.SortValues = new List<IComparable>(sortFields.Count);

                foreach (string s in sortFields)
                {
                    IComparable val = null;
                    int index = -1;
                    if (fieldIndex.TryGetValue(s, out index) && index >= 0)
                        val = rec[index] as IComparable;
                    si.SortValues.Add(val);
                }
                siList.Add(si);
            }
            siList.Sort();

            var retList = new List<Tuple<string, List<object>>>();
            foreach (SortItem si in siList)
                retList.Add(Tuple.Create(si.Item.Symbol, si.CollectedValues));
            return retList;
        }
        /// ////////////////////
        /// Util
        public string GetHeadId(ClusterElement e)
        {
            // Same lookup as the overload below, without the level.
            int l;
            return GetHeadId(e, out l);
        }
        /// <summary>
        /// Reads the level and id from a header or footer symbol of the form digits, optional '+'
        /// or '-', then ^id^. "2-^X.3^Caption" gives level 2 and id X.3, and a footer 1^A^ followed
        /// by its caption gives 1 and A. Other kinds or symbols give null with level 0.
        /// </summary>
        public string GetHeadId(ClusterElement e, out int level)
        {
            level = 0;
            if (e.Kind != ClusterElementKind.Header && e.Kind != ClusterElementKind.Footer)
                return null;
            if (!e.Symbol.RxIsMatch(@"^(\d+)([-+]?)\^(.*?)\^"))
                return null;
            level = int.Parse(rx.D1);
            return rx.D3;
        }

        /// <summary>
        /// User headers have the id user or user.N.
        /// </summary>
        private bool IsUserHead(ClusterElement e)
        {
            string id = GetHeadId(e);
            if (id == null)
                return false;
            return id.RxIsMatch(@"^user(\.\d+)?$");
        }

        /// <summary>
        /// Returns the aggregate DoAggregate stored for the element's header id and column, or null
        /// when there is none, for example before aggregation. The root footer has id "", which
        /// gives the total for the whole list.
        /// </summary>
        public object GetStat(ClusterElement e, FieldInfo fi)
        {
            int level;
            var id = GetHeadId(e, out level);
            if (id == null)
                return null;
            object ret;
            if (AggValues.TryGetValue(TsFi.C(id, fi), out ret))
                return ret;
            return null;
        }

        // *************
        // Aggregations
        // *************

        public void DoAggregate()
        {
            // For each column with an aggregate, walks the filtered list, or the expansion if no
            // filter pass ran, with a stack of open headers each holding Stats. Closing a header
            // stores its result under its id and merges its Stats into the parent's. A sum over [1
            // A, x=2, 1 B, y=4] stores 2 for A, 4 for B and 6 for the root id "".
            Context context = m_Context;
            var items = m_FilteredList;
            if (m_FilteredList == null)
                items = GetAllItems();

            foreach (FieldInfo fi in Columns)
            {
                if (fi.AggFunc == AggFunc.none)
                    continue;

                Stack<Tuple<string, int, Stats>> headers = new Stack<Tuple<string, int, Stats>>();
                headers.Push(Tuple.Create("", 0, new Stats()));

                for (int i = 0; i <= items.Count; i++)
                {
                    if (i == items.Count || items[i].Kind == ClusterElementKind.Header)
                    {
                        int level = 0;
                        string id = i == items.Count ? "" : GetHeadId(items[i], out level);
                        while (headers.Peek().Item2 >= level)
                        {
                            var elm = headers.Pop();
                            // Each closed header's result is stored under its id and this column.
                            AggValues[TsFi.C(elm.Item1, fi)] = elm.Item3.Get(fi.AggFunc);
                            if (headers.Count == 0)
                            {
                                if (i == items.Count)
                                    break;
                                // A level-0 header in the middle pops the root; the error is
                                // logged and that header becomes the new root of the stack.
                                AceLogger.WriteError("Cluster.Aggregate() - unexpected header level {0} in middle of cluster", level);
                                break;
                            }
                            headers.Peek().Item3.Add(elm.Item3);
                        }
                        headers.Push(Tuple.Create(id, level, new Stats()));
                    }
                    else if (items[i].Kind == ClusterElementKind.Item)
                    {
                        Item item = new Item(items[i].Symbol);

                        // Context carries forward between items as in DoFilter, and the column's
                        // own context is merged on top.
                        if (items[i].Context != null)
                            context = new Context(items[i].Context);

                        Context context2 = Context.MergeContexts(context, fi.Context);

                        object val = null;
                        object val2 = Core.GetData(UserId, item, fi, context2);

                        // For wavg and wsum, the weight is the weight field's value for the same
                        // item.
                        if (IsWagg(fi.AggFunc))
                            val = Core.GetData(UserId, item, fi.WavgField, context2);
                        headers.Peek().Item3.Add(val2, val);
                    }
                }
            }
            m_AggDone = true;
        }

        /// <summary>
        /// Chooses, clause by clause, what JoinClusters takes: None takes nothing, First or Second
        /// takes one side, Combine takes both. The aliases share these values, so JoinClusters
        /// treats each alias exactly like the member it equals.
        /// </summary>
        public enum JoinAction
        {
            None = 0,
            First = 1,
            Second = 2,
            Combine = 3,
            FirstOrSecond = Combine,
            // The names the client joins a cluster with itself by: its own parts.
            Align = First,
            ForEach = First,
        }

        /// <summary>
        /// MIDDLE is handled like BOTTOM in DoFilter, with an ascending sort before FilterTop. The
        /// three operators differ only in the query text.
        /// </summary>
        public enum TopOperator
        {
            None = 0,
            Top = 1,
            Bottom = 2,
            Middle = 3,
        }
    }
}

/*
 * Evaluates the custom worksheet functions of the spreadsheet engine against the core server.
 * GetFuncData is the entry point. It lowercases the function name, calls Ace, AceX and AceList
 * directly, and finds any other function by reflection on a public instance method of that name,
 * passing either the cell context and args or only args. Most functions convert their arguments
 * with SpreadTypeConvert and fetch data through GetValue, through cluster queries whose ids are
 * cached in a static dictionary shared by all instances, or through the trade, bond, history and
 * option layers. Failures map to CalcError codes, and the ActiveItem, ActiveContext and
 * ActiveCluster setters reset the per-recalculation counters of #N/A and not-in-cache results.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using Lanralin.Core;
using Lanralin.SpreadSheet;
using Lanralin.Core.HistRate;
using Lanralin.FinMath;
using Lanralin.FinMath.BScalc;
using Lanralin.FinMath.Bond;
using System.Text.RegularExpressions;
using FarPoint.CalcEngine;
using Bond = Lanralin.FinMath.Bond;

namespace Lanralin.Core.SpreadSheet
{
	/// <summary>
	/// Implements ISpreadFuncsExecuter. Any public instance method here can be reached from a
	/// formula by its name, matched case-insensitively by GetCustomMethodInfo, so adding a public
	/// method also adds a worksheet function. Virtual methods are override points for subclasses.
	/// </summary>
	public class SpreadFuncsExecuter : ISpreadFuncsExecuter
	{
        /// <summary>
        /// Placeholder text returned for empty cluster positions. Ace and AceX hand it straight
        /// back when it arrives as the item argument, so a formula that reads a field of a
        /// placeholder still shows the placeholder instead of an error.
        /// </summary>
        public const string ClusterPlaceHolderSign = "***";

        /// <summary>
        /// Per-instance cache from lowercased function name to its reflected MethodInfo. A name
        /// that resolved to nothing is stored as null.
        /// </summary>
        private Dictionary<string, System.Reflection.MethodInfo> m_Methods = new Dictionary<string, System.Reflection.MethodInfo>();

        /// <summary>
        /// Static, so it is shared by every executer. It maps a cluster query string plus user id
        /// to the cluster id the core server returned; AceStat and AceLookup add their own parts to
        /// the key. All access locks on the dictionary itself, and Dispose on any instance clears
        /// it for all of them.
        /// </summary>
        private static Dictionary<string, string> m_ClustersDictionary = new Dictionary<string, string>();

        /// <summary>
        /// Last value seen per cell location, used by AcePrev; ClearData empties it.
        /// </summary>
        protected Dictionary<CellLocation, Object> m_PrevCellsValues = new Dictionary<CellLocation, object>();

        protected Item m_ActiveItem = null;

        protected Context m_ActiveContext = null;

        protected string m_ActiveCluster = null;

        /// <summary>
        /// The userId must not be null, which is asserted. Hist is the HistoricalDataMath
        /// singleton, so assigning its CoreServ here replaces the server seen by every other
        /// executer that uses it.
        /// </summary>
        public SpreadFuncsExecuter(ICoreServer coreServer, string userId)
        {
            Trace.Assert(userId != null);

            CoreServ = coreServer;
            UserId = userId;
            Hist = HistoricalDataMath.Instance;
            Hist.CoreServ = CoreServ;
        }

        protected ICoreServer CoreServ { get; private set; }
        protected string UserId { get; private set; }
        protected HistoricalDataMath Hist { get; private set; }
        /// <summary>
        /// Count of CalcError.NotAvailable results returned through GetFuncData since the last
        /// reset; AceNas reports it.
        /// </summary>
        public int NANum { get; set; }
        /// <summary>
        /// Count of not-in-cache results. It is incremented both in GetFuncData and in
        /// GetValue(Item, Field, Context), and it is reset together with NANum.
        /// </summary>
        internal int NICsCount = 0;

        /// <summary>
        /// Setting any of the three active properties resets NANum and NICsCount through
        /// ClearNoNaData. The counts therefore cover only the work done since the current item,
        /// context or cluster was set.
        /// </summary>
        public Item ActiveItem
        {
            get
            {
                return m_ActiveItem;
            }
            set
            {
                m_ActiveItem = value;
                ClearNoNaData();
            }
        }

        /// <summary>
        /// Used by GetValue when no context is passed, by GetCluster to append a context clause,
        /// and as part of the AceStat and AceLookup cache keys.
        /// </summary>
        public Context ActiveContext
        {
            get
            {
                return m_ActiveContext;
            }
            set
            {
                m_ActiveContext = value;
                ClearNoNaData();
            }
        }

        /// <summary>
        /// Returned by Ace when its field argument is "cluster"; nothing else in this class reads
        /// it.
        /// </summary>
        public string ActiveCluster
        {
            get
            {
                return m_ActiveCluster;
            }
            set
            {
                m_ActiveCluster = value;
                ClearNoNaData();
            }
        }

        #region AceFunctions
        //----------------------------------------------------------------------------
        public object Ace(object[] args)
        {
            // Expects exactly (item, field). The field is read first because the "cluster" field
            // ignores the item entirely and returns the active cluster, or an empty string when
            // none is set.
            if (args.Length != 2)
            {
                AceLogger.WriteError("=Ace() - bad args num {1}", args.Length);
                return CalcError.NotAvailable;
            }

            string field = SpreadTypeConvert.ToString(args[1]);
            if (field != null && field.ToLower() == "cluster")
            {
                if (ActiveCluster != null)
                {
                    return ActiveCluster;
                }

                return "";
            }

            object o = args[0];

            // Item.Empty is matched by reference and yields null rather than an error.
            if (o is Item && o == Item.Empty)
            {
                return null;    // default value when onloy CoreServer is returned
            }

            string item = SpreadTypeConvert.ToString(o);

            if (string.IsNullOrEmpty(item))
            {   //Excel will throw exeption at this point; this is safer and does not break formula
                return CalcError.NotAvailable;
            }

            // A placeholder coming from AceList passes through unchanged, so chained formulas keep
            // it.
            if (item == ClusterPlaceHolderSign)
            {
                return ClusterPlaceHolderSign;
            }

            // Uses the string overload of GetValue. That overload takes the active context unless
            // the field symbol carries its own context.
            return GetValue(item, field);
        }

        public object AceX(object[] args)
        {
            // Same as Ace but with an explicit context: AceX(item, context, field). Any exception
            // is logged and becomes #N/A, including an index error when fewer than three arguments
            // are given.
            try
            {
                string item = SpreadTypeConvert.ToString(args[0]);
                if (string.IsNullOrEmpty(item))
                {
                    return CalcError.NotAvailable;
                }

                if (item == ClusterPlaceHolderSign)
                {
                    return ClusterPlaceHolderSign;
                }

                string context = SpreadTypeConvert.ToString(args[1]);
                string field = SpreadTypeConvert.ToString(args[2]);
                // A non-empty context string overrides both the active context and any context
                // carried by the field.
                return GetValue(item, field, context);
            }
            catch (Exception e)
            {
                Logger.WriteVerboseException(e, "Failed on =AceX");
                return CalcError.NotAvailable;
            }
        }

        public object AceFieldInfo(object[] args)
        {
            // Expects (field symbol, property name). The property name is matched
            // case-insensitively, and unknown names give #N/A.
            if (args.Length != 2)
            {
                AceLogger.WriteError("=AceFieldInfo() - bad args num {1}", args.Length);
                return CalcError.NotAvailable;
            }

            string field = SpreadTypeConvert.ToString(args[0]);
            string fieldInfoParam = SpreadTypeConvert.ToString(args[1]);

            if (string.IsNullOrEmpty(field) || string.IsNullOrEmpty(fieldInfoParam))
            {
                return CalcError.NotAvailable;
            }

            // Field metadata is resolved per user; an unknown symbol gives #N/A.
            FieldInfo fieldInfo = CoreServ.GetFieldInfo(field, UserId);
            if (fieldInfo == null)
            {
                return CalcError.NotAvailable;
            }

            switch (fieldInfoParam.ToLower())
            {
                case "format":
                case "formatter":
                    // When the field has no formatter, the result is null rather than an error.
                    return fieldInfo.Formatter?.ToString();

                case "namespace":
                    return fieldInfo.NameSpace;

                case "fullsymbol":
                    return fieldInfo.FullSymbol;

                case "caption":
                case "name":
                    return fieldInfo.Name;

                case "header":
                    return fieldInfo.Header;

                default:
                    return CalcError.NotAvailable;
            }
        }

        public object AceCaption(object[] args)
        {
            // Returns the display name of one field symbol; an unknown symbol or a wrong argument
            // count gives #N/A.
            if (args.Length != 1)
            {
                AceLogger.WriteError("=AceCaption() - bad args num {1}", args.Length);
                return CalcError.NotAvailable;
            }

            string symbol = SpreadTypeConvert.ToString(args[0]);
            FieldInfo fieldInfo = CoreServ.GetFieldInfo(symbol, UserId);
            if (fieldInfo == null)
            {
                return CalcError.NotAvailable;
            }

            return fieldInfo.Name;
        }

        public object AceGrid(object[] args)
        {
            // Alias of AceList with identical arguments.
            return AceList(args);
        }

        public virtual object AceList(object[] args)
        {
            // Arguments are (cluster query, 1-based position, optional expected count, optional
            // field). The result is the symbol at that position, or the value of the field for
            // that symbol.
            try
            {
                if (args.Length < 2)
                {
                    throw new AceException("AceList() - bad args num {1}", args.Length);
                }

                string clusterStr = SpreadTypeConvert.ToString(args[0]);
                if (string.IsNullOrEmpty(clusterStr))
                {
                    return CalcError.NotAvailable;
                }

                // Converts the 1-based position to a list index, so position 3 reads list[2]. A
                // position of 0 or less gives #N/A.
                int idx = SpreadTypeConvert.ToInt(args[1]) - 1;
                if (idx < 0)
                {
                    return CalcError.NotAvailable;
                }

                // -1 means no expected count. A third argument of zero also leaves the count
                // unchecked.
                int count = -1;
                if (args.Length > 2)
                {
                    int ec = SpreadTypeConvert.ToInt(args[2]);
                    if (ec != 0)
                    {
                        count = ec;
                        // With an expected count of 5, positions 1 to 5 pass and position 6 gives
                        // #N/A before any cluster work is done.
                        if (idx < 0 || idx >= count)
                        {
                            return CalcError.NotAvailable;
                        }
                    }
                }

                Cluster clusterBs = GetCluster(clusterStr);
                if (clusterBs == null)
                {
                    return CalcError.NotAvailable;
                }

                // Until the cluster reports Done, the formula returns not-in-cache instead of a
                // partial list.
                if (!clusterBs.Done)
                {
                    return CoreResult.NotInCache;
                }

                // A null result list gives false, not an error code.
                List<ClusterElement> list = clusterBs.GetResultItems();
                if (list == null)
                {
                    return false;
                }

                // A list longer than the declared count gives #VALUE!. A shorter list is allowed,
                // and its missing positions yield the placeholder.
                if (count != -1)
                {   //only if number of elements is specified in formula verify it. 
                    if (list.Count > count)
                    {
                        return CalcError.Value;
                    }
                }

                string symbol = null;
                if (list.Count > idx)
                {
                    symbol = list[idx].Symbol;
                }

                // A position past the end of the list, or an element without a symbol, yields the
                // placeholder.
                if (string.IsNullOrEmpty(symbol))
                {
                    return ClusterPlaceHolderSign;
                }

                // Without a field argument, or with an empty one, the symbol itself is returned,
                // as a number when it parses as an integer.
                if (args.Length < 4)
                {
                    return GetSymbol(symbol);
                }

                string field = SpreadTypeConvert.ToString(args[3]);
                if (string.IsNullOrEmpty(field))
                {
                    return GetSymbol(symbol);
                }

                return GetValue(symbol, field);
            }
            catch (Exception e)
            {
                Logger.WriteVerboseException(e, "Failed on =AceList");
                return CalcError.NotAvailable;
            }
        }

        static private object GetSymbol(string symbol)
        {
            // int.TryParse decides the type: "1234" becomes the integer 1234, so the cell holds a
            // number, while "abc" stays a string.
            int x;
            if (int.TryParse(symbol, out x))
            {
                return x;
            }

            return symbol;
        }

        public object AceContext(object[] args)
        {
            // Arguments are (context or cluster query, optional property). The result is the
            // context symbol, or with "name" the account name for that context.
            try
            {
                if (args.Length < 1)
                {
                    throw new AceException("AceContext() - bad args num {1}", args.Length);
                }

                string cxtStr = SpreadTypeConvert.ToString(args[0]);
                if (string.IsNullOrEmpty(cxtStr))
                {
                    return CalcError.NotAvailable;
                }

                Context context = null;

                // The account lookup uses this executer's user unless the context comes from a
                // cluster, which carries its own user.
                string userId = UserId;
                // When the rx_i test against "from" followed by whitespace succeeds, the argument
                // is handled as a cluster query, and the context and user come from the resolved
                // cluster. Otherwise the argument is itself a context symbol.
                if (cxtStr == (rx_i)@"from\s")
                {
                    Cluster clusterBs = GetCluster(cxtStr);
                    if (clusterBs == null)
                    {
                        return CalcError.NotAvailable;
                    }

                    if (clusterBs.Context == null)
                    {
                        return CalcError.NotAvailable;
                    }

                    context = clusterBs.Context;
                    userId = clusterBs.UserId;
                }
                else
                {
                    context = new Context(cxtStr);
                }

                // An empty or "id" property returns the symbol; any other property that fails both
                // tests gives #NAME?.
                if (args.Length > 1)
                {
                    string paramArg = SpreadTypeConvert.ToString(args[1]);
                    if (paramArg == (rx_i)@"^name$")
                    {
                        IAceAccount acc = CoreServ.GetAccount(userId, context);
                        if (acc == null)
                        {
                            return CalcError.NotAvailable;
                        }

                        return acc.Name;
                    }
                    else if (paramArg == "" || paramArg == (rx_i)@"^id$")
                    {
                        return context.Symbol;
                    }

                    return CalcError.Name;
                }

                return context.Symbol;
            }
            catch (Exception e)
            {
                Logger.WriteVerboseException(e, "Failed on =AceContext");
                return CalcError.NotAvailable;
            }
        }

        public object AceCluster(object[] args)
        {
            // Arguments are (cluster query, optional clear flag). The result is all collected
            // cluster cell values as text, one line per row, with cells separated by tabs.
            try
            {
                if (args.Length < 1)
                {
                    throw new AceException("AceCluster() - bad args num {1}", args.Length);
                }

                string clusterStr = SpreadTypeConvert.ToString(args[0]);
                if (string.IsNullOrEmpty(clusterStr))
                {
                    return CalcError.NotAvailable;
                }

                string clusterId;
                // The out clusterId is either the one cached in the static dictionary or a fresh
                // one from the core. It is the id passed to GetClusterValues below.
                Cluster clusterBs = GetCluster(clusterStr, out clusterId);
                if (clusterBs == null)
                {
                    return CalcError.NotAvailable;
                }

                if (!clusterBs.Done)
                {
                    return CoreResult.NotInCache;
                }

                // While the cluster is collecting, its "cluster" context value is set to its own
                // id before the values are read.
                if (clusterBs.IsCollecting)
                {
                    clusterBs.SetContextValue("cluster", clusterId);
                }

                bool clear = false;
                if (args.Length > 1)
                {
                    clear = SpreadTypeConvert.ToBool(args[1]);
                }

                // Any error text in the response turns the whole result into #VALUE!.
                CellArrayResponse res = CoreServ.GetClusterValues(clusterId);
                if (!string.IsNullOrEmpty(res.Error))
                {
                    return CalcError.Value;
                }

                StringBuilder sb = new StringBuilder();

                // row starts at 1 and holds the previous cell's row, so a change of row starts a
                // new line and cells in the same row are joined by tabs.
                int row = 1;
                foreach (RTCell cell in res.Cells)
                {
                    // Row 0 cells are skipped and never appear in the output.
                    if (cell.Row == 0)
                    {
                        continue;
                    }

                    // Example: cells (1,a), (1,b), (2,c) produce "a", a tab, "b", a newline and
                    // then "c". The first cell of row 1 adds no tab because the builder is still
                    // empty.
                    if (cell.Row != row)
                    {
                        sb.AppendLine();
                    }
                    else
                    {
                        if (sb.Length != 0)
                        {
                            sb.Append('\t');
                        }
                    }

                    row = cell.Row;
                    sb.Append(cell.Value);
                }

                // Clearing happens after the text is built, so this call still returns the values
                // it removes.
                if (clear)
                {
                    clusterBs.ClearCollectedValues();
                }

                return sb.ToString();
            }
            catch (Exception e)
            {
                Logger.WriteVerboseException(e, "Failed on =AceCluster");
                return CalcError.NotAvailable;
            }
        }

        // =AceFin("TASE:*500", "sp:fin25", "d")
        public object AceFin(object[] args)
        {
            // Arguments are (item, field, optional kind, optional date). The field must pass the
            // rx_i "^fin" test; kind defaults to "y" and date to "0".
            if (args.Length < 2)
            {
                return CalcError.NotAvailable;
            }

            string item = SpreadTypeConvert.ToString(args[0]);
            string field = SpreadTypeConvert.ToString(args[1]);
            if (string.IsNullOrEmpty(item) || string.IsNullOrEmpty(field) || field != (rx_i)"^fin")
            {
                return CalcError.NotAvailable;
            }

            string finKind = "y";
            if (args.Length > 2)
            {
                finKind = args[2].ToString();
            }

            string finDate = "0";
            if (args.Length > 3)
            {
                finDate = args[3].ToString();

                finDate -= (rx)@" \d\d:\d\d:\d\d$" / "";
            }

            // A kind or date containing a colon gives #N/A. Both values are formatted into the
            // colon-separated param string built next.
            if (finDate.IndexOf(':') >= 0 || finKind.IndexOf(':') >= 0)
            {
                return CalcError.NotAvailable;
            }

            // Example: kind "d" and date "0" give the param {finkind:d, findate:0}, sent with the
            // pseudo kind "sacalc".
            string param = "{" + string.Format("finkind:{0}, findate:{1}", finKind, finDate) + "}";
            object res = CoreServ.GetData(UserId, item, field, param, "sacalc"); // pseudoKind=sacalc, to recognize calc function
            // The Irrelevant core result is recognised by its string form and replaced with the
            // plain text "irrelevant".
            if (res != null && res.ToString() == CoreResult.Irrelevant.ToString())
            {
                res = "irrelevant";
            }

            return res;
        }

        //----------------------------------------------------------------------------
        public object ACoreProp(object[] args)
        {
            // Expects exactly one property name; any other count gives #NULL!.
            if (args.Length != 1)
            {
                return CalcError.Null;
            }

            string name = SpreadTypeConvert.ToString(args[0]);
            string res = CoreServ.GetCoreProperty(name);

            // The three time properties are matched case-insensitively and returned as a DateTime
            // when DateTimeParser accepts the text. Otherwise, and for every other name, the raw
            // string is returned.
            if (string.Compare(name, "UpdTime", true) == 0
                || string.Compare(name, "TaseTime", true) == 0
                || string.Compare(name, "IntlTime", true) == 0)
            {
                DateTime dt;
                if (DateTimeParser.TryParseExact(res, out dt))
                {
                    return dt;
                }
            }

            return res;
        }

        //----------------------------------------------------------------------------
        public object ACalcDiff(object[] args)
        {
            try
            {
                // Arguments are (old text, new text, optional mask). Each text is a set of lines
                // keyed by the part before the first tab. The result lists the changes one per
                // line, each prefixed with "+", "-" or "*" and a tab.
                if (args.Length < 2)
                {
                    throw new AceException("AcalcDiff() - bad args num {1}", args.Length);
                }

                string strOld = SpreadTypeConvert.ToString(args[0]);
                string strNew = SpreadTypeConvert.ToString(args[1]);
                // Identical inputs return an empty string at once.
                if (strOld == strNew)
                {
                    return "";
                }

                // Mask words are matched as substrings, so "added,changed" suppresses removals.
                // The default mask reports all three kinds.
                string maskos = "added,removed,changed";
                if (args.Length > 2)
                {
                    maskos = SpreadTypeConvert.ToString(args[2]).ToLower();
                }

                // Lines are split on Environment.NewLine, and empty lines are dropped.
                string[] linesOld = strOld.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                string[] linesNew = strNew.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

                Dictionary<string, List<string>> dicOld = new Dictionary<string, List<string>>();
                // Lines without a tab have no key and are ignored. Lines that share a key are kept
                // in arrival order in one list, so duplicates are compared by position.
                foreach (string line in linesOld)
                {
                    if (line == (rx)@"^(.*?)\t")
                    {
                        string key = rx.D1;
                        List<string> list;
                        if (!dicOld.TryGetValue(key, out list))
                        {
                            list = new List<string>();
                        }

                        list.Add(line);
                        dicOld[key] = list;
                    }
                }

                Dictionary<string, List<string>> dicNew = new Dictionary<string, List<string>>();
                foreach (string line in linesNew)
                {
                    if (line == (rx)@"^(.*?)\t")
                    {
                        string key = rx.D1;
                        List<string> list;
                        if (!dicNew.TryGetValue(key, out list))
                        {
                            list = new List<string>();
                        }

                        list.Add(line);
                        dicNew[key] = list;
                    }
                }

                // wescik, wezmiencik and rusuncik switch the output of added, changed and removed
                // lines respectively.
                bool wescik = maskos.Contains("added");
                bool wezmiencik = maskos.Contains("changed");
                bool rusuncik = maskos.Contains("removed");

                StringBuilder sb = new StringBuilder();

                // Output follows the enumeration order of the new dictionary's keys. Keys removed
                // entirely come afterwards, in the old dictionary's order.
                foreach (string key in dicNew.Keys)
                {
                    List<string> listNew = dicNew[key];

                    List<string> listOld;
                    if (!dicOld.TryGetValue(key, out listOld))
                    {
                        listOld = new List<string>();
                    }

                    // Lines under one key are compared pairwise by index. Example: old key K holds
                    // [K tab x] and new holds [K tab y, K tab z]. Index 0 differs and yields "*"
                    // with the new line, and index 1 exists only in the new text and yields "+".
                    for (int ii = 0; ii < listOld.Count || ii < listNew.Count; ii++)
                    {
                        if (ii >= listOld.Count)
                        {
                            if (wescik)
                            {
                                sb.AppendLine("+\t" + listNew[ii]);
                            }

                            continue;
                        }

                        if (ii >= listNew.Count)
                        {
                            if (rusuncik)
                            {
                                sb.AppendLine("-\t" + listOld[ii]);
                            }

                            continue;
                        }

                        // Equal lines at the same position produce no output.
                        if (listOld[ii] != listNew[ii])
                        {
                            if (wezmiencik)
                            {
                                sb.AppendLine("*\t" + listNew[ii]);
                            }

                            continue;
                        }
                    }
                }

                // Every old line of a key missing from the new text is reported as removed. Keys
                // present in both texts were already handled in the loop above.
                if (rusuncik)
                {
                    foreach (string key in dicOld.Keys)
                    {
                        if (!dicNew.ContainsKey(key))
                        {
                            foreach (string line in dicOld[key])
                            {
                                sb.AppendLine("-\t" + line);
                            }
                        }
                    }
                }

                return sb.ToString();
            }
            catch (Exception e)
            {
                Logger.WriteVerboseException(e, "Failed on =AcalcDiff");
                return CalcError.NotAvailable;
            }
        }

        //----------------------------------------------------------------------------
        protected Cluster GetCluster(string clusterStr)
        {
            // Wrapper that discards the id and turns any exception into a logged null.
            try
            {
                string clusterid;
                return GetCluster(clusterStr, out clusterid);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e, $"fail to get cluster for {clusterStr}");
                return null;
            }
        }

        //----------------------------------------------------------------------------
        protected Cluster GetCluster(string clusterStr, out string clusterid)
        {
            // Uses this executer's server, user and active context.
            return GetCluster(CoreServ, UserId, ActiveContext, clusterStr, out clusterid);
        }

        /// <summary>
        /// Normalises the query text and resolves it to a cluster, reusing a cached id while the
        /// core still returns a cluster for it. It returns null when the core gives no cluster for
        /// the new id; the out id is set even then.
        /// </summary>
        public static Cluster GetCluster(ICoreServer core, string userId, Context context, string clusterStr, out string clusterid)
        {
            // When a context is given and the rx_i test for an existing context clause fails, the
            // context is appended in quotes. For example, "from x" with context c becomes "from x
            // context 'c'".
            if (context != null && clusterStr != (rx_i)@"\bcontext\s+'")
            {
                clusterStr += $" context '{context}'";
            }

            // Unless the rx_i "headers" test succeeds, the query gets " headers none,nototal"
            // appended.
            if ( clusterStr != (rx_i)"headers")
            {
                clusterStr += " headers none,nototal";
            }

            Cluster clusterBs = null;
            clusterid = null;

            // The cache key is the normalised query plus the user id, so the same text for two
            // users maps to two separate clusters.
            string key = clusterStr + userId;

            lock (m_ClustersDictionary)
            {
                m_ClustersDictionary.TryGetValue(key, out clusterid);
            }

            if (clusterid != null)
            {                
                // A cached id is checked again with the core. If no cluster comes back for it, a
                // new one is requested below.
                clusterBs = core.GetClusterFromIdAndTouch(clusterid);
            }
                        
            if (clusterBs == null)
            {
                // Single quotes become double quotes only in the text sent to the core; the cache
                // key keeps the original quotes.
                string strForId = clusterStr.Replace('\'', '"');

                clusterid = core.GetCluster(userId, strForId);
                clusterBs = core.GetClusterFromIdAndTouch(clusterid);

                // Only an id that produced a cluster is cached. An id for which the core returned
                // null is not stored.
                if (clusterBs != null)
                {
                    lock (m_ClustersDictionary)
                    {
                        if (m_ClustersDictionary.ContainsKey(key))
                        {
                            m_ClustersDictionary[key] = clusterid;
                        }
                        else
                        {
                            m_ClustersDictionary.Add(key, clusterid);
                        }
                    }
                }
            }

            return clusterBs;
        }

        public object AceStat(object[] args)
        {
            // Arguments are (cluster query, field, optional stat, optional weight field). The
            // method builds a "select field:stat ... headers onlytotal" query and returns its
            // single total value.
            try
            {
                string clusterStr = SpreadTypeConvert.ToString(args[0]);
                string field = SpreadTypeConvert.ToString(args[1]);
                // The statistic defaults to "sum".
                string stat = "sum"; 

                if (args.Length > 2)
                {
                    stat = SpreadTypeConvert.ToString(args[2]);
                }
 
                string statField = string.Empty;
                if (args.Length > 3)
                {
                    statField = SpreadTypeConvert.ToString(args[3]);
                }

                if (string.IsNullOrEmpty(clusterStr))
                {
                    return CalcError.NotAvailable;
                }

                // weighted average
                if (stat == "wavg" || stat == "wsum")
                {
                    if (string.IsNullOrEmpty(statField))
                    {
                        return CalcError.NotAvailable;
                    } 
                }

                string context = "";
                if (ActiveContext != null)
                {
                    context = ActiveContext.ToString();
                }
                // The key joins query, field, stat, weight field, context and user without
                // separators. It lives in the same static dictionary as the plain cluster cache.
                string key = clusterStr + field + stat + statField + context + UserId;

                Cluster clusterBs = null;
                
                string clusterid = null;
                lock (m_ClustersDictionary)
                {
                    m_ClustersDictionary.TryGetValue(key, out clusterid);
                }

                if (clusterid != null)
                {
                    clusterBs = CoreServ.GetClusterFromIdAndTouch(clusterid);
                }
                
                if (clusterBs == null)
                {
                    string clusterStr1 = clusterStr.Trim();

                    StringBuilder req = new StringBuilder("");

                    // Example: field "vol", stat "wavg" and weight "px" give "select vol:wavg*px
                    // ". Without a weight, field "vol" gives "select vol:sum ".
                    if (statField != string.Empty)
                    {
                        req.AppendFormat("select {0}:{1}*{2} ", field, stat, statField);
                    }
                    else
                    {
                        req.AppendFormat("select {0}:{1} ", field, stat);
                    } 

                    // A query that does not start with "from" gets "from" put in front. If the rx
                    // whitespace test matches the trimmed query first, the result is #NULL!
                    // instead.
                    if (!clusterStr1.StartsWith("from", StringComparison.CurrentCultureIgnoreCase))
                    {
                        if (clusterStr1 == (rx)@"\s+")
                        {
                            return CalcError.Null;
                        }

                        req.Append("from");
                    }

                    req.Append(' ');
                    // The untrimmed query is appended, with single quotes turned into double
                    // quotes.
                    req.Append(clusterStr.Replace('\'', '"'));
                    req.Append(" headers onlytotal");

                    clusterid = CoreServ.GetCluster(UserId, req.ToString());
                    clusterBs = CoreServ.GetClusterFromIdAndTouch(clusterid);

                    if (clusterBs == null)
                    {
                        return CalcError.NotAvailable;
                    }

                    lock (m_ClustersDictionary)
                    {
                        if (m_ClustersDictionary.ContainsKey(key))
                        {
                            m_ClustersDictionary[key] = clusterid;
                        }
                        else
                        {
                            m_ClustersDictionary.Add(key, clusterid);
                        }
                    }
                }

                if (!clusterBs.Done)
                {
                    return CoreResult.NotInCache;
                }

                // The result must be exactly one row, the total row; anything else gives #N/A.
                List<ClusterElement> list = clusterBs.GetResultItems();
                if (list == null || list.Count != 1)
                {
                    return CalcError.NotAvailable;
                }

                if (clusterBs.Columns.Count == 0)
                {
                    return CalcError.NotAvailable;
                }

                // The first column is the selected statistic, and GetStat reads it from the single
                // row.
                FieldInfo fieldInfo = clusterBs.Columns[0];
                object res = clusterBs.GetStat(list[0], fieldInfo);

                // Not-in-cache passes through unchanged so GetFuncData can count it. A CoreError
                // becomes #N/A.
                if (CoreResult.IsNic(res))
                {
                    return res;
                }

                if (res is CoreError)
                {
                    return CalcError.NotAvailable;
                }

                return res;
            }
            catch (Exception e)
            {
                Logger.WriteVerboseException(e, "Failed on =AceStat");
                return CalcError.NotAvailable;
            }
        }

        public object AceNas(object[] args)
        {
            // Returns the #N/A count gathered since the last reset, including results computed
            // earlier in the same recalculation.
            return NANum;
        }

        public object AceLookup(object[] args)
        {
            // Arguments are (cluster query, field, number to find, operator, output field). All
            // five are required, and the number must convert.
            if (args.Length != 5)
            {
                return CalcError.NotAvailable;
            }

            string clusterStr = SpreadTypeConvert.ToString(args[0]);
            string field = SpreadTypeConvert.ToString(args[1]);
            double find = SpreadTypeConvert.ToDouble(args[2]);
            string stat = SpreadTypeConvert.ToString(args[3]);
            string outField = SpreadTypeConvert.ToString(args[4]);

            if (string.IsNullOrEmpty(clusterStr)
                || string.IsNullOrEmpty(field)
                || double.IsNaN(find)
                || string.IsNullOrEmpty(stat)
                || string.IsNullOrEmpty(outField))
            {
                return CalcError.NotAvailable;
            }

            // Exceptions from the lookup are logged without details and give #N/A.
            try
            {
                return AceLookup(clusterStr, field, find, stat, outField);
            }
            catch
            {
                AceLogger.WriteError("Failed on AceLookup");
                return CalcError.NotAvailable;
            }
        }

        /// <summary>
        /// Scans every cluster element, reading field as Y and outField as X, or the 1-based
        /// position when outField is "#". It then picks or interpolates an X for the searched Y
        /// according to the operator.
        /// </summary>
        private object AceLookup(string clusterStr, string field, double find, string stat, string outField)
        {
            Cluster clusterBs = null;

            string clusterId = null;
            // The cache key is the query plus the active context plus the user. It does not
            // include the headers and context text that GetCluster appends.
            string key = clusterStr + (ActiveContext != null ? ActiveContext.ToString() : "") + UserId;
            
            lock (m_ClustersDictionary)
            {
                m_ClustersDictionary.TryGetValue(key, out clusterId);
            }

            if (clusterId != null)
            {               
                clusterBs = CoreServ.GetClusterFromIdAndTouch(clusterId);                
            }            
            
            if (clusterBs == null)
            {
                string strForId = clusterStr.Replace('\'', '"');

                clusterId = CoreServ.GetCluster(UserId, strForId);
                clusterBs = CoreServ.GetClusterFromIdAndTouch(clusterId);

                if (clusterBs == null)
                {
                    return CalcError.Null;
                }

                // A new cluster takes the active context and gets the headers options none and
                // nototal directly, rather than through the query text.
                if (ActiveContext != null && !ActiveContext.Equals(clusterBs.Context))
                {
                    clusterBs.Context = ActiveContext;
                }

                clusterBs.AddHeadersOption("none");
                clusterBs.AddHeadersOption("nototal");

                lock (m_ClustersDictionary)
                {
                    if (m_ClustersDictionary.ContainsKey(key))
                    {
                        m_ClustersDictionary[key] = clusterId;
                    }
                    else
                    {
                        m_ClustersDictionary.Add(key, clusterId);
                    }
                }
            }

            if (!clusterBs.Done)
            {
                return CoreResult.NotInCache;
            }

            List<ClusterElement> list = clusterBs.GetResultItems();
            // An empty cluster gives #N/A.
            if (list.Count == 0)
            {
                return CalcError.NotAvailable;
            }

            // Yleft is the largest value below find, Yright the smallest above, and Yequal a value
            // within 0.00001 of find. Xmax holds the smallest value seen and Xmin the largest,
            // with the X of that row in XmaxVal and XminVal.
            double Yleft = double.MinValue;
            double Yright = double.MaxValue;
            double Yequal = double.NaN;
            double Xmax = double.MaxValue;
            double Xmin = double.MinValue;
            double XleftVal = 0;
            double XrightVal = 0;
            double XequalVal = 0;
            double XmaxVal = double.MinValue;
            double XminVal = double.MaxValue;

            for (int ii = 0; ii < list.Count; ii++)
            {
                string symbol = list[ii].Symbol;
                bool nic = false;
                bool nic1 = false;

                // The first element that is not yet in cache ends the scan with not-in-cache.
                double v = GetDouble(symbol, field, out nic);
                double X = (outField == "#") ? ii + 1 : GetDouble(symbol, outField, out nic1);

                if (nic || nic1)
                {
                    return CoreResult.NotInCache;
                }

                // Rows with a missing Y or X are skipped entirely.
                if (!double.IsNaN(v) && !double.IsNaN(X))
                {
                    if (v < Xmax)
                    {
                        Xmax = v;
                        XmaxVal = X;
                    }

                    if (v > Xmin)
                    {
                        Xmin = v;
                        XminVal = X;
                    }

                    if (find > v && v > Yleft)
                    {
                        Yleft = v;
                        XleftVal = X;
                    }

                    if (find < v && v < Yright)
                    {
                        Yright = v;
                        XrightVal = X;
                    }

                    // Among several near-equal rows, a later row replaces the stored one only if
                    // its value differs from it.
                    if (Math.Abs(find - v) < 0.00001 && v != Yequal)
                    {
                        Yequal = v;
                        XequalVal = X;
                    }
                }
            } // for (...)

            // If Xmax is still at MaxValue, no usable row was found.
            if (Xmax == double.MaxValue)
            {
                return CalcError.NotAvailable;
            }

            // Example with rows (Y,X) = (10,1), (20,2), (30,3) and find 25: Yleft is 20 with X 2
            // and Yright is 30 with X 3. "<" gives 2, ">" gives 3, "=" gives #N/A, and "int" gives
            // 2 + (25-20)*(3-2)/(30-20) = 2.5.
            switch (stat)
            {
                // Exact-match operators return the equal row's X first. After that, "<=" and ">="
                // fall back to the strict neighbour, so "<=" with find 25 in the example gives 2.
                case "<=":
                case ">=":
                case "=":
                    if (!double.IsNaN(Yequal))
                    {
                        return XequalVal;
                    }

                    if (stat == "<=")
                    {
                        goto case "<";
                    }

                    if (stat == ">=")
                    {
                        goto case ">";
                    }

                    return CalcError.NotAvailable;

                case "<":
                    if (Yleft == double.MinValue)
                    {
                        return CalcError.NotAvailable;
                    }

                    return XleftVal;

                case ">":
                    if (Yright == double.MaxValue)
                    {
                        return CalcError.NotAvailable;
                    }

                    return XrightVal;

                // With "<int>" and "int>", a find above the largest Y returns the X of that
                // largest row. In the example, find 35 gives 3.
                case "<int>":
                case "int>":
                    if (Xmin != double.MinValue && find > Xmin)
                    {
                        return XminVal;
                    }

                    if (stat == "<int>")
                    {
                        goto case "<int";
                    }

                    goto case "int";

                // With "<int", also reached from "<int>", a find below the smallest Y returns that
                // row's X. In the example, find 5 gives 1.
                case "<int":
                    if (Xmax != double.MaxValue && find < Xmax)
                    {
                        return XmaxVal;
                    }

                    goto case "int";

                // Plain interpolation needs neighbours on both sides. A find outside the range
                // without the end options gives #N/A.
                case "int":
                    if (!double.IsNaN(Yequal))
                    {
                        return XequalVal;
                    }

                    if (Yleft == double.MinValue || Yright == double.MaxValue)
                    {
                        return CalcError.NotAvailable;
                    }

                    return XleftVal + (find - Yleft) * ((XrightVal - XleftVal) / (Yright - Yleft));

                default:
                    return CalcError.NotAvailable;
            }
        }

        private double GetDouble(string item, string field, out bool nic)
        {
            // Not-in-cache is reported through nic. Null and any CalcError become NaN, so the
            // caller skips the row.
            object v = GetValue(item, field);
            nic = v != null && CoreResult.IsNic(v);
            if (v == null || v is CalcError)
            {
                return double.NaN;
            }

            return FensaVio.Misc.ConvertToDouble(v);
        }

        private string TranslateParamSymbol( string paramSymbol )
        {
            // Lowercases the symbol and applies each replacement pair in list order, so a later
            // pair sees the output of earlier ones. Without a replacement list, the symbol is
            // returned unchanged and not lowercased.
            var l = BsCommodInfoHelper.Instance.GetParamReplaceDic();
            if ( l == null )
            {
                return paramSymbol;
            }

            paramSymbol = paramSymbol.ToLower();
            for (int ii = 0; ii < l.Count; ii++)
            {
                paramSymbol = paramSymbol.Replace( l[ii].Item1, l[ii].Item2 );
            }

            return paramSymbol;
        }

        public virtual object AceParam(object[] args)
        {
            // A wrong argument count throws here, unlike most functions. GetFuncDataInternal
            // catches the exception and returns #NAME?.
            if (args.Length != 2)
            {
                throw new AceException("AceParam() - bad args num {1}", args.Length);
            }

            object o = args[0];

            if (o is Item && o == Item.Empty)
            {
                return null;    // default value when onloy CoreServer is returned
            }

            string item = SpreadTypeConvert.ToString(o);
            if (string.IsNullOrEmpty(item))
            {
                return CalcError.NotAvailable;
            }

            string paramSymbol = SpreadTypeConvert.ToString(args[1]);
            if (string.IsNullOrEmpty(paramSymbol))
            {
                return CalcError.NotAvailable;
            }

            // translate
            paramSymbol = TranslateParamSymbol(paramSymbol);

            // Values are fetched per user from the parameter manager, using the translated symbol.
            object val = CoreServ.ParamManager.GetParamValue(UserId, item, paramSymbol);

            // String values starting with "!error" become #N/A.
            if (val is string && Regex.IsMatch((string)val, "^!error") )
            {
                return CalcError.NotAvailable;
            }

            return val;
        }

        public virtual object AceTrade(object[] args)
        {
            // Arguments are (item, optional row, optional field, optional "all"). With the
            // defaults, the method reads the time of the last real trade.
            if (args.Length < 1)
            {
                return CalcError.NotAvailable;
            }

            object o = args[0];

            if (o is Item && o == Item.Empty)
            {
                return null;    // default value when onloy CoreServer is returned
            }

            string item = SpreadTypeConvert.ToString(o);
            if (string.IsNullOrEmpty(item))
            {
                return CalcError.NotAvailable;
            }

            string row = "last";
            if (args.Length > 1)
            {
                row = SpreadTypeConvert.ToString(args[1]);
            }

            string field = "time";
            if (args.Length > 2)
            {
                field = SpreadTypeConvert.ToString(args[2]);
            }

            // Only the literal "all", in any case, includes non-real trades. Any other fourth
            // argument keeps the real-trade filter.
            bool realOnly = true;
            if (args.Length > 3)
            {
                string allArg = SpreadTypeConvert.ToString(args[3]);
                realOnly = string.Compare(allArg, "all", true) != 0;
            }

            object res = GetTradeField(item, row, field, realOnly);
            if (res == null)     // better this way than firing exceptions that might happen
            {
                return CalcError.NotAvailable;
            }

            return res;
        }

        public virtual object ACETRADESTAT( object[] args ) 
        {
            // Arguments are (item, field, function, filter expression, pre-expression); the
            // defaults are field "exvolume", function "sum" and no filter. Trades pass through
            // TradesFilter, and the statistic is taken over its result.
            if ( args.Length < 1 )
            {
                return CalcError.NotAvailable;
            }

            object o = args[0];

            if ( o is Item && o == Item.Empty )
            {
                return null;    // default value when onloy CoreServer is returned
            }

            string item = SpreadTypeConvert.ToString( o );
            if ( string.IsNullOrEmpty( item ) )
            {
                return CalcError.NotAvailable;
            }

            string field = "exvolume";
            if ( args.Length > 1 )
            {
                field = SpreadTypeConvert.ToString( args[ 1 ] );
            }

            string func = "sum";
            if ( args.Length > 2 )
            {
                func = SpreadTypeConvert.ToString( args[ 2 ] );
            }
            // An explicit empty function gives #N/A rather than falling back to sum.
            if (string.IsNullOrEmpty(func))
            {
                return CalcError.NotAvailable;
            }

            string filterFunc = string.Empty;
            if ( args.Length > 3 )
            {
                filterFunc = SpreadTypeConvert.ToString( args[ 3 ] );
            }

            string specExp = string.Empty;
            if ( args.Length > 4 )
            {
                specExp = SpreadTypeConvert.ToString( args[ 4 ] );
            }

            // Parsing or filtering failures are caught and give #N/A without logging.
            try
            {
                TradeExp dsfExp = new TradeExp( filterFunc );
                dsfExp.ParsePreExp( specExp );

                TradesFilter filter = new TradesFilter( CoreServ, new Item( item ) );
                filter.DoFilter( dsfExp );

                var res = CalcTradeStat( filter, field, func );
                if ( res == null ) // better this way than firing exceptions that might happen
                {
                    return CalcError.NotAvailable;
                }
                return res;
            }
            catch 
            {
                return CalcError.NotAvailable;
            }
        }

        /// <summary>
        /// Maps a row selector to an index in trades, or -1. Numbers are 0-based, and negative
        /// numbers count back from the last trade: with 10 trades, 3 gives 3, -1 gives 8 and -10
        /// gives -1. "last" and "firstreal" match in any case, and a date/time text picks the first
        /// trade at or after that time of day.
        /// </summary>
        public static int RowToTradeIndex(FilterTradeInfoList trades, string row)
        {
            if (trades == null)
            { 
                return -1;
            }

            int res = trades.Count - 1;
            
            if (int.TryParse(row, out res))
            {
                if (res < 0)
                {
                    res = trades.Count - 1 - Math.Abs(res);
                }

                if (res < 0 || res >= trades.Count)
                {
                    res = -1;
                }

                return res;
            }

            row = row.ToLower();

            if (row == "last")
            {
                return trades.Count - 1;
            }

            if (row == "firstreal")
            {
                for (int ii = 0; ii < trades.Count; ii++)
                {
                    if (trades[ii].TradeInfo.IsRealTrade())
                    {
                        return ii;
                    }
                }
                return -1;
            }

            DateTime dt;
            // Only the time of day is compared; the date part of the selector is ignored.
            if (DateTime.TryParse(row, out dt) && dt != DateTime.MinValue)
            {
                for (int ii = 0; ii < trades.Count; ii++)
                {
                    if (trades[ii].TradeInfo.Time.TimeOfDay >= dt.TimeOfDay)
                    {
                        return ii;
                    }
                }
            }

            return -1;
        }

        public static FilterTradeInfo GetTradeInfo(FilterTradeInfoList trades, string row)
        {
            if (trades == null)
            {
                return null;
            }

            // Any out-of-range index from the selector gives null.
            int i = RowToTradeIndex(trades, row);
            if (i < 0 || i >= trades.Count)
            {
                return null;
            }

            return trades[i];
        }

        private object GetTradeField(string symbol, string row, string field, bool realOnly = true)
        {
            if (symbol == null || string.IsNullOrEmpty(row) || string.IsNullOrEmpty(field))
            {
                return null;
            }

            FilterTradeInfoList trades = GetTradesList(symbol, realOnly);
            if (trades == null)
            {
                return null;
            }

            FilterTradeInfo ti = GetTradeInfo(trades, row);
            if (ti == null)
            {
                return null;
            }

            // The first trade of the list is passed along with the selected one to
            // ExpNodeTradesDataField.GetTradeField.
            CoreBaseTradeInfo coreTi = trades.Count > 0 ? trades[0].TradeInfo : null;
            return ExpNodeTradesDataField.GetTradeField(coreTi, ti, field);
        }

        private FilterTradeInfoList GetTradesList(string symbol, bool realOnly = true)
        {
            CoreError err;
            // Any core error or missing trades object gives null.
            Trades tradesX = CoreServ.GetTrades(symbol, null, out err);
            if (err != CoreResult.NoError || tradesX == null)
            {
                return null;
            }

            CoreTradeInfoList allTrades = tradesX.GetTradesList();

            // With realOnly false, the whole list is wrapped as it is.
            if (!realOnly)
            {
                return new FilterTradeInfoList(allTrades); ;
            }
            FilterTradeInfoList realTrades = new FilterTradeInfoList();
            for (int ii = 0; ii < allTrades.Count; ii++)
            {
                if (allTrades[ii].IsRealTrade())
                {
                    // Each kept trade remembers its position in the full list, so indexes reported
                    // later refer to the unfiltered list.
                    realTrades.Add( new FilterTradeInfo( allTrades[ ii ], ii ) );
                }
            }

            return realTrades;
        }

        public object CalcTradeStat( TradesFilter filter, string field, string func )
        {
            // A null result means there are no filtered trades or the field and function do not go
            // together. ACETRADESTAT maps null to #N/A.
            if ( filter.Result == null || filter.Result.Count == 0 )
            {
                return null;
            }

            func = func.ToLower();
            var dsField = ExpNodeTradesDataField.StringToField( field );

            // An unknown field is allowed only with count.
            if (dsField == TradeField.NONE && func != "count")
            {
                return null;
            }

            // Date-times cannot be summed or averaged, and the Aggressive field is rejected for
            // every function.
            if (dsField == TradeField.DateTime && (func == "sum" || func == "avg"))
            {
                return null;
            }

            if (dsField == TradeField.Aggressive)
            {
                return null;
            }

            switch ( func )
            {
                case "count":
                    return filter.Result.Count;

                case "sum":
                    return CalcSumAvgTrade( filter, dsField, false );

                case "avg":
                    return CalcSumAvgTrade( filter, dsField, true );

                // The "at" variants return the trade index of the extreme instead of its value.
                case "maxat":
                case "max":
                    return CalcMinMaxTrade( filter, dsField, true, ( func == "maxat" ) );

                case "minat":
                case "min":
                    return CalcMinMaxTrade( filter, dsField, false, ( func == "minat" ) );
            }

            return null;
        }

        private object CalcSumAvgTrade( TradesFilter filter, TradeField tradefield, bool isAvg )
        {
            var trades = filter.Result;
            if ( trades == null || trades.Count == 0 )
            {
                return null;
            }

            // Every trade counts once, and a missing field value counts as 0. Example: values 2,
            // null and 4 give a sum of 6 and an average of 2.
            double sum = 0;
            double count = 0;
            for ( int ii = 0; ii < trades.Count; ii++ )
            {
                var t = trades[ ii ];

                var fieldValue = ExpNodeTradesDataField.GetTradeField(trades[ii], tradefield, filter.BaseTrade.TradeInfo);

                if ( fieldValue == null )
                {
                    fieldValue = 0D;
                }

                var val = Convert.ToDouble( fieldValue );
                var net = 1;

                sum += val;
                count += net;
            }

            if ( count == 0 )
            {
                return 0;
            }

            if ( isAvg )
            {
                return sum / count;
            }

            return sum;
        }

        private object CalcMinMaxTrade( TradesFilter filter, TradeField tradefield, bool ismax, bool isidx = false )
        {
            var trades = filter.Result;
            if ( trades == null || trades.Count == 0 )
            {
                return null;
            }

            // sum holds the current extreme for numeric fields and dt for date-time fields; NaN
            // and MinValue mean no value has been seen yet. tradeIndex is the Index of the trade
            // that holds the extreme.
            double sum = double.NaN;
            DateTime dt = DateTime.MinValue;

            int tradeIndex = -1;
            for ( int ii = 0; ii < trades.Count; ii++ )
            {
                var fieldValue = ExpNodeTradesDataField.GetTradeField( trades[ii], tradefield, filter.BaseTrade.TradeInfo );

                // Trades without a value for the field are skipped.
                if ( fieldValue == null )
                {
                    continue;
                }

                var index = trades[ii].Index;

                // minmax выдает trades[i].Index 
                if ( tradefield == TradeField.IsAggressive )
                {
                    // For IsAggressive with max, the first trade whose value is 1 ends the scan
                    // with 1, or with its index. Otherwise each trade sets the result to 0 and
                    // records its index, so the last trade's index is kept.
                    if ( ismax && (int)fieldValue == 1)
                    {
                        return isidx ? index : 1;
                    }
                    sum = 0;
                    tradeIndex = index;
                    continue;
                }

                if ( tradefield == TradeField.DateTime )
                {
                    var dtt = Convert.ToDateTime( fieldValue );

                    if ( dt == DateTime.MinValue )
                    {
                        dt = dtt;
                        tradeIndex = index;
                    }

                    if ( ismax )
                    {
                        if ( dtt > dt )
                        {
                            dt = dtt;
                            tradeIndex = index;
                        }
                    }
                    else if ( dtt < dt )
                    {
                        dt = dtt;
                        tradeIndex = index;
                    }
                }
                else
                {
                    // The first numeric value seeds the extreme, and ties keep the earlier trade.
                    // Example: max over 5, 7, 7 gives 7 from the second trade.
                    var val = Convert.ToDouble( fieldValue );

                    if ( double.IsNaN( sum ) )
                    {
                        sum = val;
                        tradeIndex = index;
                    }

                    if ( ismax )
                    {
                        if ( val > sum )
                        {
                            sum = val;
                            tradeIndex = tradeIndex = index;
                        }
                    }
                    else if ( val < sum )
                    {
                        sum = val;
                        tradeIndex = tradeIndex = index;
                    }
                }
            }

            // If no date was seen, the result is null; isidx chooses between returning the index
            // and the value.
            if ( tradefield == TradeField.DateTime )
            {
                if ( dt == DateTime.MinValue )
                {
                    return null;
                }

                return isidx ? tradeIndex : dt;
            }

            if ( double.IsNaN( sum ) )
            {
                return null;
            }

            return isidx ? tradeIndex : (object)sum;
        }

        #endregion

        #region Custom

        public object AJoinClusters(object[] args)
        {
            // Arguments are two cluster queries followed by up to ten join actions: headers,
            // symbols, fields, contexts, filter, sort, near and percent. Each action is "first",
            // "second" or "combine". The result is the joined cluster's text on one line.
            if (args.Length < 2 || args.Length > 12)
            {
                return CalcError.NotAvailable;
            }

            string cluster1 = SpreadTypeConvert.ToString(args[0]);
            string cluster2 = SpreadTypeConvert.ToString(args[1]);
            cluster1 = cluster1 ?? string.Empty;
            cluster2 = cluster2 ?? string.Empty;
            if (string.IsNullOrEmpty(cluster1) && string.IsNullOrEmpty(cluster2))
            {
                return CalcError.NotAvailable;
            }

            var cluster1BS = GetCluster(cluster1);
            var cluster2BS = GetCluster(cluster2);

            if ( cluster1BS == null && cluster2BS == null )
            {
                return CalcError.NotAvailable;
            }

            // When only one query resolves, that query's own text is returned unchanged.
            if (cluster1BS == null && cluster2BS != null)
            {
                return cluster2;
            }

            if (cluster1BS != null && cluster2BS == null)
            {
                return cluster1;
            }

            // Headers and symbols default to combining both when omitted. The remaining actions
            // default to None because ParseClusterAction returns None past the end of args.
            var headersAction = Cluster.JoinAction.FirstOrSecond;
            if (args.Length > 2)
            {
                headersAction = this.ParseClusterAction( args, 2 );
            }

            var symbolsAction = Cluster.JoinAction.FirstOrSecond;
            if (args.Length > 3)
            {
                symbolsAction = this.ParseClusterAction( args, 3 );
            }


            var fieldsAction = this.ParseClusterAction( args, 4 );
            var contextsAction = this.ParseClusterAction( args, 5 );
            var filterAction = this.ParseClusterAction( args, 6 );
            var sortAction = this.ParseClusterAction( args, 7 );
            var nearAction = this.ParseClusterAction( args, 8 );
            var percentAction = this.ParseClusterAction( args, 9 );

            var resultBS = Cluster.JoinClusters( CoreServ, cluster1BS, cluster2BS, 
                                                headersAction, symbolsAction, fieldsAction, contextsAction,
                                                filterAction, sortAction, nearAction, percentAction );

            if ( resultBS == null )
            {
                return "!error!combine!combine clusters failed";
            }

            var result = resultBS.ToString();
            // Newlines become spaces so the whole cluster text fits on one line.
            result = result.Replace( Environment.NewLine, " " );
            return result;
        }

        private Cluster.JoinAction ParseClusterAction(object[] args, int idx)
        {
            // Unknown words and missing positions both map to JoinAction.None.
            if ( idx >= args.Length )
            {
                return Cluster.JoinAction.None;
            }

            var arg = SpreadTypeConvert.ToString( args[ idx ] );


            switch (arg.ToLower())
            {
                case "first":
                    return Cluster.JoinAction.First;

                case "second":
                    return Cluster.JoinAction.Second;

                case "combine":
                    return Cluster.JoinAction.FirstOrSecond;
            }

            return Cluster.JoinAction.None;
        }


        // =DofiOrderStatus("ts5","5",":1=104-6")
        public object DofiOrderStatus(object[] args)
        {
            // Exactly three arguments are passed to the core server's order source lookup for this
            // user. A null answer gives #N/A.
            if (args.Length != 3)
            {
                return CalcError.NotAvailable;
            }

            string guid = SpreadTypeConvert.ToString(args[0]);
            string rowPlus = SpreadTypeConvert.ToString(args[1]);
            string column = SpreadTypeConvert.ToString(args[2]);

            object data = CoreServ.GetOrderSourceData(UserId, guid, rowPlus, column);
            if (data == null)
            {
                return CalcError.NotAvailable;
            }

            return data;
        }

        //----------------------------------------------------------------------------

        /*
         * BOND functions
         * (string symbol, double rate, DateTime calcDate, double next_month_inflation, double coupon, double next_coupon )
         */

        /*
         * =BOND("panot345", 4,,,,,,,,"authority",CLIENT) 
         * =BOND("panot345", "total")
         */

        private bool TryParseBondDouble(object o, out double d)
        {
            // Blank or null input is accepted and leaves d at double.MaxValue, the value
            // TryParseBondParams keeps for parameters that are not given. Only text that does not
            // convert to a number fails.
            d = double.MaxValue;

            if (o == null || (o is string && (string)o == ""))
            {
                return true;
            }

            d = SpreadTypeConvert.ToDouble(o);
            return !double.IsNaN(d);
        }

        private bool TryParseBondParams(
            object[] args,
            out Item item,
            out double rate,
            out DateTime calcDate,
            out double coupon,
            out double nextCoupon,
            out double nextMonthInflation,
            out double linkAssetValue,
            out double tax,
            out double commission,
            out Bond.TaxMode taxMode,
            out BuyerKind buyer,
            out string infSetName)
        {
            // Positional layout once function-specific arguments are removed: 0 item, 1 rate, 2
            // calc date, 3 coupon, 4 next coupon, 5 next-month inflation, 6 linkage asset value, 7
            // tax, 8 commission, 9 tax mode, 10 buyer kind, 11 inflation set name. Every out value
            // gets its default first, so all are set even on early failure.
            item = null;
            taxMode = Bond.TaxMode.BruttoBruttoTax;
            tax = double.MaxValue;
            commission = double.MaxValue;
            calcDate = DateTime.MaxValue;
            nextMonthInflation = double.MaxValue;
            coupon = double.MaxValue;
            nextCoupon = double.MaxValue;
            linkAssetValue = double.MaxValue;
            rate = double.MaxValue;
            buyer = BuyerKind.Client;
            infSetName = "";

            int argsLen = args.Length;
            if (argsLen < 1)
            {
                return false;
            }

            // The item must be known to the core for this user, otherwise parsing fails.
            item = CoreServ.GetItemInfo(SpreadTypeConvert.ToString(args[0]), UserId);
            if (item == null)
            {
                return false;
            }

            if (argsLen > 1)
            {
                if (!TryParseBondDouble(args[1], out rate))
                {
                    return false;
                }
            }

            // A blank date keeps DateTime.MaxValue, while unparsable text fails the whole parse.
            if (argsLen > 2)
            {
                string s = SpreadTypeConvert.ToString(args[2]);
                if (!string.IsNullOrEmpty(s))
                {
                    if (!DateTime.TryParse(s, out calcDate))
                    {
                        return false;
                    }
                }
            }

            if (argsLen > 3)
            {
                if (!TryParseBondDouble(args[3], out coupon))
                {
                    return false;
                }
            }

            if (argsLen > 4)
            {
                if (!TryParseBondDouble(args[4], out nextCoupon))
                {
                    return false;
                }
            }

            if (argsLen > 5)
            {
                if (!TryParseBondDouble(args[5], out nextMonthInflation))
                {
                    return false;
                }
            }

            // linkage asset value
            if (argsLen > 6)
            {
                if (!TryParseBondDouble(args[6], out linkAssetValue))
                {
                    return false;
                }
            }

            if (argsLen > 7)
            {
                if (!TryParseBondDouble(args[7], out tax))
                {
                    return false;
                }
            }

            if (argsLen > 8)
            {
                if (!TryParseBondDouble(args[8], out commission))
                {
                    return false;
                }
            }

            // A blank tax mode or buyer keeps the same defaults as above; unrecognised text fails.
            if (argsLen > 9)
            {
                string s = SpreadTypeConvert.ToString(args[9]);
                if (string.IsNullOrEmpty(s))
                {
                    taxMode = Bond.TaxMode.BruttoBruttoTax;
                }
                else if (!CoreBond.TryParseTaxMode(s, out taxMode))
                {
                    return false;
                }
            }

            if (argsLen > 10)
            {
                string s = SpreadTypeConvert.ToString(args[10]);
                if (string.IsNullOrEmpty(s))
                {
                    buyer = BuyerKind.Client;
                }
                else if (!CoreBond.TryParseBuyerKind(s, out buyer))
                {
                    return false;
                }
            }

            // infset Name
            if (argsLen > 11)
            {
                infSetName = SpreadTypeConvert.ToString(args[11]);
            }

            return true;
        }

        public object AceBond(object[] args)
        {
            try
            {
                // Arguments are (item, calc type, then the TryParseBondParams list from rate on).
                // The calc type is removed from the array so the rest lines up with that parser.
                if (args.Length < 2)
                {
                    return CalcError.Value;
                }

                string calcTypeStr = SpreadTypeConvert.ToString(args[1]);

                List<object> blist = new List<object>();
                blist.AddRange(args);
                blist.RemoveRange(1, 1);
                args = blist.ToArray();

                Item item;

                double rate;
                DateTime calcDate;
                double coupon;
                double nextCoupon;
                double nextMonthInflation;
                double linkAssetValue;
                double tax;
                double commission;
                Bond.TaxMode taxMode;
                BuyerKind buyer;
                string infSetName = "";

                if (!TryParseBondParams(args, out item, out rate, out calcDate, out coupon, out nextCoupon, out nextMonthInflation, out linkAssetValue,
                                       out tax, out commission, out taxMode, out buyer, out infSetName))
                {
                    return CalcError.Value;
                }

                // The inflation set must be known for this user. An omitted name is passed to
                // IsInfSet as an empty string.
                if( !CoreServ.CoreBond.IsInfSet(UserId, infSetName) )
                {
                    return CalcError.NotAvailable;
                }

                object res = null;

                // Calc type "rate", in any case, treats the rate argument as a yield and asks for
                // the rate. Any other type is passed by name to CalculateValue.
                if (string.Compare(calcTypeStr, "rate", true) == 0)
                {
                    double yield = rate;
                    res = CoreServ.CoreBond.CalculateRateFromYield(UserId, item, yield, calcDate, coupon, nextCoupon, nextMonthInflation,
                                                     linkAssetValue, tax, commission, taxMode, buyer, infSetName);
                }
                else
                {
                    res = CoreServ.CoreBond.CalculateValue(UserId, item, calcTypeStr, rate, calcDate, coupon, nextCoupon, nextMonthInflation, 
                                                linkAssetValue, tax, commission, taxMode, buyer, infSetName);
                }

                if (res == null)
                {
                    return CalcError.NotAvailable;
                }

                return res;
            }
            catch (Exception)
            {
                return CalcError.NotAvailable;
            }
        }

        //----------------------------------------------------------------------------

        /*
         * FLOWF functions
         * (string symbol, string checkDate, double rate, DateTime calcDate, double next_month_inflation, double coupon, double next_coupon )
         */

        /*
         * =FLOWF("panot344","35","gc")
         * =FLOWF("panot344","01/01/2020","gc")
         * =FLOWF("panot344","last","gc","35")
         * =FLOWF("panot344","last","gc","01/01/2020")
         */

        public object AceFlowF(object[] args)
        {
            // Arguments are (item, row, field, optional end row, optional inflation set). The
            // method builds the integrated flow from the item's last trade and listed capital. It
            // then returns one field of one row, or the sum of that field over a range of rows.
            var bondManager = CoreServ.CoreBond;

            int argsLen = args.Length;
            if (argsLen < 3)
            {
                return CalcError.Value;
            }

            string s = SpreadTypeConvert.ToString(args[0]);
            if (string.IsNullOrEmpty(s))
            {
                return CalcError.NotAvailable;
            }

            // A missing price or capital arrives as NaN and is passed on to GetIntegrateFlow.
            double price = GetDouble(s, "lasttrade");
            double listed = GetDouble(s, "listed_capital");
            Item item = new Item(s);

            string infsetName = "";
            if (argsLen > 4)
            {
                infsetName = SpreadTypeConvert.ToString(args[4]);
                if (!CoreServ.CoreBond.IsInfSet(UserId, infsetName))
                {
                    return CalcError.NotAvailable;
                }
            }

            var flow = bondManager.GetIntegrateFlow(UserId, item, price, listed, infsetName);
            if (flow == null || flow.Count == 0)
            {
                return CalcError.NotAvailable;
            }

            string checkDate = SpreadTypeConvert.ToString(args[1]);
            string field = SpreadTypeConvert.ToString(args[2]);
            if (string.IsNullOrEmpty(checkDate) || string.IsNullOrEmpty(field))
            {
                return CalcError.NotAvailable;
            }

            // Row selectors go through GetFlowRecIndex: 1-based numbers, negative offsets, "last"
            // or a date.
            int idx = GetFlowRecIndex(checkDate, flow);
            if (idx == -1 || flow[idx] == null)
            {
                return CalcError.NotAvailable;
            }

            BondIntegrateFlowRec rec = flow[idx];

            object val = null;

            string row = null;
            if (argsLen > 3)
            {
                row = SpreadTypeConvert.ToString(args[3]);
            }

            if (string.IsNullOrEmpty(row))
            {
                val = GetFlowField(field, rec);
                if (val == null)
                {
                    return CalcError.NotAvailable;
                }

                return val;
            }

            // With an end row, the field is summed from the start row through the end row
            // inclusive. An end row before the start row gives #N/A.
            int idx2 = GetFlowRecIndex(row, flow);
            val = GetFlowFieldSum(idx, idx2, field, flow);
            if (val == null)
            {
                return CalcError.NotAvailable;
            }

            return val;
        }

        // =FlowCell
        public object AceFlowCell(object[] args)
        {
            try
            {
                // Arguments are (item, line, field, then bond parameters from rate on). Line and
                // field are lowercased and removed, so the rest lines up with TryParseBondParams.
                // The bond flow list is then computed and one record is read from it.
                if (args.Length < 3)
                {
                    return CalcError.Value;
                }

                string sline = SpreadTypeConvert.ToString(args[1]).ToLower();
                string field = SpreadTypeConvert.ToString(args[2]).ToLower();

                List<object> l = new List<object>();
                l.AddRange(args);
                l.RemoveRange(1, 2);

                // params
                Item item;
                double rate;
                DateTime calcDate;
                double coupon;
                double nextCoupon;
                double nextMonthInflation;
                double linkAssetValue;
                double tax;
                double commission;
                Bond.TaxMode taxMode;
                BuyerKind buyer;
                string infsetName = "";
                bool parsed = TryParseBondParams(l.ToArray(), out item, out rate, out calcDate, out coupon, out nextCoupon, out nextMonthInflation, out linkAssetValue,
                                                    out tax, out commission, out taxMode, out buyer, out infsetName);
                if (!parsed)
                {
                    return CalcError.Value;
                }

                if( !CoreServ.CoreBond.IsInfSet( UserId, infsetName ) )
                {
                    return CalcError.NotAvailable;
                }

                List<Lanralin.FinMath.Bond.BondFlowRec> flow = CoreServ.CoreBond.CalculateValue(UserId, item, BondOut.Flow.ToString(), 
                    rate, calcDate, coupon, nextCoupon, nextMonthInflation, linkAssetValue,
                     tax, commission, taxMode, buyer, infsetName) as List<Lanralin.FinMath.Bond.BondFlowRec>;


                if (flow == null)
                {
                    return CalcError.Value;
                }

                // row conversion
                int idx = GetFlowCellLineIndex(sline, flow);
                if (idx < 0 || idx >= flow.Count)
                {
                    return CalcError.Value;
                }
                Lanralin.FinMath.Bond.BondFlowRec rec = flow[idx];

                // flow cell
                if (field == "row")
                {
                    // "row" returns the 1-based line number.
                    return idx + 1;
                }

                if (field == "d" || field == "date")
                {
                    return rec.Date.Date;
                }

                if (field == "c" || field == "coupon")
                {
                    return rec.CorrectedCoupon;
                }

                if (field == "cpcg" || field == "couponpcg")
                {
                    return rec.Coupon;
                }

                if (field == "p" || field == "principal")
                {
                    return rec.Redemption;
                }

                if (field == "f" || field == "flow")
                {
                    return rec.Receipt;
                }

                if (field == "fc" || field == "flowc")
                {
                    return rec.CouponReceipt;
                }

                // This test uses the raw argument, so only an exact "fR" selects the redemption
                // receipt. A lowercase "fr" falls through to the real receipt below.
                if (SpreadTypeConvert.ToString(args[2]) == "fR" || field == "flowr")
                {
                    return rec.RedemptionReceipt;
                }

                if (field == "fn" || field == "flownominal")
                {
                    return rec.NominalReceipt;
                }

                if (field == "fcn" || field == "flowcnominal")
                {
                    return rec.CouponNominalReceipt;
                }

                if (field == "frn" || field == "flowrnominal")
                {
                    return rec.RedemptionNominalReceipt;
                }

                if (field == "fr" || field == "flowreal")
                {
                    return rec.RealReceipt;
                }

                if (field == "xd" || field == "xdate")
                {
                    return rec.XDate.Date;
                }

                return CalcError.Value;
            }
            catch (Exception)
            {
                return CalcError.NotAvailable;
            }
        }

        // =FlowCell
        private int GetFlowCellLineIndex(string sline, List<Lanralin.FinMath.Bond.BondFlowRec> bfr)
        {
            int idx;
            // Numbers are taken as 1-based without a range check, and the caller rejects values
            // out of range. Example: "1" gives 0 and "0" gives -1.
            if (int.TryParse(sline, out idx))
            {
                idx--;
                return idx;     // 0 base 
            }

            if (sline == "last")
            {
                return bfr.Count - 1;
            }

            // nzr(3) - 3-е ненулевое значение
            if ( sline == (rx)@"^nzr(\d+)$" )
            {
                // Counts records with a positive redemption. For n = 2 over redemptions 0, 5, 0, 5
                // the index returned is 3; a count that is never reached gives -1.
                string ns = rx.D1;

                int vn = 0;
                for ( int iter = 0 ; iter < bfr.Count ; iter++ )
                {
                    if ( bfr[ iter ].Redemption > 0 )
                    {
                        vn++;
                    }

                    if ( vn > 0 && ns == vn.ToString() )
                    {
                        return iter;
                    }
                }
            }

            return -1;
        }

        // AceYield
        // item: id of an item
        // price: System.Double -- item price, optional: default value - last trade
        // calcDate: System.DateTime -- calculation date, optional: default value - System.DateTime.Min
        // taxMode: tax mode or fixed tax, optional
        // commission: number -- fixed commission to include, optional: default value - System.Double.Max
        public object AceYield( object[] args )
        {
            // 1 item
            string item = SpreadTypeConvert.ToString( args[ 0 ] );
            if ( string.IsNullOrEmpty( item ) )
            {
                return CalcError.NotAvailable;
            }

            ItemInfo itemInfo = CoreServ.GetItemInfo( item, UserId );

            // 2. price
            double price = double.NaN;
            if ( args.Length > 1 )
            {
                string sprice = SpreadTypeConvert.ToString( args[ 1 ] );
                if ( !string.IsNullOrEmpty( sprice ) )
                {
                    // double.TryParse uses the current culture; non-numeric text gives #N/A.
                    if ( !double.TryParse( sprice, out price ) )
                    {
                        return CalcError.NotAvailable;
                    }
                }
            }

            // Without a price argument, the last trade is used. A CalcError from that lookup is
            // returned directly, and a null leaves the price at NaN.
            if ( double.IsNaN( price ) )
            {
                object o = GetValue( item, "lasttrade" );
                if (o is CalcError)
                {
                    return o;
                }
                if ( o != null )
                {
                    price = FensaVio.Misc.ConvertToDouble( o );
                }
            }

            // 3. calc date
            DateTime calcDate = DateTime.MinValue;
            if ( args.Length > 2 )
            {
                string sdate = SpreadTypeConvert.ToString( args[ 2 ] );
                if ( !string.IsNullOrEmpty( sdate ) )
                {
                    if ( !DateTime.TryParse( sdate, out calcDate ) )
                    {
                        return CalcError.NotAvailable;
                    }
                }
            }

            //4. tax 
            double tax = double.MaxValue;     // from cache
            Bond.TaxMode taxMode = Bond.TaxMode.BruttoBruttoTax;
            if (args.Length > 3)
            {
                string staxMode = SpreadTypeConvert.ToString(args[3]);
                // BondTaxModeConverter turns the text into either a fixed tax or a tax mode. Blank
                // text keeps both defaults.
                BondTaxModeConverter cnv = new BondTaxModeConverter();
                if (!string.IsNullOrEmpty(staxMode))
                {
                    if (!cnv.TryConvertFromString(staxMode, out tax, out taxMode))
                    {
                        return CalcError.NotAvailable;
                    }
                }
            }

            //5 comission 

            double comission = double.MaxValue;     // from cache
            if ( args.Length > 4 )
            {
                string comm = SpreadTypeConvert.ToString( args[ 4 ] );
                if ( !string.IsNullOrEmpty( comm ) )
                {
                    if ( !double.TryParse( comm, out comission ) )
                    {
                        return CalcError.NotAvailable;
                    }
                }
            }

            return CoreServ.CoreBond.CalculateYield( UserId, itemInfo, price, calcDate, tax, comission, taxMode );
        }


        // =AInfSetNames()
        // lists the inflation set names
        public object AInfSetNames( object[] args )
        {

            // Takes no arguments. Each name is followed by "|", and then a fixed label is
            // appended.
            if ( args.Length != 0 )
            {
                return CalcError.Value;
            }

            var vn = CoreServ.CoreBond.GetInfSetsNames( UserId );
            string res = "";
            string i = "|";

            for ( int iter = 0 ; iter < vn.Count ; iter++ )
            {
                res = res + vn[ iter ] + i;
            }
            res += ",סט פעיל"; //Active set
            return res;
        }
        #endregion 

        #region NS

        // (string symbol, double rate, DateTime calcDate, double next_month_inflation, double coupon, double next_coupon )
        // NS (symbol, NSparameters(f0,f1,f2,f3), calcDate, inflation, coupon, nextcoupon, @ALL|@ESTIMATED )
        public object AceNs(object[] args)
        {
            try
            {
                // Arguments are (item, f0, f1, f2, f3, then bond parameters from rate on). The
                // four curve parameters are removed so the rest lines up with TryParseBondParams.
                if (args.Length < 5)
                {
                    return CalcError.Value;
                }

                NSParms nsp = new NSParms( SpreadTypeConvert.ToDouble(args[1]),
                                           SpreadTypeConvert.ToDouble(args[2]),
                                           SpreadTypeConvert.ToDouble(args[3]),
                                           SpreadTypeConvert.ToDouble(args[4]) );

                List<object> blist = new List<object>();
                blist.AddRange(args);
                blist.RemoveRange(1, 4);

                args = blist.ToArray();

                Item item;
                double rate;
                DateTime calcDate;
                double coupon;
                double nextCoupon;
                double nextMonthInflation;
                double linkAssetValue;
                double tax;
                double commission;
                Bond.TaxMode taxMode;
                BuyerKind buyer;
                string infsetName = "";

                bool parsed = TryParseBondParams(args, out item, out rate, out calcDate, out coupon, out nextCoupon, out nextMonthInflation, out linkAssetValue,
                                                out tax, out commission, out taxMode, out buyer, out infsetName);

                if (!parsed)
                {
                    return CalcError.Value;
                }

                if( !CoreServ.CoreBond.IsInfSet( UserId, infsetName ) )
                {
                    return CalcError.NotAvailable;
                }

                Bond.BondMath bm = CoreServ.CoreBond.CreateBondMath(UserId, item, rate, calcDate, coupon, nextCoupon,
                    nextMonthInflation, linkAssetValue, tax, commission, taxMode, infsetName);

                // A missing bond math object, or a zero or NaN rate, gives #VALUE!.
                if (bm == null || Bond.BondMath.IsZero(bm.Rate) || double.IsNaN(bm.Rate))
                {
                    return CalcError.Value;
                }

                // The flow must be computed before calc_nsvalue, and a non-empty CalcFlowError
                // stops here with #VALUE!.
                bm.calc_flow(true);

                if (!string.IsNullOrEmpty(  bm.CalcFlowError ))
                {
                   return CalcError.Value;
                }

               return bm.calc_nsvalue(false, nsp);
            }
            catch (Exception )
            {
                return CalcError.NotAvailable;
            }
        }

        /*
		 * Usage for evaluating NSDisc(1, f0, f1, f2, f3) @ time 1
		 */
		// NSDisc( duration, NSparameters(f0,f1,f2,f3) )
        public object ANsDisc( object[] args )
        {
            try
            {
                // Arguments are (duration, f0, f1, f2, f3). The duration is in years, or a date
                // converted to years from now.
                if ( args.Length < 5 )
                {
                    return CalcError.Value;
                }

                string sDur = SpreadTypeConvert.ToString( args[ 0 ] );
                double duration = 0;
                // A negative or non-numeric duration is retried as a date, and gives #N/A if that
                // also fails. Example: a date 730 days ahead gives about 2.0 years, and a past
                // date gives a negative duration.
                if ( !double.TryParse( sDur, out duration ) || duration < 0 )
                {
                    DateTime dtm = DateTime.MinValue;
                    if ( !DateTime.TryParse( sDur, out dtm ) )
                    {
                        return CalcError.NotAvailable;
                    }

                    duration = ( dtm - DateTime.Now ).TotalDays / 365;
                }

                NSParms nsp = new NSParms( SpreadTypeConvert.ToDouble( args[ 1 ] ),
                                            SpreadTypeConvert.ToDouble( args[ 2 ] ),
                                            SpreadTypeConvert.ToDouble( args[ 3 ] ),
                                            SpreadTypeConvert.ToDouble( args[ 4 ] ) );

                return nsp.zcDiscount( duration );
            }
            catch (Exception )
            {
                return CalcError.NotAvailable;
            }
        }
        #endregion 

        //----------------------------------------------------------------------------
        // symbols: "@matching", '@basic', '@quarterly', '@yearly'

        public object ACalcInf(object[] args)
        {
            // Arguments are (date, optional inflation set). A NaN inflation from the core becomes
            // #N/A.
            if (args.Length < 1)
            {
                return CalcError.NotAvailable;
            }

            DateTime dt;
            if (!DateTime.TryParse(SpreadTypeConvert.ToString(args[0]), out dt))
            {
                return CalcError.NotAvailable;
            }

            string infset = "";
            if (args.Length > 1)
            {
                infset = SpreadTypeConvert.ToString(args[1]);
                if (!CoreServ.CoreBond.IsInfSet(UserId, infset))
                {
                    return CalcError.NotAvailable;
                }
            }

            double inf = CoreServ.CoreBond.GetInflation(UserId, dt, infset);
            if (double.IsNaN(inf))
            {
                return CalcError.NotAvailable;
            }

            return inf;
        }

        private int GetFlowRecIndex(string row, List<BondIntegrateFlowRec> flow)
        {
            // Numeric rows are 1-based, and negative ones count back so that -1 gives Count-2.
            // Example with 5 records: 1 gives 0, 5 gives 4, -1 gives 3 and 6 gives -1. A date
            // picks the first record whose coupon date is on or after it.
            int idx = int.MinValue;
            if (int.TryParse(row, out idx))
            {
                if (idx < 0)
                {
                    idx = flow.Count - Math.Abs(idx) - 1;
                }
                else
                {
                    idx--;
                }

                if (idx >= 0 && idx < flow.Count)
                {
                    return idx;
                }

                return -1;
            }

            row = row.ToLower();

            if (row == "last")
            {
                return flow.Count - 1;
            }

            DateTime dt;
            if (DateTime.TryParse(row, out dt) && dt != DateTime.MinValue)
            {
                for (int ii = 0; ii < flow.Count; ii++)
                {
                    // a row has to be inclusive
                    if (dt.Date <= flow[ii].CouponDate.Date)
                    {
                        return ii;
                    }
                }
            }

            return -1;
        }

        private object GetFlowField(string field, BondIntegrateFlowRec rec)
        {
            // Field aliases are matched case-insensitively. Unknown names return null, which the
            // callers turn into #N/A.
            switch (field.ToLower())
            {
                case "row":
                case "rn":
                case "rownumber":
                case "r":
                    return rec.RowNumber;

                case "date":
                case "coupondate":
                case "d":
                    return rec.CouponDate;

                case "gc":
                case "coupon":
                case "grosscoupon":
                    return rec.Coupon;

                case "nc":
                case "netcoupon":
                case "taxedcouponnet":
                    return rec.TaxedCouponNet;

                case "gp":
                case "redemption":
                case "grossprincipal":
                    return rec.Redemption;

                case "np":
                case "netprincipal":
                case "redemptionnet":
                    return rec.RedemptionNet;

                case "fnn":
                case "flownominalnis":
                case "nominalreceipt":
                    return rec.NominalReceipt;

                case "realreceipt":
                case "grossflowreal":
                    return rec.RealReceipt;

                case "nfr":
                case "netflowreal":
                case "realreceiptnet":
                    return rec.RealReceiptNet;

                case "factor":
                case "inflationfactor":
                    return rec.InflationFactor;

                case "xd":
                case "couponxdate":
                case "xdate":
                    return rec.CouponXDate;

                case "rfnn":
                case "rflownominalnis":
                case "redemptionnominalreceipt":
                    return rec.RedemptionNominalReceipt;

                case "cfnn":
                case "cflownominalnis":
                case "couponnominalreceipt":
                    return rec.CouponNominalReceipt;

                default:
                    return null;
            }
        }

        private object GetFlowFieldSum(int idx, int idx2, string field, List<BondIntegrateFlowRec> flow)
        {
            // A -1 from either selector, or a reversed range, gives null.
            if (idx == -1 || idx2 == -1 || idx2 < idx)
            {
                return null;
            }

            field = field.ToLower();

            switch (field)
            {
                // Row fields return the number of rows in the range, so rows 2 to 4 give 3.
                case "r":
                case "row":
                case "rn":
                case "rownumber":
                    return idx2 - idx + 1;

                // Dates cannot be summed, so they give null.
                case "d":
                case "date":
                    return null;
            }

            double sum = 0;
            // A record whose field is unknown aborts the sum with null.
            for (int ii = idx; ii <= idx2 && ii < flow.Count; ii++)     // row is inclusive
            {
                BondIntegrateFlowRec ibf = flow[ii];
                object x = GetFlowField(field, ibf);
                if (x == null)
                {
                    return null;
                }
                sum += Convert.ToDouble(x);
            }

            return sum;
        }

        /// <summary>
        /// Results that ACalcBS can select with its first argument, parsed case-insensitively.
        /// </summary>
        public enum AceBSResult
        {
            Price, Gamma, Delta, Omega, Vega, Theta, Rho,
        }

        #region BS
        public object ACalcBS(object[] args)
        {
            AceBSResult resType = AceBSResult.Price;
            object[] newArgs = args;

            // The first argument picks the result, for example "delta". The remaining arguments
            // are shifted down by one and passed to BSEval.
            if (!Enum.TryParse<AceBSResult>(args[0].ToString(), true, out resType)) 
            {
                return CalcError.NotAvailable;
            }

            newArgs = new object[args.Length - 1];
            for (int i = 0; i < args.Length - 1; i++)
            {
                newArgs[i] = args[i + 1];
            }

            return BSEval(resType, newArgs); 
        }

        private object BSEval( AceBSResult resType, object[] args )
        {
            try
            {
                // Arguments are (call/put, asset price, days or expiry date, risk-free rate,
                // volatility, exercise price, optional dividend, optional exchange ratio).
                bool isCall = IsCall(args[0]);
                double assetPrice = Convert.ToDouble(args[1]);
                double days = Days2Double(args[2]);
                double rf = Convert.ToDouble(args[3]);
                // Percent inputs are scaled: an rf of 10 or more and a sigma of 2 or more are
                // divided by 100. So 12 becomes 0.12 and 25 becomes 0.25, while 0.05 stays 0.05.
                if (rf >= 10) rf /= 100;
                double sigma = Convert.ToDouble(args[4]);
                if (sigma >= 2) sigma /= 100;

                double exercise = Convert.ToDouble(args[5]);
                // The exchange ratio defaults to 100 and the dividend to 0.
                double exchangeRatio = 100;
                double divident = 0;
                if (args.Length > 6)
                {
                    divident = SpreadTypeConvert.ToDouble(args[6]);
                }
                if (args.Length > 7)
                {
                    exchangeRatio = SpreadTypeConvert.ToDouble(args[7]);
                }

                var bsc = new BSComputations();
                bsc.Init(exercise, assetPrice, sigma, days, divident, exchangeRatio );

                return BSEval( bsc, resType, isCall, rf );
            }
            catch (Exception )
            {
                return CalcError.NotAvailable;
            }
        }

        private object BSEval(BSComputations bsComp, AceBSResult resType, bool isCall, double rf )
        {
            double delta;
            double omega;
            double gamma;
            double vega;
            double theta;
            double rho;

            // One pricing call fills in every Greek, and the switch returns the one asked for.
            double price = bsComp.CalcBSPrice(isCall, rf, out delta, out omega, out gamma, out vega, out theta, out rho);

            switch (resType)
            {
                case AceBSResult.Price: return price;  
                case AceBSResult.Delta: return delta;
                case AceBSResult.Gamma: return gamma;
                case AceBSResult.Omega: return omega;
                case AceBSResult.Rho: return rho;
                case AceBSResult.Theta: return (theta / 365); // The annualized value is converted into a daily value.
                case AceBSResult.Vega: return vega;
                default: return CalcError.NotAvailable;
            }
        }

        public object ACalcBSImpv(object[] args)
        {
            try
            {
                // Arguments are (option price, call/put, asset price, days, rate, exercise,
                // optional dividend, optional exchange ratio). The result is the implied
                // volatility times 100.
                double targetPrice = SpreadTypeConvert.ToDouble(args[0]);
                if (double.IsNaN(targetPrice))
                {
                    return CalcError.NotAvailable;
                }
 
                bool isCall = IsCall(args[1]);
                double assetPrice = Convert.ToDouble(args[2]);
                double days = Days2Double(args[3]);
                double rf = Convert.ToDouble(args[4]);
                // Here an rf of 2 or more is divided by 100.
                if (rf >= 2)
                {
                    rf /= 100;
                }
                double exercise = Convert.ToDouble(args[5]);

                // optional
                double exchangeRatio = 100;
                double divident = 0;
                // div 
                if (args.Length > 6)
                {
                    double div = SpreadTypeConvert.ToDouble(args[6]);
                    // A NaN dividend or exchange ratio keeps the default.
                    if (!double.IsNaN(div))
                    {
                        divident = div;
                    }
                }
                // exchangeRatio 
                if (args.Length > 7)
                {
                    double er = SpreadTypeConvert.ToDouble(args[7]);
                    if (!double.IsNaN(er))
                    {
                        exchangeRatio = er;
                    }

                }

                var bsc = new BSComputations();
                bsc.Init(exercise, assetPrice, rf, days, divident, exchangeRatio);

                return bsc.CalcImpliedVolatility(isCall, targetPrice) * 100;
            }
            catch (Exception )
            {
                return CalcError.NotAvailable;
            }
        }

        public object ACalcBsImps(object[] args)
        {
            try
            {
                // Arguments are (option price, call/put, exercise, days, sigma, rate, optional
                // dividend, optional exchange ratio). The result is the implied asset price.
                double targetPrice = SpreadTypeConvert.ToDouble(args[0]);
                if (double.IsNaN(targetPrice))
                {
                    return CalcError.NotAvailable;
                }
                bool isCall = IsCall(args[1]);
                double exercicse = Convert.ToDouble(args[2]);
                double days = Days2Double(args[3]);
                double sigma = Convert.ToDouble(args[4]);
                // A sigma of 10 or more and an rf of 2 or more are divided by 100.
                if (sigma >= 10)
                {
                    sigma /= 100;
                }
                double rf = Convert.ToDouble(args[5]);
                if (rf >= 2)
                {
                    rf /= 100;
                }
                double exchangeRatio = 100;
                double divident = 0;
                // div 
                if (args.Length > 6)
                {
                    double div = SpreadTypeConvert.ToDouble(args[6]);
                    if (!double.IsNaN(div))
                    {
                        divident = div;
                    }
                }
                // exchangeRatio 
                if (args.Length > 7)
                {
                    double er = SpreadTypeConvert.ToDouble(args[7]);
                    if (!double.IsNaN(er))
                    {
                        exchangeRatio = er;
                    }

                }

                var bsc = new BSComputations();
                bsc.Init(Double.NaN, exercicse, rf, days, divident, exchangeRatio);

                return bsc.CalcImpliedStockPrice(isCall, targetPrice, sigma);
            }
            catch (Exception)
            {
                return CalcError.NotAvailable;
            }

        }

        //=BSEVAL 
        public static bool IsCall(object val)
        {
            // "c" and "p" match in any case; anything else falls back to SpreadTypeConvert.ToBool.
            string s = val.ToString();

            if (s.Equals("c", StringComparison.OrdinalIgnoreCase) )
            {
                return true;
            }
            else if (s.Equals("p", StringComparison.OrdinalIgnoreCase) )
            {
                return false;
            }

            return SpreadTypeConvert.ToBool(val);
        }

        public static double Days2Double(object val)
        {
            DateTime dt;
            // A date-like value gives whole days from today's date, negative for past dates. Any
            // other value must convert to a number.
            if (DateTime.TryParse(val.ToString(), out dt))
            {
                DateTime date = dt.Date;
                return date.Subtract(DateTime.Now.Date).Days;
            }

            return Convert.ToDouble(val);
        }
        #endregion

        #region ATM

        public object AceAtm(object[] args)
        {            
            // Takes one to three arguments: (underlying, expiry behaviour defaulting to "short",
            // option kind defaulting to "call"). Any other count returns
            // CoreResult.InvalidParameters.
            if (args.Length < 1 || args.Length > 3)
            {
                return CoreResult.InvalidParameters;
            }

            string underlyingItem = SpreadTypeConvert.ToString(args[0]);
            
            string expBehaviour = "short";
            if (args.Length > 1)
            {
                string tmp = SpreadTypeConvert.ToString(args[1]);
                if (!string.IsNullOrEmpty(tmp))
                {
                    expBehaviour = tmp;
                }
            }

            string callOption = "call";
            if (args.Length > 2)
            {
                string tmp = SpreadTypeConvert.ToString(args[2]);
                if (!string.IsNullOrEmpty(tmp))
                {
                    callOption = tmp;
                }
            }

            return BSLookupManager.Instance.GetAtmOption(UserId, underlyingItem, expBehaviour, callOption);         
        }

        #endregion // ATM


        #region BSFind

        public object AceBsFind(object[] args)
        {           
            // Arguments are (underlying, maturity offset, strike offset). Blank offsets mean 0,
            // and non-integer text gives #N/A.
            if (args.Length < 1 || args.Length > 3)
            {
                return CoreResult.InvalidParameters;
            }
            object o = args[0];
            if (o is Item && o == Item.Empty)
            {
                return CalcError.NotAvailable;    
            }
            string underlyingItem = SpreadTypeConvert.ToString(o);
            if (string.IsNullOrEmpty(underlyingItem))
            {
                return CalcError.NotAvailable;
            }

            int maturityOffset = 0;
            if (args.Length > 1)
            {
                string tmp = SpreadTypeConvert.ToString(args[1]);
                if (!string.IsNullOrEmpty(tmp))
                {
                    if (!int.TryParse(args[1].ToString(), out maturityOffset))
                    {
                        return CalcError.NotAvailable;
                    }
                }
            }

            int strikeOffset = 0;
            if (args.Length > 2)
            {
                string tmp = SpreadTypeConvert.ToString(args[2]);
                if (!string.IsNullOrEmpty(tmp))
                {
                    if (!int.TryParse(args[2].ToString(), out strikeOffset))
                    {
                        return CalcError.NotAvailable;
                    }
                }
            }

            return BSFindManager.Instance.FindBsOption(UserId, underlyingItem, maturityOffset, strikeOffset);
        }
        #endregion // BSFind

        public void Dispose()
        {
            // Clears this instance's AcePrev values and also the static cluster cache shared by
            // every instance.
            this.ClearData();

            lock (m_ClustersDictionary)
            {
                m_ClustersDictionary.Clear();
            }
        }

        public object GetFuncData(string func, string cellContext, object[] args)
        {
            // Public entry point. It counts not-in-cache and #N/A results, and the #N/A test is a
            // reference comparison with CalcError.NotAvailable.
            object o = GetFuncDataInternal(func, cellContext, args);
            
            if (CoreResult.IsNic(o))
            {
                NICsCount++;
            }
            else if (o == CalcError.NotAvailable)
            {
                NANum++;
            }
                
            return o;
        }
        
        public void ClearNoNaData()
        {
            NANum = 0;
            NICsCount = 0;
        }

        private object GetFuncDataInternal(string func, string cellContext, object[] args)
        {
            try
            {
                // The name is lowercased, so the method cache key does not depend on the case used
                // in the formula.
                func = func.FastToLower();

                // The three most used functions bypass reflection.
                if (func == "acex")
                {
                    return this.AceX(args);
                }

                if (func == "ace")
                {
                    return this.Ace(args);
                }

                if (func == "acelist")
                {
                    return this.AceList(args);
                }

                MethodInfo mi = GetCustomMethodInfo(func);
                if (mi == null)
                {
                    return CalcError.Name;          // #NAME?
                }

                int argsLength = mi.GetParameters().Length;

                // A method with two parameters receives (cellContext, args) when a cell context is
                // present, and AceStyle always does; other methods receive args only. Example:
                // AcePrev called with a null context gets one argument and fails with
                // TargetParameterCountException, which is logged with an extra note.
                if (cellContext != null && argsLength == 2 || func == "acestyle")
                {
                    return mi.Invoke(this, new object[] { cellContext, args });
                }

                return mi.Invoke(this, new object[] { args });
            }
            catch (Exception e)
            {
                string msg = "Failed to execute spread sheet function: " + func;

                if (e is TargetParameterCountException)
                {
                    msg += " ,invalid IsContextSensitive property. ";
                }
                AceLogger.WriteException(e, msg);
            }

            // Every exception ends here as #NAME?, including the first failed lookup of a name.
            return CalcError.Name;                  // #NAME?
        }

        private MethodInfo GetCustomMethodInfo(string func)
        {
            string key = func;

            MethodInfo mi = null;
            if (!m_Methods.TryGetValue(key, out mi))
            {
                // Reflection finds any public instance method by name, ignoring case. A name
                // shared by several public overloads, such as GetValue, makes GetMethod throw
                // AmbiguousMatchException.
                mi = this.GetType().GetMethod(key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                // The result is cached before the null check, so an unknown name throws once.
                // Later calls return the cached null, which the caller maps to #NAME? without
                // logging.
                m_Methods.Add(key, mi);
                if (mi == null)
                {
                    throw new Exception("No such function " + key);
                }
            }

            return mi;
        }

        public virtual void BeforeRecalc()
        {
            // Resets the pseudo kind and the counters before each recalculation; AcePrev values
            // are kept.
            this.UserPseudoKind = null;
            this.ClearNoNaData();
        }

        public void ClearData()
        {
            m_PrevCellsValues.Clear();
        }
        
        // address
        public CellLocation ParseCellContext( string cellPath )
        {
            // The text captured by the rx match is parsed by CellLocation.TryParse. Empty or
            // unparsable input gives CellLocation.None.
            if ( string.IsNullOrEmpty( cellPath ) )
            {
                return CellLocation.None;
            }

            if ( cellPath == (rx)"([^!]+)$" )
            {
                var ex = rx.Pre;
                var str = rx.D1;

                CellLocation key;
                if ( !CellLocation.TryParse( str, out key ) )
                {
                    return CellLocation.None;
                }

                return key;
            }

            return CellLocation.None;
        }



        #region RTD connection

        /// <summary>
        /// Override point for fetching a raw value. Any exception is logged and reported as false,
        /// which the caller turns into #N/A.
        /// </summary>
        protected virtual bool GetValue( Item item, Field field, Context context, out object result )
        {
            result = null;

            try
            {
                result = CoreServ.GetData( UserId, item, field, context );
                return true;
            }
            catch ( Exception e )
            {
                AceLogger.WriteException( e );
                return false;
            }
        }

        // called when item is known (when Item object is used) 
        public object GetValue(Item item, Field field, Context context = null)
        {
            // add current context if context is null
            object result;

            // A context passed in wins; otherwise the active context is used.
            Context ctx = context;
            if ( ctx == null && this.ActiveContext != null )
            {
                ctx = this.ActiveContext;
            }

            if (!this.GetValue(item, field, ctx, out result))
            {
                return CalcError.NotAvailable;
            }

            if (result == null)
            {
                return CalcError.NotAvailable;
            }

            // Not-in-cache results are counted here and returned unchanged. Core errors and NaN
            // doubles become #N/A.
            if (CoreResult.IsNic(result))
            {
                NICsCount++;
            }

            if (CoreResult.IsCoreError(result))
            {
                return CalcError.NotAvailable;
            }

            if (result is double && double.IsNaN((double)result))
            {
                return CalcError.NotAvailable;
            }

            return result;
        }

        // no item context exists (formula does not refer to any item)
        public object GetValue(string itemSymbol, string fieldSymbol, string contextSymbol = null)
        {
            // Context priority is the explicit context symbol first, then a context carried by the
            // field, then the active context.
            Item item = new Item(itemSymbol);
            Field field = new Field(fieldSymbol);

            Context context = this.ActiveContext;

            if (!string.IsNullOrEmpty(contextSymbol))
            {
                context = new Context(contextSymbol);
            }
            else if (field.Context != null)
            {
                context = field.Context;
            }

            return this.GetValue(item, field, context);
        }

        #endregion

        internal string GetFormatedValue(string itemSymbol, FieldInfo fieldInfo)
        {
            // The item symbol is lowercased, and the FieldInfo is passed as the field. A CoreError
            // is returned as its text, and without a formatter the raw value's text is returned.
            object val = GetValue(new Item(itemSymbol.ToLower()), fieldInfo, null);

            if (val == null)
            {
                return null;
            }

            if (val is CoreError)
            {
                return val.ToString();
            }

            if(fieldInfo == null || fieldInfo.Formatter == null)
            {
                return val.ToString();    
            }

            return fieldInfo.Formatter.ToString(val,fieldInfo.DataType, UnitFormat.FormatFlags.Value);
        }

        internal string GetFormatedValue(string item, string field)
        {
            // Resolves the field metadata for this user before formatting.
            FieldInfo fieldInfo = CoreServ.GetFieldInfo(field, UserId);
            return GetFormatedValue(item, fieldInfo);
        }

        internal double GetDouble(string item, string field)
        {
            // Like the private overload, but it does not report not-in-cache; errors become NaN.
            object v = GetValue(item, field);
            if (v == null || v is CalcError)
            {
                return double.NaN;
            }

            return FensaVio.Misc.ConvertToDouble(v);
        }

        public object AceHist(object[] args)
        {
            string d_sfield;
            // The field defaults to CLOSE, and ParseArgs fills in the date, field and cycle from
            // the argument layout.
            string field = "CLOSE";
            string f_scycle = string.Empty;

            Item item = this.ParseArgs( args, out d_sfield, ref field, ref f_scycle );
            if ( item == null )
            {
                return CalcError.NotAvailable;
            }
            

            CoreError error;
            var val = Hist.GetItemHistValue( UserId, item, d_sfield, field, f_scycle, out error );

            // When there is no value, the result is the CoreError from the history layer if one is
            // set, otherwise #N/A.
            if ( !val.HasValue )
            {
                if ( error != null )
                {
                    return error;
                }

                return CalcError.NotAvailable;
            }

            return val.Value;
        }

        public object AceHistRate(object[] args)
        {
            string d_sfield;
            // A null field makes ParseArgs default it to CLOSE, and the lookup below always asks
            // for CLOSE whatever field argument is given.
            string field = null;
            string f_scycle = string.Empty;

            Item item = this.ParseArgs( args, out d_sfield, ref field, ref f_scycle );
            if ( item == null )
            {
                return CalcError.NotAvailable;
            }


            CoreError error;
            var val = Hist.GetItemHistValue( UserId, item, d_sfield, "CLOSE", f_scycle, out error );

            if ( !val.HasValue )
            {
                if ( error != null )
                {
                    return error;
                }

                return CalcError.NotAvailable;
            }

            return val.Value;
        }

        public object AceHistDays(object[] args)
        {
            string d_sfield;
            // The field defaults to AUTO for the day count.
            string field = "AUTO";
            string f_scycle = string.Empty;

            Item item = this.ParseArgs( args, out d_sfield, ref field, ref f_scycle );
            if ( item == null )
            {
                return CalcError.NotAvailable;
            }


            CoreError error;
            var val = Hist.GetHistDays( UserId, item, d_sfield, field, f_scycle, out error );

            if ( val == null )
            {
                if ( error != null )
                {
                    return error;
                }

                return CalcError.NotAvailable;
            }

            return val;
        }

        public object AceHistDate(object[] args)
        {
            string d_sfield;
            // The field defaults to AUTO, and the result is the date found by the history layer.
            string field = "AUTO";
            string f_scycle = string.Empty;

            Item item = this.ParseArgs(args, out d_sfield, ref field, ref f_scycle);
            if (item == null)
            {
                return CalcError.NotAvailable;
            }


            CoreError error;
            var val = this.Hist.GetHistDate( UserId, item, d_sfield, field, f_scycle, out error );

            if (!val.HasValue)
            {
                if (error != null)
                {
                    return error;
                }

                return CalcError.NotAvailable;
            }

            return val.Value;
        }

        public object AceHistStat(object[] args)
        {

            // Arguments are (item, kind, function, field, optional extra). With exactly six
            // arguments and a non-empty last one, they are (item, cycle, kind, function, field,
            // extra).
            if (args.Length < 4)
            {
                return CalcError.NotAvailable;
            }

            string s = SpreadTypeConvert.ToString(args[0]);
            if (string.IsNullOrEmpty(s))
            {
                return CalcError.NotAvailable;
            }

            Item item = new Item(s);
            string scycle = string.Empty;

            // Example: six arguments whose last is "w" shift kind to index 2 and extra to index 5.
            // Six arguments with a blank last one keep the five-argument layout and read extra
            // from index 4.
            bool hascycle = (args.Length == 6 && !string.IsNullOrEmpty(SpreadTypeConvert.ToString(args[args.Length-1])));

            int i_kind = 1;
            int i_function = 2;
            int i_field = 3;
            int i_extra = 4;
            int i_cycle = 1;

            if (hascycle)
            {
                i_kind = 2;
                i_function = 3;
                i_field = 4;
                i_extra = 5;
            }

            if (hascycle)
            {
                scycle = SpreadTypeConvert.ToString(args[i_cycle]);
            }

            string f_kind = SpreadTypeConvert.ToString(args[i_kind]);
            string f_function = SpreadTypeConvert.ToString(args[i_function]);
            String f_field = SpreadTypeConvert.ToString(args[i_field]);

            // Extra defaults to "0" when it is missing or blank.
            string str_extra = "0";
            if (args.Length > i_extra)
            {
                string s_extra = SpreadTypeConvert.ToString(args[i_extra]);
                if (!string.IsNullOrEmpty(s_extra))
                {
                    str_extra = s_extra;
                }
            }

            CoreError error;
            var val = this.Hist.GetItemHistStat(UserId, item, f_function, f_kind, f_field, str_extra, scycle, out error);
            if (val == null)
            {
                if (error != null)
                {
                    return error;
                }

                return CalcError.NotAvailable;
            }

            return val;
        }

        private Item ParseArgs(object[] args,
            out string sdate, ref string sfield, ref string scycle)
        {
            // The layout depends on the count: up to three arguments are (item, date, field), and
            // four or more are (item, cycle, date, field). Blank entries keep the defaults: date
            // "0", field as passed or CLOSE, and an empty cycle. Any incoming cycle value is
            // discarded.
            sdate = "0";
            scycle = string.Empty;

            if (string.IsNullOrEmpty(sfield))
            {
                sfield = "CLOSE";
            }

            string s = SpreadTypeConvert.ToString(args[0]);
            if (string.IsNullOrEmpty(s))
            {
                return null;
            }

            int ifield = 1;
            int icycle = 2;
            int idate = -1;

            if (args.Length > 3)
            {
                ifield = 2;
                icycle = 3;
                idate = 1;
            }

            if (args.Length > ifield)
            {
                string str = SpreadTypeConvert.ToString(args[ifield]);
                if (!string.IsNullOrEmpty(str))
                {
                    sdate = str;
                }
            }

            if (args.Length > icycle)
            {
                string str = SpreadTypeConvert.ToString(args[icycle]);
                if (!string.IsNullOrEmpty(str))
                {
                    sfield = str;
                }
            }

            if (idate > 0 && args.Length > idate)
            {
                string str = SpreadTypeConvert.ToString(args[idate]);
                if (!string.IsNullOrEmpty(str))
                {
                    scycle = str;
                }
            }

            Item item = new Item(s);

            return item;
        }


        public object AceHistStudy(object[] args)
        {
            // Arguments are (item, date, optional expression). The expression "intraday", in any
            // case, selects intraday data, and the result is the JSON text from the history layer.
            string date = string.Empty;
            string funcExp = "0";

            string symbol = SpreadTypeConvert.ToString(args[0]);
            if (string.IsNullOrEmpty(symbol))
            {
                return CalcError.NotAvailable;
            }

            Item item = new Item(symbol);
            date = SpreadTypeConvert.ToString(args[1]);

            if (args.Length > 2)
            {
                funcExp = SpreadTypeConvert.ToString(args[2]);
            }

            HistSqlDataKind dataKind = HistSqlDataKind.Price;
            if (funcExp.ToLower() == "intraday")
            {
                dataKind = HistSqlDataKind.Intraday;
            }

            CoreError error;
            string val = this.Hist.GetJsonFormulaData( UserId, item, date, dataKind, "", funcExp, out error );
            if (val == null)
            {
                if (error != null)
                {
                    return error;
                }

                return CalcError.NotAvailable;
            }

            return val;
        }

        //----------------------------------------------------------------------------
        // WMACD("rateovrpa", "1u", "d", "0,10,20")
        // XMACD( FROM                 "id=76", "time:2330", "bid", "rownumber=last", "1u", "d", "0,10,20" )
        public object WMACD(object[] args)
        {
            // The W functions differ only in study name, number of integer parameters and which
            // graph line is returned. W versions use a fixed data kind, while WX versions read a
            // field name as their second argument.
            return this.WStudyBase(UserId, true, "MACD", 3, 2, args);
        }

        public object WXMACD(object[] args)
        {
            return this.WStudyBase(UserId, false, "MACD", 3, 2, args);
        }

        // WMA("rateovrpa", "1u", 10, )
        public object WMA(object[] args)
        {
            return this.WStudyBase(UserId, true, "MA", 1, 0, args);
        }

        public object WXMA(object[] args)
        {
            return this.WStudyBase(UserId, false, "MA", 1, 0, args);
        }

        public object WRSI(object[] args)
        {
            return this.WStudyBase(UserId, true, "RSI", 1, 0, args);
        }

        public object WXRSI(object[] args)
        {
            return this.WStudyBase(UserId, false, "RSI", 1, 0, args);
        }

        public object WEMA(object[] args)
        {
            return this.WStudyBase(UserId, true, "EMA", 1, 0, args);
        }

        public object WXEMA(object[] args)
        {
            return this.WStudyBase(UserId, false, "EMA", 1, 0, args);
        }

        public object WOBV(object[] args)
        {
            return this.WStudyBase(UserId, true, "OBV", 1, 0, args);
        }

        public object WXOBV(object[] args)
        {
            return this.WStudyBase(UserId, false, "OBV", 1, 0, args);
        }

        // WBOLU(item[,datakind[,day[,cycle]]],(period)[,width])
        public object WBOLU(object[] args)
        {
            return this.WStudyBase(UserId, true, "BB", 2, 1, args);
        }

        public object WXBOLU(object[] args)
        {
            return this.WStudyBase(UserId, false, "BB", 2, 1, args);
        }

        public object WBOLL(object[] args)
        {
            return this.WStudyBase(UserId, true, "BB", 2, 2, args);
        }

        public object WXBOLL(object[] args)
        {
            return this.WStudyBase(UserId, false, "BB", 2, 2, args);
        }

        private object WStudyBase(string userId, bool autoFieldKind, string studyName, int studyParamsNo, int graphIndex, object[] args)
        {
            Item item;

            string sdate;
            // W functions use Rate as their fixed kind. Auto makes ParseArgsToFormula read the
            // field argument.
            var dataKind = HistSqlDataKind.Auto;
            if (autoFieldKind)
            {
                dataKind = HistSqlDataKind.Rate;     // means autofield 
            }

            string formula = null;
            try
            {
                formula = this.ParseArgsToFormula(args, studyName, studyParamsNo, ref dataKind, out item, out sdate);
                if (formula == null)
                {
                    return CalcError.NotAvailable;
                }
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex, "Failed to parse args in hist function evaluation");
                return CalcError.NotAvailable;
            }

            CoreError error;
            // When there is no value, the result is the history layer's CoreError if one is set,
            // otherwise #N/A.
            var val = Hist.GetFormulaData( userId, item, formula, dataKind, sdate, graphIndex, out error );

            if (!val.HasValue)
            {
                if (error != null)
                {
                    return error;
                }

                return CalcError.NotAvailable;
            }

            return val.Value;
        }

        // =HISTSTUDY(@bank_hap, "Rate","MACD(3,4,3,4)","4/5/2011")
        // = HISTSTUDY(@bank_hap, "MACD", "3,4,3,4", "Rate", "RT")
        // =HISTSTUDY(@bank_hap,"Close", "MACD(3,4,3,4)","0" )
        private string ParseArgsToFormula(object[] args, string studyName, int studyPno, 
                                        ref HistSqlDataKind dataKind, out Item item, out string sdate)
        {
            // Builds "NAME(p1,...)" from the integer arguments after the item, and after the field
            // for Auto. It then takes the next argument as the date, which defaults to "rt".
            sdate = "rt";       // real time is the default

            item = null;
            if (args[0] != null)
            {
                item = CoreServ.GetItemInfo(args[0].ToString(), UserId);
            }

            if (item == null)
            {
                return null;
            }

            int iter = 1;
            int argsPlusLen = args.Length - iter;       // iterate over arguments including the command

            if (dataKind == HistSqlDataKind.Auto)
            {
                string fieldSymbol = "Rate";       // the default

                if (argsPlusLen > 0)
                {
                    fieldSymbol = SpreadTypeConvert.ToString(args[iter++]);
                    argsPlusLen--;
                }

                // An unrecognised field name returns null, and the caller returns #N/A.
                if (!HistoricalDataMath.XFieldToDataKind(fieldSymbol, out dataKind))
                {
                    return null;
                }
            }

            StringBuilder sb = new StringBuilder(studyName);
            sb.Append('(');

            // Parameters are read only when enough arguments remain; otherwise the formula is
            // "NAME()". Example: WXMA("x", "Close", 10, "01/01/2020") gives "MA(10)" with that
            // date text, and WMA("x", 10) gives "MA(10)" with "rt".
            if (argsPlusLen >= studyPno)      // 4 params for MACD studyParamsNo is 4
            {
                for (int jj = 0; jj < studyPno; jj++)
                {
                    int x;
                    if (!TryConvertToInt(args[iter++], out x))
                    {
                        return null;
                    }

                    sb.Append(x);

                    if (jj < studyPno - 1)
                    {
                        sb.Append(',');
                    }
                }
            }

            sb.Append(')');

            if (argsPlusLen > studyPno)
            {
                sdate = SpreadTypeConvert.ToString(args[iter]);
                if (string.IsNullOrEmpty(sdate))
                {
                    sdate = "rt";
                }
            }

            return sb.ToString();
        }

        private bool TryConvertToInt(object o, out int v)
        {
            try
            {
                // Null input and conversion exceptions give false, with v at int.MinValue.
                v = int.MinValue;

                if (o == null)
                {
                    return false;
                }

                v = SpreadTypeConvert.ToInt(o);
                return true;
            }
            catch
            {
                v = int.MinValue;
                return false;
            }
        }

        public string UserPseudoKind { get; set; }

        #region DOFI

        public virtual object AceEnv(string cellContext, object[] args)
        {
            // The base behaviour returns the first argument's text; subclasses can override it.
            return args[0].ToString();
        }

        public virtual object NewField(string cellContext, object[] args)
        {
            // Returns the second argument when the first has text; empty text gives #NULL!.
            string itemContext = args[0].ToString();
            if (string.IsNullOrEmpty(itemContext))
            {
                return CalcError.Null;
            }

            return args[1];
        }

        public virtual object DofiOrder(string cellContext, object[] args)
        {
            string res = "";

            // Joins the non-null arguments with commas, and returns a fixed empty marker when
            // there are none. Example: (1, null, "b") gives "1,b".
            for (int ii = 0; ii < args.Length; ii++)
            {
                if (args[ii] != null)
                {
                    if (res != "")
                    {
                        res += ",";
                    }
                    res += args[ii].ToString();
                }
            }

            if (res == "")
            {
                res = "DofiOrder:Empty";
            }

            return res;

        }

        public virtual object DofiOrderIf(string cellContext, object[] args)
        {
            // Joins arguments the same way as DofiOrder but uses its own empty marker.
            string res = "";

            for (int ii = 0; ii < args.Length; ii++)
            {
                if (args[ii] != null)
                {
                    if (res != "")
                    {
                        res += ",";
                    }
                    res += args[ii].ToString();
                }
            }

            if (res == "")
            {
                res = "DofiOrderIf:Empty";
            }

            return res;
        }

        public virtual object DofiRobotReset(object[] args)
        {
            // The base implementation returns a fixed text.
            return "robot reset: 0";
        }

        public virtual object DofiRunTime(object[] args)
        {
            // The base implementation returns DateTime.MinValue.
            return DateTime.MinValue;
        }

        // for now no cashed data 
        public virtual object AceStyle(string cellContext, object[] args)
        {
            // Always receives the cell context from GetFuncDataInternal. It returns the first
            // argument, or #NULL! when there is none.
            if (args.Length < 1)
            {
                return CalcError.Null;
            }

            return args[0];
        }


        #endregion DOFI

        #region Alerts

        public virtual object NewAlert(string cellContext, object[] args)
        {
            // The base implementation returns the second argument.
            return args[1];
        }

        public virtual object AlertMatch(string cellContext, object[] args)
        {
            // Returns the first argument, or empty text when there are no arguments.
            if (args.Length != 0)
            {
                return args[0];
            }

            return "";
        }

        public virtual object AlertACalcDiffCaption(string cellContext, object[] args)
        {
            if (args.Length != 0)
            {
                return args[0];
            }

            return "";
        }

        public object AlertParamBool(string cellContext, object[] args)
        {
            return AlertParamBase(cellContext, AlertParamKind.Bool, args);
        }

        public object AlertParamNumber(string cellContext, object[] args)
        {
            // The extra names reach AlertParamBase as propsName, which this base class ignores.
            return AlertParamBase(cellContext, AlertParamKind.Number, args, "format", "minimum", "maximum");
        }

        public object AlertParamString(string cellContext, object[] args)
        {
            return AlertParamBase(cellContext, AlertParamKind.String, args);
        }

        public object AlertParamFieldValue(string cellContext, object[] args)
        {
            return AlertParamBase(cellContext, AlertParamKind.FieldValue, args, "field");
        }

        public object AlertParamField(string cellContext, object[] args)
        {
            return AlertParamBase(cellContext, AlertParamKind.FieldKind, args);
        }

        public object AlertParamItem(string cellContext, object[] args)
        {
            return AlertParamBase(cellContext, AlertParamKind.Item, args);
        }

        public object AlertParamOperator(string cellContext, object[] args)
        {
            return AlertParamBase(cellContext, AlertParamKind.Operator, args);
        }

        protected virtual object AlertParamBase(string cellContext, AlertParamKind alertType, object[] args, params string[] propsName)
        {
            // The base behaviour returns the first argument for every kind.
            return args[0];
        }

        public virtual object AcePrev(string cellContext, object[] args)
        {
            // Returns the value this cell passed on its previous evaluation and stores the current
            // one. Example: evaluations with 5, 7 and 9 return 5, 5 and 7; the first evaluation
            // returns its own argument.
            var loc = ParseCellContext(cellContext);
            // A cell path that does not parse to a location gives #N/A, so the function needs a
            // cell context.
            if (loc.Equals(CellLocation.None))
            {
                return CalcError.NotAvailable;
            }

            object ret;
            if (!m_PrevCellsValues.TryGetValue(loc, out ret))
            {
                ret = args[0];
            }

            m_PrevCellsValues[loc] = args[0];
            return ret;
        }

        public object AlertCompare(object[] args)
        {
            // Arguments are (value, operator name, value). The name must match an AceOperatorKind
            // member exactly, because Enum.TryParse is called without ignoring case.
            string s = SpreadTypeConvert.ToString(args[1]);
            AceOperatorKind op;
            if (!Enum.TryParse(s, out op))
            {
                AceLogger.WriteError("Alert Compare: bad opertaor name: {0}", s);
                return CalcError.NotAvailable;
            }

            return CompareCond(args[0], op, args[2]);
        }

        private object CompareCond(object value1, AceOperatorKind op, object value2)
        {
            // Null on either side gives false. If the first value is numeric, the second must be
            // numeric too, or the result is #VALUE!; otherwise both must be of the same
            // IComparable type.
            if (value1 == null || value2 == null)
            {
                return false;
            }

            double d1 = SpreadTypeConvert.ToDouble(value1);
            double d2 = SpreadTypeConvert.ToDouble(value2);

            if (!double.IsNaN(d1))
            {
                if (double.IsNaN(d2))
                {
                    return CalcError.Value;
                }

                return CompareNumbers(d1, op, d2);
            }

            // Example: "abc" against "abd" with Lt compares as strings and gives true, while "abc"
            // against the number 5 gives #VALUE!.
            IComparable v1 = value1 as IComparable;
            if (v1 == null || value2.GetType() != value1.GetType())
            {
                AceLogger.WriteError("Alerts Compare: values type cannot be compared! [{0}] [{1}].", value1, value2);
                return CalcError.Value;
            }

            return CompareValues(v1, op, (IComparable)value2);
        }

        private object CompareNumbers(double value1, AceOperatorKind op, double value2)
        {
            // Other operators, such as Find, are logged and give #VALUE!.
            switch (op)
            {
                case AceOperatorKind.Gt:
                    return value1 > value2;

                case AceOperatorKind.Ge:
                    return value1 >= value2;

                case AceOperatorKind.Eq:
                    return value2 == value1;

                case AceOperatorKind.Ne:
                    return value1 != value2;

                case AceOperatorKind.Lt:
                    return value1 < value2;

                case AceOperatorKind.Le:
                    return value1 <= value2;

                default:
                    AceLogger.WriteError("Alert Compare:  does not support  OperatorKind.'{0}'  ", op);
                    return CalcError.Value;
            }
        }

        private object CompareValues(IComparable value1, AceOperatorKind op, IComparable value2)
        {
            switch (op)
            {
                case AceOperatorKind.Eq:
                    return (value1.CompareTo(value2) == 0);

                case AceOperatorKind.Ne:
                    return (value1.CompareTo(value2) != 0);

                case AceOperatorKind.Gt:
                    return (value1.CompareTo(value2) > 0);

                case AceOperatorKind.Ge:
                    return (value1.CompareTo(value2) >= 0);

                case AceOperatorKind.Lt:
                    return (value1.CompareTo(value2) < 0);

                case AceOperatorKind.Le:
                    return (value1.CompareTo(value2) <= 0);

                default:
                    AceLogger.WriteError("Alert Compare:  illegal operation ({0}) for data type of {1}.", op, value1.GetType());
                    return CalcError.Value;
            }
        }

        public object AlertDistance(object[] args)
        {
            // Uses the same argument layout as AlertCompare and returns the relative distance of
            // the base value from the target.
            string s = SpreadTypeConvert.ToString(args[1]);
            AceOperatorKind op;
            if (!Enum.TryParse(s, out op))
            {
                AceLogger.WriteError("Alert Distance: bad opertaor name: {0}", s);
                return CalcError.NotAvailable;
            }

            return GetDistance(args[0], op, args[2]);
        }

        private object GetDistance(object baseVal, AceOperatorKind op, object targetVal)
        {
            // Null or non-numeric input, and a zero base, give null.
            if (targetVal == null || baseVal == null)
            {
                return null;
            }

            double target = FensaVio.Misc.ConvertToDouble(targetVal);
            double basev = FensaVio.Misc.ConvertToDouble(baseVal);
            if (double.IsNaN(target) || double.IsNaN(basev))
            {
                return null;
            }

            if (basev == 0)
            {
                return null;
            }

            // Example with base 95 and target 100: Gt gives 1 - 0.95 = 0.05, Lt gives -0.05, Eq
            // gives 0.05 and Ne gives -0.05.
            switch (op)
            {
                case AceOperatorKind.Gt:
                case AceOperatorKind.Ge:
                    return 1 - (basev / target);

                case AceOperatorKind.Lt:
                case AceOperatorKind.Le:
                    return (basev / target) - 1;

                case AceOperatorKind.Eq:
                    return Math.Abs((basev / target) - 1);

                case AceOperatorKind.Ne:
                    return -1 * Math.Abs((basev / target) - 1);

                // Text operators have no distance and give #NAME?. Any other unlisted operator
                // throws an AceException.
                case AceOperatorKind.Find:
                case AceOperatorKind.FindCase:
                    return CalcError.Name;

                default:
                    throw new AceException("AceOperatorKind.'{0}' calculation was not defined.", op);

            }
        }

        public object AceButton(object[] args)
        {
            // ButtonInfo parses the arguments. Rejected arguments give #VALUE!, otherwise the
            // button's text form is returned.
            ButtonInfo bi = new ButtonInfo();
            if (!bi.Set(args))
            {
                return CalcError.Value;
            }

            return bi.ToString();
        }

        #endregion // Alerts
    }
}

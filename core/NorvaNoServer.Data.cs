/*
 * Answers data and metadata requests by fanning out over the registered providers in m_Providers.
 * Every GetData overload funnels into GetDataWithStance, which checks server status, tracks nested
 * calls on m_RecursionStack, optionally records calls and per-field timings, and then delegates to
 * DoGetData. DoGetData sends parameter fields to the parameter manager and sends every other field
 * to a cached provider for the item and field, or searches the providers in list order and caches
 * the one that answered. Field lists and item searches merge results from all providers, the
 * hierarchy manager and user-provider chains. GetData calls can be recorded, saved to a file,
 * reloaded and replayed to measure throughput, and GetCoreInfo builds an XML status report from
 * the server and its managers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Xml;
using System.IO;
using System.ServiceProcess;

using Lanralin.Core.HistRate;
using System.Web.Hosting;

namespace Lanralin.Core
{
    public partial class NorvaNoServer : ICoreServer, ICoreBase
    {
        /// <summary>
        /// Decides whether provider p is the one named by the field's DataProvider. The provider
        /// name passes through FastToLower, while the field's text is compared as given. A leading
        /// '!' inverts the test: with a provider named "db", the value "db" selects only that
        /// provider, and "!db" selects every other provider.
        /// </summary>
        private bool IsProvider(Field field, ILanralinDataProvider p)
        {
            string p2 = p.GetName().FastToLower();
            string ndvp = field.DataProvider;
            bool inv = false;
            // ndvp[0] is read only when the string is non-empty. Callers check DataProvider for
            // null or emptiness before calling.
            if (ndvp.Length > 0)
            {
                if (ndvp[0] == '!')
                {
                    inv = true;
                    ndvp = ndvp.Substring(1);
                }
            }

            // Only one side can be true: a plain name selects the equal provider, and an inverted
            // name selects every unequal one.
            return (ndvp == p2 && !inv) || (ndvp != p2 && inv);
        }

        /// <summary>
        /// Asks each allowed provider, in list order, for metadata on the parsed field. The first
        /// result with a non-empty Header is returned at once. Otherwise the last header-less
        /// result seen is kept as the fallback, and null is returned when no provider yields a
        /// FieldInfo. Provider exceptions are swallowed, so one failing provider does not end the
        /// search.
        /// </summary>
        public FieldInfo InternalGetFieldInfo(string fieldId, string userId = "")
        {
            Field fld = new Field(fieldId);

            FieldInfo first = null;
            foreach (ILanralinDataProvider p in m_Providers)
            {
                try
                {
                    if (fld.DataProvider != null && !IsProvider(fld, p))
                    {
                        continue;
                    }

                    object fieldInfo = p.GetFieldInfo(userId, fld);
                    FieldInfo fi = fieldInfo as FieldInfo;
                    if (fi != null)
                    {
                        // The namespace and provider from the requested field are set on a new
                        // FieldInfo built from the provider's result, not on the result object
                        // itself.
                        fi = new FieldInfo(fi);
                        fi.NameSpace = fld.NameSpace;
                        fi.DataProvider = fld.DataProvider;
                        if (!string.IsNullOrEmpty(fi.Header))
                            return fi;
                        first = fi;
                    }
                }
                catch (Exception)
                {
                }
            }
            return first;
        }

        /// <summary>
        /// Falls back in three steps: the lookup for the given user, then the same lookup with an
        /// empty user id when a user was given, and finally a placeholder FieldInfo. The
        /// placeholder uses fieldId for both constructor arguments, a string data type and a
        /// default Formatter, so this method does not return null.
        /// </summary>
        public FieldInfo GetFieldInfo(string fieldId, string userId = "")
        {
            FieldInfo first = InternalGetFieldInfo(fieldId, userId);
            if (first != null)
                return first;

            if (!string.IsNullOrEmpty(userId))
            {
                first = InternalGetFieldInfo(fieldId, string.Empty);
                if (first != null)
                    return first;
            }

            FieldInfo fi = new FieldInfo(fieldId, fieldId);
            fi.DataType = typeof(string);
            fi.Formatter = new Formatter();

            return fi;
        }

        public FieldChain GetFieldChain(string userId, string symbol)
        {
            return FieldChainsManager.Instance.GetFieldChain(userId, symbol);
        }

        /// <summary>
        /// Returns the field list of the user data provider found in m_UserProviders under the
        /// lower-cased source name. An empty source or an unknown provider gives null.
        /// </summary>
        internal FieldInfo[] GetFieldsInfoFrom(string userId, string source)
        {
            if (string.IsNullOrEmpty(source))
                return null;

            string post = null;
            // When source compares equal to "@", rx.Post becomes the value handed to the provider
            // and rx.Pre replaces source as the lookup key. Otherwise post stays null.
            if (source == (rx)"@")
            {
                post = rx.Post;
                source = rx.Pre;
            }

            ILanralinUserDataProvider p;
            if (!m_UserProviders.TryGetValue(source.ToLower(), out p))
                return null;

            return p.GetFieldsInfo(userId, post);
        }


        /// <summary>
        /// Merges every provider's field list in provider order and keeps only the first FieldInfo
        /// seen for each FullSymbol. An earlier provider's definition therefore shadows a later
        /// one's. Providers that return null are skipped.
        /// </summary>
        public FieldInfoList GetCoreFields(string userId)
        {
            FieldInfoList fl = new FieldInfoList();

            // Holds the FullSymbols already added. It uses the default case-sensitive string
            // comparer, so "Last" and "last" would both be kept.
            var exists = new HashSet<string>();

            List<ILanralinDataProvider> providers = m_Providers;

            foreach (ILanralinDataProvider p in providers)
            {
                FieldInfoList r = p.GetAllFields(userId);
                if (r != null)
                {
                    for (int i = 0; i < r.Count; i++)
                    {
                        FieldInfo fli = r[i];
                        if (!exists.Contains(fli.FullSymbol))
                        {
                            exists.Add(fli.FullSymbol);
                            fl.Add(fli);
                        }
                    }
                }
            }

            return fl;
        }

        /// <summary>
        /// Runs over the deduplicated list from GetCoreFields and passes the user's "Search2"
        /// feature flag through to FieldInfoMisc.SearchField.
        /// </summary>
        public FieldInfo[] SearchField(string userId, string searchPattern, FieldSearchOptions fieldSearchOption)
        {
            FieldInfoList fields = GetCoreFields(userId);
            fields = FieldInfoMisc.SearchField(searchPattern, fieldSearchOption, fields, IsFeatureAvailable(userId, "Search2"));
            return fields.ToArray();
        }

        internal List<ILanralinDataProvider> DataProviders { get { return m_Providers; } }

        /// <summary>
        /// Collects the items of both the user chain and the dynamic chain from each provider that
        /// also implements ILanralinUserDataProvider, in provider order. Duplicates are not
        /// removed. A null or empty user id yields null rather than an empty list.
        /// </summary>
        public ItemInfoList GetAllUserItems(string userid)
        {
            if (string.IsNullOrEmpty(userid))
                return null;

            ItemInfoList itemInfoList = new ItemInfoList();
            var providers = m_Providers;


            foreach (var p in providers)
            {
                var userProvider = p as ILanralinUserDataProvider;
                if (userProvider != null)
                {
                    var chainNode = userProvider.GetUserChain(userid);
                    if (chainNode != null && chainNode.Content != null)
                    {
                        var myUserItems = new ItemInfoList(chainNode.Content);
                        if (myUserItems != null)
                            itemInfoList.AddRange(myUserItems);
                    }
                    chainNode = userProvider.GetDynamicChain(userid);
                    if (chainNode != null && chainNode.Content != null)
                    {
                        var myUserItems = new ItemInfoList(chainNode.Content);
                        if (myUserItems != null)
                            itemInfoList.AddRange(myUserItems);
                    }
                }
            }
            return itemInfoList;

        }

        public ItemInfoList GetAllItems()
        {
            return m_HierManager.GetAllItems();
        }

        //Main core search
        public ItemSearchInfo[] Search(string userId, string searchPattern, ItemSearchOptions itemSearchOptions, string typesToSearch = null, int maxNo = int.MaxValue)
        {
            // Hierarchy items are searched first and the user's own items second, so hierarchy
            // matches come first in the result and survive truncation by maxNo.
            ItemInfoList itemInfoList = m_HierManager.GetAllItems();
            ItemSearchList result = new ItemSearchList();

            var r = ItemSearchHelper.Instance.Search(userId, itemInfoList, searchPattern, itemSearchOptions, typesToSearch);
            if (r != null)
                result.AddRange(r);

            itemInfoList = GetAllUserItems(userId);
            if (itemInfoList != null)
            {
                r = ItemSearchHelper.Instance.Search(userId, itemInfoList, searchPattern, itemSearchOptions, typesToSearch);
                if (r != null)
                    result.AddRange(r);
            }

            // Example: with 8 hierarchy matches, 5 user matches and maxNo 10, the result holds all
            // 8 hierarchy matches followed by the first 2 user matches.
            if (result.Count > maxNo)
                return result.GetRange(0, maxNo).ToArray();
            else
                return result.ToArray();
        }

        /// <summary>
        /// Passes a null attrib, so DoGetData does not filter providers by attribute.
        /// </summary>
        public object GetData(string userId, string itemId, string fieldId, string contextId = null)
        {
            return GetData(userId, itemId, fieldId, contextId, null);
        }

        /// <summary>
        /// Parses the string ids into Item, Field and an optional Context. An empty item or field
        /// id returns CoreResult.InvalidParameters without reaching any provider, and an empty
        /// context id means no context.
        /// </summary>
        public object GetData(string userId, string itemId, string fieldId, string contextId, string attrib)
        {
            if (string.IsNullOrEmpty(itemId) || string.IsNullOrEmpty(fieldId))
                return CoreResult.InvalidParameters;

            Item item = new Item(itemId);
            Field field = new Field(fieldId);

            Context context = null;
            if (!string.IsNullOrEmpty(contextId))
                context = new Context(contextId);

            return GetData(userId, item, field, context, attrib);
        }

        /// <summary>
        /// Clears old entries under the lock before switching the status to Record, so each
        /// recording starts empty. GetDataWithStance appends entries only while the status is
        /// Record.
        /// </summary>
        public void StartGetDataRecording()
        {
            Logger.WriteInfo("Starting GetData Recording");

            lock (m_GetDataRecording)
            {
                m_GetDataRecording.Clear();
            }

            GetDataRecordStatus = RecordingStatus.Record;
        }

        /// <summary>
        /// Writes one comma-separated line per recorded call (user id, item symbol, field symbol,
        /// context symbol, start time) and then turns recording off. File.WriteAllText replaces any
        /// earlier file.
        /// </summary>
        public void StopGetDataRecording()
        {
            Logger.WriteInfo($"Stopped GetData Recording -- saving to file {m_GetDataRecording.Count} records");

            StringBuilder sb = new StringBuilder();
            lock (m_GetDataRecording)
            {
                foreach (var tuple in m_GetDataRecording)
                {
                    // A null context symbol is written as empty text. The DateTime uses its
                    // default string form, which LoadGetDataRecording reads back with
                    // DateTime.Parse.
                    sb.AppendFormat("{0},{1},{2},{3},{4}\n", tuple.Item1, tuple.Item2, tuple.Item3, tuple.Item4, tuple.Item5);
                }
            }
            File.WriteAllText(GetDataRecordingFileName, sb.ToString());

            Logger.WriteInfo("saved getdata recording in " + GetDataRecordingFileName + " -- recording stopped");

            GetDataRecordStatus = RecordingStatus.None;
        }

        /// <summary>
        /// Replaces the in-memory recording with the file's lines, splitting each on commas into
        /// the five tuple parts. A missing file, a short line or an unparsable date is logged and
        /// ends the load. The list is cleared before parsing, so a failure partway leaves only the
        /// lines read before it.
        /// </summary>
        public void LoadGetDataRecording()
        {
            Logger.WriteInfo("Loading getdata recording from " + GetDataRecordingFileName);

            try
            {

                var lines = File.ReadAllLines(GetDataRecordingFileName);

                lock (m_GetDataRecording)
                {
                    m_GetDataRecording.Clear();

                    foreach (var line in lines)
                    {
                        var parts = line.Split(',');
                        // An empty fourth column later makes GetData pass no context, matching a
                        // call that was recorded without one.
                        var tuple = Tuple.Create(parts[0], parts[1], parts[2], parts[3], DateTime.Parse(parts[4]));
                        m_GetDataRecording.Add(tuple);
                    }
                }

                Logger.WriteInfo("Loaded " + m_GetDataRecording.Count.ToString() + " getdata records from " + GetDataRecordingFileName);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e, "failed to load getdata recording");
            }
        }

        /// <summary>
        /// Replays every recorded call twice. The first pass uses the recorded field; the second
        /// uses "percentchange" for every call. Each pass logs its call rate. The first pass also
        /// logs the span between the first and last recorded start times, to compare with the
        /// original real time.
        /// </summary>
        public void PlaybackGetData(object id)
        {
            Logger.WriteInfo("Starting GetData Playback {0}", id);

            // Playback, not Record, keeps the replayed calls from being appended to the list this
            // loop is walking.
            GetDataRecordStatus = RecordingStatus.Playback;

            ExecutionStopwatch sw = new ExecutionStopwatch();
            sw.Start();

            for (int i = 0; i < m_GetDataRecording.Count; i++)
            {
                var tuple = m_GetDataRecording[i];

                // Results are discarded because only timing matters. The "playback" attrib makes
                // DoGetData ask only providers whose attribute contains that text, and it leaves
                // the provider cache unchanged.
                var rval = GetData(tuple.Item1, tuple.Item2, tuple.Item3, tuple.Item4, "playback");
            }

            sw.Stop();

            double per_sec = 0;
            var mils = sw.RealElapsed.TotalMilliseconds;
            // The rate is calls per elapsed second: 500 calls in 250 ms give 1000 / 250 * 500 =
            // 2000. A zero elapsed time leaves the rate at 0.
            if (mils > 0)
                per_sec = 1000 / mils * m_GetDataRecording.Count;

            TimeSpan ts = new TimeSpan();
            // With zero or one record the real-time span stays zero.
            if (m_GetDataRecording.Count > 1)
                ts = m_GetDataRecording.Last().Item5 - m_GetDataRecording.First().Item5;

            Logger.WriteInfo($"GetData playback {id}: {m_GetDataRecording.Count} calls in {sw.RealElapsed.TotalMilliseconds / 1000} ({sw.Elapsed.TotalMilliseconds / 1000}) ({ts.TotalMilliseconds / 1000} in realtime) = {per_sec} per second");


            sw.Reset();
            sw.Start();

            for (int i = 0; i < m_GetDataRecording.Count; i++)
            {
                var tuple = m_GetDataRecording[i];

                var rval = GetData(tuple.Item1, tuple.Item2, "percentchange", tuple.Item4, "playback");
            }

            sw.Stop();

            per_sec = 0;
            mils = sw.RealElapsed.TotalMilliseconds;
            if (mils > 0)
                per_sec = 1000 / mils * m_GetDataRecording.Count;

            Logger.WriteInfo($"GetData percentchange playback {id}: {m_GetDataRecording.Count} calls in {sw.RealElapsed.TotalMilliseconds / 1000} = {per_sec} per second");

            GetDataRecordStatus = RecordingStatus.None;
        }

        public object GetData(string userId, Item item, Field field, Context context = null)
        {
            return GetData(userId, item, field, context, null);
        }

        /// <summary>
        /// Only string results are post-processed. A string that compares equal to "::" is replaced
        /// by rx.Pre, and any other value passes through unchanged.
        /// </summary>
        public object GetData(string userId, Item item, Field field, Context context, string attrib)
        {
            var res = GetDataWithStance(userId, item, field, context, attrib);
            // ReSharper disable once PossibleUnintendedReferenceComparison
            if (!(res is string))
                return res;

            string s = (string)res;
            // ReSharper disable once PossibleUnintendedReferenceComparison
            if (s == (rx)"::")
                return rx.Pre;
            return res;
        }

        #region Stance

        /// <summary>
        /// Parses the ids the same way as the string GetData overload, but the result skips the
        /// "::" handling that GetData applies.
        /// </summary>
        public object GetDataWithStance(string userId, string itemId, string fieldId, string contextId)
        {
            if (string.IsNullOrEmpty(itemId) || string.IsNullOrEmpty(fieldId))
                return CoreResult.InvalidParameters;

            Item item = new Item(itemId);
            Field field = new Field(fieldId);

            Context context = null;
            if (!string.IsNullOrEmpty(contextId))
                context = new Context(contextId);

            return GetDataWithStance(userId, item, field, context);
        }

        internal object GetDataWithStance(string userId, Item item, Field field, Context context)
        {
            return GetDataWithStance(userId, item, field, context, null);
        }

        /// <summary>
        /// Shared entry point for all GetData paths. It returns NotAvailable unless the server
        /// status is AllOK, counts calls, optionally records and times them, and guards nested
        /// calls with m_RecursionStack. It then delegates to DoGetData and normalizes NaN, DB-null
        /// and no-item results.
        /// </summary>
        internal object GetDataWithStance(string userId, Item item, Field field, Context context, string attrib)
        {
            if (item == null || field == null)
                return CoreResult.InvalidParameters;

            if (m_NorvaNoStatus != LanralinCoreStatus.AllOK)
                return CoreResult.NotAvailable;

            // Nested calls are counted too. GetCoreInfo divides this counter by the seconds since
            // GetDataStatsTimeStart to report GetDataPerSec.
            GetDataCount++;

            // start stays DateTime.MinValue unless statistics or recording need a timestamp.
            DateTime start = DateTime.MinValue;
            if (m_WithFieldsStats || (GetDataRecordStatus == RecordingStatus.Record))
                start = DateTime.Now;

            if (m_WithFieldsStats)
            {
                // The rate counters restart on the first call more than 10 seconds after the
                // current window began, so the reported rates cover only the latest window.
                if ((start - GetDataStatsTimeStart).TotalSeconds > 10)
                {
                    GetDataCount = 0;
                    GetDataSearchProviderCount = 0;

                    GetDataStatsTimeStart = start;
                }
            }

            // After this line userId is never null, for recording and for providers.
            if (userId == null)
                userId = string.Empty; // ""

            var ctxsym = context == null ? null : context.Symbol;

            // Per-field statistics are cleared on the first call after m_ResetStats, and the next
            // reset is set 10 seconds after that call.
            if (m_WithFieldsStats && m_ResetStats < start)
            {
                m_FieldStats.Clear();
                m_ResetStats = start.AddSeconds(10);
            }

            ExecutionStopwatch esw = null;

            if (m_WithFieldsStats)
            {
                esw = new ExecutionStopwatch();
                esw.Start();
            }

            if (m_RecursionStack == null)
                m_RecursionStack = new List<RecursionKey>();

            // Depth guard. The check runs before the current pair is pushed, so the call arriving
            // with 31 entries already on the stack logs the outermost and current pairs and ends
            // the process with exit code -2.
            if (m_RecursionStack.Count > 30)
            {
                string itemid = m_RecursionStack[0].itemid;
                string fieldid = m_RecursionStack[0].fieldid;
                AceLogger.WriteError("NorvaNoServer recursion stack overflow ({0}:{1} current {2}:{3}), exiting", itemid, fieldid, item.FullSymbol, field.FullSymbol);
                Environment.Exit(-2);
            }

            // Only top-level calls are recorded. Nested calls are left out because replaying the
            // top-level call produces them again.
            if ((GetDataRecordStatus == RecordingStatus.Record) && m_RecursionStack.Count == 0)
            {
                lock (m_GetDataRecording)
                {
                    m_GetDataRecording.Add(Tuple.Create(userId, item.Symbol, field.FullSymbol, ctxsym, start));
                }
            }

            RecursionKey recursionKey = new RecursionKey();
            if (m_RecursionStack.Count > 0)
            {
                // A leading underscore carries into nested calls. If the enclosing field is "_x"
                // and this call asks for "last", the field becomes "_last", and DoGetData then
                // asks only providers with SupportParmLess.
                if (m_RecursionStack[m_RecursionStack.Count - 1].fieldid.StartsWith("_", StringComparison.Ordinal) &&
                    !field.FullSymbol.StartsWith("_", StringComparison.Ordinal))
                {
                    field = new Field("_" + field.FullSymbol);
                }
            }

            recursionKey.itemid = item.Symbol;
            recursionKey.fieldid = field.FullSymbol;
            // Repeat item/field pairs on the stack are rejected, so a cycle ends here before
            // reaching the depth limit above.
            if (m_RecursionStack.Exists(k => k.itemid == recursionKey.itemid && k.fieldid == recursionKey.fieldid))
            {
                AceLogger.WriteError("NorvaNoServer recursion detected for item {0} field {1}", recursionKey.itemid, recursionKey.fieldid);
                return CoreResult.CalcError;
            }

            // Pushed only after all early returns. Exceptions from DoGetData are caught below, so
            // the matching RemoveAt is reached after every push.
            m_RecursionStack.Add(recursionKey);

            object res;

            try
            {
                res = DoGetData(userId, item, field, context, attrib);
                // A NaN double becomes CoreResult.NaNError. When the NullIsEmpty setting is on, a
                // DBNullError becomes an empty string.
                if (res is double && double.IsNaN((double)res))
                    res = CoreResult.NaNError;
                if (res == CoreResult.DBNullError && Properties.Settings.Default.NullIsEmpty)
                    res = "";
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex, "exception in GetData!");
                // Any exception is logged and turned into InternalError rather than propagated,
                // which keeps the recursion stack balanced.
                res = CoreResult.InternalError;
            }


            m_RecursionStack.RemoveAt(m_RecursionStack.Count - 1);

            if (m_WithFieldsStats)
            {
                esw.Stop();

                UpdateFieldsStats(field, esw);
            }

            // Applied after the stack pop and statistics, so this method does not hand NoItemFound
            // to its callers.
            if (res == CoreResult.NoItemFound)
                res = string.Empty; // ""

            return res;
        }

        /// <summary>
        /// Updates the concurrent per-field tuple (call count, slowest real ms, net ms of that
        /// slowest call, total real ms) with an optimistic loop. It reads or inserts the current
        /// tuple, builds the next one, and swaps it in with TryUpdate only if no other thread
        /// replaced it in between. The twelfth attempt throws instead of retrying.
        /// </summary>
        private void UpdateFieldsStats(Field field, ExecutionStopwatch esw)
        {
            int loopcnt = 0;
            while (true)
            {
                if (loopcnt++ > 10)
                    throw new Exception("GetData - Cant update stats!");

                Tuple<int, int, int, int> t = new Tuple<int, int, int, int>(0, 0, 0, 0);

                t = m_FieldStats.GetOrAdd(field.FullSymbol, t);

                // Example: a previous tuple of (4, 30, 25, 90) and a call taking 50 ms real and 40
                // ms net give (5, 50, 40, 140). A 10 ms call would give (5, 30, 25, 100).
                int cnt = t.Item1 + 1; int ms = t.Item2; int netms = t.Item3; int sum = t.Item4;

                if (esw.RealElapsed.TotalMilliseconds > ms)
                {
                    ms = (int)esw.RealElapsed.TotalMilliseconds;
                    netms = (int)esw.Elapsed.TotalMilliseconds;
                }

                sum += (int)esw.RealElapsed.TotalMilliseconds;

                Tuple<int, int, int, int> ntuple = new Tuple<int, int, int, int>(cnt, ms, netms, sum);

                if (m_FieldStats.TryUpdate(field.FullSymbol, ntuple, t))
                    break;
            }
        }

        /// <summary>
        /// Resolves a single value. An item symbol that is itself a core error code yields NotFound
        /// at once, the symbol is mapped through Isin2Symbol, and "lasttrade" is treated as "last".
        /// Parameter fields go to the parameter manager; all other fields use the provider cache or
        /// a provider search.
        /// </summary>
        private object DoGetData(string userId, Item item, Field field, Context context, string attrib)
        {
            object res = CoreResult.NotFound;

            if (CoreResult.IsCoreError(item.Symbol))
                return res;

            // The item is rebuilt only when the mapping changed the symbol, so the cache key and
            // providers below see the mapped symbol.
            string new_symbol = Isin2Symbol(item.Symbol);
            if (new_symbol != item.Symbol)
                item = new Item(new_symbol);

            if (field.FullSymbol == "lasttrade")
                field = new Field("last");

            // Check if we are a field parameter
            if (field.NameSpace == "param")
            {
                string symbol = field.Symbol;
                ParamsList filters = new ParamsList();
                filters.Add(symbol);
                // The field's own symbol serves as both the single filter and the parameter name.
                // A parameter that is not found is reported as NotAvailable.
                if (!m_ParamManager.TryGetParameterValue(userId, item, filters, symbol, out res))
                    res = CoreResult.NotAvailable;
                return res;
            }

            ILanralinDataProvider prov = null;
            // The key combines the item symbol and the full field symbol, taken after the rewrites
            // above.
            ProviderTuple pt = new ProviderTuple(item.Symbol, field.FullSymbol);
            // A cache hit skips the search. A cached null means an earlier search found no
            // provider, so NotFound is returned without asking any provider.
            if (m_ProvidersCache.TryGetValue(pt, out prov))
            {
                if (prov != null)
                    res = prov.GetData(userId, item, field, context);

                return res;
            }

            // Counts cache misses. GetCoreInfo reports this count per second as GetDataLoopPerSec.
            GetDataSearchProviderCount++;
            var providers = m_Providers;

            foreach (ILanralinDataProvider p in providers)
            {
                // With an attrib set, only providers whose attribute text contains it are asked.
                // For example, attrib "playback" skips any provider with no attribute.
                if (!string.IsNullOrEmpty(attrib))
                {
                    string a = p.GetAttribute();
                    if (string.IsNullOrEmpty(a) || !a.Contains(attrib))
                        continue;
                }

                if (field.FullSymbol.StartsWith("_", StringComparison.Ordinal) && !p.SupportParmLess)
                    continue;

                if (!string.IsNullOrEmpty(field.DataProvider) && !IsProvider(field, p))
                    continue;

                object data = p.GetData(userId, item, field, context);
                // Any answer other than NotFound or NoItemFound ends the search, and that provider
                // becomes the cached one.
                if (data != CoreResult.NotFound && data != CoreResult.NoItemFound)
                {
                    res = data;
                    prov = p;
                    break;
                }

                // Without a hit, res follows the latest answer, but once NoItemFound has been seen
                // it stays NoItemFound. Example: answers of NotFound, NoItemFound, NotFound leave
                // res as NoItemFound and prov as the second provider, which is then cached.
                if (res != CoreResult.NoItemFound)
                    res = data;

                if (data == CoreResult.NoItemFound) //so we can continue up
                    prov = p;
            }

            // The cache key does not include user or context, so whichever provider answers first
            // for an item and field is reused for every later caller; attrib-filtered searches are
            // not cached.
            if (string.IsNullOrEmpty(attrib))
                m_ProvidersCache[pt] = prov;

            return res;
        }

        /// <summary>
        /// Summarizes m_FieldStats when the FieldsStats setting is on. It reports the field with
        /// the largest slowest-call time, the most-called field, and the field with the highest
        /// total-to-slowest ratio, labelled Slowest Average; a field with 300 ms total and a 100 ms
        /// slowest call scores 3.0. Ties keep the field enumerated first. If a key disappears
        /// between enumeration and lookup, an empty string is returned.
        /// </summary>
        internal string GetFieldsStats()
        {
            if (!Properties.Settings.Default.FieldsStats)
                return string.Empty;

            int max_ms = 0;
            int max_netms = 0;
            string max_field = string.Empty;

            int max_cnt = 0;
            string max_cnt_field = string.Empty;

            double mtp = 0;
            string mtp_field = string.Empty;

            foreach (string s in m_FieldStats.Keys)
            {
                Tuple<int, int, int, int> t;
                if (!m_FieldStats.TryGetValue(s, out t))
                    return string.Empty;

                if (t.Item2 > max_ms)
                {
                    max_ms = t.Item2;
                    max_netms = t.Item3;
                    max_field = s;
                }

                if (t.Item1 > max_cnt)
                {
                    max_cnt = t.Item1;
                    max_cnt_field = s;
                }

                double mt = 0;
                if (t.Item2 > 0) mt = (1.0 * t.Item4) / t.Item2;
                if (mt > mtp)
                {
                    mtp = mt;
                    mtp_field = s;
                }
            }

            return $"Slowest Ever: {max_field}={max_ms} ({max_netms})       Max Called: {max_cnt_field}={max_cnt}       Slowest Average: {mtp_field}={mtp:N}";
        }

        internal string GetUDFStats()
        {
            if (!Core.Properties.Settings.Default.FieldsStats)
                return string.Empty;

            return SpreadSheet.UDFCalcManager.GetStats();
        }

        internal void ClearUDFStats()
        {
            SpreadSheet.UDFCalcManager.ClearStats();
        }

        #endregion

        #region DB Update

        /// <summary>
        /// Parses the ids the same way as GetData and hands the write to m_StroageProvider. An
        /// empty item or field id returns the InvalidParameters value as text.
        /// </summary>
        internal string UpdateData(string userId, string itemId, string fieldId, string contextId, string value)
        {
            if (string.IsNullOrEmpty(itemId) || string.IsNullOrEmpty(fieldId))
                return CoreResult.InvalidParameters.ToString();

            Item item = new Item(itemId);
            Field field = new Field(fieldId);

            Context context = null;
            if (!string.IsNullOrEmpty(contextId))
                context = new Context(contextId);

            return m_StroageProvider.UpdateData(userId, item, field, context, value);
        }

        #endregion

        #region Provider Management

        /// <summary>
        /// Unlike GetCoreFields, this concatenates every provider's fields without removing
        /// duplicates, so a FullSymbol supplied by two providers appears twice.
        /// </summary>
        public string[] GetAllFields(string userId)
        {
            FieldInfoList fli = new FieldInfoList();

            foreach (ILanralinDataProvider p in m_Providers)
            {
                FieldInfoList r = p.GetAllFields(userId);
                if (r != null)
                {
                    fli.AddRange(r);
                }
            }

            string[] str = new string[fli.Count];
            int i = 0;
            foreach (FieldInfo fi in fli)
                str[i++] = fi.FullSymbol;

            return str;
        }

        #region Item URL

        /// <summary>
        /// Loads only on the first call; later calls return at once because the dictionary is
        /// already set. Each file becomes one ItemUrlFormat keyed by its lower-cased Symbol, a
        /// later file with the same symbol replaces an earlier one, and a file that fails to load
        /// is logged and skipped.
        /// </summary>
        private void LoadItemUrlFormats()
        {
            if (m_ItemUrlFormats != null)
                return;

            m_ItemUrlFormats = new Dictionary<string, ItemUrlFormat>();

            List<FileInfo> files = AceFile.Instance.GetUserFiles(null, "ItemUrlFormats");

            for (int i = 0; i < files.Count; i++)
            {
                string file = files[i].FullName;

                try
                {
                    ItemUrlFormat iuf = new ItemUrlFormat(file);
                    m_ItemUrlFormats[iuf.Symbol.ToLower()] = iuf;
                }
                catch (Exception ex)
                {
                    AceLogger.WriteException(ex);
                }
            }
        }


        /// <summary>
        /// srvkind is lower-cased to match the keys built by LoadItemUrlFormats. An unknown kind
        /// returns an empty string.
        /// </summary>
        public string GetItemUrl(string userId, string itemid, string srvkind, string context)
        {
            srvkind = srvkind.ToLower();
            string url = string.Empty;

            LoadItemUrlFormats();

            ItemUrlFormat iuf;
            if (!m_ItemUrlFormats.TryGetValue(srvkind, out iuf))
                return string.Empty;

            url = iuf.GetUrl(userId, itemid);
            return url;
        }

        #endregion

        #endregion

        #region Core, GUI helpers

        /// <summary>
        /// Builds a CoreInfo element containing server attributes, proxy URLs when the server is a
        /// dealer proxy, GetData rates when statistics are on, one element per service, and the
        /// status elements of the hierarchy, cluster, providers and other managers. The optional
        /// status parts that come back null are left out.
        /// </summary>
        public XmlDocument GetCoreInfo(string userId)
        {
            XmlDocument doc = new XmlDocument();
            var coreel = doc.CreateElement("CoreInfo");
            coreel.SetAttribute("Version", GetVersion().ToString());
            coreel.SetAttribute("StartedAt", m_StartedTime.ToString("dd-MM-yy HH:mm:ss"));
            coreel.SetAttribute("HubMode", m_HubMode.ToString());
            coreel.SetAttribute("CoreHub", IsCoreHub ? "True" : "False");
            coreel.SetAttribute("IsProxy", IsDealerProxy ? "True" : "False");

            if (m_SnapshotFileLoaded != null)
                coreel.SetAttribute("Snapshot", m_SnapshotFileLoaded);

            if (IsDealerProxy)
            {
                var el  = doc.CreateElement("ProxyServices");
                var el1 = doc.CreateElement("ProxySrv");
                el1.SetAttribute("name", "HubDealerProxy");
                el1.SetAttribute("URL", HubDealerProxy.Instance.ProxyUrl);
                el.AppendChild(el1);

                var el2 = doc.CreateElement("ProxySrv");
                el2.SetAttribute("name", "HubRssProxy");
                el2.SetAttribute("URL", HubRssProxy.Instance.ProxyUrl);
                el.AppendChild(el2);

                coreel.AppendChild(el);
            }

            if (m_WithFieldsStats)
            {
                int gdc = 0; int gdsc = 0;

                // The rates divide the counters by the seconds since GetDataStatsTimeStart; 1500
                // calls over 5 seconds gives 300. Below 0.01 seconds both rates stay 0.
                double rn = (DateTime.Now - GetDataStatsTimeStart).TotalMilliseconds / 1000;

                if (rn > 0.01)
                {
                    gdc = (int)Math.Round(GetDataCount / rn);
                    gdsc = (int)Math.Round(GetDataSearchProviderCount / rn);
                }

                coreel.SetAttribute("GetDataPerSec", gdc.ToString());
                coreel.SetAttribute("GetDataLoopPerSec", gdsc.ToString());
            }

            string srv_url = Program.HttpServerAddress;
            var servicesel = doc.CreateElement("Services");
            foreach (Wcf.WcfServiceInfo wi in m_Services.Values)
            {
                string name = wi.Name;
                name -= (rx)"^Lanralin/Core/" / ""; //removing Lanralin/Core

                // The trimmed service name becomes an XML element name, so it must be a valid
                // element name or CreateElement throws.
                var sel = doc.CreateElement(name);
                sel.SetAttribute("Name", wi.Name);

                string url = "none";
                if (wi.Tcp != null && wi.Tcp.Url != null)
                    url = wi.Tcp.Url.ToString();
                sel.SetAttribute("Tcp", url);

                // When the server-wide HTTP address is set, it is reported for every service in
                // place of that service's own HTTP URL.
                url = "none";
                if (!string.IsNullOrEmpty(srv_url))
                    url = srv_url;
                else if (wi.Http != null && wi.Http.Url != null)
                    url = wi.Http.Url.ToString();
                sel.SetAttribute("Http", url);

                if (wi.Total != 0)
                    sel.SetAttribute("Count", wi.Total.ToString());

                servicesel.AppendChild(sel);

            }

            coreel.AppendChild(servicesel);
            var ihm = m_HierManager.GetStatus(userId, doc);
            coreel.AppendChild(ihm);
            var cls = ClusterManager.Instance.GetStatus(userId, doc);
            coreel.AppendChild(cls);

            var il = doc.CreateElement("Providers");
            foreach (ILanralinDataProvider p in m_Providers)
            {
                var sel = p.GetStatus(userId, doc);
                if (sel != null)
                    il.AppendChild(sel);
            }
            coreel.AppendChild(il);

            var sss = SpreadService.Instance.GetStatus(doc);
            if (sss != null)
                coreel.AppendChild(sss);


            var hdm = HistoricalDataManager.Instance.GetStatus(doc);
            if (hdm != null)
                coreel.AppendChild(hdm);

            var dtools = LanralinDayUpdater.GetStatus(doc);
            if (dtools != null)
                coreel.AppendChild(dtools);

            var mtools = LanralinMainUpdater.GetStatus(doc);
            if (mtools != null)
                coreel.AppendChild(mtools);

            var pls = ParamManager.GetParamsStatus(userId, doc);
            if (pls != null)
                coreel.AppendChild(pls);

            var fcl = FieldChainsManager.Instance.GetStatus(userId, doc);
            if (fcl != null)
                coreel.AppendChild(fcl);

            var ceel = m_CoreConfig.GetXmlElement(doc);
            coreel.AppendChild(ceel);

            if (m_ClientFilesWatcher != null)
            {
                var cfw = m_ClientFilesWatcher.GetStatus(userId, doc);
                if (cfw != null)
                    coreel.AppendChild(cfw);

            }

            var cu = CoreUpgradeManager.Instance.GetStatus(userId, doc);
            if (cu != null)
                coreel.AppendChild(cu);

            var sm = this.SecurityManager.GetStatus(userId, doc);
            if (sm != null)
                coreel.AppendChild(sm);

            // The hub flags are tested separately, so a mode with both the CoreHub and ClientHub
            // bits set reports both kinds of hub status.
            if ((HubMode & HubModeEnum.CoreHub) != 0)
            {
                var hubc = HubCoreManager.Instance.GetStatus(doc);
                if (hubc != null)
                    coreel.AppendChild(hubc);

                var el = m_HttpHubServer?.GetStatus(doc);
                if (el != null)
                    coreel.AppendChild(el);
            }

            if ((HubMode & HubModeEnum.ClientHub) != 0)
            {
                var hubc = HubClientManager2.Instance.GetStatus(doc);
                if (hubc != null)
                    coreel.AppendChild(hubc);
            }


            var perms = GetPermissionsStatus(userId, doc);
            if (perms != null)
                coreel.AppendChild(perms);


            doc.AppendChild(coreel);
            return doc;
        }


        private XmlElement GetPermissionsStatus(string userId, XmlDocument doc)
        {
            var el = doc.CreateElement("perms");
            el.SetAttribute("LastChanged", m_LastPermissionsUpdate.ToString("dd-MM-yy HH:mm:ss"));
            return el;
        }

        public List<SessionUser> GetSessions()
        {
            return new List<SessionUser>();
        }


        #endregion

        #region Chains

        public ChainNode GetCoreChain(string userId, string chainId)
        {
            return m_HierManager.GetChain(userId, chainId);
        }

        public ChainNode GetCoreChain(string chainId)
        {
            return GetCoreChain(string.Empty, chainId);
        }

        /// <summary>
        /// Returns the user chain of the first provider that implements ILanralinUserDataProvider
        /// and whose name equals provider_name, ignoring case. Empty arguments or no match give
        /// null.
        /// </summary>
        public ChainNode GetUserChain(string provider_name, string userid)
        {
            if (string.IsNullOrEmpty(provider_name) || string.IsNullOrEmpty(userid))
                return null;

            foreach (var p in m_Providers)
            {
                if ((p is ILanralinUserDataProvider) && (string.Compare(p.GetName(), provider_name, true) == 0))
                    return (p as ILanralinUserDataProvider).GetUserChain(userid);
            }
            return null;

        }

        /// <summary>
        /// Uses the same provider lookup as GetUserChain but returns the dynamic chain.
        /// </summary>
        public ChainNode GetDynamicChain(string provider_name, string userid)
        {
            if (string.IsNullOrEmpty(provider_name) || string.IsNullOrEmpty(userid))
                return null;

            foreach (var p in m_Providers)
            {
                if ((p is ILanralinUserDataProvider) && (string.Compare(p.GetName(), provider_name, true) == 0))
                    return (p as ILanralinUserDataProvider).GetDynamicChain(userid);
            }
            return null;

        }

        /// <summary>
        /// The type is matched case-insensitively. "funds" and "tase_indexes" are built by the
        /// database provider with the shared used set, and any other type is logged and yields
        /// null.
        /// </summary>
        internal XmlElement GetAutoHier(string type, XmlDocument doc, XmlElement currEl, HashSet<string> used)
        {
            switch (type.ToLower())
            {
                case "funds":
                    return ((LanralinDbProvider)m_LanralinDbProvider).GetHierMainFundElement(doc, used);
                case "tase_indexes":
                    return ((LanralinDbProvider)m_LanralinDbProvider).GetHierMainTaseIndexesElement(doc, currEl, used);
                default:
                    AceLogger.WriteError("GetAutoHier: unknown type {0}", type);
                    break;
            }
            return null;
        }


        #endregion

        #region Helpers...
        /// <summary>
        /// Remembers each lookup in m_ProviderNames, misses included. A name with no provider is
        /// stored as null, so later calls return null without scanning the list again.
        /// </summary>
        public ILanralinDataProvider GetProviderByName(string provider_name)
        {

            ILanralinDataProvider p = null;
            if (m_ProviderNames.TryGetValue(provider_name, out p))
                return p;

            p = FindProviderByName(provider_name);
            m_ProviderNames[provider_name] = p;
            return p;

        }

        /// <summary>
        /// Returns the first provider in list order whose name matches, ignoring case, or null.
        /// </summary>
        private ILanralinDataProvider FindProviderByName(string provider_name)
        {
            foreach (var p in m_Providers)
            {
                if (string.Compare(p.GetName(), provider_name, true) == 0)
                    return p;
            }

            return null;
        }

        #endregion

    }
}

/*
 * Serves the real-time web operations by checking the session of each call and handing the work to
 * the core server or the cluster manager under the session's user id. Most operations go through
 * Session, which sets cross-domain headers, bumps the global call counter and, when the sid
 * resolves to a token, adds a per-user statistic; GetHelp and ProviderCommand take no sid and
 * count only globally. A failure comes back in whatever shape the operation returns: error text in
 * a string, an Error member, an error element, null, -1 or false. One shared instance handles
 * concurrent calls, and GetCounters and ResetCounters read and clear its counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Xml.Linq;
using Lanralin.Collections;
using LorroRix;

namespace Lanralin.Core
{
    /// <summary>
    /// The real-time service (IRTService): data, chains, fields, clusters, searches, parameters,
    /// accounts and simulations, each answered by the core's providers through NorvaNoServer for
    /// the user of the session. A call whose session is not valid gets the session error back (in
    /// the Error member of a response, as the string result, or a null/empty result).
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, MaxItemsInObjectGraph = 1048576)]
    [ErrorHandlerBehavior(typeof(ServiceErrorHandler))]
    public class RTService : IRTService, IHaveCounters
    {
        public const string Name = "Lanralin/Core/LanralinRT";
        /// <summary>
        /// The single instance given to the host. With InstanceContextMode.Single and
        /// ConcurrencyMode.Multiple, every call runs on this object at the same time as others, so
        /// its counters are shared across threads.
        /// </summary>
        public static readonly RTService Instance = new RTService();

        /// <summary>
        /// One member per counted operation. Members must keep their default values 0..n-1 with no
        /// aliases, because m_Cnt and m_CntNames are indexed by (int)c and Enum.GetNames orders
        /// names by value. Name i matches counter i only while the values run in sequence. To add
        /// an operation, add a member here and pass it to Session or IncrementCounter.
        /// </summary>
        enum Cnt
        {
            GetData, UpdateData, GetManyFields, GetChain, GetAllFields, GetAllAccounts, GetAccountName, GetClusterId,
            GetClusterJson, GetClusterIdFromJson, GetClusterUpdatesAll, GetClusterUpdatesRows, GetClusterUpdates,
            GetClusterValues, GetClusterRowsCount, IsClusterFilterDone, GetMultiClusterId, GetMultiClustersUpdates,
            GetFieldInfo, GetFieldChain, GetClusterColumns, GetItemInfo, GetMultiItemInfo, GetMultiFieldInfo,
            SearchItemEx, SearchItem, SearchField, GetUserMetadata, SetUserMetadata, GetHelp, GetBondCalcData,
            GetIntegrateFlow, GetItemSimulationTrades, AddSimulation, DeleteSimulation, DeleteSimulationsForItem,
            DeleteAllAccountSimulations, GetParams, SetParams, GetParamValue, SetParamValue, GetInflationSets,
            InflationSetCmd, ProviderCommand, GetRelatedItems, FindItemInClusters, GetItemChains
        }

        /// <summary>
        /// One slot per Cnt value, so a GetData call (value 0) counts in m_Cnt[0]. Only
        /// ResetCounters writes the slots other than through Interlocked.Increment.
        /// </summary>
        private int[] m_Cnt = new int[Enum.GetValues(typeof(Cnt)).Length];
        /// <summary>
        /// The names are cached once so that neither Session nor GetCounters calls Enum.GetNames
        /// per request. m_CntNames[(int)Cnt.GetHelp] is "GetHelp".
        /// </summary>
        private string[] m_CntNames = Enum.GetNames(typeof(Cnt));

        /// <summary>
        /// The constructor's out argument replaces the object set by this initializer. GetHelp
        /// reads only the UriTemplate of each collected attribute.
        /// </summary>
        internal DSi<WebGetAttribute> m_GetAttributes = new DSi<WebGetAttribute>();

        private RTService()
        {
            // This must run before any call reaches GetHelp, whose answer comes only from the
            // attributes collected here.
            NorvaNoServer.CollectWebAttributes(typeof(IRTService), out m_GetAttributes);
            ResetCounters();
        }

        /// <summary>
        /// This reads NorvaNoServer.Instance on every access rather than caching it, so each call
        /// goes to whatever instance is current at that moment.
        /// </summary>
        private static NorvaNoServer Core { get { return NorvaNoServer.Instance; } }

        /// <summary>
        /// Counts the call, then gives the session's token, or null with the error to return.
        /// </summary>
        private Token Session(string sid, Cnt c, out string err)
        {
            // The cross-domain headers are set before validation, so a rejected call's error is
            // sent with them too.
            HttpSecurity.AllowCrossDomain();
            // The call is counted before the session check. The global counters therefore include
            // calls that then fail, while the per-user stats below count only accepted calls.
            IncrementCounter(c);
            Token token = Core.SecurityManager.GetSecuredToken(sid, out err);
            // A token that comes with a non-empty error also counts as a failure, so a non-null
            // result from Session always means no error.
            if (token == null || !string.IsNullOrEmpty(err))
            {
                // This falls back to InvalidParameters so that err is set whenever null is
                // returned.
                if (string.IsNullOrEmpty(err))
                    err = CoreResult.InvalidParameters.ToString();
                return null;
            }
            // The per-user statistic uses the same name as the global counter, for example
            // "GetData".
            Core.SecurityManager.AddUserCounterStats(token.Id, m_CntNames[(int)c], 1);
            return token;
        }

        public string GetData(string sid, string seccode, string field, string context)
        {
            string err;
            Token token = Session(sid, Cnt.GetData, out err);
            if (token == null)
                return err;
            // CoreResult.ToString turns the core's result into the reply string. A rejected
            // session returns its error text in the same string, so a caller cannot tell the two
            // apart by type.
            return CoreResult.ToString(Core.GetData(token.Id, seccode, field, context));
        }

        public string UpdateData(string sid, string seccode, string field, string context, string value)
        {
            string err;
            Token token = Session(sid, Cnt.UpdateData, out err);
            if (token == null)
                return err;
            // The core's string is returned unchanged, unlike GetData, which goes through
            // CoreResult.ToString.
            return Core.UpdateData(token.Id, seccode, field, context, value);
        }

        public ArrayResponse GetManyFields(string sid, string seccode, string fieldlist, string context)
        {
            string err;
            Token token = Session(sid, Cnt.GetManyFields, out err);
            // A failure travels in the Error member of the response rather than as an exception.
            if (token == null)
                return new ArrayResponse { Error = err };
            return Core.GetManyFields(token.Id, seccode, fieldlist, context);
        }

        public ChainNode GetChain(string sid, string chainId)
        {
            string err;
            Token token = Session(sid, Cnt.GetChain, out err);
            // The error text is dropped here: a rejected session gives the caller null with no
            // reason.
            return token == null ? null : Core.GetCoreChain(token.Id, chainId);
        }

        public string[] GetAllFields(string sid)
        {
            string err;
            Token token = Session(sid, Cnt.GetAllFields, out err);
            return token == null ? null : Core.GetAllFields(token.Id);
        }

        /// <summary>
        /// &lt;Accounts&gt; with one &lt;Account Id Name/&gt; per account of the user.
        /// </summary>
        public XElement GetAllAccounts(string sid)
        {
            string err;
            Token token = Session(sid, Cnt.GetAllAccounts, out err);
            // This element is lower-case "error", unlike the "Error" element of GetUserMetadata,
            // so a client that parses both must check each name.
            if (token == null)
                return new XElement("error", err);
            var root = new XElement("Accounts");
            var accounts = Core.GetAllAccounts(token.Id);
            // A null account list gives an empty Accounts element.
            if (accounts != null)
            {
                foreach (IAceAccount account in accounts)
                    root.Add(new XElement("Account", new XAttribute("Id", account.Id ?? ""), new XAttribute("Name", account.Name ?? "")));
            }
            return root;
        }

        public string GetAccountName(string sid, string context)
        {
            string err;
            Token token = Session(sid, Cnt.GetAccountName, out err);
            if (token == null)
                return err;
            return Core.GetAccountName(token.Id, context);
        }

        public string GetClusterId(string sid, string cluster)
        {
            string err;
            Token token = Session(sid, Cnt.GetClusterId, out err);
            if (token == null)
                return err;
            // This gives the cluster id string from the core, or the session error in the same
            // string.
            return Core.GetCluster(token.Id, cluster);
        }

        public GetClusterJsonResponse GetClusterJson(string sid, string clusterId)
        {
            string err;
            Token token = Session(sid, Cnt.GetClusterJson, out err);
            if (token == null)
                return new GetClusterJsonResponse { Error = err };
            // The cluster is found by its id alone, and token.Id is not passed, so the session
            // only decides whether the call goes ahead.
            Cluster cluster = Core.GetClusterFromIdAndTouch(clusterId);
            if (cluster == null)
                return new GetClusterJsonResponse { Error = CoreResult.NotFound.ToString() };
            // The cluster's Query is sent alongside its ClusterJson view.
            return new GetClusterJsonResponse { ClusterJson = new ClusterJson(cluster), Query = cluster.Query };
        }

        public GetClusterIdFromJsonResponse GetClusterIdFromJson(string sid, ClusterJson clusterJson)
        {
            string err;
            Token token = Session(sid, Cnt.GetClusterIdFromJson, out err);
            if (token == null)
                return new GetClusterIdFromJsonResponse { Error = err };
            // This check comes after the session check, so a bad session is reported first.
            if (clusterJson == null)
                return new GetClusterIdFromJsonResponse { Error = CoreResult.InvalidParameters.ToString() };
            return new GetClusterIdFromJsonResponse { ClusterId = ClusterManager.Instance.GetCluserFromClusterJson(token.Id, clusterJson) };
        }

        public CellArrayResponse GetClusterUpdatesAll(string sid, string clusterId)
        {
            string err;
            Token token = Session(sid, Cnt.GetClusterUpdatesAll, out err);
            if (token == null)
                return new CellArrayResponse { Error = err };
            // Unlike the two methods below, this goes through the core and takes no row or column
            // range.
            return Core.GetClusterUpdates(clusterId);
        }

        public CellArrayResponse GetClusterUpdatesRows(string sid, string clusterId, int rowStart, int rowEnd)
        {
            string err;
            Token token = Session(sid, Cnt.GetClusterUpdatesRows, out err);
            if (token == null)
                return new CellArrayResponse { Error = err };
            // This takes a row range only; GetClusterUpdates below also takes a column range.
            // Every GetUpdates call in this class passes -1 in the same position.
            return ClusterManager.Instance.GetUpdates(clusterId, -1, rowStart, rowEnd);
        }

        public CellArrayResponse GetClusterUpdates(string sid, string clusterId, int rowStart, int rowEnd, int colStart, int colEnd)
        {
            string err;
            Token token = Session(sid, Cnt.GetClusterUpdates, out err);
            if (token == null)
                return new CellArrayResponse { Error = err };
            return ClusterManager.Instance.GetUpdates(clusterId, -1, rowStart, rowEnd, colStart, colEnd);
        }

        public CellArrayResponse GetClusterValues(string sid, string cluster)
        {
            string err;
            Token token = Session(sid, Cnt.GetClusterValues, out err);
            if (token == null)
                return new CellArrayResponse { Error = err };
            return Core.GetClusterValues(token.Id, cluster);
        }

        public int GetClusterRowsCount(string sid, string cluster)
        {
            string err;
            Token token = Session(sid, Cnt.GetClusterRowsCount, out err);
            // The int result has no room for error text, so a rejected session gives -1.
            return token == null ? -1 : ClusterManager.Instance.GetClusterRowsCount(token.Id, cluster);
        }

        public bool IsClusterFilterDone(string sid, string clusterId)
        {
            string err;
            Token token = Session(sid, Cnt.IsClusterFilterDone, out err);
            if (token == null)
                return false;
            Cluster cluster = Core.GetClusterFromIdAndTouch(clusterId);
            // A result of false covers three cases alike: a rejected session, an unknown cluster,
            // and a cluster whose Done is false.
            return cluster != null && cluster.Done;
        }

        public string[] GetMultiClusterId(string sid, MultiClusterIdRequest request)
        {
            string err;
            Token token = Session(sid, Cnt.GetMultiClusterId, out err);
            // A rejected session or any missing part of the request gives null with no error text.
            if (token == null || request == null || request.Clusters == null)
                return null;
            // One id comes back per entry of request.Clusters, in the same order: ["a","b"] gives
            // [GetCluster(a), GetCluster(b)].
            return request.Clusters.Select(c => Core.GetCluster(token.Id, c)).ToArray();
        }

        public MultiClusterResponse GetMultiClustersUpdates(string sid, MultiClusterRequest request)
        {
            string err;
            Token token = Session(sid, Cnt.GetMultiClustersUpdates, out err);
            if (token == null)
                return new MultiClusterResponse { Error = err };
            if (request == null || request.Requests == null)
                return new MultiClusterResponse { Error = CoreResult.InvalidParameters.ToString() };
            var responses = new List<ClusterResponse>();
            // Each request is answered separately and in order. ClusterId is echoed so the client
            // can match each response to its request.
            foreach (ClusterRequest r in request.Requests)
            {
                responses.Add(new ClusterResponse
                {
                    ClusterId = r.ClusterId,
                    Response = ClusterManager.Instance.GetUpdates(r.ClusterId, -1, r.RowStart, r.RowEnd, r.ColumnStart, r.ColumnEnd)
                });
            }
            return new MultiClusterResponse { Response = responses.ToArray() };
        }

        public FieldInfo GetFieldInfo(string sid, string field)
        {
            string err;
            Token token = Session(sid, Cnt.GetFieldInfo, out err);
            // An empty field name gives null before the core is asked.
            if (token == null || string.IsNullOrEmpty(field))
                return null;
            // GetFieldInfo and GetItemInfo take the name first and the user id second, unlike most
            // core calls here, which take token.Id first.
            return Core.GetFieldInfo(field, token.Id);
        }

        public FieldChain GetFieldChain(string sid, string symbol)
        {
            string err;
            Token token = Session(sid, Cnt.GetFieldChain, out err);
            return token == null ? null : Core.GetFieldChain(token.Id, symbol);
        }

        public FieldInfo[] GetClusterColumns(string sid, string clusterId)
        {
            string err;
            Token token = Session(sid, Cnt.GetClusterColumns, out err);
            if (token == null)
                return null;
            Cluster cluster = Core.GetClusterFromIdAndTouch(clusterId);
            // ToArray gives the caller its own array rather than the cluster's column collection.
            return cluster == null ? null : cluster.Columns.ToArray();
        }

        public ItemInfo GetItemInfo(string sid, string symbol)
        {
            string err;
            Token token = Session(sid, Cnt.GetItemInfo, out err);
            return token == null ? null : Core.GetItemInfo(symbol, token.Id);
        }

        public ItemInfo[] GetMultiItemInfo(string sid, MultiSymbolRequest symbols)
        {
            string err;
            Token token = Session(sid, Cnt.GetMultiItemInfo, out err);
            if (token == null || symbols == null || symbols.Symbols == null)
                return null;
            // One entry comes back per symbol, in request order. Whatever GetItemInfo returns for
            // a symbol stays at that symbol's index.
            return symbols.Symbols.Select(s => Core.GetItemInfo(s, token.Id)).ToArray();
        }

        public FieldInfo[] GetMultiFieldInfo(string sid, MultiSymbolRequest symbols)
        {
            string err;
            Token token = Session(sid, Cnt.GetMultiFieldInfo, out err);
            if (token == null || symbols == null || symbols.Symbols == null)
                return null;
            return symbols.Symbols.Select(s => Core.GetFieldInfo(s, token.Id)).ToArray();
        }

        public ItemSearchInfo[] SearchItemEx(string sid, string searchPattern, ItemSearchOptions itemSearchOptions, string typesToSearch, int maxNo)
        {
            string err;
            Token token = Session(sid, Cnt.SearchItemEx, out err);
            // An empty pattern is refused here, before the core search runs.
            if (token == null || string.IsNullOrEmpty(searchPattern))
                return null;
            return Core.Search(token.Id, searchPattern, itemSearchOptions, typesToSearch, maxNo);
        }

        /// <summary>
        /// Items (not chains) whose symbol or name matches the pattern.
        /// </summary>
        public ItemSearchInfo[] SearchItem(string sid, string searchPattern, int maxNo)
        {
            string err;
            Token token = Session(sid, Cnt.SearchItem, out err);
            if (token == null || string.IsNullOrEmpty(searchPattern))
                return null;
            // The options come to 0x04 | 0x08 | 0x10 = 0x1C. That sets no CaseSensitive,
            // ExactMatch, Regex or SearchChains bit.
            var options = ItemSearchOptions.SearchItems | ItemSearchOptions.SearchSymbol | ItemSearchOptions.SearchName;
            // Passing null for typesToSearch leaves the choice of item types to Core.Search.
            return Core.Search(token.Id, searchPattern, options, null, maxNo);
        }

        public FieldInfo[] SearchField(string sid, string searchPattern, FieldSearchOptions fieldSearchOption)
        {
            string err;
            Token token = Session(sid, Cnt.SearchField, out err);
            if (token == null || string.IsNullOrEmpty(searchPattern))
                return null;
            return Core.SearchField(token.Id, searchPattern, fieldSearchOption);
        }

        public XElement GetUserMetadata(string sid, string source, string symbol, UserActionType actionType = UserActionType.None)
        {
            string err;
            Token token = Session(sid, Cnt.GetUserMetadata, out err);
            // This element is upper-case "Error", unlike the one in GetAllAccounts.
            if (token == null)
                return new XElement("Error", err);
            return Core.GetUserMetadata(token.Id, source, symbol, actionType);
        }

        public string SetUserMetadata(string sid, string source, UserActionType action, string metadata)
        {
            string err;
            Token token = Session(sid, Cnt.SetUserMetadata, out err);
            if (token == null)
                return err;
            return Core.SetUserMetadata(token.Id, source, action, metadata);
        }

        /// <summary>
        /// The URL templates of the service's operations.
        /// </summary>
        public string[] GetHelp()
        {
            // GetHelp takes no sid, so help is served without a session check and without per-user
            // stats, though it is still counted globally.
            HttpSecurity.AllowCrossDomain();
            IncrementCounter(Cnt.GetHelp);
            return m_GetAttributes.Values.Select(a => a.UriTemplate).ToArray();
        }

        public string GetBondCalcData(string sid, string symbol, string bondfield, double rate, DateTime calcDate, double nextMontInf, double couponPerYear, double nextVariableCoupon)
        {
            string err;
            Token token = Session(sid, Cnt.GetBondCalcData, out err);
            if (token == null)
                return err;
            return Core.GetBondCalcData(token.Id, symbol, bondfield, rate, calcDate, nextMontInf, couponPerYear, nextVariableCoupon);
        }

        public string GetIntegrateFlow(string sid, string symbol, double rate, double capital)
        {
            string err;
            Token token = Session(sid, Cnt.GetIntegrateFlow, out err);
            if (token == null)
                return err;
            return Core.GetIntegrateFlow(token.Id, symbol, rate, capital);
        }

        public ExecutionResponse GetItemSimulationTrades(string sid, string itemid, string context)
        {
            string err;
            Token token = Session(sid, Cnt.GetItemSimulationTrades, out err);
            if (token == null)
                return new ExecutionResponse { Error = err };
            return Core.GetItemSimulationTrades(token.Id, itemid, context);
        }

        public string AddSimulation(string sid, string itemid, decimal amount, decimal price, decimal commission, DateTime time, string context)
        {
            string err;
            Token token = Session(sid, Cnt.AddSimulation, out err);
            if (token == null)
                return err;
            return Core.AddSimulation(token.Id, itemid, amount, price, commission, time, context);
        }

        public string DeleteSimulation(string sid, string tradeid, string context)
        {
            string err;
            Token token = Session(sid, Cnt.DeleteSimulation, out err);
            if (token == null)
                return err;
            return Core.DeleteSimulation(token.Id, tradeid, context);
        }

        public string DeleteSimulationsForItem(string sid, string itemid, string context)
        {
            string err;
            Token token = Session(sid, Cnt.DeleteSimulationsForItem, out err);
            if (token == null)
                return err;
            return Core.DeleteSimulationsForItem(token.Id, itemid, context);
        }

        public string DeleteAllAccountSimulations(string sid, string context)
        {
            string err;
            Token token = Session(sid, Cnt.DeleteAllAccountSimulations, out err);
            if (token == null)
                return err;
            return Core.DeleteAllAccountSimulations(token.Id, context);
        }

        public string GetParams(string sid)
        {
            string err;
            Token token = Session(sid, Cnt.GetParams, out err);
            if (token == null)
                return err;
            return Core.GetParams(token.Id);
        }

        public string SetParams(string sid, string xml)
        {
            string err;
            Token token = Session(sid, Cnt.SetParams, out err);
            if (token == null)
                return err;
            return Core.SetParams(token.Id, xml);
        }

        public object GetParamValue(string sid, string itemSymbol, string param)
        {
            string err;
            Token token = Session(sid, Cnt.GetParamValue, out err);
            if (token == null)
                return err;
            // A rejected session returns the error string inside the object result, so a caller
            // must check the result's type.
            return Core.ParamManager.InternalGetParamValue(token.Id, itemSymbol, param);
        }

        public object SetParamValue(string sid, string param, string selKind, string value)
        {
            string err;
            Token token = Session(sid, Cnt.SetParamValue, out err);
            if (token == null)
                return err;
            return Core.ParamManager.ExternalSetParamValue(token.Id, param, selKind, value);
        }

        public string[] GetInflationSets(string sid)
        {
            string err;
            Token token = Session(sid, Cnt.GetInflationSets, out err);
            // Null comes back both for a rejected session and when Core.CoreBond is null.
            if (token == null || Core.CoreBond == null)
                return null;
            return Core.CoreBond.GetInfSetsNames(token.Id).ToArray();
        }

        public string InflationSetCmd(string sid, string id, string header, string cmd)
        {
            string err;
            Token token = Session(sid, Cnt.InflationSetCmd, out err);
            if (token == null)
                return err;
            // Unlike GetInflationSets, a missing CoreBond gives a distinct NotAvailable reply
            // here, after the session check.
            if (Core.CoreBond == null)
                return CoreResult.NotAvailable.ToString();
            return Core.CoreBond.InflationSetCmd(token.Id, id, header, cmd);
        }

        /// <summary>
        /// A command to the core itself (exit, snapshots, caches, logger...): taken from a client
        /// on this machine only.
        /// </summary>
        public void ProviderCommand(string cmd)
        {
            HttpSecurity.AllowCrossDomain();
            // The call is counted even when the check below refuses it.
            IncrementCounter(Cnt.ProviderCommand);
            // No sid is taken here, so the client's locality is the only check.
            if (!SecurityManager.IsLocalClient())
            {
                // A refused command is logged with the client's IP, but nothing goes back to the
                // caller, who cannot tell that it was refused.
                Logger.WriteWarning("Provider command {0} refused: not a local client ({1})", cmd, SecurityManager.GetClientIp());
                return;
            }
            Core.ProviderCommand(cmd);
        }

        public ItemInfo[] GetRelatedItems(string sid, string itemSymbol)
        {
            string err;
            Token token = Session(sid, Cnt.GetRelatedItems, out err);
            return token == null ? null : Core.GetRelatedItems(token.Id, itemSymbol);
        }

        /// <summary>
        /// clusters: the ids of the clusters to look in, comma separated.
        /// </summary>
        public ClusterSearchResponse FindItemInClusters(string sid, string clusters, string itemSymbol)
        {
            string err;
            Token token = Session(sid, Cnt.FindItemInClusters, out err);
            if (token == null)
                return new ClusterSearchResponse(err, -1);
            // "c1,,c2" gives [c1, c2], and a null argument gives an empty list rather than an
            // exception.
            var list = (clusters ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            return Core.FindItemInClusters(token.Id, list, itemSymbol);
        }

        public ChainNode[] GetItemChains(string sid, string itemSymbol)
        {
            string err;
            Token token = Session(sid, Cnt.GetItemChains, out err);
            return token == null ? null : Core.GetItemChains(token.Id, itemSymbol).ToArray();
        }

        private void IncrementCounter(Cnt c)
        {
            // Interlocked is used because calls run concurrently on the single instance, and a
            // plain ++ could lose counts.
            System.Threading.Interlocked.Increment(ref m_Cnt[(int)c]);
        }

        public List<Tuple<string, int>> GetCounters()
        {
            // The pairs follow Cnt value order, name i with count i. Each count is read separately
            // while other calls may still be adding to the counts.
            var list = new List<Tuple<string, int>>();
            for (int i = 0; i < m_Cnt.Length; i++)
                list.Add(new Tuple<string, int>(m_CntNames[i], m_Cnt[i]));
            return list;
        }

        public void ResetCounters()
        {
            // These are plain writes, not Interlocked, so an increment running at the same moment
            // may land either before or after the zero.
            for (int i = 0; i < m_Cnt.Length; i++)
                m_Cnt[i] = 0;
        }
    }
}

/*
 * Real-time data service over HTTP GET. UriTemplate maps a path plus short query keys onto each
 * operation's parameters by name, not by position. Every operation answers in JSON wrapped under
 * its result name, and all but help and provider take the session in session=. The key s= binds to
 * different parameters per operation, such as seccode, chainId, cluster, clusterId, symbol or
 * itemid. GetClusterId returns a string, while the update, column and filter operations take a
 * clusterId.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Web;
using System.Xml.Linq;


using Lanralin.Core;

namespace Lanralin.Core
{
    [ServiceContract(Namespace = "solvelin")]
    public interface IRTService
    {

        /// <summary>
        /// A call such as getdata?s=A&amp;f=B&amp;session=S binds seccode A, field B and sid S.
        /// With ctx= absent, context binds null.
        /// </summary>
        [OperationContract()]
        [WebGet(
            UriTemplate = "getdata?s={seccode}&f={field}&ctx={context}&session={sid}",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        string GetData(String sid, String seccode, String field, String context);

        /// <summary>
        /// The new value travels in v= as a string on a GET. Callers must URL-encode it, or an
        /// &amp; inside it would split the query.
        /// </summary>
        [OperationContract()]
        [WebGet(
            UriTemplate = "updatedata?s={seccode}&f={field}&ctx={context}&v={value}&session={sid}",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        string UpdateData(String sid, String seccode, String field, String context, String value);

        /// <summary>
        /// fieldlist is one string taken from f=, so all requested fields share a single query
        /// value.
        /// </summary>
        [OperationContract()]
        [WebGet(
            UriTemplate = "getmanyfields?s={seccode}&f={fieldlist}&ctx={context}&session={sid}", 
            ResponseFormat = WebMessageFormat.Json, 
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        ArrayResponse GetManyFields(String sid, String seccode, String fieldlist, String context);

        [OperationContract()]
        [WebGet(
            UriTemplate = "getchain?s={chainId}&session={sid}", 
            ResponseFormat = WebMessageFormat.Json, 
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        ChainNode GetChain(String sid, String chainId);

        /// <summary>
        /// Takes only the session, so it names no item or context.
        /// </summary>
        [OperationContract()]
        [WebGet(
            UriTemplate = "getallfields?session={sid}", 
            ResponseFormat = WebMessageFormat.Json, 
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        String[] GetAllFields(String sid);

        [OperationContract()]
        [WebGet(
            UriTemplate = "getallaccounts?session={sid}", 
            ResponseFormat = WebMessageFormat.Json, 
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        XElement GetAllAccounts(String sid);

        [OperationContract()]
        [WebGet(
            UriTemplate = "getaccountname?session={sid}&ctx={context}", 
            ResponseFormat = WebMessageFormat.Json, 
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        string GetAccountName(String sid, String context);

        /// <summary>
        /// Here s= binds cluster, and the result is a plain string. The operations below that need
        /// a cluster id read it from s= as clusterId.
        /// </summary>
        [OperationContract()]
        [WebGet(
            UriTemplate = "getclusterid?s={cluster}&session={sid}", 
            ResponseFormat = WebMessageFormat.Json, 
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        string GetClusterId(String sid, String cluster);

        [OperationContract()]
        [WebGet(
            UriTemplate = "getclusterjson?s={clusterId}&session={sid}", 
            ResponseFormat = WebMessageFormat.Json, 
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        GetClusterJsonResponse GetClusterJson(String sid, String clusterId);

        /// <summary>
        /// The clusterJson text must convert to ClusterJson through the endpoint's query-string
        /// converter before the operation runs.
        /// </summary>
        [OperationContract()]
        [WebGet(
            UriTemplate = "getClusterIdFromJson?clusterJson={clusterJson}&session={sid}",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        GetClusterIdFromJsonResponse GetClusterIdFromJson(String sid, ClusterJson clusterJson);

        /// <summary>
        /// The whole-cluster form of the update reads. The row-range and cell-range forms below
        /// also return CellArrayResponse.
        /// </summary>
        [OperationContract()]
        [WebGet(
            UriTemplate = "getclusterupdall?s={clusterId}&session={sid}",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Wrapped),
        ]
        CellArrayResponse GetClusterUpdatesAll(String sid, String clusterId);

        /// <summary>
        /// from= and to= bind rowStart and rowEnd; a missing key binds 0.
        /// </summary>
        [OperationContract()]
        [WebGet(
            UriTemplate = "getclusterupdrows?s={clusterId}&from={rowStart}&to={rowEnd}&session={sid}", 
            ResponseFormat = WebMessageFormat.Json, 
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        CellArrayResponse GetClusterUpdatesRows(String sid, String clusterId, int rowStart, int rowEnd);

        /// <summary>
        /// r0, r1, c0 and c1 bind the row and column bounds in that order. For example,
        /// r0=0&amp;r1=9&amp;c0=2&amp;c1=4 gives rowStart 0, rowEnd 9, colStart 2 and colEnd 4.
        /// </summary>
        [OperationContract()]
        [WebGet(
            UriTemplate = "getclusterupd?s={clusterId}&r0={rowStart}&r1={rowEnd}&c0={colStart}&c1={colEnd}&session={sid}", 
            ResponseFormat = WebMessageFormat.Json, 
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        CellArrayResponse GetClusterUpdates(String sid, String clusterId, int rowStart, int rowEnd, int colStart, int colEnd);

        /// <summary>
        /// Keyed by cluster, not clusterId, like GetClusterId above.
        /// </summary>
        [OperationContract()]
        [WebGet(
            UriTemplate = "getclustervalues?s={cluster}&session={sid}", 
            ResponseFormat = WebMessageFormat.Json, 
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        CellArrayResponse GetClusterValues(String sid, String cluster);

        /// <summary>
        /// Also keyed by cluster from s=, and returns the row count as an int.
        /// </summary>
        [OperationContract()]
        [WebGet(
            UriTemplate = "getclusterrowscount?s={cluster}&session={sid}", 
            ResponseFormat = WebMessageFormat.Json, 
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        int GetClusterRowsCount(String sid, String cluster);

        /// <summary>
        /// The path is mixed case; UriTemplate matching ignores case, so isclusterfilterdone
        /// reaches it as well.
        /// </summary>
        [OperationContract()]
        [WebGet(
            UriTemplate = "IsClusterFilterDone?s={clusterId}&session={sid}",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        bool IsClusterFilterDone(String sid, String clusterId);

        /// <summary>
        /// req= must convert to MultiClusterIdRequest, and the result is one string per requested
        /// cluster.
        /// </summary>
        [OperationContract()]
        [WebGet(
            UriTemplate = "getmulticlusterid?req={request}&session={sid}",
            ResponseFormat = WebMessageFormat.Json, 
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        String[] GetMultiClusterId(String sid, MultiClusterIdRequest request);

        /// <summary>
        /// req= must convert to MultiClusterRequest, so several clusters' updates come back in a
        /// single response.
        /// </summary>
        [OperationContract()]
        [WebGet(
            UriTemplate = "getmulticlustersupd?req={request}&session={sid}", 
            ResponseFormat = WebMessageFormat.Json, 
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        MultiClusterResponse GetMultiClustersUpdates(String sid, MultiClusterRequest request);

        /// <summary>
        /// Shares its name with ICoreBase.GetFieldInfo, which takes a user where this one takes a
        /// session.
        /// </summary>
        [OperationContract()]
        [WebGet(
            UriTemplate = "getfieldinfo?f={field}&session={sid}", 
            ResponseFormat = WebMessageFormat.Json, 
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        FieldInfo GetFieldInfo(String sid, String field);

        [OperationContract()]
        [WebGet(
            UriTemplate = "getfieldchain?s={symbol}&session={sid}", 
            ResponseFormat = WebMessageFormat.Json, 
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        FieldChain GetFieldChain(String sid, String symbol);

        /// <summary>
        /// Returns the column descriptions of a cluster as FieldInfo entries, looked up by
        /// clusterId.
        /// </summary>
        [OperationContract()]
        [WebGet(
            UriTemplate = "getclustercolumns?s={clusterId}&session={sid}", 
            ResponseFormat = WebMessageFormat.Json, 
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        FieldInfo[] GetClusterColumns(String sid, String clusterId);

        [OperationContract()]
        [WebGet(
            UriTemplate = "getiteminfo?s={symbol}&session={sid}", 
            ResponseFormat = WebMessageFormat.Json, 
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        ItemInfo GetItemInfo(String sid, String symbol);

        /// <summary>
        /// s= here binds a MultiSymbolRequest, so the query text needs a converter from string to
        /// that type.
        /// </summary>
        [OperationContract()]
        [WebGet(
            UriTemplate = "getmultiiteminfo?s={symbols}&session={sid}",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        ItemInfo[] GetMultiItemInfo(String sid, MultiSymbolRequest symbols);

        /// <summary>
        /// Uses the same MultiSymbolRequest binding as GetMultiItemInfo, but returns field
        /// metadata.
        /// </summary>
        [OperationContract()]
        [WebGet(
            UriTemplate = "getmultifieldinfo?s={symbols}&session={sid}",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        FieldInfo[] GetMultiFieldInfo(String sid, MultiSymbolRequest symbols);

        /// <summary>
        /// opt= parses into the ItemSearchOptions flags by name or number. For example,
        /// opt=SearchItems,SearchName gives 0x04 | 0x10 = 0x14, the same as opt=20. max= binds
        /// maxNo.
        /// </summary>
        [OperationContract()]
        [WebGet(
            UriTemplate = "searchitemex?s={searchPattern}&opt={itemSearchOptions}&type={typesToSearch}&session={sid}&max={maxNo}",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        ItemSearchInfo[] SearchItemEx(String sid, String searchPattern, ItemSearchOptions itemSearchOptions, String typesToSearch, int maxNo);

        /// <summary>
        /// The short search form, with no options and no type filter, only the pattern and maxNo.
        /// </summary>
        [OperationContract()]
        [WebGet(
            UriTemplate = "searchitem?s={searchPattern}&session={sid}&max={maxNo}",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        ItemSearchInfo[] SearchItem(String sid, String searchPattern, int maxNo);

        /// <summary>
        /// opt= parses into FieldSearchOptions, as ItemSearchOptions does for SearchItemEx.
        /// </summary>
        [OperationContract()]
        [WebGet(
            UriTemplate = "searchfield?s={searchPattern}&opt={fieldSearchOption}&session={sid}",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        FieldInfo[] SearchField(String sid, String searchPattern, FieldSearchOptions fieldSearchOption);

        /// <summary>
        /// When a= is absent, actionType binds 0, which is UserActionType.None and the same as the
        /// declared default.
        /// </summary>
        [OperationContract()]
        [WebGet(
            UriTemplate = "GetUserMetadata?session={sid}&src={source}&sym={symbol}&a={actionType}",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        XElement GetUserMetadata(String sid, String source, String symbol, UserActionType actionType = UserActionType.None);

        /// <summary>
        /// a= binds the action by name or number, and m= carries the metadata as a string that must
        /// be URL-encoded.
        /// </summary>
        [OperationContract()]
        [WebGet(
            UriTemplate = "SetUserMetadata?session={sid}&src={source}&a={action}&m={metadata}",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        String SetUserMetadata(String sid, String source, UserActionType action, String metadata);

        /// <summary>
        /// Takes no session, since the template has no query at all.
        /// </summary>
        [OperationContract()]
        [WebGet(
            UriTemplate = "help",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        String[] GetHelp();

        /// <summary>
        /// The keys bf, r, date, nminf, cpy and nvc bind bondfield, rate, calcDate, nextMontInf,
        /// couponPerYear and nextVariableCoupon. The date= text is converted to a DateTime, and the
        /// numeric keys to doubles.
        /// </summary>
        [OperationContract()]
        [WebGet(
            UriTemplate = "getbondcalcdata?session={sid}&s={symbol}&bf={bondfield}&r={rate}&date={calcDate}&nminf={nextMontInf}&cpy={couponPerYear}&nvc={nextVariableCoupon}",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        string GetBondCalcData(string sid, string symbol, string bondfield, double rate, DateTime calcDate, double nextMontInf, double couponPerYear, double nextVariableCoupon);

        /// <summary>
        /// r= and cap= bind rate and capital as doubles.
        /// </summary>
        [OperationContract()]
        [WebGet(
            UriTemplate = "getintegrateflow?session={sid}&s={symbol}&r={rate}&cap={capital}",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        String GetIntegrateFlow(String sid, String symbol, double rate, double capital);

        [OperationContract()]
        [WebGet(
            UriTemplate = "getitemsimtrades?s={itemid}&session={sid}&ctx={context}",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        ExecutionResponse GetItemSimulationTrades(String sid, String itemid, String context);

        /// <summary>
        /// amount, price and commission bind as Decimal, and dt= binds time as a DateTime.
        /// </summary>
        [OperationContract()]
        [WebGet(
            UriTemplate = "addsim?session={sid}&s={itemid}&amount={amount}&price={price}&commission={commission}&ctx={context}&dt={time}",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        String AddSimulation(String sid, String itemid, Decimal amount, Decimal price, Decimal commission, DateTime time, String context);

        /// <summary>
        /// Deletes by a single trade id within a context. The next two operations widen the scope
        /// to one item and then to the whole account.
        /// </summary>
        [OperationContract()]
        [WebGet(
            UriTemplate = "delsim?session={sid}&tid={tradeid}&ctx={context}",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        String DeleteSimulation(String sid, String tradeid, String context);

        [OperationContract()]
        [WebGet(
            UriTemplate = "delsimforitem?session={sid}&s={itemid}&ctx={context}",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        String DeleteSimulationsForItem(String sid, String itemid, String context);

        [OperationContract()]
        [WebGet(
            UriTemplate = "delallaccsim?session={sid}&ctx={context}",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        String DeleteAllAccountSimulations(String sid, String context);

        [OperationContract()]
        [WebGet(
            UriTemplate = "getparams?session={sid}",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        String GetParams(String sid);

        /// <summary>
        /// The xml= text rides in the query string, so it must be URL-encoded in full.
        /// </summary>
        [OperationContract()]
        [WebGet(
            UriTemplate = "setparams?session={sid}&xml={xml}",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        String SetParams(String sid, String xml);

        /// <summary>
        /// Returns Object, so the JSON shape depends on the runtime type of the value.
        /// </summary>
        [OperationContract()]
        [WebGet(
            UriTemplate = "getparamvalue?session={sid}&item={itemSymbol}&param={param}",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        Object GetParamValue(String sid, String itemSymbol, String param);

        /// <summary>
        /// selKind and value both arrive as strings; any conversion is up to the service.
        /// </summary>
        [OperationContract()]
        [WebGet(
            UriTemplate = "setparamvalue?session={sid}&param={param}&selkind={selKind}&value={value}",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        Object SetParamValue(String sid, String param, String selKind, String value);

        [OperationContract()]
        [WebGet(
            UriTemplate = "getinflationsets?session={sid}",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        String[] GetInflationSets(String sid);

        /// <summary>
        /// id, header and cmd all arrive as strings; cmd selects the action on the set.
        /// </summary>
        [OperationContract()]
        [WebGet(
            UriTemplate = "inflationsetcmd?session={sid}&id={id}&header={header}&cmd={cmd}",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        String InflationSetCmd(String sid, String id, String header, String cmd);

        /// <summary>
        /// The only operation here without a session parameter, and it returns nothing.
        /// </summary>
        [OperationContract()]
        [WebGet(
            UriTemplate = "provider?cmd={cmd}",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        void ProviderCommand(String cmd);

        [OperationContract()]
        [WebGet(
            UriTemplate = "getrelateditems?s={itemSymbol}&session={sid}",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        ItemInfo[] GetRelatedItems(String sid, String itemSymbol);

        /// <summary>
        /// The parameter order differs from the query order, which is harmless because UriTemplate
        /// binds by name.
        /// </summary>
        [OperationContract()]
        [WebGet(
            UriTemplate = "FindItemInClusters?s={itemSymbol}&clusters={clusters}&session={sid}",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        ClusterSearchResponse FindItemInClusters(String sid, String clusters, String itemSymbol);

        [OperationContract()]
        [WebGet(
            UriTemplate = "getitemchains?s={itemSymbol}&session={sid}",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Wrapped
        )]
        ChainNode[] GetItemChains(String sid, String itemSymbol);


    }

}

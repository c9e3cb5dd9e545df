/*
 * WCF proxy for the real-time service, the widest of these clients: fields and items, clusters,
 * searches, accounts, simulations, user metadata, parameters and inflation sets. ClientBase builds
 * Channel from the binding and endpoint given to the constructor, and every method is a one-line
 * forward to the operation of the same name, with no exception handling, caching or conversion, so
 * whatever the service returns or throws reaches the caller. All methods except ProviderCommand
 * and GetHelp take sid first.
 */
using System;
using System.Data;
using System.Xml.Linq;
using System.ServiceModel;
using Lanralin.Core;
using System.ServiceModel.Channels;
using FensaVio;

namespace Lanralin.CoreClient.Services
{
    public class RTServiceClient : ClientBase<IRTService>, IRTService
    {

        public RTServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        #region IRTService Members
        /// <summary>
        /// Values travel as strings both ways: GetData returns the value as text and UpdateData
        /// sends the new value as text, each scoped by seccode, field and context.
        /// </summary>
        public string GetData(string sid, string seccode, string field, string context)
        {
            return Channel.GetData(sid, seccode, field, context);
        }
        public string UpdateData(string sid, string seccode, string field, string context, string value)
        {
            return Channel.UpdateData(sid, seccode, field, context, value);
        }
        
        /// <summary>
        /// fieldlist is passed as a single string, not an array, and the reply comes back as one
        /// ArrayResponse.
        /// </summary>
        public ArrayResponse GetManyFields(string sid, string seccode, string fieldlist, string context)
        {
            return Channel.GetManyFields(sid, seccode, fieldlist, context);
        }
        public ChainNode GetChain(string sid, string chainId)
        {
            return Channel.GetChain(sid, chainId);
        }
 
        /// <summary>
        /// Returns a string array, whereas ICoreClient.GetAllFields returns a FieldList.
        /// </summary>
        public string[] GetAllFields(string sid)
        {
            return Channel.GetAllFields(sid);
        }
		
        public string GetIntegrateFlow(string sid, string symbol, double rate, double capital)
        {
            return Channel.GetIntegrateFlow(sid, symbol, rate, capital);
        }

        public string GetBondCalcData(string sid, string symbol, string bondfield, double rate, DateTime calcDate, double nextMontInf, double couponPerYear, double nextVariableCoupon)
        {
            return Channel.GetBondCalcData(sid, symbol, bondfield, rate, calcDate, nextMontInf, couponPerYear, nextVariableCoupon);
        }

        /// <summary>
        /// Cluster ids come from three routes: a cluster name, a ClusterJson object, or a batch
        /// MultiClusterIdRequest; GetClusterJson goes the other way, from an id to a
        /// GetClusterJsonResponse.
        /// </summary>
        public string GetClusterId(string sid, string cluster)
        {
            return Channel.GetClusterId(sid, cluster);
        }
        
        public GetClusterJsonResponse GetClusterJson(string sid, string clusterId)
        {
            return Channel.GetClusterJson(sid, clusterId);
        }
        public GetClusterIdFromJsonResponse GetClusterIdFromJson(string sid, ClusterJson cluster)
        {
            return Channel.GetClusterIdFromJson(sid, cluster);
        }
        public string[] GetMultiClusterId(string sid, MultiClusterIdRequest req)
        {
            return Channel.GetMultiClusterId(sid,req);
        }
 
        /// <summary>
        /// Cluster updates by id at three sizes: the whole cluster, a row span, or a row and column
        /// span; the bounds are passed to the service as given.
        /// </summary>
        public CellArrayResponse GetClusterUpdatesAll(string sid, string clusterId)
        {
            return Channel.GetClusterUpdatesAll(sid, clusterId);
        }
        public CellArrayResponse GetClusterUpdatesRows(string sid, string clusterId, int rowStart, int rowEnd)
        {
            return Channel.GetClusterUpdatesRows(sid, clusterId, rowStart, rowEnd);
        }
         public CellArrayResponse GetClusterUpdates(string sid, string clusterId, int rowStart, int rowEnd, int colStart, int colEnd)
        {
            return Channel.GetClusterUpdates(sid, clusterId, rowStart, rowEnd, colStart, colEnd);
        }
        
        /// <summary>
        /// These two take a parameter named cluster while the update calls take clusterId, the same
        /// split ICoreClient shows between GetClusterRowsCount and IsClusterFilterDone.
        /// </summary>
        public CellArrayResponse GetClusterValues(string sid, string cluster)
        {
            return Channel.GetClusterValues(sid, cluster);
        }

        public int GetClusterRowsCount(string sid, string cluster)
        {
            return Channel.GetClusterRowsCount(sid, cluster);
        }
        public bool IsClusterFilterDone(string sid, string clusterId)
        {
            return Channel.IsClusterFilterDone(sid,clusterId);
        }
        public FieldInfo GetFieldInfo(string sid, string field)
        {
            return Channel.GetFieldInfo(sid,field);
        }
        public FieldChain GetFieldChain(string sid, string symbol)
        {
            return Channel.GetFieldChain(sid,symbol);
        }

        public FieldInfo[] GetClusterColumns(string sid, string clusterId)
        {
            return Channel.GetClusterColumns(sid,clusterId);
        }
        public ItemInfo GetItemInfo(string sid, string symbol)
        {
            return Channel.GetItemInfo(sid, symbol);
        }
        /// <summary>
        /// Batch form of GetItemInfo; GetMultiFieldInfo takes the same MultiSymbolRequest type for
        /// fields.
        /// </summary>
        public ItemInfo[] GetMultiItemInfo(string sid, MultiSymbolRequest symbols)
        {
            return Channel.GetMultiItemInfo(sid, symbols);
        }

        public FieldInfo[] GetMultiFieldInfo(string sid, MultiSymbolRequest symbols)
        {
            return Channel.GetMultiFieldInfo(sid, symbols);
        }


        /// <summary>
        /// Both item searches take an Int32 maxNo that ICoreClient's SearchItem and SearchItemEx
        /// signatures lack.
        /// </summary>
        public ItemSearchInfo[] SearchItemEx(string sid, string searchPattern, ItemSearchOptions itemSearchOptions, string typesToSearch, Int32 maxNo)
        {
            return Channel.SearchItemEx(sid, searchPattern, itemSearchOptions, typesToSearch, maxNo);
        }

        public ItemSearchInfo[] SearchItem(string sid, string searchPattern, Int32 maxNo)
        {
            return Channel.SearchItem(sid, searchPattern, maxNo);
        }

        public FieldInfo[] SearchField(string sid, string searchPattern, FieldSearchOptions fieldSearchOption)
        {
            return Channel.SearchField(sid,searchPattern,fieldSearchOption);
        }

        public XElement GetAllAccounts(string sid)
        {
            return Channel.GetAllAccounts(sid);
        }
        public string GetAccountName(string sid, string context)
        {
            return Channel.GetAccountName(sid, context);
        }

        /// <summary>
        /// Simulations are scoped by context; every change here returns a reply string, while
        /// ICoreClient's delete counterparts return void and its GetItemSimulationTrades returns
        /// AceExecution[] rather than an ExecutionResponse.
        /// </summary>
        public ExecutionResponse GetItemSimulationTrades(string sid, string itemid, string context)
        {
            return this.Channel.GetItemSimulationTrades(sid, itemid, context);
        }
        /// <summary>
        /// amount, price and commission are decimal, so they avoid binary floating-point rounding,
        /// unlike the double arguments of GetBondCalcData.
        /// </summary>
        public string AddSimulation(string sid, string itemid, decimal amount, decimal price, decimal commission, DateTime time, string context)
        {
            return this.Channel.AddSimulation(sid, itemid, amount, price, commission, time, context);
        }
 
        public string DeleteSimulation(string sid, string tradeid, string context)
        {
            return this.Channel.DeleteSimulation(sid, tradeid, context);
        }
        public string DeleteSimulationsForItem(string sid, string itemid, string context)
        {
            return this.Channel.DeleteSimulationsForItem(sid, itemid, context);
        }

        /// <summary>
        /// Both use the UserActionType enum, but SetUserMetadata takes no symbol and sends the
        /// metadata as a string, while GetUserMetadata returns an XElement.
        /// </summary>
        public XElement GetUserMetadata(string sid, string kind, string symbol, UserActionType actionType)
        {
            return this.Channel.GetUserMetadata(sid, kind, symbol, actionType);
        }

        public string SetUserMetadata(string sid, string kind, UserActionType action, string metadata)
        {
            return this.Channel.SetUserMetadata(sid, kind, action, metadata);
        }

        public string DeleteAllAccountSimulations (string sid, string context)
        {
            return this.Channel.DeleteAllAccountSimulations(sid, context);
        }
        /// <summary>
        /// Parameters are handled both as one whole string, which SetParams names xml, and one
        /// value at a time as object through GetParamValue and SetParamValue.
        /// </summary>
        public string GetParams(string sid)
        {
            return Channel.GetParams(sid);
        }
        public string SetParams(string sid, string xml)
        {
            return Channel.SetParams(sid, xml);
        }
        public object GetParamValue(string sid, string itemSymbol, string param)
        {
            return Channel.GetParamValue(sid, itemSymbol, param);
        }
        public object SetParamValue(string sid, string param, string selKind, string value)
        {
            return Channel.SetParamValue(sid, param, selKind, value);
        }

        public string[] GetInflationSets(string sid)
        {
            return Channel.GetInflationSets(sid);
        }

        public string InflationSetCmd(string sid,string id, string header, string cmd)
        {
            return Channel.InflationSetCmd(sid,id,header,cmd);
        }

        
        /// <summary>
        /// Takes no sid and returns void, so the caller gets no reply value.
        /// </summary>
        public void ProviderCommand(string cmd)
        {
            Channel.ProviderCommand(cmd);
        }

        public string[] GetHelp()
        {
            return Channel.GetHelp();
        }

        public ItemInfo[] GetRelatedItems(string sid, string itemSymbol)
        {
            return Channel.GetRelatedItems(sid,itemSymbol);
        }
 
        /// <summary>
        /// Takes clusters as one string, unlike the List&lt;string&gt; in
        /// ICoreClient.FindItemInClusters.
        /// </summary>
        public ClusterSearchResponse FindItemInClusters(string sid, string clusters, string itemSymbol)
        {
            return Channel.FindItemInClusters(sid,clusters,itemSymbol);
        }

        /// <summary>
        /// Fetches updates for several clusters in one call through a MultiClusterRequest.
        /// </summary>
        public MultiClusterResponse GetMultiClustersUpdates(string sid, MultiClusterRequest clusters)
        {
            return Channel.GetMultiClustersUpdates(sid, clusters);
        }

        public ChainNode[] GetItemChains(string sid, string itemSymbol)
        {
            return Channel.GetItemChains(sid, itemSymbol);
        }
        #endregion
    }
}

/*
 * Declares the contracts around the core connection: a connection status enum, listener interfaces
 * for database query results, historical-data users, login and permission events, info values and
 * file notices, and ICoreClient itself, the entry point for items, fields, clusters, simulations,
 * alerts, historical and trade data, parameters and listener registration. ICoreClient's methods
 * take no sid argument, unlike most service-client methods, which take it first; instead it
 * exposes SessionId. Callers attach listeners by passing them to the Register methods,
 * CreateCluster or CreateLanralinHistUser, and detach them with the matching UnRegister calls.
 */
using System;
using System.Data;
using System.ServiceModel;
using System.Collections.Generic;
using System.Xml.Linq;
using Lanralin.Core;
using System.IO;
using FensaVio;


namespace Lanralin.CoreClient
{
    /// <summary>
    /// Connected and Ok are aliases with the same value as Online, so a Connected status compares
    /// equal to Online and ToString may print any of the three names; None is the value (0) an
    /// unset field holds.
    /// </summary>
    public enum ConnectionStatus
    {
        None,
        Connecting,
        Online,
        Connected = Online,
        Ok = Online
    }
    public interface ILanralinDBQueryClient
    {
        /// <summary>
        /// The result and the error arrive together in one call, so an implementer checks both; the
        /// signature does not say which one is null on failure.
        /// </summary>
        void DataReceived(DataTable dt, string err);
    }
 
    /// <summary>
    /// State of one historical-data subscription: item, date range, kind, cycle and stage, timeout
    /// bookkeeping, the accumulated ChartPointInfoList, and an ILanralinHistUpdatee listener whose
    /// callbacks receive this user back.
    /// </summary>
    public interface ILanralinHistUser
    {
        string Id { get; }
        Item Item { get; }
        bool Active { get; set; }
        DateTime StartDate { get; set; }
        DateTime EndDate { get; set; }
        DateTime LastUpdate { get; set; }
        TimeSpan TimeOut { get; set; }
        DateTime LastTimeOut { get; set; }

        HistSqlDataKind DataKind { get; set; }
        string Cycle { get; set; }
        TradeStage TradeStage { get; set; }

        /// <summary>
        /// Kept separate from the requested DataKind, so the two may hold different values.
        /// </summary>
        HistSqlDataKind RealDataKind { get; set; }
        ChartPointInfoList List { get; }

        /// <summary>
        /// Despite the field-style name this is a property; its type's update callback takes the
        /// user plus a flag for a total update.
        /// </summary>
        ILanralinHistUpdatee m_Listener { get; set; }

        void OnDataUpdate(ChartPointInfoList updates);
        void OnDataTimeOut();
    }

    /// <summary>
    /// Adds login, error and retry callbacks to ICoreClientBase's connected and permissions
    /// callbacks, so an implementer supplies all five.
    /// </summary>
    public interface ICoreMainClient : ICoreClientBase
    {
        void OnCoreLoginError(string err);
        void OnCoreErrorMessage(string err);
        void OnCoreErrorRetry(string msg);
    }

    public interface ICoreClientBase
    {
        void OnConnected();
        void OnPermissions();
    }
    public interface ICoreInfoUserOwner
    {
        void OnCoreInfoValueChanged(string oldVal, string newVal);
    }

    /// <summary>
    /// Holds the last value it saw and takes results as XElement; as an ICoreClientBase it also
    /// receives connection and permission events.
    /// </summary>
    public interface ICoreInfoUser : ICoreClientBase
    {
        string LastValue { get; set; }
        void ProcessResult(XElement elm);

    }
	
	public interface ICoreClient : ICoreBase
    {
        ConnectionStatus GetConnectionStatus();

        XElement GetCoreInfo(bool onConnect = false);

        Item GetItem(string symbol);
        Field GetField(string symbol);

        ChainNode GetChain(string chainId);

        /// <summary>
        /// The returned ClientCluster is the type RegisterCluster and UnRegisterCluster take.
        /// </summary>
        ClientCluster CreateCluster(string cluster, IClusterUser user);
        string UpdateData(string item, string field, string context, string value);
        /// <summary>
        /// Two overloads: string ids, or resolved Item, Field and Context objects; in both the
        /// context is optional and defaults to null.
        /// </summary>
        object GetData(string itemid, string fieldid, string contextid = null);
        object GetData(Item item, Field field, Context context = null);

        FieldList GetAllFields();

        FieldInfo[] GetClusterColumns(Cluster cluster);

        FieldChain GetFieldChain(string symbol);

        string GetItemName(string item);

        void SetItemNameCache(string item, string name);

        XElement GetAllAccounts();
        string GetAccountName(string context);

        /// <summary>
        /// When omitted, chunk is 100 and timeout_secs is 5.
        /// </summary>
        CellArrayResponse GetClusterValuesInChunks(string cluster, int chunk = 100, int timeout_secs = 5);

        int GetClusterRowsCount(string cluster);

        bool IsClusterFilterDone(string clusterId);

        void ForceClustersUpdatesNow(bool force = false);

        AceExecution[] GetItemSimulationTrades(string itemid, string context);

        string AddSimulation(string itemid, decimal amount, decimal price, decimal commission, DateTime time, string context);

        void DeleteSimulation(string tradeid, string context);

        void DeleteSimulationsForItem(string itemid, string context);

        void DeleteAllAccountSimulations(string context);

        ItemSearchInfo[] SearchItemEx(string searchPattern, ItemSearchOptions itemSearchOptions, string typesToSearch);

        ItemSearchInfo[] SearchItem(string searchPattern);

        ItemInfo[] GetRelatedItems(string item);

        /// <summary>
        /// Takes a List of cluster names, whereas RTServiceClient.FindItemInClusters takes them as
        /// a single string.
        /// </summary>
        ClusterSearchResponse FindItemInClusters(List<string> clusters, string itemSymbol);
        
        ChainNode[] GetItemChains(string itemSymbol);

        FieldInfo[] SearchField(string searchPattern, FieldSearchOptions fieldSearchOption);

        XElement GetUserMetadata(string kind, string symbol, UserActionType actionType);

        string SetUserMetadata(string kind, UserActionType action, string metadata);


        #region Hist
        /// <summary>
        /// Both share one signature, matching LanralinHistService's methods of the same names minus
        /// sid.
        /// </summary>
        HistDataResponse GetHistData(string seccode, string datakind, string cycle, string tradeStage, DateTime startdt, DateTime enddt);
        HistDataResponse GetHistDataTimeout(string seccode, string datakind, string cycle, string tradeStage, DateTime startdt, DateTime enddt);
        /// <summary>
        /// Takes the kind and stage as HistSqlDataKind and TradeStage rather than the strings
        /// GetHistData uses; GetHistUserUpdates and the Register/UnRegister pair take the returned
        /// object.
        /// </summary>
        ILanralinHistUser CreateLanralinHistUser(Item item, HistSqlDataKind dataKind, string cycle, TradeStage stage, DateTime start, DateTime end);
        HistDataResponse GetHistUserUpdates(ILanralinHistUser user);
        void ForceHistUpdatesNow();
        #endregion


        void ForceTradeUpdatesNow();

        #region Alerts
        string GetAlertsEnvProperty(string prop);

        AlertsOccurred GetAlertsOccurred(DateTime lastRequest);

        Alert[] GetAlerts(string item, bool refreshData = false);

        Core.Alert ResetAlertData(string alertXml);

        Alert RefreshAlertToEdit(string alertXml, bool refreshParams);
        AlertTemplateInfo[] GetAlertsTemplates(string item);

        Alert[] GetAlertsToEdit(string item);

        #endregion


        string GetItemUrl(string itemid, string srvkind);

        string   GetCoreHttpUrl();
        string   GetCorePath(string folder);
        string GetChatUrl();

        LanralinDayResponse Hodek(Item item);

        LanralinDBResponse LanralinDbQ(Item item, string db, string query);

        /// <summary>
        /// Exposed because none of this interface's methods take a session argument.
        /// </summary>
        string SessionId { get; }

        LanralinTradeExResponse GetTradesEx(string seccode, int lastCount);
        
        MultiLanralinTradeExResponse MultiGetTradesEx(MultiLanralinTradeRequest requests);

        OtcTradeResponse GetOtcTrades();

        string GetBondCalcData(string symbol, string bondfield, double rate, DateTime calcDate, double nextMontInf, double couponPerYear, double nextVariableCoupon);

        string GetIntegrateFlow(string symbol, double rate, double capital);

        string GetParams();

        string SetParams(string xml);

        object GetParamValue(string itemSymbol, string param);
        object SetParamValue(string param, string selKind, string value);

        string[] GetInflationSets();

        string InflationSetCmd(string id, string header, string cmd);

        /// <summary>
        /// ignoreDupException defaults to false; UnRegisterCluster reports its outcome as a bool.
        /// </summary>
        void RegisterCluster(ClientCluster cluster, bool ignoreDupException = false);

        bool UnRegisterCluster(ClientCluster cluster);

        void RegisterLanralinHistUser(ILanralinHistUser user);

        void UnRegisterLanralinHistUser(ILanralinHistUser user);

        void RegisterLanralinTradeClient(LanralinTradeClient client);

        void UnRegisterLanralinTradeClient(LanralinTradeClient client);

        /// <summary>
        /// Takes ICoreClientBase, so both ICoreMainClient and ICoreInfoUser instances can be
        /// passed.
        /// </summary>
        void RegisterCoreClientUser(ICoreClientBase user);

        void UnRegisterCoreClientUser(ICoreClientBase user);

        ArrayResponse GetManyFields(string seccode, string fieldlist, string context);

        bool isStockForeign(Item item);

        bool IsNetLanralinHistDb { get; }

        string LanralinHistDbType { get; }

        /// <summary>
        /// Typed as object, the form a C# lock statement accepts.
        /// </summary>
        object SyncObject { get; }

        /// <summary>
        /// service is optional and defaults to null.
        /// </summary>
        bool AllowPermission(string perm, string service = null);

        DateTime GetInfoLastUpdate(string prop);
    }
	
    public interface ICoreFileNotifyUser
    {
            void OnNotifyCoreFile(FileInfo fi);
    }

}

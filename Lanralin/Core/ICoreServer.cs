using System;
using Lanralin;

//
// The core server object provides access to the Lanralin core.
//

namespace Lanralin.Core
{
    /// <summary>
    /// Main server contract that providers and clients call into for data, items, clusters,
    /// permissions and mode flags.
    /// </summary>
    public interface ICoreServer : ICoreBase
    {
        /// <summary>
        /// Get the account holdings
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        IAceAccount GetAccount(string userId, Context context);
    
        /// <summary>
        /// Get the core base root directory that may start with the \\ for remote
        /// and code fails accessing local and etc..
        /// It contains the core ip when remote and points to this folder.
        /// On remote servers we should not allow write but just read.
        /// </summary>
        /// <returns></returns>
        string GetCoreNetRoot();
        ParamManager2 ParamManager { get; }

        int DbErrors { get; }
        int TotalErrors { get; }
        void IncErrorsStatus(string type);

        #region Core Bond
        /// <summary>
        /// Get the core bond object
        /// </summary>
        CoreBond CoreBond { get; }
        #endregion

        #region notification methods
        void NotifyListeners(ICoreNotify sender, string notification);
        void RegisterNotificationListener(ICoreNotify notif);
        void UnregisterNotificationListener(ICoreNotify notif);
        #endregion

        #region user methods
        /// <summary>
        /// When the token cannot be produced, the reason is returned through err.
        /// </summary>
        string GetUserToken(string userId, bool redirect, out string err);
        #endregion

        #region properties
        string GetCoreProperty(string property_name);
        string GetServiceUrl(string serviceId);
        string GetRssProxyService();
        string GetDownloadsServiceUrl();
        /// <summary>
        /// return true when a security token is 
        /// present (Secret = given in the /Secret:... command line argument).
        /// </summary>
        /// <returns></returns>
        bool HasToken();
        string Secret { get; }
        #endregion

        /// <summary>
        /// Failures are reported through the error out parameter rather than by the return value
        /// alone.
        /// </summary>
        Trades GetTrades(string seccode, string type, out CoreError error);
        object GetOrderSourceData(string userId, string account, string source, string fld);

        // main GetData method
        object GetData(string userId, string itemid, string fieldid, string contextid, string attrib);
        /// <summary>
        /// Overload that takes already resolved objects instead of string ids.
        /// </summary>
        object GetData(string userId, Item item, Field field, Context context, string attrib);

        /// <summary>
        /// Convert isin to symbol. Isin can be a symbol - then it will be returned as-is
        /// </summary>
        string Isin2Symbol(string symbol);

        ItemType GetItemType(int taseType, int taseSubType);
        void GetItemIntlType(string symbol, out bool intlDelay, out bool intlRealTime);
        bool IsItemActive(Item item);
        string GetDetailsTypeForItem(string item);

        /// <summary>
        /// Get all the items in the core items list
        /// </summary>
        /// <returns>ItemInfoList object</returns>
        ItemInfoList GetAllItems();
        ItemSearchInfo[] Search(string userId, string searchPattern, ItemSearchOptions itemSearchOptions, string typesToSearch, int maxNo);
        FieldInfo[] SearchField(string userId, string searchPattern, FieldSearchOptions fieldSearchOption);
        FieldInfoList GetCoreFields(string userId);

        void ClearProvidersCache();
        void RefreshFilteredClusters();

        /// <summary>
        /// Get the server cluster object
        /// </summary>
        /// <param name="cluisterId">Cluster GUID</param>
        /// <returns>Cluster object</returns>
        Cluster GetClusterFromIdAndTouch(string cluisterId);
        /// <summary>
        /// Returns a cluster id as a string, built from the given string.
        /// </summary>
        string GetCluster(string userId, string s);
        CellArrayResponse GetClusterValues(string userId, string cluster);

        // gets the latest cluster updates
        // in the hub mode called by the subscriber's rv thread
        // to perform clusters update
        CellArrayResponse GetClusterUpdates(string clusterId);
        /// <summary>
        /// Overload that takes only the cluster id, without a user id.
        /// </summary>
        CellArrayResponse GetClusterValues(string clusterId);

        ILanralinDataProvider GetProviderByName(string name);
        void CancelHubHttpThreads(string provider, string table);
        /// <summary>
        /// The user argument is optional and defaults to null.
        /// </summary>
        bool SetHubUpdateEvent(string user = null);
        void SaveProviderSnapshot(ExternalProvider p, ExternalProvider.SnapshotData data, ExternalProvider.SnapshotTrades trades, DateTime upd, string version);

        /// <summary>
        /// Errors come back through err instead of being thrown.
        /// </summary>
        System.Data.DataTable LanralinDayQuery(string query, out string err);

        object LanralinDayScalar(string query, out string err);
        
        /// <summary>
        /// When selfPerm is false, which is the default, the check runs as an ordinary permission
        /// lookup.
        /// </summary>
        bool AllowPermission(string userId, string p, bool selfPerm = false);

        void OnPermissionsChanged();

        bool IsDbOnDownload(string db);
        bool IsInDbUpdate(string db);
        string BaseDownloadDir { get; }
        
        /// <summary>
        /// Check if the HubBleach mode is on
        /// </summary>

        bool IsCoreHub { get; }

        /// <summary>
        /// mode of CoreServer
        /// </summary>
        CoreMode Mode { get;  }

        /// <summary>
        /// A flags value, so it can hold both Server and Client at once.
        /// </summary>
        CoreHubMode HubMode { get;  }

        /// <summary>
        /// Check if HubBleach Bleach Mode (push dataproviders result to Hub clients) is on
        /// </summary>

        bool IsHubBleachMode { get; }

        /// <summary>
        /// Check if HubBleach proxy Mode (get results of HubBleach updates) is on
        /// </summary>

        bool IsDealerProxy { get; }

        /// <summary>
        /// Get the path to the net cache folder where the unsent updates are kept
        /// </summary>

        string HubBleachFolder { get; }

        /// <summary>
        /// Get true if it is running as a service
        /// </summary>

        bool IsService { get; }
    }
}

namespace Lanralin.Core
{
    /// <summary>
    /// mode of CoreServer used in CoreServer.Instance.Mode
    /// </summary>
    public enum CoreMode
    {
        /// <summary>
        /// Zero is the default, so a CoreMode that was never assigned reads as Undefined.
        /// </summary>
        Undefined = 0,  // the mode was never set. Ignore this CoreServer - there should be another CoreServer with concrete mode here
        Local,          // no hubs at all - everything is native
        Api,            // client core. Serves as a proxy calling the other core's api and roles
        Core1,          // = local central core with HubBleach writing updates, but not using it's subscribers
        Hub,            // = central core with subscribers
        SubHub,         // sub hub = receives updates from central hub and redistibuts
        Lite,           // = client core with subscribers, able to run dataproviders locally
        Center,          // = proxy core without subscribers - runs dataproviders on HubBleach updates
        Dealer,
        Spider,
        Dealer_StandBy,
        DealerProxy,
        DealerProxyOnly,
        CoreHub,
        CoreHubOnly,
        NewLogin,
        Standalone = Undefined,
        Normal = Undefined,
        Tester = Local,
        Publisher = SubHub,
    }
}

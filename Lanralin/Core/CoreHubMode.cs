// Some callers name this enum HubMode.
global using HubMode = Lanralin.Core.CoreHubMode;
using System;

namespace Lanralin.Core
{
    /// <summary>
    /// Flag values combine: Server and Client are 1 and 2, Save is 4 and Load is 8. Every other
    /// name is an alias of None, Server or Client.
    /// </summary>
    [Flags]
    public enum CoreHubMode
    {
        None,
        Server,
        Client,
        Save = 4,
        Load = 8,
        Nothing = None,
        HubServerOnly = Server,
        FirstCore = Server,
        Hub = Server,
        _Master = Server,
        HubClientOnly = Client,
        HubClient = Client,
        Spider = Client,
        _Slave = Client,
        slave = Client,
        CoreHub = Server,
        ClientHub = Client
    }
}

// HubModeEnum is the core's other name of CoreHubMode (CoreHub = hub server, ClientHub = hub client).
global using HubModeEnum = Lanralin.Core.CoreHubMode;

namespace Lanralin.Core
{
    /// <summary>
    /// The hub mode an upgrade package is meant for (the corehubmode Value of its info.dat): None
    /// for every core, else the cores whose CoreHubMode has the same flag.
    /// </summary>
    public enum UpgHubMode
    {
        None,
        Server,
        Client
    }
}

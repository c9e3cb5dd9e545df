using System;

namespace Lanralin.Core
{
    /// <summary>
    /// The values are 0, 1 and 2, so Server|Client gives 3.
    /// </summary>
    [Flags]
    public enum CoreHubMode
    {
        None,
        Server,
        Client
    }
}

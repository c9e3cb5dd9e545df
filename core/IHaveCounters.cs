using System;
using System.Collections.Generic;

namespace Lanralin.Core
{
    /// <summary>
    /// A service that counts its calls by name; the core collects them (GetCoreCounters) for the
    /// counters popup and the service totals of the core info.
    /// </summary>
    public interface IHaveCounters
    {
        List<Tuple<string, int>> GetCounters();
        void ResetCounters();
    }
}

using System;

namespace Lanralin.Core.Calculator
{
    /// <summary>
    /// The core's manager of the Nelson-Siegel-Svensson and smile parameter groups (NSGroupParams);
    /// the core initializes it with its parameter manager.
    /// </summary>
    public class NssManager
    {
        public static readonly NssManager Instance = new NssManager();

        public ParamManager2 ParamManager { get; private set; }
        public ICoreServer Server { get; private set; }

        public void Initialize(ParamManager2 paramManager, ICoreServer server)
        {
            ParamManager = paramManager;
            Server = server;
        }

        /// <summary>
        /// A smile needs a positive sigma with sigma >= |volvol| > 0 (NSGroupParams), beta from 0 to 1
        /// and skew (the correlation) strictly between -1 and 1; NaN in any is invalid.
        /// </summary>
        public static bool IsValidSABRParams(double sigma, double volvol, double beta, double skew)
        {
            return sigma > 0 && volvol != 0 && Math.Abs(volvol) <= sigma && beta >= 0 && beta <= 1 && Math.Abs(skew) < 1;
        }
    }
}

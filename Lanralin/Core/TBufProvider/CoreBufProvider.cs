/*
 * Configures the shared buffer provider with the Corebuf.config.ace file and the name CoreBuf.
 */
using Solvelin.CSL;

namespace Lanralin.Core.TBufProvider
{
    public class CoreBufProvider : TbcBufProvider
    {
        public CoreBufProvider() : base("Corebuf.config.ace")
        {
        }

        public override string GetName()
        {
            return "CoreBuf";
        }
    }
}

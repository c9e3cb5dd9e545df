/*
 * Configures the shared buffer provider with the CoreCbufAix.config.ace file and the name
 * CoreCBufAix.
 */
using Solvelin.CSL;

namespace Lanralin.Core.TBufProvider
{
    public class CoreCBufAixProvider : TbcBufProvider
    {
        public CoreCBufAixProvider() : base("CoreCbufAix.config.ace")
        {
        }

        public override string GetName()
        {
            return "CoreCBufAix";
        }
    }
}

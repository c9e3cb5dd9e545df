/*
 * Configures the shared buffer provider with the mbuf.config.ace file and the name MBuf.
 */
using Solvelin.CSL;

namespace Lanralin.Core.TBufProvider
{
    public class MBufProvider : TbcBufProvider
    {
        public MBufProvider() : base("mbuf.config.ace")
        {
        }

        public override string GetName()
        {
            return "MBuf";
        }
    }
}

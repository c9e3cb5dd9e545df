/*
 * Configures the shared buffer provider with the ddetelborbuf.config.ace file and the name
 * DdeTelborBuf.
 */
using Solvelin.CSL;

namespace Lanralin.Core.TBufProvider
{
    public class DdeTelborBufProvider : TbcBufProvider
    {
        public DdeTelborBufProvider() : base("ddetelborbuf.config.ace")
        {
        }

        public override string GetName()
        {
            return "DdeTelborBuf";
        }
    }
}

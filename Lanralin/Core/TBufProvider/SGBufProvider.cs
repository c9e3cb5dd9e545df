/*
 * Configures the shared buffer provider with the sgbuf.config.ace file and the name SgBuf.
 */
using Solvelin.CSL;

namespace Lanralin.Core.TBufProvider
{
    public class SGBufProvider : TbcBufProvider
    {
        public SGBufProvider() : base("sgbuf.config.ace")
        {
        }

        public override string GetName()
        {
            return "SgBuf";
        }
    }
}

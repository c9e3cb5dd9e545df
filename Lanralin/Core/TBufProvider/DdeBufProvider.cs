/*
 * Configures the shared buffer provider with the ddebuf.config.ace file and the name DdeBuf.
 */
using Solvelin.CSL;

namespace Lanralin.Core.TBufProvider
{
    public class DdeBufProvider : TbcBufProvider
    {
        public DdeBufProvider() : base("ddebuf.config.ace")
        {
        }

        public override string GetName()
        {
            return "DdeBuf";
        }
    }
}

/*
 * Forwards both trade queries unchanged to the service's Channel and returns its
 * JackTradeResponse, with no checks, caching or error handling of its own.
 */
using Lanralin.Core;

namespace Lanralin.CoreClient.Services
{
    public partial class LanralinTradeService
    {
        public JackTradeResponse GetJackTrades(string sid, string seccode, int page, int pageItems, int top)
        {
            return this.Channel.GetJackTrades(sid, seccode, page, pageItems, top);
        }

        public JackTradeResponse GetJackTopTrades(string sid, string seccode, int top, int lastidx)
        {
            return this.Channel.GetJackTopTrades(sid, seccode, top, lastidx);
        }
    }
}

/*
 * Trade listeners: one holds a LanralinTradeClient and receives update lists, the other receives
 * client activity changes.
 */
using Lanralin.Core;

namespace Lanralin.CoreClient
{
    public interface ILanralinTradeUser
    {
        LanralinTradeClient TradeClient { get;  }
        void OnDataUpdate(TradeInfoExList updates, bool TotalRefresh);
    }

    public interface ILanralinItemTradesClient
    {
        void OnClientActiveChanged(LanralinTradeClient client);
    }

}

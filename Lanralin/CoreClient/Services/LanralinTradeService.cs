/*
 * WCF proxy for trade data: each method passes sid with a security code and a trade count, or a
 * batch request, straight to Channel and returns the response.
 */
using System.ServiceModel;
using Lanralin.Core;
using System.ServiceModel.Channels;

namespace Lanralin.CoreClient.Services
{
    public partial class LanralinTradeService : ClientBase<ILanralinTradeService>, ILanralinTradeService
    {
        public LanralinTradeService(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        /// <summary>
        /// Takes a type string that ICoreClient.GetTradesEx does not expose; it is forwarded as
        /// given.
        /// </summary>
        public LanralinTradeExResponse GetTradesEx(string sid, string seccode, int lastcount, string type)
        {
            return this.Channel.GetTradesEx(sid, seccode, lastcount, type);
        }

        public MultiLanralinTradeExResponse MultiGetTradesEx(string sid, MultiLanralinTradeRequest requests)
        {
            return this.Channel.MultiGetTradesEx(sid, requests);
        }
        public OtcTradeResponse GetOtcTrades(string sid, string seccode, int lastcount)
        {
            return this.Channel.GetOtcTrades(sid, seccode, lastcount);
        }
    }
}

/*
 * WCF proxy for the news service, forwarding sid and page ids to Channel to fetch info pages,
 * message groups and the pages path.
 */
using System.ServiceModel;
using Lanralin.Core;
using System.ServiceModel.Channels;

namespace Lanralin.CoreClient.Services
{
    public class NewsService : ClientBase<INewsService>, INewsService
    {
        public NewsService(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        #region INewsService Members

        /// <summary>
        /// GetInfoPage and GetMsgGroup take the same pageId argument but return different types.
        /// </summary>
        public Core.InfoPage GetInfoPage(string sid, string pageId)
        {
            return this.Channel.GetInfoPage(sid, pageId);
        }

        public string GetNewsPagesPath(string sid)
        {
            return this.Channel.GetNewsPagesPath(sid);
        }

        public Core.MsgGroup GetMsgGroup(string sid, string pageId)
        {
            return this.Channel.GetMsgGroup(sid, pageId);
        }
        #endregion
    }
}

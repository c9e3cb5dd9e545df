/*
 * Internal WCF proxy for the info service, usable only inside this assembly; every method forwards
 * directly to Channel. GetStatus and GetStatusExt need no sid, while the property lookups and
 * GetSecret take one.
 */
using System.ServiceModel;
using System.Xml.Linq;
using Lanralin.Core;
using System.ServiceModel.Channels;

namespace Lanralin.CoreClient.Services
{
    internal class LanralinInfoClient : ClientBase<ILanralinInfo>, ILanralinInfo
    {
        public LanralinInfoClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        public LanralinCoreStatus GetStatus()
        {
            return this.Channel.GetStatus();
        }

        /// <summary>
        /// includeUsers is nullable and passed through unchanged, so null reaches the service as
        /// null.
        /// </summary>
        public CoreSystemStatus GetStatusExt(bool? includeUsers)
        {
            return this.Channel.GetStatusExt(includeUsers);
        }

        public XElement GetCoreInfo(string sid)
        {
            return this.Channel.GetCoreInfo(sid);
        }

        public string GetCoreProperty(string sid, string pname)
        {
            return this.Channel.GetCoreProperty(sid, pname);
        }

        public string GetUserProperty(string sid, string pname)
        {
            return this.Channel.GetUserProperty(sid, pname);
        }

        public string GetSecret(string sid)
        {
            return this.Channel.GetSecret(sid);
        }

    }
 
}

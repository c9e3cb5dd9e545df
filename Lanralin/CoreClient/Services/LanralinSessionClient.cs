/*
 * WCF proxy for session calls: login, session listing, token renewal and disconnect, each
 * forwarded to Channel.
 */
using System.ServiceModel;
using Lanralin.Core;
using FensaVio;
using System.ServiceModel.Channels;
using System;

namespace Lanralin.CoreClient.Services
{
    public class LanralinSessionClient : ClientBase<ILanralinSession>, ILanralinSession
    {
        public LanralinSessionClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        /// <summary>
        /// Any exception from the call is logged through AceLogger and turned into a null return,
        /// so callers must treat null as a failed login; LoginExt has no such catch and lets
        /// exceptions propagate.
        /// </summary>
        public string Login(string userid, string token)
        {
            try
            {
                return this.Channel.Login(userid, token);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e, "LanralinSessionClient Login");
            }
            return null;
        }

        public string LoginExt(string userId, LoginInfo info)
        {
            return  this.Channel.LoginExt(userId, info);
        }

        public SessionUser[] GetSessions()
        {
            return  this.Channel.GetSessions();
        }
        public string RenewToken(string sid, string token)
        {
            return  this.Channel.RenewToken(sid,  token);
        }
        public string Disconnect(string sid)
        {
            return  this.Channel.Disconnect(sid);
        }
    }
}

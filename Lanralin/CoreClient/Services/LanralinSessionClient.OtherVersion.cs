/*
 * Exposes ILanralinSession as a WCF client built on ClientBase, forwarding each call to the
 * channel for the given binding and endpoint. Only Login guards its call. It logs the exception
 * message and returns null. Every other method lets communication or fault exceptions reach the
 * caller.
 */
using System;
using Lanralin.Core;
using System.ServiceModel;

namespace Lanralin.CoreClient.Services
{
	class LanralinSessionClient : ClientBase<ILanralinSession>, ILanralinSession
	{
		public LanralinSessionClient(System.ServiceModel.Channels.Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) 
		{}

        public string Login(string userid, string token)
        {
            try
            {
                return Channel.Login(userid, token);
            }
            catch (Exception ex)
            {
                Logger.WriteError("LanralinSessionClient Login: {0}", ex.Message);
            }
            // Null here stands for any failure, so callers cannot tell a transport error from a
            // server refusal.
            return null;
        }
        
		public string LoginExt(string userId, LoginInfo info)
		{
			return Channel.LoginExt(userId, info);
		}

        public SessionUser[] GetSessions()
        {
            return Channel.GetSessions();
        }


		public string RenewToken(string sid, string token)
		{
			return Channel.RenewToken(sid, token);
		}
        

        public string Disconnect(string sid)
        {
        	return Channel.Disconnect(sid);
        }
    }
}

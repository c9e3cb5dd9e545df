/*
 * Internal WCF proxy with one call, ItemUrl, which asks the service for a string for a seccode,
 * service kind and context.
 */
using System;
using System.ServiceModel;
using Lanralin.Core;
using System.ServiceModel.Channels;

namespace Lanralin.CoreClient.Services
{
    internal class WebMiscClient :  ClientBase<IWebMisc>, IWebMisc
    {
        public WebMiscClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }
        #region IWebMisc Members

        /// <summary>
        /// Any exception is logged through AceLogger and yields string.Empty, so a failed call and
        /// an empty reply look the same to the caller.
        /// </summary>
        public string ItemUrl(string sid, string seccode, string srvkind, string context)
        {
            try
            {
                return this.Channel.ItemUrl(sid, seccode, srvkind, context);
            }
            catch(Exception e)
            {
                AceLogger.WriteException(e,"WebMiscClient ItemUrl");
            }
            return string.Empty;
        }

        #endregion
    }
}

/*
 * WCF proxy for spreadsheet data, forwarding sid and cell function calls to Channel: Rtd for one
 * topic with its cell context and args, RtdList and RtdListEx for batches.
 */
using System.ServiceModel;
using Lanralin.Core;
using System.ServiceModel.Channels;

namespace Lanralin.CoreClient.Services
{
    public class SpreadServiceClient : ClientBase<ISpreadService>, ISpreadService
    {

        public SpreadServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }        
        
        public string Rtd(string sid, string topic, string cellContext, string[] args)
        {
            return Channel.Rtd(sid, topic, cellContext, args);
        }

        /// <summary>
        /// RtdList takes a bare SpreadFuncInfo array while RtdListEx wraps the batch in a
        /// SpreadFuncRequest; both return string arrays.
        /// </summary>
        public string[] RtdList(string sid, SpreadFuncInfo[] funcs)
        {
            return Channel.RtdList(sid, funcs);
        }

        public string[] RtdListEx(string sid, SpreadFuncRequest req)
        {
            return Channel.RtdListEx(sid, req);
        }

        public string GetStatus(string sid)
        {
            return Channel.GetStatus(sid);
        }
 
    }
}

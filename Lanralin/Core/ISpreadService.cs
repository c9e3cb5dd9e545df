/*
 * Only Rtd and RtdListEx carry WebGet templates, and their JSON replies are wrapped. RtdList and
 * GetStatus have no web attribute, so a web endpoint treats them as POST operations.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Lanralin.Core
{
    /// <summary>
    /// service to receive spread sheet function call from excel client.
    /// </summary>
    [ServiceContract( Namespace = "" )]
    public interface ISpreadService
    {
        /// <summary>
        /// Wrapped style nests the result under the operation's name, for example
        /// {"RtdResult":"..."}.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "rtd?sid={sid}&topic={topic}&context={cellContext}&args={args}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        string Rtd( string sid, string topic, string cellContext, string[] args );

        [OperationContract ]
        string[] RtdList( string sid, SpreadFuncInfo[] funcs );

        [OperationContract]
        [WebGet( UriTemplate = "rtdlistex?sid={sid}&f={req}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped )]
        string[] RtdListEx( string sid, SpreadFuncRequest req );

        [OperationContract]
        string GetStatus(string sid);
    }
}

/*
 * HTTP GET contract for trade listings. Each operation takes the session in session= and, apart
 * from the multi-request call, the security in s=. The two jack-trade operations answer in wrapped
 * JSON. The other three answer in bare XML, so their response object is the root element with no
 * wrapper around it.
 */
using System;

using System.ServiceModel;
using System.ServiceModel.Web;


using Lanralin.Core;

namespace Lanralin.Core
{
    [ServiceContract(Namespace = "solvelin")]
    public interface ILanralinTradeService
    {

        /// <summary>
        /// page, pageItems and top arrive as ints from the query; a key left out of the URL binds
        /// as 0.
        /// </summary>
        [OperationContract()]
        [WebGet(
            UriTemplate = "getjacktrades?s={seccode}&page={page}&pageItems={pageItems}&session={sid}&top={top}",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        JackTradeResponse GetJackTrades(String sid, String seccode, int page, int pageItems, int top);

        [OperationContract()]
        [WebGet(
            UriTemplate = "getjacktoptrades?s={seccode}&top={top}&lastidx={lastidx}&session={sid}",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Wrapped)
        ]
        JackTradeResponse GetJackTopTrades(String sid, String seccode, int top, int lastidx);

        [OperationContract()]
        [WebGet(
            UriTemplate = "gettradesex?s={seccode}&l={lastcount}&type={type}&session={sid}",
            ResponseFormat = WebMessageFormat.Xml,
            BodyStyle = WebMessageBodyStyle.Bare)
        ]
        LanralinTradeExResponse GetTradesEx(string sid, String seccode, int lastcount, string type);

        /// <summary>
        /// The requests= text must convert to MultiLanralinTradeRequest through the endpoint's
        /// query-string converter, because a GET carries no body.
        /// </summary>
        [OperationContract()]
        [WebGet(
            UriTemplate = "multigettradesex?requests={requests}&session={sid}",
            ResponseFormat = WebMessageFormat.Xml,
            BodyStyle = WebMessageBodyStyle.Bare)
        ]
        MultiLanralinTradeExResponse MultiGetTradesEx(string sid, MultiLanralinTradeRequest requests);

        [OperationContract()]
        [WebGet(
            UriTemplate = "getotctrades?s={seccode}&l={lastcount}&session={sid}",
            ResponseFormat = WebMessageFormat.Xml,
            BodyStyle = WebMessageBodyStyle.Bare)
        ]
        OtcTradeResponse GetOtcTrades(string sid, String seccode, int lastcount);
    }
}

/*
 * Declares a WCF session contract in the "solvelin" namespace with five HTTP GET operations. Each
 * UriTemplate maps query-string keys onto parameters, such as u to userid and t to token, and
 * replies are bare JSON. Login and LoginExt take a user id, while RenewToken and Disconnect name
 * the session through the session key.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Lanralin.Core
{
    [ServiceContract( Namespace = "solvelin" )]
    public interface ILanralinSession
    {
        [OperationContract]
        [WebGet(UriTemplate = "login?u={userid}&t={token}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string Login( string userid, string token );

        /// <summary>
        /// The i value must be convertible from a query string by the endpoint's
        /// QueryStringConverter to bind to LoginInfo.
        /// </summary>
        [OperationContract]
        [WebGet( UriTemplate = "loginext?u={userid}&i={info}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare )]
        string LoginExt( string userid, LoginInfo info );

        [OperationContract]
        [WebGet(UriTemplate = "renewtoken?session={sid}&t={token}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string RenewToken( string sid, string token );

        [OperationContract]
        [WebGet( UriTemplate = "disconnect?session={sid}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare )]
        string Disconnect( string sid );

        /// <summary>
        /// Takes no parameters; the array is returned as an unwrapped JSON array.
        /// </summary>
        [OperationContract]
        [WebGet( UriTemplate = "getsessions", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare )]
        SessionUser[] GetSessions();
    }
}

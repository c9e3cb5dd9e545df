/*
 * Declares a WCF service contract that adds administrative operations to IMessageService: user
 * creation, feeds-tree setup and saving, and adding, deleting or editing a user's sources. Each
 * operation is an HTTP GET whose query values the UriTemplate binds to the method arguments, and
 * each reply is JSON wrapped in an outer object.
 */
using System.Diagnostics.CodeAnalysis;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Lanralin.Message
{
    [ServiceContract(Namespace = "solvelin")]
    public interface IMessageAdminService : IMessageService
    {
        [OperationContract]
        [WebGet(UriTemplate = "AddUser?l={loginName}",
                   ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        int AddUser(string loginName);


        [WebGet(UriTemplate = "SetUserDefaultFeedsTree?u={userId}",
            ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract]
        string SetUserDefaultFeedsTree(int userId);

        /// <summary>
        /// The whole feeds tree travels as one query-string value, so callers must URL-encode it
        /// and it is bound by the length limits on request URLs.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "SaveUserFeedsTree?u={userId}&f={feedsTree}",
           ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        bool SaveUserFeedsTree(int userId, string feedsTree);



       
        /// <summary>
        /// The m value is converted to a LanralinMessageType, and the reply is the resulting source
        /// object serialized as JSON.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "AddSource?u={userId}&m={mType}&c={Caption}&r={url}",
                  ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        LanralinMessageSource AddSource(int userId, LanralinMessageType mtype, string caption,  string url);

        [OperationContract]
        [WebGet(UriTemplate = "DeleteSource?u={userId}&s={sourceId}",
                ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        string DeleteSource(int userId,int sourceId);

        [OperationContract]
        [WebGet(UriTemplate = "EditSource?u={userId}&s={sourceId}&c={newCaption}&r={newUrl}",
                ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        string EditSource(int userId,int sourceId, string newCaption, string newUrl);
    }
}

/*
 * Declares the web-facing message service contract. Each operation is an HTTP GET whose
 * query-string values are bound by name to the method parameters, and each result is returned as
 * wrapped JSON. GetMessagesRequestId returns a string id, and GetMessagesRequestUpdates and
 * CloseMessagesRequest both take that id, so clients must obtain it first. The other operations
 * look up users, feed trees, sources, messages, message bodies and securities, and mark messages
 * read or unread.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Collections.Generic;
using FensaVio;

namespace Lanralin.Message
{
    /// <summary>
    /// The contract namespace "solvelin" becomes the XML namespace of the contract, so any client
    /// contract must declare the same value to match these operations.
    /// </summary>
    [ServiceContract(Namespace = "solvelin")]
    public interface IMessageService
    {
        [OperationContract]
        [WebGet(UriTemplate = "GetUserId?l={userLogin}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        int GetUserId(string userLogin);


        /// <summary>
        /// The address segment comes from UriTemplate, not from the method name, so clients call
        /// GetUserFeedsTree, and renaming the method does not change the URL.
        /// </summary>
        [WebGet(UriTemplate = "GetUserFeedsTree?u={userId}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract]
        string GetUserSourcesTree(int userId);

        /// <summary>
        /// Served at GetSourcesInfo rather than GetSources; s carries the whole id list as a single
        /// string.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "GetSourcesInfo?s={sourcesIds}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<LanralinMessageSource> GetSources(string sourcesIds);


        [WebGet(UriTemplate = "GetSource?s={sourceId}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract]
        LanralinMessageSource GetSource(int sourceId);

        /// <summary>
        /// Every {name} in the template must match a parameter name exactly, which is why i binds
        /// to secsSymbols. A query value that is left out arrives as the type's default, not as the
        /// C# optional default, so omitting b gives bodyLength 0 rather than -1, and omitting max
        /// gives 0. The r value is parsed from the enum member name.
        /// </summary>
        [WebGet(UriTemplate = "GetMessagesRequestId?u={userId}&s={sourcesIds}&d={daysBack}&t={topN}&r={read}&i={secsSymbols}&m={matchString}&b={bodyLength}&l={lastMessageId}&max={maxItems}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract]
        string GetMessagesRequestId(int userId, string sourcesIds, int daysBack, int topN, LanralinReadState read = LanralinReadState.All, string secsSymbols = null, string matchString = null, int bodyLength = -1, int lastMessageId = -1, int maxItems = 0);

        [OperationContract]
        [WebGet(UriTemplate = "CloseMessagesRequest?id={requestId}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        void CloseMessagesRequest(string requestId);

        [OperationContract]
        [WebGet(UriTemplate = "GetMessagesRequestUpdates?id={requestId}&r={readList}&u={unreadList}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        LanralinMessagesResult GetMessagesRequestUpdates(string requestId, string readList, string unreadList);

        /// <summary>
        /// Uses the same query keys as GetMessagesRequestId except max, so one query string built
        /// by a client can serve both operations.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "GetMessages?u={userId}&s={sourcesIds}&d={daysBack}&t={topN}&r={read}&i={secsSymbols}&m={matchString}&b={bodyLength}&l={lastMessageId}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        LanralinMessagesResult GetMessages(int userId, string sourcesIds, int daysBack, int topN, LanralinReadState read = LanralinReadState.All, string secsSymbols = null, string matchString = null, int bodyLength = -1, int lastMessageId = -1);

        [OperationContract]
        [WebGet(UriTemplate = "GetMessages2?u={userId}&s={sourcesIds}&d={daysBack}&t={topN}&b={bodyLength}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        LanralinMessagesResult GetMessages2(int userId, string sourcesIds, int daysBack, int topN, int bodyLength = -1);

        [OperationContract]
        [WebGet(UriTemplate = "MarkMessagesAsRead?u={userId}&m={messagesIds}&r={read}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        bool MarkMessagesAsRead(int userId, string messagesIds, bool read);

        [OperationContract]
        [WebGet(UriTemplate = "GetMessageBody?u={userId}&m={messageId}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        string GetMessageBody(int userId, int messageId);

        [OperationContract]
        [WebGet(UriTemplate = "GetMessageSecurities?u={userId}&m={messageId}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<string> GetMessageSecurities(int userId, int messageId);


        /// <summary>
        /// With the wrapped body style, the returned object sits inside a JSON wrapper named after
        /// the operation result, so clients read GetSecuritiesWithMessagesResult rather than the
        /// bare object.
        /// </summary>
        [WebGet(UriTemplate = "GetSecuritiesWithMessages?u={userId}&d={daysBack}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        [OperationContract]
        LanralinSecurityMessageResult GetSecuritiesWithMessages(int userId, int daysBack);
    }
}

/*
 * Client proxy that maps each IMessageAdminService and IMessageService method onto a REST function
 * of the base HTTP client. Every method reads its own name through reflection and passes that
 * name, with its arguments in declaration order, to GetRestFuncResult. Replies for messages,
 * security info and sources come back as Http shapes or raw dictionaries, and
 * LanralinMessagesResultHttp, LanralinSecurityMessageResultHttp and LanralinMessageSourceHttp
 * convert them. The constructor registers the functions of both interfaces before any call is
 * made.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Lanralin.CoreClient.Http;
using Lanralin.Message;

namespace Lanralin.Http
{
    public class RssHttpServiceClient:BaseHttpServiceClient, IMessageAdminService, IMessageService
    {
            public RssHttpServiceClient(string url):base(url,"Mesg",typeof(IMessageAdminService))
            {
                // The base constructor receives IMessageAdminService, and the IMessageService
                // functions are merged into m_Funcs here; a name present in both takes the
                // IMessageService entry.
                var dic = CollectFuncs(typeof(IMessageService));
                foreach (var key in dic.Keys)
                {
                    m_Funcs[key] = dic[key];
                }
               
                // GetUserSourcesTree and GetSources are the local method names passed to
                // SetFuncTranslation, paired with GetUserFeedsTree and GetSourcesInfo.
                SetFuncTranslation("GetUserSourcesTree", "GetUserFeedsTree");
                SetFuncTranslation("GetSources", "GetSourcesInfo");            
            }



            /// <summary>
            /// NoInlining keeps this method in its own stack frame, so GetCurrentMethod reports
            /// CloseMessagesRequest as the function name and not the caller's name.
            /// </summary>
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            public void CloseMessagesRequest(string requestId)
            {
                string currentMethodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
                // The reply is ignored; only the call itself matters.
                GetRestFuncResult(currentMethodName, requestId);
            }

            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            public string GetMessageBody(int userId, int messageId)
            {
                string currentMethodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
                return GetRestFuncResult<string>(currentMethodName, userId, messageId);

            }

            /// <summary>
            /// The defaults -1, -1 and All are passed through unchanged. Their meaning is
            /// decided by the server.
            /// </summary>
            public LanralinMessagesResult GetMessages(int userId, string sourcesIds, int daysBack, 
                    int topN, LanralinReadState read = LanralinReadState.All, string secsSymbols = null,
                    string matchString = null, int bodyLength = -1, int lastMessageId = -1)
            {
                string currentMethodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
                // The default values -1 and All, as well as null strings, are sent unchanged.
                var getMessagesResult = GetRestFuncResult<LanralinMessagesResultHttp>(currentMethodName, userId, sourcesIds, daysBack,
                    topN, read, secsSymbols, matchString, bodyLength, lastMessageId);
                // The ?. yields null when the reply itself is null, instead of converting it.
                return getMessagesResult?.ToLanralinMessagesResult();             
                
            }

        /// <summary>
        /// A narrower form that sends only user, sources, days back, count and body length under
        /// the GetMessages2 name.
        /// </summary>
        public LanralinMessagesResult GetMessages2(int userId, string sourcesIds, int daysBack,
            int topN, int bodyLength = -1)
        {
            string currentMethodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
            var getMessagesResult = GetRestFuncResult<LanralinMessagesResultHttp>(currentMethodName,userId, sourcesIds, daysBack,
                topN,  bodyLength);
            return getMessagesResult?.ToLanralinMessagesResult();

        }
        public List<string> GetMessageSecurities(int userId, int messageId)
            {
                string currentMethodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
                return GetRestFuncResult<List<string>>(currentMethodName, userId, messageId);
                
            }

            public string GetMessagesRequestId(int userId, string sourcesIds, int daysBack,
                int topN, LanralinReadState read = LanralinReadState.All, string secsSymbols = null,
                string matchString = null, int bodyLength = -1, int lastMessageId = -1, int maxItems = 0)
            {
                string currentMethodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
                // Returns the server's string reply as is; GetMessagesRequestUpdates and
                // CloseMessagesRequest each take a requestId string.
                return GetRestFuncResult<string>(currentMethodName, userId, sourcesIds, daysBack,
                    topN, read, secsSymbols, matchString, bodyLength, lastMessageId, maxItems);
            }

            public LanralinMessagesResult GetMessagesRequestUpdates(string requestId, string readList, string unreadList)
            {
                string currentMethodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
                // readList and unreadList are sent as plain strings, without any parsing on this
                // side.
                var getMessagesUpdatesResult= GetRestFuncResult<LanralinMessagesResultHttp>(currentMethodName, requestId, readList, unreadList);
                return getMessagesUpdatesResult?.ToLanralinMessagesResult();
            }


            public LanralinSecurityMessageResult GetSecuritiesWithMessages(int userId, int daysBack)
            {
                string currentMethodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
                // Each entry is converted by ToLanralinSecurityMessageResult, which skips entries
                // that fail to convert rather than failing the whole reply.
                var getSecurityMessageResult = GetRestFuncResult<LanralinSecurityMessageResultHttp>(currentMethodName, userId, daysBack);
                return getSecurityMessageResult?.ToLanralinSecurityMessageResult(); 


            }

        public LanralinMessageSource GetSource(int sourceId)
        {
            string currentMethodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
            // The reply is read as a raw dictionary. ParseMsgSrceFromDic returns null for a null
            // reply, for a missing or non-long Id, or for any parse failure.
            var getSourceResult = GetRestFuncResult<Dictionary<string, object>>(currentMethodName, sourceId);
            return LanralinMessageSourceHttp.ParseMsgSrceFromDic(getSourceResult);
        }
     
        public List<LanralinMessageSource> GetSources(string sourcesIds)
        {
            string currentMethodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
            // A null reply gives null, not an empty list, and entries that cannot be parsed are
            // dropped from the result.
            var getSourcesListReply = GetRestFuncResult<List<object>>(currentMethodName, sourcesIds);
            return LanralinMessageSourceHttp.ParseMsgSrcesFromDicList(getSourcesListReply);
        }

            public int GetUserId(string userLogin)
            {
                string currentMethodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
                // The reply is typed as int, so the value comes from however GetRestFuncResult
                // converts the server's answer.
                return GetRestFuncResult<int>(currentMethodName, userLogin); 
                       

            }

            public string GetUserSourcesTree(int userId)
            {
                string currentMethodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
                return GetRestFuncResult<string>(currentMethodName, userId);
               
            }

        public bool MarkMessagesAsRead(int userId, string messagesIds, bool read)
        {
            string currentMethodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
            // messagesIds is sent as one string, and read picks the state the caller asks for.
            return GetRestFuncResult<bool>(currentMethodName, userId, messagesIds, read);
        }



        public LanralinMessageSource AddSource(int userId, LanralinMessageType mtype, string caption, string url)
            {
                string currentMethodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
                // The reply describing the new source goes through the same parser as GetSource,
                // so a reply without a long Id yields null.
                var addSourceReply = GetRestFuncResult<Dictionary<string, object>>(currentMethodName, userId, mtype, caption, url);
            return LanralinMessageSourceHttp.ParseMsgSrceFromDic(addSourceReply);
                
                
            }

        public int AddUser(string loginName)
        {
            string currentMethodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
            return GetRestFuncResult<int>(currentMethodName, loginName);
        }

        public string DeleteSource(int userId, int sourceId)
            {
                string currentMethodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
                // The server's string reply is returned unchanged.
                return GetRestFuncResult<string>(currentMethodName, userId, sourceId);
            }

            public string EditSource(int userId, int sourceId, string newCaption, string newUrl)
            {
                string currentMethodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
                return GetRestFuncResult<string>(currentMethodName, userId, sourceId, newCaption, newUrl);

            }
           

            public bool SaveUserFeedsTree(int userId, string feedsTree)
            {
                string currentMethodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
                // feedsTree is sent as one string, and the bool reply is returned as is.
                return GetRestFuncResult<bool>(currentMethodName, userId, feedsTree);
            }

             public string SetUserDefaultFeedsTree(int userId)
            {
                string currentMethodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
                return GetRestFuncResult<string>(currentMethodName, userId);
            }
 }






}

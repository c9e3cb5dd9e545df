/*
 * Client proxy for the message service. Every public method forwards its arguments unchanged to
 * the WCF channel created by ClientBase and returns whatever the channel returns, with no caching,
 * retries or error handling of its own. The caller must supply the binding and endpoint address
 * through the only constructor. Because the channel is typed as IMessageAdminService,
 * administrative calls such as AddUser and source editing travel over the same connection as
 * message reads.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.ServiceModel.Channels;


namespace Lanralin.Message
{
	/// <summary>
	/// Implementing both interfaces lets one proxy instance be passed wherever either contract is
	/// expected. ClientBase opens the channel on the first Channel access, and the caller must
	/// still close or abort the proxy.
	/// </summary>
	public class MessageServiceClient : ClientBase<IMessageAdminService>, IMessageAdminService, IMessageService
	{
		public MessageServiceClient( Binding binding, EndpointAddress remoteAddress ) :
			base( binding, remoteAddress ) {}

		#region IMessageAdminService
		public int GetUserId( string userLogin )
		{
			return Channel.GetUserId( userLogin );
		}

		public string GetUserSourcesTree( int userId )
		{
			return Channel.GetUserSourcesTree( userId );
		}
		#endregion

		#region IMessageService
		/// <summary>
		/// These C# defaults apply only to local callers. Whatever values result, including -1 for
		/// bodyLength, are passed explicitly to the channel rather than left out.
		/// </summary>
		public string GetMessagesRequestId( int userId, string sourcesIds, int daysBack, int topN, LanralinReadState read = LanralinReadState.All, string itemsSymbols = null, string matchString = null, int bodyLength = -1, int lastMessageId = -1, int maxItems = 0)
		{
			return Channel.GetMessagesRequestId(userId, sourcesIds, daysBack, topN, read, itemsSymbols, matchString, bodyLength, lastMessageId, maxItems);
		}

		public LanralinMessagesResult GetMessagesRequestUpdates(string requestId, string readList = null, string unreadList = null)
		{
			return Channel.GetMessagesRequestUpdates(requestId, readList, unreadList);
		}

		/// <summary>
		/// Takes the id returned by GetMessagesRequestId. Since nothing is returned, a failure
		/// shows up only as an exception thrown by the channel.
		/// </summary>
		public void CloseMessagesRequest(string requestId)
		{
			Channel.CloseMessagesRequest(requestId);
		}

		// метод для ARM сегмента C 2.6.3
		public LanralinMessagesResult GetMessages( int userId, string sourcesIds, int daysBack, int topN, LanralinReadState read, string itemsSymbols, string matchString, int bodyLength = -1, int lastMessageId = -1 )
		{
			return Channel.GetMessages( userId, sourcesIds, daysBack, topN, read, itemsSymbols, matchString, bodyLength, lastMessageId );
		}

		// метод для ASP сегмента C 2.6.6
		public LanralinMessagesResult GetMessages2(int userId, string sourcesIds, int daysBack, int topN, int bodyLength = -1)
		{
			return Channel.GetMessages2(userId, sourcesIds, daysBack, topN, bodyLength); 
		}

		public string GetMessageBody( int userId, int messageId )
		{
			return Channel.GetMessageBody( userId, messageId );
		}

		public List<string> GetMessageSecurities( int userId, int messageId )
		{
			return Channel.GetMessageSecurities( userId, messageId );
		}

		public bool MarkMessagesAsRead( int userId, string messagesIds, bool read )
		{
			return Channel.MarkMessagesAsRead( userId, messagesIds, read );
		}

		public LanralinMessageSource GetSource( int sourceId )
		{
			return Channel.GetSource( sourceId );
		}

		/// <summary>
		/// sourcesIds is forwarded as one string, so any list formatting is up to the caller.
		/// </summary>
		public List<LanralinMessageSource> GetSources( string sourcesIds )
		{
			return Channel.GetSources( sourcesIds );
		}

		public int AddUser( string userLogin )
		{
			return Channel.AddUser( userLogin );
		}

		public LanralinMessageSource AddSource( int userId, LanralinMessageType mtype, string caption, string url )
		{
			return Channel.AddSource( userId, mtype, caption, url );
		}

		public string DeleteSource( int userId, int sourceId )
		{
			return Channel.DeleteSource( userId, sourceId );
		}

		public string EditSource( int userId, int sourceId, string newCaption, string newUrl )
		{
			return Channel.EditSource( userId, sourceId, newCaption, newUrl );
		}

		// метод для сегмента C 2.6.30
		public string SetUserDefaultFeedsTree(int userId)
		{
			return Channel.SetUserDefaultFeedsTree(userId);
		}

		// метод для сегмента C 2.6.30
		public bool SaveUserFeedsTree( int userId, string feedsTree )
		{
			return Channel.SaveUserFeedsTree( userId, feedsTree );
		}

		/// <summary>
		/// Возвращает список инструментов, по которым создано хотя бы одно сообщение в указанном промежутке
		/// </summary>
		/// <param name="userId">Id пользователя</param>
		/// <param name="daysBack">Текущий день и дней в прошлое</param>
		public LanralinSecurityMessageResult GetSecuritiesWithMessages( int userId, int daysBack )
		{
			// daysBack goes through unchanged, so any range check happens on the service side or
			// not at all.
			return Channel.GetSecuritiesWithMessages(userId, daysBack);
		}
		#endregion
	}
}

using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

namespace Lanralin.Message
{
	/// <summary>
	/// Implemented by MessageServiceClient, which forwards every member unchanged to the service
	/// channel.
	/// </summary>
	public interface IMessageService
	{
		/// <summary>
		/// Starts a polling request. The returned id is what GetMessagesRequestUpdates and
		/// CloseMessagesRequest take. The filters follow GetMessages. Keep these defaults equal to
		/// MessageServiceClient's, since callers get the defaults of the type they call through.
		/// </summary>
		string GetMessagesRequestId(int userId, string sourcesIds, int daysBack, int topN, LanralinReadState read = LanralinReadState.All, string itemsSymbols = null, string matchString = null, int bodyLength = -1, int lastMessageId = -1, int maxItems = 0);
		/// <summary>
		/// readList and unreadList are null by default and are sent as given.
		/// </summary>
		LanralinMessagesResult GetMessagesRequestUpdates(string requestId, string readList = null, string unreadList = null);
		void CloseMessagesRequest(string requestId);

		/// <summary>
		/// Поиск сообщений по условиям
		/// </summary>
		/// <param name="userId">ID пользователя</param>
		/// <param name="sourcesIds">Список источников (через запятую), если задан равным "-1", то выбираются все источники</param>
		/// <param name="daysBack">Загружать за последних N дней, если равно нулю, то без ограничения</param>
		/// <param name="topN">Первое N из сообщений</param>
		/// <param name="itemsSymbols">Массив меток, хотя бы одна из которых содержится в загруженном сообщении, null означает отсутствие фильтра по меткам</param>
		/// <param name="matchString">Строка, по которой будет осуществляться отбор новостей. Работа аналогична команде DSEARCH: вхождение подстроки в дату/время, заголовок и тело новости</param>
		/// <param name="bodyLength">Длина тела сообщения. -1 полное сообщение, 0 вообще без тела сообщения, >0 определенное кол-во символов из сообщения</param>
		/// <param name="lastMessageId">Финиш по идентификатору новости</param>
		LanralinMessagesResult GetMessages( int userId, string sourcesIds, int daysBack, int topN, LanralinReadState read, string itemsSymbols, string matchString, int bodyLength = -1, int lastMessageId = -1 );

		/// <summary>
		/// Shorter form of GetMessages, without the read-state, ticker, text and lastMessageId
		/// filters.
		/// </summary>
		LanralinMessagesResult GetMessages2(int userId, string sourcesIds, int daysBack, int topN, int bodyLength = -1);

		// тело сообщения
		string GetMessageBody(int userId, int messageId);
		
		// тикеры
		List<string> GetMessageSecurities( int userId, int messageId );

		// отметить сообщения прочитанными
		bool MarkMessagesAsRead( int userId, string messagesIds, bool read );

		LanralinMessageSource GetSource( int sourceId );
		List<LanralinMessageSource> GetSources( string sourcesIds );

		int AddUser( string userLogin );
		LanralinMessageSource AddSource( int userId, LanralinMessageType mtype, string caption, string url );
		string DeleteSource( int userId, int sourceId );
		string EditSource( int userId, int sourceId, string newCaption, string newUrl );

		string SetUserDefaultFeedsTree(int userId);
		bool SaveUserFeedsTree( int userId, string feedsTree );

		/// <summary>
		/// Возвращает список инструментов, по которым создано хотя бы одно сообщение в указанном промежутке
		/// </summary>
		/// <param name="userId">Id пользователя</param>
		/// <param name="daysBack">Текущий день и дней в прошлое</param>
		LanralinSecurityMessageResult GetSecuritiesWithMessages( int userId, int daysBack );
	}
}

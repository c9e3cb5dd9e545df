/*
 * WCF client proxy for the day query service. Each method, Hodek included, forwards its arguments
 * unchanged to the channel that ClientBase opens for the binding and endpoint given to the
 * constructor, and returns the service's response.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Lanralin.Core;

namespace Lanralin.CoreClient.Services
{
	// Service class which exposes C# client.
	internal class LanralinDayService : ClientBase<ILanralinDayService>, ILanralinDayService
	{
		public LanralinDayService(Binding binding, EndpointAddress remoteAddress) : 
				base(binding, remoteAddress) { }

		public LanralinDayResponse Query(string sid, string query, string symbol)
		{
			return base.Channel.Query(sid, query, symbol);
		}

		/// <summary>
		/// Takes only sid and symbol and forwards them as given, like the other calls.
		/// </summary>
		public LanralinDayResponse Hodek(string sid, string symbol)
		{
			return base.Channel.Hodek(sid, symbol);
		}

		public LanralinDayQueryInfoResponse QueryFieldsInfo(string sid, string query)
		{
			return base.Channel.QueryFieldsInfo(sid, query);
		}

		public LanralinDayScalarResponse ExecuteScalar(string sid, string query)
		{
			return base.Channel.ExecuteScalar(sid, query);
		}

		public DateTime GetUpdateTime(string sid)
		{
			return base.Channel.GetUpdateTime(sid);
		}
	}
}

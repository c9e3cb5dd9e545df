/*
 * WCF client proxy for the database query service. Each method forwards its arguments unchanged to
 * the channel that ClientBase opens for the binding and endpoint given to the constructor, and
 * returns the service's response.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Lanralin.Core;

namespace Lanralin.CoreClient.Services
{
	// Service class which exposes C# client.
	internal class LanralinDBService : ClientBase<ILanralinDBService>, ILanralinDBService
	{
		public LanralinDBService(Binding binding, EndpointAddress remoteAddress) : 
				base(binding, remoteAddress) { }

		/// <summary>
		/// sid, db and query are passed through as given; no checking or escaping happens here.
		/// </summary>
		public LanralinDBResponse Query(string sid, string db, string query, string symbol)
		{
			return base.Channel.Query(sid, db, query, symbol);
		}

		public LanralinDBQueryInfoResponse QueryFieldsInfo(string sid, string db, string query)
		{
			return base.Channel.QueryFieldsInfo(sid, db, query);
		}

		public LanralinDBScalarResponse ExecuteScalar(string sid, string db, string query)
		{
			return base.Channel.ExecuteScalar(sid, db, query);
		}

		public DateTime GetUpdateTime(string sid, string db)
		{
			return base.Channel.GetUpdateTime(sid, db);
		}
	}
}

/*
 * Serves news content through one shared WCF service object built the same way as the alert
 * service. Each operation increments its counter, validates the session id through the security
 * manager, and on success asks NorvaNoServer.Instance for an info page, a message group or the
 * news pages path. The token is only checked, never passed on, and no per-user stats are recorded.
 * Every operation returns null when validation fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Threading;

using Lanralin;
using Lanralin.Collections;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Lanralin.Core {
	/// <summary>
	/// MaxItemsInObjectGraph raises the serializer's limit on objects in one message to 1048576.
	/// </summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, MaxItemsInObjectGraph = 1048576)]
	[ErrorHandlerBehavior(typeof(ServiceErrorHandler))]
	public class NewsService : INewsService, IHaveCounters {
		public static readonly NewsService Instance;
		public const string Name = "Lanralin/Core/LanralinNews";

		static NewsService() {
			Instance = new NewsService();
		}

		internal DSi<WebGetAttribute> m_GetAttributes = new DSi<WebGetAttribute>();

		private int[] m_Cnt = new int[Enum.GetValues(typeof(Cnt)).Length];
		private string[] m_CntNames = Enum.GetNames(typeof(Cnt));

		private NewsService() {
			// Being an out argument, this replaces the empty collection assigned at the field.
			NorvaNoServer.CollectWebAttributes(typeof(INewsService), out m_GetAttributes);
			ResetCounters();
		}

		#region INewsService Members

		public InfoPage GetInfoPage(string sid, string pageId) {
			IncrementCounter(Cnt.GetInfoPage);

			string err;
			LorroRix.Token token = NorvaNoServer.Instance.SecurityManager.GetSecuredToken(sid, out err);
			if (token == null || !string.IsNullOrEmpty(err))
				return null;

			// pageId goes through as given; the session only gates access.
			return NorvaNoServer.Instance.GetInfoPage(pageId);
		}

		public MsgGroup GetMsgGroup(string sid, string pageId) {
			IncrementCounter(Cnt.GetMsgGroup);

			string err;
			LorroRix.Token token = NorvaNoServer.Instance.SecurityManager.GetSecuredToken(sid, out err);
			if (token == null || !string.IsNullOrEmpty(err))
				return null;

			return NorvaNoServer.Instance.GetMsgGroup(pageId);
		}

		public string GetNewsPagesPath(string sid) {
			IncrementCounter(Cnt.GetNewsPagesPath);

			string err;
			LorroRix.Token token = NorvaNoServer.Instance.SecurityManager.GetSecuredToken(sid, out err);
			if (token == null || !string.IsNullOrEmpty(err))
				return null;

			string path = NorvaNoServer.Instance.GetCoreNetRoot();
			// Returns the root unchanged when it is null or empty; otherwise appends a "down"
			// folder, e.g. root C:\net gives C:\net\down.
			if (string.IsNullOrEmpty(path))
				return path;

			return System.IO.Path.Combine(path, "down");
		}
		#endregion


		#region Counters

		/// <summary>
		/// Declaration order, not method order, fixes each slot: GetNewsPagesPath is 1 and
		/// GetMsgGroup is 2, and m_CntNames lines up with these values.
		/// </summary>
		private enum Cnt {
			GetInfoPage = 0,
			GetNewsPagesPath,
			GetMsgGroup
		}

		private void IncrementCounter(Cnt c) {
			// Atomic, since concurrent calls may increment the same slot.
			Interlocked.Increment(ref m_Cnt[(int)c]);
		}

		public List<Tuple<string, int>> GetCounters() {
			List<Tuple<string, int>> res = new List<Tuple<string, int>>();
			for (int i = 0; i < m_Cnt.Length; i++) {
				res.Add(new Tuple<string, int>(m_CntNames[i], m_Cnt[i]));
			}
			return res;
		}

		public void ResetCounters() {
			for (int i = 0; i < m_Cnt.Length; i++) {
				m_Cnt[i] = 0;
			}
		}
		#endregion

	}
}

/*
 * Exposes alert operations through one shared WCF service object whose calls may run concurrently.
 * Each operation first bumps its own call counter. It then resolves the session id to a token
 * through the server's security manager. On success it hands the token's Id and the remaining
 * arguments to AlertsManager.Instance and returns that result unchanged. A failed lookup ends the
 * call early, returning the error text from string-returning operations and null from the rest,
 * while the per-operation counters are reported through IHaveCounters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Threading;

using Lanralin;
using Lanralin.Collections;
using System.ServiceModel;
using System.ServiceModel.Web;

using Lanralin.Core.SpreadSheet;

namespace Lanralin.Core {
	/// <summary>
	/// One instance serves every request and calls are not serialized, so shared fields such as the
	/// counter array see concurrent access.
	/// </summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
	[ErrorHandlerBehavior(typeof(ServiceErrorHandler))]
	public class AlertService : IAlertService, IHaveCounters {
		public const string Name = "Lanralin/Core/LanralinAlert";
		/// <summary>
		/// Built once by the static constructor; the instance constructor is private, so this is
		/// the only instance the class creates.
		/// </summary>
		public static readonly AlertService Instance;

		static AlertService() {
			Instance = new AlertService();
		}

		internal DSi<WebGetAttribute> m_GetAttributes = new DSi<WebGetAttribute>();

		/// <summary>
		/// One slot per Cnt member; indexing by (int)Cnt and pairing with m_CntNames by position
		/// both rely on the enum values running 0, 1, 2, … without gaps, since GetNames returns
		/// names ordered by value.
		/// </summary>
		private int[] m_Cnt = new int[Enum.GetValues(typeof(Cnt)).Length];
		private string[] m_CntNames = Enum.GetNames(typeof(Cnt));

		private AlertService() {
			// Fills m_GetAttributes from the web attributes declared on IAlertService; as an out
			// argument it replaces the empty collection assigned at the field.
			NorvaNoServer.CollectWebAttributes(typeof(IAlertService), out m_GetAttributes);
			ResetCounters();
		}

		#region IAlertService Members

		public string GetProperty(string sid, string prop) {
			IncrementCounter(Cnt.GetProperty);

			string err;
			// A non-empty err rejects the request even when a token came back; if token is null
			// and err is null or empty, that null or empty err is what gets returned.
			LorroRix.Token token = NorvaNoServer.Instance.SecurityManager.GetSecuredToken(sid, out err);
			if (token == null || !string.IsNullOrEmpty(err))
				return err;

			// Only this method and GetAlertsOccurred also record per-user stats, keyed by the Cnt
			// member's name, e.g. "GetProperty", with a count of 1 per call.
			NorvaNoServer.Instance.SecurityManager.AddUserCounterStats(token.Id, m_CntNames[(int)Cnt.GetProperty], 1);
			
			return AlertsManager.Instance.GetProperty(token.Id, prop);
		}

		public AlertsOccurred GetAlertsOccurred(string sid, DateTime lastRequest) {
			IncrementCounter(Cnt.GetAlertsOccurred);

			string err;
			LorroRix.Token token = NorvaNoServer.Instance.SecurityManager.GetSecuredToken(sid, out err);
			if (token == null || !string.IsNullOrEmpty(err))
				return null;

			NorvaNoServer.Instance.SecurityManager.AddUserCounterStats(token.Id, m_CntNames[(int)Cnt.GetAlertsOccurred], 1);

			return AlertsManager.Instance.GetAlertsOccurred(token.Id, lastRequest);
		}

		public Alert GetAlert(string sid, string alertId, bool refreshData) {
			IncrementCounter(Cnt.GetAlert);

			string err;
			LorroRix.Token token = NorvaNoServer.Instance.SecurityManager.GetSecuredToken(sid, out err);
			if (token == null || !string.IsNullOrEmpty(err))
				return null;

			// No per-user stats here; the token's Id is the only thing taken from the session.
			return AlertsManager.Instance.GetAlert(token.Id, alertId, refreshData);
		}

		public Alert[] GetAlerts(string sid, string item, bool refreshData) {
			IncrementCounter(Cnt.GetAlerts);

			string err;
			LorroRix.Token token = NorvaNoServer.Instance.SecurityManager.GetSecuredToken(sid, out err);
			if (token == null || !string.IsNullOrEmpty(err))
				return null;

			return AlertsManager.Instance.GetAlerts(token.Id, item, refreshData);
		}

		public AlertTemplateInfo[] GetAlertsTemplates(string sid, string item) {
			IncrementCounter(Cnt.GetAlertsTemplates);

			string err;
			LorroRix.Token token = NorvaNoServer.Instance.SecurityManager.GetSecuredToken(sid, out err);
			if (token == null || !string.IsNullOrEmpty(err))
				return null;

			return AlertsManager.Instance.GetAvailbleTemplates(token.Id, item);
		}

		/// <summary>
		/// DeleteAlert, ModifyAlert and GetProperty return the error text on a failed lookup,
		/// whereas the other operations return null.
		/// </summary>
		public string DeleteAlert(string sid, int alertId) {
			IncrementCounter(Cnt.DeleteAlert);

			string err;
			LorroRix.Token token = NorvaNoServer.Instance.SecurityManager.GetSecuredToken(sid, out err);
			if (token == null || !string.IsNullOrEmpty(err))
				return err;

			return AlertsManager.Instance.DeleteAlert(token.Id, alertId);
		}

		public Alert[] GetAlertsToEdit(string sid, string item) {
			IncrementCounter(Cnt.GetAlertsToEdit);

			string err;
			LorroRix.Token token = NorvaNoServer.Instance.SecurityManager.GetSecuredToken(sid, out err);
			if (token == null || !string.IsNullOrEmpty(err))
				return null;

			return AlertsManager.Instance.GetAlertsToEdit(token.Id, item);
		}

		public Alert RefreshAlertToEdit(string sid, string alertXml, bool refreshParams) {
			IncrementCounter(Cnt.RefreshAlertToEdit);

			string err;
			LorroRix.Token token = NorvaNoServer.Instance.SecurityManager.GetSecuredToken(sid, out err);
			if (token == null || !string.IsNullOrEmpty(err))
				return null;

			return AlertsManager.Instance.RefreshAlertToEdit(token.Id, alertXml, refreshParams);
		}

		public Alert ResetAlertData(string sid, string alertXml) {
			IncrementCounter(Cnt.ResetAlertData);

			string err;
			LorroRix.Token token = NorvaNoServer.Instance.SecurityManager.GetSecuredToken(sid, out err);
			if (token == null || !string.IsNullOrEmpty(err))
				return null;

			return AlertsManager.Instance.ResetAlertData(token.Id, alertXml);
		}

		public Alert CreateAlert(string sid, string templateId, string item) {
			IncrementCounter(Cnt.CreateAlert);

			string err;
			LorroRix.Token token = NorvaNoServer.Instance.SecurityManager.GetSecuredToken(sid, out err);
			if (token == null || !string.IsNullOrEmpty(err))
				return null;
			
			return AlertsManager.Instance.CreateAlert(token.Id, templateId, item);
		}
		
		public string ModifyAlert(string sid, string alertXml) {
			IncrementCounter(Cnt.ModifyAlert);

			string err;
			LorroRix.Token token = NorvaNoServer.Instance.SecurityManager.GetSecuredToken(sid, out err);
			if (token == null || !string.IsNullOrEmpty(err))
				return err;

			return AlertsManager.Instance.ModifyAlert(token.Id, alertXml);
		}
		

		#endregion

		#region Counters

		/// <summary>
		/// Adding an operation means adding a member here; both arrays size themselves from the
		/// enum, but members must stay contiguous from 0.
		/// </summary>
		private enum Cnt {
			GetProperty = 0,
			GetAlertsOccurred,
			GetAlert,
			GetAlerts,
			GetAlertsTemplates,
			DeleteAlert,
			GetAlertsToEdit,
			RefreshAlertToEdit,
			ResetAlertData,
			CreateAlert,
			ModifyAlert,
		}

		private void IncrementCounter(Cnt c) {
			// Atomic increment, because concurrent calls may hit the same slot.
			Interlocked.Increment(ref m_Cnt[(int)c]);
		}

		/// <summary>
		/// Builds name/count pairs in enum order, reading each slot one at a time without a lock.
		/// </summary>
		public List<Tuple<string, int>> GetCounters() {
			List<Tuple<string, int>> res = new List<Tuple<string, int>>();
			for (int i = 0; i < m_Cnt.Length; i++) {
				res.Add(new Tuple<string, int>(m_CntNames[i], m_Cnt[i]));
			}
			return res;
		}

		/// <summary>
		/// Sets every slot to zero; the constructor calls it before the instance serves any
		/// request.
		/// </summary>
		public void ResetCounters() {
			for (int i = 0; i < m_Cnt.Length; i++) {
				m_Cnt[i] = 0;
			}
		}
		#endregion
	}
}

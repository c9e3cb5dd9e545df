/*
 * Serves day-data queries as one shared instance that handles calls concurrently, and refreshes
 * its backing data on a timer that reschedules itself. Each public method first turns the session
 * id into a secured token, and returns an error-only result if that fails. Query takes an optional
 * provider prefix ending in '::', a comma-separated field list before 'select', and a symbol whose
 * placeholders are filled in before LanralinDayExecuter runs the SQL. Each listed field is then
 * looked up per row through NorvaNoServer and inserted as an extra column before CreateResponse
 * flattens the table into strings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Threading;
using Lanralin.Collections;
using System.Data;

namespace Lanralin.Core
{
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
	[ErrorHandlerBehavior(typeof(ServiceErrorHandler))]
	public class LanralinDayService : ILanralinDayService
	{
		public static readonly LanralinDayService Instance = new LanralinDayService();
		public const string Name = "Lanralin/Core/LanralinDay";

		internal DSi<WebGetAttribute> m_GetAttributes = new DSi<WebGetAttribute>();

		private Timer m_Timer;
		/// <summary>
		/// The normal refresh period is five minutes. ErrInterval shortens it to one minute after
		/// an update that returns zero.
		/// </summary>
		private int Interval = (int)new TimeSpan(0, 5, 0).TotalMilliseconds;
		private int ErrInterval = (int)new TimeSpan(0, 1, 0).TotalMilliseconds;

		#region Ctor

		public LanralinDayService()
		{
			NorvaNoServer.CollectWebAttributes(typeof(ILanralinDayService), out m_GetAttributes);
		}

		static LanralinDayService()
		{
			// Static field initializers run before this body, so Instance already exists when its
			// timer starts; the first use of the class starts the refresh cycle.
			Instance.InitTimer();
		}

		#endregion
		
		#region LanralinDayUpdate

		private void InitTimer()
		{
			// The timer is created disabled and armed only afterwards, so m_Timer is assigned
			// before HandleTimer can call Change on it. A due time of 0 with no period gives one
			// immediate refresh.
			m_Timer = new Timer(HandleTimer, null, Timeout.Infinite, Timeout.Infinite);
			m_Timer.Change(0, Timeout.Infinite);
		}

		/// <summary>
		/// One-shot cycle: stop the timer, run the update, then rearm once in finally, so runs
		/// don't overlap and the cycle survives exceptions. Exceptions are swallowed and keep the
		/// normal interval; only a result of 0 switches to the one-minute retry.
		/// </summary>
		private void HandleTimer(object state)
		{
			int interval = Interval;
			m_Timer.Change(Timeout.Infinite, Timeout.Infinite);

			try
			{
				int res = LanralinDayExecuter.UpdateLastPackage();
				if (res == 0) interval = ErrInterval;
			}
			catch {}
			finally { m_Timer.Change(interval, Timeout.Infinite); }
		}

		#endregion

		#region Interface implementation

		public LanralinDayResponse Query(string sid, string query, string symbol)
		{
			HttpSecurity.AllowCrossDomain();

			string error = string.Empty;
			var response = new LanralinDayResponse();

			var token = NorvaNoServer.Instance.SecurityManager.GetSecuredToken(sid, out error);
			if (token == null || !string.IsNullOrEmpty(error))
			{
				response.Error = error;
				return response;
			}

			if (query == null)
			{
				response.Error = "empty query";
				return response;
			}

			string sDataProvider = "";
			// A leading provider name before '::' is removed, trimmed and lowercased; '
			// Provident::$x select ...' gives 'provident' and the query '$x select ...'.
			if (query == (rx)@"^(.*?)::")
			{
				sDataProvider = rx.D1.Trim().FastToLower();
				query = rx.Post;
			}

			string toCompareWith = "provident";
			if (sDataProvider.Contains(toCompareWith))
				if (!NorvaNoServer.Instance.AllowPermission(sid, "pv", false))
				{
					response.Error = "no permission";
					return response;
				}

			// The text from 'select' to the end, matched case-insensitively, is the SQL; whatever
			// comes before it is read as a comma-separated list of extra fields.
			if (query != (rx_i)@"select\s.*$")
			{
				response.Error = "bad query";
				return response;	
			}
			
			string selectPart = rx.Pre;
			
			query = rx.D0;

			selectPart = selectPart.Trim();
			string[] fields = selectPart.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

			if (symbol != null)
			{
				// Placeholders are replaced as whole words, ignoring case. A query that uses
				// $issuer or $isin fails early when the symbol has no such value; otherwise a
				// missing value is just not substituted. An empty ISIN counts as missing.
				query += (rx_i)@"\$seccode\b" / symbol; 

				object issuerRes = NorvaNoServer.Instance.GetData(token.Id, symbol, "issuer_num");
				bool isIssuerValid = (issuerRes != null && !CoreResult.IsCoreError(issuerRes));

				if (query == (rx_i)@"\$issuer\b" && !isIssuerValid)
				{
					response.Error = "No Issuer For " + symbol;
					return response;
				}

				if (isIssuerValid)
				{
					query += (rx_i)@"\$issuer\b" / issuerRes.ToString();
				}

				object isinRes = NorvaNoServer.Instance.GetData(token.Id, symbol, "isin");
				bool isIsinValid = (isinRes != null && !CoreResult.IsCoreError(isinRes) && isinRes.ToString() != "");

				if (query == (rx_i)@"\$isin\b" && !isIsinValid)
				{
					response.Error = "No Isin For " + symbol;
					return response;
				}

				if (isIsinValid)
				{
					query += (rx_i)@"\$isin\b" / isinRes.ToString();
				}
			}

			var result = LanralinDayExecuter.ExecuteQuery(query, out error);

			if ((fields.Length > 0) && (result != null) && (result.Columns.Count > 0))
			{
				// The loop walks the fields backwards and moves each new column to ordinal 1,
				// which leaves them in their original order after the first column: for '$a, $b',
				// b goes to 1, then a goes to 1 and pushes b to 2.
				for (int i = fields.Length - 1; i >= 0; i--)
				{
					string s = fields[i];
					// Strips surrounding whitespace and the leading '$', so ' $last ' becomes
					// 'last'.
					s -= (rx)@"^\s*\$([^\s]+)\s*$" / "$1";
					DataColumn dc = result.Columns.Add(s);

					foreach (DataRow dr in result.Rows)
					{
						string seccode = null;
						// The first column is used as the security code for the lookup; a DBNull
						// cell passes null.
						if (dr[0] != null && (!(dr[0] is DBNull))) seccode = dr[0].ToString();

						object obj = NorvaNoServer.Instance.GetData(sid, seccode, s);

						dr[dc] = obj;
					}
					dc.SetOrdinal(1);
				}
			}

			return CreateResponse(result, error);
		}

		public LanralinDayScalarResponse ExecuteScalar(string sid, string query)
		{
			string error = string.Empty;
			var response = new LanralinDayScalarResponse();

			var token = NorvaNoServer.Instance.SecurityManager.GetSecuredToken(sid, out error);
			if (token == null || !string.IsNullOrEmpty(error))
			{
				response.Error = error;
				return response;
			}

			// Error is copied from the executer even on success. A null result leaves value unset.
			object result = LanralinDayExecuter.ExecuteScalar(query, out error);

			response.Error = error;

			if (result != null)
			{
				response.value = result.ToString();
				response.Type = typeof(object);
			}
			return response;
		}	

		private LanralinDayResponse CreateResponse(DataTable result, string error)
		{
			var resultStruct = new LanralinDayResponse();
			// A null table means the executer failed, and its message gets the '!ERROR!' prefix.
			// Otherwise each cell becomes its ToString, so DBNull cells show as empty strings.
			if (result == null)
			{
				resultStruct.Error = "!ERROR!" + error;
				return resultStruct;
			}
			
			IEnumerable<string> columnIdEnum_1 = result.Columns.OfType<DataColumn>().Select(x => x.ColumnName);
			resultStruct.Fields = columnIdEnum_1.ToArray();

			foreach (DataRow row in result.Rows)
			{
				var rowValAsString = row.ItemArray.Select<object, string>(x => x.ToString()).ToArray();
				resultStruct.Records.Add(rowValAsString);
			}

			return resultStruct;
		}

		public LanralinDayQueryInfoResponse QueryFieldsInfo(string sid, string query)
		{
			string error = String.Empty;
			var response = new LanralinDayQueryInfoResponse();

			var token = NorvaNoServer.Instance.SecurityManager.GetSecuredToken(sid, out error);
			if (token == null || !String.IsNullOrEmpty(error))
			{
				response.Error = error;
				return response;
			}

			var result = LanralinDayExecuter.ExecuteQuery(query, out error);
			if (result == null)
			{
				response.Error = "!ERROR!" + error;
				return response;
			}

			LanralinDayFieldInfo[] resultValue = result.Columns.OfType<DataColumn>().Select(x => new LanralinDayFieldInfo(x.ColumnName, x.DataType)).ToArray();
			response.FieldInfoList = resultValue;

			return response;
		}

		public LanralinDayResponse Hodek(string sid, string symbol)
		{
			string query, type;
			// Runs the configured 'hodek' query only when it exists and its type is 'day';
			// otherwise it returns null rather than an error response.
			if (!WelvaTia.QueryConfig.Instance.GetQuery("Hodek", "hodek", out type, out query))
				return null;
			if (query == null || type != "day")
				return null;
			return Query(sid, query, symbol);
		}

		public DateTime GetUpdateTime(string sid)
		{
			string error = String.Empty;

			var token = NorvaNoServer.Instance.SecurityManager.GetSecuredToken(sid, out error);
			if (token == null || !String.IsNullOrEmpty(error))
			{
				// DateTime.MinValue signals a failed session check, because the return type has no
				// error field.
				return DateTime.MinValue;
			}

			return LanralinDayExecuter.LastUpdateTime;
		}

		#endregion Interface implementation
	}
}

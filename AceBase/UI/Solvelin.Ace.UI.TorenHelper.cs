/*
 * Lazily created singleton that answers trade and account calls for a trading server this build
 * does not support. Start logs and returns false, order calls return "err:" strings, and account
 * lookups return null. Account names are resolved in the background. GetAccountName returns a
 * cached name, or queues the id and arms a one-shot timer. GetAccountNameTimer then resolves the
 * queued ids, caches them and notifies CoreClient. Because Available is always false, each
 * resolved name is the id itself.
 */
using System;
using System.Collections.Generic;
using Lanralin;
using Lanralin.Core;
using Lanralin.Collections;
using Lanralin.CoreClient;
using Lanralin.CoreClient.Http;
using Lanralin.Message;
using System.Xml.Linq;

namespace Solvelin.Ace.UI
{
    public class TorenHelper : ITradeHelper, ICoreClientBase
    {
		/// <summary>
		/// volatile, so that a thread reading the reference outside the lock sees the object fully
		/// constructed.
		/// </summary>
		private static volatile TorenHelper instance;
		private static object syncRoot = new Object();
		
       
        private int CheckUrlInterval = (int)new TimeSpan(0, 0, 10).TotalMilliseconds;
        
        private string m_Url;
        private string m_User;

        private DSi<TorenAccount> m_AccountsDict;


		private bool m_TorenConnected;
		
		private System.Collections.Concurrent.ConcurrentDictionary<string, string> m_AccountNamesCache = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();
		private System.Collections.Concurrent.ConcurrentDictionary<string, bool> m_AccountsToGet = new System.Collections.Concurrent.ConcurrentDictionary<string, bool>();
		
		
		private System.Threading.Timer m_AccNameTimer;
        private System.Threading.Timer m_CheckUrlTimer;
        private volatile bool m_OnCheckConnection = false;

        public TorenHelper()
        {
            // Created disarmed, with both due time and period Infinite; only GetAccountName arms
            // it.
            m_AccNameTimer = new System.Threading.Timer(GetAccountNameTimer, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        }


        public bool Connected
        {
            get
            {
	            return m_TorenConnected;
            }
        }

       public static TorenHelper Instance
		{
			get 
			{
				// Double-checked locking: the outer test avoids taking the lock once the instance
				// exists, and the inner test stops two racing threads from each creating one.
				if (instance == null) 
				{
					lock (syncRoot) 
					{
						if (instance == null)
					    {
						     instance = new TorenHelper();
                        }                        
					}
				}

				return instance;
			}
		}

        public void OnConnected()
        {
        }

        public void OnPermissions()
        {
        }

        public bool Available
        {
            get
            {            
	            return false;
            }
            
        }


		
       
        public string GetAccountName(string id)
        {
            if (id == null)
            {
                return null;
            }
            string name;
            if (m_AccountNamesCache.TryGetValue(id, out name))
            {
                return name;
            }
            // When m_Url is null and CoreClient has a dealer URL, a fixed placeholder is returned
            // and the id is not queued.
            if (m_Url == null && !String.IsNullOrEmpty(CoreClient.Instance.ActualDealerUrl))
            {
	            return "חסר";
            }
            // TryAdd ignores an id that is already queued. Change(10, -1) fires the callback once,
            // 10 ms later, and each new call moves that to 10 ms after the latest call.
            m_AccountsToGet.TryAdd(id, true);
			m_AccNameTimer.Change(10, -1);
            // This placeholder is returned until the timer has cached a name for the id.
            return "מתעדכן";
        }
        
        private string GetAccountNameInternal(string id)
        {
            // Available is false, so this branch returns the id unchanged.
            if (!Available || !Connected)
            {
                return id;
            }
            TorenAccount acct = TorenHelper.Instance.GetAccount(id);
            if (acct == null)
            {
                return "N/A";
            }
            return acct.AccountName;
        }
        
        /// <summary>
        /// Runs on a thread-pool thread. Ids are collected first and removed after the loop, and an
        /// id queued after enumeration starts may stay queued until the timer fires again.
        /// </summary>
        private void GetAccountNameTimer(object state)
		{
			List<string> accountsWithName = new List<string>();
			foreach (var id in m_AccountsToGet.Keys)
			{
				string name = null;
				try
				{
					name = GetAccountNameInternal(id);
				}
				catch (Exception ex)
				{
					AceLogger.WriteError("GetAccountNameTimer() - failed to get name for {0}", id);
					// A failure ends the whole pass. Ids already cached in this pass stay queued
					// along with the rest, and the timer is not armed again until GetAccountName
					// is next called.
					return;
				}
				// The update function (k, v) => v keeps an existing cached name, so a new name is
				// stored only for an id not cached yet.
				m_AccountNamesCache.AddOrUpdate(id, name, (k, v) => v);
				// Notification comes after caching, so a listener that calls GetAccountName gets
				// the new name.
				CoreClient.Instance.NotifyAccountNameChanged(id);
				accountsWithName.Add(id);
			}
			
			foreach (string id in accountsWithName)
			{
				bool value;
				m_AccountsToGet.TryRemove(id, out value);
			}
		}
        
        

        public string GetToken()
        {
            return CoreClient.Instance.LoginToken; 
        }

    


    

        #region ICoreClientBase Members

        public bool Start(string url, string user, string token)
        {
            // Only whether a token is present is logged, not the token itself.
            AceLogger.WriteError("[Torenclient] start with url={0} user={1} token={2} - TOREN NOT SUPPORTED", url, user, (String.IsNullOrEmpty(token) ? "NO TOKEN" : "has token"));
            return false;
            
            
        }
        #endregion

        #region Accounts

        public XElement GetAllAccountsXml()
        {
            return new XElement("error", "No Toren support");
        }
      

        public TorenAccount GetAccount(string id)
        {
            return null;
        }

        public object GetAccountRecordFieldValue(string account, string source, string fld)
        {
            return null;
        }

        #endregion



        /// <summary>
        /// Every order method returns an "err:"-prefixed string instead of throwing, so callers
        /// check the prefix.
        /// </summary>
        public string SubmitOrder(Context context, Item item, OrderParams op)
        {
            return "err:Toren not supported";
        }

        public string SubmitOrder(int accountId, string op, string subop, string symbol, decimal amount, decimal rate, string instructions)
        {
            return "err:שרת מסחר לא פעיל";
        }

        public string UpdateOrder(int accountId, int orderId, string op, string subop, string symbol, decimal amount, decimal rate, string instructions)
        {
            return "err:שרת מסחר לא פעיל";
        }

        public string CancelOrder(int accountId, int orderId, string symbol)
        {
            return "err:שרת מסחר לא פעיל";
        }

        #region ITradeHelper Members

        /// <summary>
        /// The argument is ignored, and the result is the same as the parameterless GetToken.
        /// </summary>
        public string GetToken(string s)
        {
            return CoreClient.Instance.LoginToken;
        }
		
        public void OnSubscribeAccount(string userId, int accountId)
        {
            // Subscription notifications are only logged; no state changes.
            Logger.WriteVerbose("Got an OnSubscribeAccount notification from Torenclient for {0}:{1}", userId, accountId);
        }
		
        public void OnUnsubscribeAccount(string userId, int accountId)
        {
            Logger.WriteVerbose("Got an OnUnsubscribeAccount notification from Torenclient for {0}:{1}", userId, accountId);
        }
        #endregion
    }
}

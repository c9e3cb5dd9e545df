/*
 * Exposes account data to the core as a data provider named "Account". Initialize reads options
 * from the application config section, falling back to core properties, and picks one
 * AccountManager subclass by a substring of its type name. It then hands that manager the
 * calculators provider and options, runs its Init and clears the core's provider caches. Manager
 * and CoreServer are static, so every provider instance shares whichever manager was last
 * assigned. Data, field, account and login requests then go to that manager, and null or unknown
 * results are turned into CoreResult codes.
 */
using System.Collections.Generic;
using System.Xml;
using Lanralin;
using Lanralin.Core;
using Lanralin.Core.Calculator;
using FensaVio;

namespace Solvelin.Ace.AccountProvider
{
    /// <summary>
    /// Data provider named "Account" that picks one static AccountManager from configuration and
    /// forwards requests to it.
    /// </summary>
    public class AccountProvider : ILanralinDataProvider, ICoreNotify
    {
        #region Data Members

        /// <summary>
        /// Static, so it is set by any instance's Initialize and also read by the static order
        /// source lookup through Manager's use of it.
        /// </summary>
        public static ICoreServer CoreServer;
        /// <summary>
        /// Static and null until Initialize matches a type name; the members that check it return
        /// null, an empty element or NotAvailable until then.
        /// </summary>
        public static AccountManager Manager;

        private CalculatorsProvider m_CalculatorsProvider;
        /// <summary>
        /// Filled by InitAccountOptions and passed to the manager before its Init runs.
        /// </summary>
        private AccountManagerOptions m_AccountOptions = new AccountManagerOptions();
        /// <summary>
        /// Config section that GetAccountProperty reads before it falls back to core properties.
        /// </summary>
        private string m_AccountConficSection = "applicationSettings/Lanralin.Core.Properties.Accounts";

        #endregion

        #region ILanralinDataProvider Members

        public AccountProvider(CalculatorsProvider calcProvider)
        {
            m_CalculatorsProvider = calcProvider;
        }

        public string GetName()
        {
            return "Account";
        }

        public virtual bool SupportParmLess { get => false; }

        public XmlElement GetStatus(string userId, XmlDocument doc)
        {
            // Always returns an element named after the provider; the Manager attribute and the
            // manager's own status are added only when a manager exists.
            XmlElement e = doc.CreateElement(GetName());
            if (Manager == null)
                return e;
            string typeName = Manager.GetType().Name;
            e.SetAttribute("Manager", typeName);

            Manager.AppendStatus(doc, e);
            return e;
        }

        public bool Initialize(ICoreServer server)
        {
            // Set before InitAccountOptions, which returns early and leaves every option at its
            // default when the server is null.
            CoreServer = server;
            InitAccountOptions();
            // Example: "Custom.PelicanAccountManager" contains "PelicanAccountManager" and selects
            // the Pelican source, while a name containing both "XmlAccountManager" and another
            // type name matches the XML source first.
            string name = m_AccountOptions.TypeName;
            // An empty type name or one naming the XML manager selects the XML source; other names
            // match by substring in this order.
            if (string.IsNullOrEmpty(name) || name.Contains("XmlAccountManager"))
            {
                Manager = new XmlAccountManager(server);
            }
            else if (name.Contains("PozisiaAccountManager"))
            {
                Manager = new PozisiaAccountManager(server);
            }
            else if (name.Contains("PelicanAccountManager"))
            {
                Manager = new PelicanAccountManager(server);
            }
			else if (name.Contains("TorenAccountManager"))
			{
				Manager = new TorenAccountManager(server);
			}
			else
            {
                AceLogger.WriteError("AccountProvider: cannot find provider {0}", name);
                // An unmatched name returns false without assigning Manager, so any earlier
                // manager stays in place.
                return false;
            }
            // Provider and options are set before Init so Init can use them.
            Manager.CalculatorsProvider = m_CalculatorsProvider;
            Manager.Options = m_AccountOptions;
            try
            {
                Manager.Init();
            }
            catch(System.Exception e)
            {
                AceLogger.WriteException(e, "Account manager failed to initialize");
                return false;
            }

            // get rid of old cached accounts (if switch account provider)
            CoreServer.ClearProvidersCache();

            Logger.WriteInfo("AccountProvider Init. Manager = {0}", Manager.GetType().Name);
            return true;
        }

        public string GetAttribute()
        {
            return null;
        }

        #endregion

        /// <summary>
        /// The application config section wins; an empty value falls back to the core property.
        /// </summary>
        string GetAccountProperty(string prop)
        {
            // The empty default means a missing key falls through to the core property.
            string res = FensaVio.Misc.GetAppConfigString(m_AccountConficSection, prop, "");
            if (string.IsNullOrEmpty(res))
                res = CoreServer.GetCoreProperty(prop);
            return res;
        }

        void InitAccountOptions()
        {
            if (CoreServer == null)
                return;
            m_AccountOptions.TypeName = GetAccountProperty("AccountTypeName");
            m_AccountOptions.ConnectionString = GetAccountProperty("AccountConnectionString");
            m_AccountOptions.DealerURL = GetAccountProperty("DealerURL");
            m_AccountOptions.DealerUser = GetAccountProperty("DealerUser");
            m_AccountOptions.DealerPassword = GetAccountProperty("DealerPassword");
        }

        #region GetData

        /// <summary>
        /// Checks run in this order: a null item or field gives InvalidParameters, a field the
        /// manager does not claim gives NotFound, and a null value from the manager becomes
        /// NotAvailable. For the base manager, "accountname" with no context therefore returns
        /// NotAvailable.
        /// </summary>
        public object GetData(string userId, Item item, Field f, Context context = null)
        {
            if (item == null || f == null)
            {
                return CoreResult.InvalidParameters;
            }
            // Several members here use Manager without a null check and need Initialize to have
            // succeeded.
            if (!Manager.IsMyField(item, f))
            {
                return CoreResult.NotFound;
            }
            object data = Manager.GetData(userId, item, f, context);
            if (data == null)
                data = CoreResult.NotAvailable;
            return data;
        }

		/// <summary>
		/// Order source data exists only for the Toren manager; other managers give null.
		/// </summary>
		public static object GetOrderSourceData(string userId, string account, string source, string fld)
		{
			var toren = Manager as TorenAccountManager;
			if (toren == null)
				return null;
			return toren.GetOrderSourceData(userId, account, source, fld);
		}

        public object GetItemType(Item item)
        {
            if (Manager == null)
                return CoreResult.NotAvailable;
            // Asks for "itemtype" with no user or context. The base GetData answers only
            // "accountname" and returns null for a null context, so a subclass override must
            // supply this value.
            return Manager.GetData(null, item, new Field("itemtype"), null);
        }


        public object GetFieldInfo(string userId, Field field)
        {
            if (field == null)
            {
                return CoreResult.InvalidParameters;
            }
            FieldInfo fieldInfo = Manager.GetFieldInfo(field);
            if (fieldInfo == null)
            {
                return CoreResult.NotFound;
            }
            return fieldInfo;
        }

        public FieldInfoList GetAllFields(string userId)
        {
            FieldInfoList fields = new FieldInfoList();
            // A new list is built on each call, so callers can change it without touching the
            // manager's own field list.
            fields.AddRange(Manager.GetFields());
            return fields;
        }

        #endregion

        #region Not Supported

        public ItemInfo GetItemInfo(string userId, string symbol)
        {
            return Manager.GetItemInfo(userId, symbol);
        }

        public ItemInfoList GetAllItems(string userId)
        {
            return null;
        }

        public void OnNotification(string msg)
        {
            Manager.OnNotification(msg);
        }

        #endregion

        public IAceAccount GetAccount(string userId, Context context)
        {
            if (Manager == null)
                return null;
            if (context == null)
                return null;
            // The context's "account" value is passed to the manager as the account id; an unknown
            // id gives whatever the manager returns for it.
            var accountId = context["account"];
            return Manager.GetAccountById(userId, accountId);
        }

		public List<IAceAccount> GetAllAccounts(string userId)
		{
			// Gives null rather than an empty list when no manager is set, so callers must tell
			// the two apart.
			if (Manager == null)
				return null;
			return Manager.GetAccounts(userId);
		}

        public void Close()
        {
        }

        public void OnUserLogin(string user, string software, string version)
        {
            if (Manager != null)
            {
                Manager.OnUserLogin(user, software, version);
            }
        }

        public void OnUserLogoff(string user, string token)
        {
            if (Manager != null)
            {
                Manager.OnUserLogoff(user, token);
            }
        }

    }

}

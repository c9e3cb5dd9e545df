/*
 * Provides an account manager that reports itself disabled and does no work. Init and GetAccounts
 * log an error, and the query methods return null, empty lists or default values. SetAccount is
 * the only member that throws, and it raises NotSupportedException. TryGetRateMult reports failure
 * with a NaN multiplier, while IsMyField and OnAccountsRefresh pass straight to the base class, so
 * their results match the base behaviour.
 */
using System;
using System.Collections.Generic;
using Lanralin;
using Lanralin.Collections;

using Lanralin.Core.Calculator;
using Lanralin.Web;
using Lanralin.Core;

namespace Solvelin.Ace.AccountProvider
{    
    public class TorenAccountManager : AccountManager
    {
        /// <summary>
        /// These fields are static, so each value is shared by every instance in the process.
        /// </summary>
        public static String Token = null;
        public static string TorenURL = null;

        LanralinDealerHelper m_DealerHelper = new LanralinDealerHelper(false);

        internal TorenAccountManager(ICoreServer core)
            : base(core)
        {
        }

        public override void Init()
        {
            AceLogger.WriteError("TorenAccountManager.Init() - Toren Not Supported");
        }

        public override string ChooserTypeName
        {
            get { return ("Solvelin.Ace.UI.AccountChooser"); }
        }

        public override bool Enabled
        {
            get { return (false); }
        }
      
        /// <summary>
        /// Returns a new empty list rather than null, so callers can iterate the result without a
        /// null check.
        /// </summary>
        public override List<IAceAccount> GetAccounts(string userId)
        {
            AceLogger.WriteError("<torenaccountmgr> get accounts failed - NOT SUPPORTED");
            return (new List<IAceAccount>());
        }

        public override AceAccountHoldings GetHoldings(string userId, IAceAccount account)
        {
            return null;
        }

        public override List<Item> GetContextItems(string userId, Context context, bool headers)
        {
            return new List<Item>();
        }


        /// <summary>
        /// Callers that change accounts through this manager get an exception, not a silent no-op.
        /// </summary>
        public override void SetAccount(IAceAccount account)
        {
            throw new NotSupportedException();
        }

        public override IAceAccount GetAccountById(string userId, string id)
        {
            return null;
        }

        public object GetOrderSourceData(string userId, string account, string source, string fld)
        {
            return null;
        }

        public override bool IsMyField(Item item, Field field)
        {
            if (base.IsMyField(item, field) == true) return true;

            return false;
        }

        /// <summary>
        /// update is set to DateTime.MinValue alongside the null result, because out parameters
        /// must be assigned on every path.
        /// </summary>
        public override object GetData(string userId, Item item, Field field, Context context, out DateTime update)
        {
            update = DateTime.MinValue;
            return null;
        }

        public override ItemInfo GetItemInfo(string userId, string symbol)
        {
            return null;
        }

        public override void OnUserLogoff(string user, string token)
        {
        }

        public override void OnAccountsRefresh()
        {
            base.OnAccountsRefresh();
        }


        public override void AppendStatus(System.Xml.XmlDocument doc, System.Xml.XmlElement root)
        {
        }

        /// <summary>
        /// Returning false with NaN means no multiplier is known for any symbol.
        /// </summary>
        protected override bool TryGetRateMult(string symbol, out double mult)
        {
            mult = double.NaN;
            return false;
        }

        public override void DebugPopup(string userId)
        {
        }
    }
}

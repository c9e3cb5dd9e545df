/*
 * This account lists only the held items where at least one of current, morning or simulation par
 * value is nonzero. Its Id and Name always read as empty strings, and assigning Name has no
 * effect.
 */
namespace Solvelin.Ace.AccountProvider
{
    using System.Collections.Generic;

    using Lanralin.Core;

    public class TorenAccount : AceAccountBase
    {
        private TorenAccountManager m_AccountManager;

        public TorenAccount(TorenAccountManager pam)
        {
            m_AccountManager = pam;
        } // ctor

        public override Item[] GetHoldings(string userId)
        {
            List<Item> retVal = new List<Item>();

            // only items that have a current, morning or sim amount that is not 0
            foreach (KeyValuePair<Item, AceHolding> kvp in this.m_AccountHoldings)
            {
                AceHolding h = kvp.Value;

                // An item whose three values are all zero is left out of the result, even though
                // it is still in the holdings dictionary.
                if (h.CurrentParVal != 0 || h.MorningParVal != 0 || h.SimParVal != 0)
                    retVal.Add(kvp.Key);
            }

            return retVal.ToArray();
        } //GetHoldings


        #region IAceAccount Members

        public override string Id
        {
            get { return ""; }
        }

        public override string Name
        {
            get
            {
                return "";
            }

            set
            {

            }
        }

        #endregion

    } //class
} //namespace

/*
 * Keeps a separate result cache for each Context and passes the current Context into data
 * requests. GetComputedValues picks the cache: a null Context uses the base cache, and any other
 * Context gets its own dictionary, created on first use. ForceRecalc sets Context to each known
 * context in turn so the base method clears that context's cache, then clears the base cache with
 * Context null.
 */
using System;
using System.Collections.Generic;

namespace Lanralin.Core.Calculator
{
    public abstract class BaseCalculatorWithContext : BaseCalculator
    {
        #region Privates

        private readonly Dictionary<Context, Dictionary<Item, object[]>> m_ContextComputedValues = new Dictionary<Context, Dictionary<Item, object[]>>();

        #endregion

        #region Constructor

        protected BaseCalculatorWithContext(string symbol, string nameSpace, string description) : base(symbol, nameSpace, description) { }

        #endregion

        #region Properties

        public Context Context { get; internal set; }

        #endregion

        #region Virtual/Override

        protected override Dictionary<Item, object[]> GetComputedValues()
        {
            if (Context == null)
                return base.GetComputedValues();

            if (!m_ContextComputedValues.ContainsKey(Context))
                m_ContextComputedValues[Context] = new Dictionary<Item, object[]>();
            return m_ContextComputedValues[Context];
        }

        internal override void ForceRecalc()
        {
            foreach (var context in m_ContextComputedValues.Keys)
            {
                Context = context;
                base.ForceRecalc();
            }
            Context = null;
            base.ForceRecalc();
        }

        /// <summary>
        /// Clears only the given context's cache and leaves Context set to that context afterwards.
        /// </summary>
        internal void ForceRecalc(Context context)
        {
            Context = context;
            base.ForceRecalc();
        }

        protected override object GetAceRTData(String sid, Item item, Field field)
        {
            return CalcsProvider.CoreServ.GetData(sid, item, field, Context);
        }


        #endregion
    }
}

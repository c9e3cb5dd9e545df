using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanralin.Core.SpreadSheet
{
    /// <summary>
    /// Finds options of an underlying asset: its option chains are the clusters that
    /// BsCommodInfoHelper lists for it; an option's expiry, strike and kind are its fields
    /// internal_expiration_date_bursa, exercise_price_adjusted and IsCall.
    /// </summary>
    public class BSLookupManager
    {
        public static readonly BSLookupManager Instance = new BSLookupManager();

        internal class OptionRec
        {
            public string Symbol;
            public DateTime Expiry;
            public double Strike;
            public bool IsCall;
        }

        private BSLookupManager()
        { }

        internal ICoreServer CoreServ { get; private set; }

        public void Initialize(ICoreServer coreServ)
        {
            CoreServ = coreServ;
        }

        /// <summary>
        /// The option of the underlying whose strike is nearest its last price: expiry "short" is
        /// the nearest expiry, "long" the farthest, a number n the n-th; callOption "put" (or "p")
        /// gives puts, anything else calls. #N/A when there is none; NotInCache while a chain loads.
        /// </summary>
        public object GetAtmOption(string userId, string underlying, string expBehaviour, string callOption)
        {
            List<OptionRec> options;
            object err = GetOptions(userId, underlying, out options);
            if (err != null)
                return err;
            bool isCall = !(string.Equals(callOption, "put", StringComparison.OrdinalIgnoreCase) || string.Equals(callOption, "p", StringComparison.OrdinalIgnoreCase));
            List<DateTime> expiries = Expiries(options);
            int n;
            int idx = string.Equals(expBehaviour, "long", StringComparison.OrdinalIgnoreCase) ? expiries.Count - 1
                : int.TryParse(expBehaviour, out n) ? n - 1 : 0;
            if (idx < 0 || idx >= expiries.Count)
                return CoreResult.NotAvailable;
            double price = GetDouble(userId, underlying, "lasttrade");
            OptionRec atm = Atm(options, expiries[idx], isCall, price);
            return atm == null ? CoreResult.NotAvailable : atm.Symbol;
        }

        /// <summary>
        /// The options of the underlying that have not expired, or an error to return.
        /// </summary>
        internal object GetOptions(string userId, string underlying, out List<OptionRec> options)
        {
            options = new List<OptionRec>();
            BsCommodInfo commod;
            if (CoreServ == null || string.IsNullOrEmpty(underlying)
                || !BsCommodInfoHelper.Instance.CommoditiesInfo.TryGetValue(underlying, out commod))
                return CoreResult.NotAvailable;
            var symbols = new HashSet<string>();
            foreach (BsChainInfo chain in commod.ChainInfoDic.Values.SelectMany(l => l))
            {
                Cluster cluster = CoreServ.GetClusterFromIdAndTouch(CoreServ.GetCluster(userId, chain.Chain));
                if (cluster == null)
                    continue;
                if (!cluster.Done)
                    return CoreResult.NotInCache;
                foreach (ClusterElement el in cluster.GetResultItems())
                    symbols.Add(el.Symbol);
            }
            foreach (string s in symbols)
            {
                var rec = new OptionRec { Symbol = s, Strike = GetDouble(userId, s, "exercise_price_adjusted") };
                object exp = CoreServ.GetData(userId, new Item(s), new Field("internal_expiration_date_bursa"));
                object isCall = CoreServ.GetData(userId, new Item(s), new Field("IsCall"));
                if (!(exp is DateTime) || !(isCall is bool) || double.IsNaN(rec.Strike) || ((DateTime)exp).Date < DateTime.Today)
                    continue;
                rec.Expiry = ((DateTime)exp).Date;
                rec.IsCall = (bool)isCall;
                options.Add(rec);
            }
            return null;
        }

        internal static List<DateTime> Expiries(List<OptionRec> options)
        {
            return options.Select(o => o.Expiry).Distinct().OrderBy(d => d).ToList();
        }

        internal static OptionRec Atm(List<OptionRec> options, DateTime expiry, bool isCall, double price)
        {
            if (double.IsNaN(price))
                return null;
            return options.Where(o => o.Expiry == expiry && o.IsCall == isCall)
                          .OrderBy(o => Math.Abs(o.Strike - price)).ThenBy(o => o.Strike).FirstOrDefault();
        }

        internal double GetDouble(string userId, string symbol, string field)
        {
            object v = CoreServ.GetData(userId, new Item(symbol), new Field(field));
            if (v == null || CoreResult.IsCoreError(v))
                return double.NaN;
            try
            {
                return Convert.ToDouble(v);
            }
            catch (Exception)
            {
                return double.NaN;
            }
        }
    }

    /// <summary>
    /// Finds an option by its place among the options of an underlying asset (BSLookupManager).
    /// </summary>
    public class BSFindManager
    {
        public static readonly BSFindManager Instance = new BSFindManager();

        private BSFindManager()
        { }

        public void Initialize(ICoreServer coreServ)
        {
            BSLookupManager.Instance.Initialize(coreServ);
        }

        /// <summary>
        /// From the at-the-money call of the nearest expiry of an underlying, or from an option
        /// (its underlying is its internal_symbol field): the option of the same kind maturityOffset
        /// expiries later (earlier when negative) and strikeOffset strikes higher (lower). #N/A when
        /// there is no such option.
        /// </summary>
        public object FindBsOption(string userId, string item, int maturityOffset, int strikeOffset)
        {
            BSLookupManager lookup = BSLookupManager.Instance;
            string underlying = item;
            bool fromOption = !BsCommodInfoHelper.Instance.CommoditiesInfo.ContainsKey(item);
            if (fromOption && lookup.CoreServ != null)
                underlying = Convert.ToString(lookup.CoreServ.GetData(userId, new Item(item), new Field("internal_symbol")));

            List<BSLookupManager.OptionRec> options;
            object err = lookup.GetOptions(userId, underlying, out options);
            if (err != null)
                return err;
            List<DateTime> expiries = BSLookupManager.Expiries(options);
            BSLookupManager.OptionRec from = fromOption
                ? options.FirstOrDefault(o => string.Equals(o.Symbol, item, StringComparison.OrdinalIgnoreCase))
                : expiries.Count == 0 ? null : BSLookupManager.Atm(options, expiries[0], true, lookup.GetDouble(userId, underlying, "lasttrade"));
            if (from == null)
                return CoreResult.NotAvailable;

            int e = expiries.IndexOf(from.Expiry) + maturityOffset;
            if (e < 0 || e >= expiries.Count)
                return CoreResult.NotAvailable;
            List<BSLookupManager.OptionRec> series = options.Where(o => o.Expiry == expiries[e] && o.IsCall == from.IsCall).OrderBy(o => o.Strike).ToList();
            // the strike of the same series nearest the starting option's, then the offset
            BSLookupManager.OptionRec nearest = series.OrderBy(o => Math.Abs(o.Strike - from.Strike)).FirstOrDefault();
            int s = series.IndexOf(nearest) + strikeOffset;
            if (nearest == null || s < 0 || s >= series.Count)
                return CoreResult.NotAvailable;
            return series[s].Symbol;
        }
    }
}

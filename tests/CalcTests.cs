using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using Lanralin;
using Lanralin.Core;
using Lanralin.Core.Calculator;
using Lanralin.FinMath.Bond;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The core server as the calculators see it: field values by "item|field", item types by
    /// symbol; any other call gives its type's default.
    /// </summary>
    class CalcCore : RealProxy
    {
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, ItemType> Types = new Dictionary<string, ItemType>();

        public CalcCore() : base(typeof(ICoreServer))
        {
            Core = (ICoreServer)GetTransparentProxy();
        }

        public ICoreServer Core { get; private set; }

        /// <summary>The fields this provider defines are asked of it, as the core does.</summary>
        public ILanralinDataProvider Provider;

        /// <summary>
        /// Runs the action with a parameters tree in the user folder that gives these parameters.
        /// </summary>
        public static void WithParams(Action action, params string[] idsAndValues)
        {
            string user = TempDir.Make(), tree = "<tree><calc id='General'>";
            for (int i = 0; i < idsAndValues.Length; i += 2)
                tree += "<constParam id='" + idsAndValues[i] + "' value='" + idsAndValues[i + 1] + "'/>";
            File.WriteAllText(Path.Combine(user, ParamManager2.ParametersTreeFileName), tree + "</calc></tree>");
            try
            {
                AceFile.Instance.Init(user);
                action();
            }
            finally
            {
                AceFile.Instance.Init(null);
            }
        }

        static string Symbol(object o)
        {
            return o is CoreStringObject ? ((CoreStringObject)o).Symbol : (string)o;
        }

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            Type type = ((MethodInfo)call.MethodBase).ReturnType;
            object ret = type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
            if (call.MethodName == "GetData")
            {
                if (!Values.TryGetValue(Symbol(call.Args[1]) + "|" + Symbol(call.Args[2]), out ret))
                {
                    ret = CoreResult.NotFound;
                    var field = new Field(Symbol(call.Args[2]));
                    if (Provider != null && Provider.GetFieldInfo("", field) != null)
                        ret = Provider.GetData((string)call.Args[0], new Item(Symbol(call.Args[1])), field, call.Args[3] as Context);
                }
            }
            else if (call.MethodName == "GetItemInfo")
            {
                ItemType t;
                string symbol = (string)call.Args[0];
                ret = Types.TryGetValue(symbol, out t) ? new ItemInfo(symbol, symbol, t) : null;
            }
            return new ReturnMessage(ret, call.Args, call.Args.Length, call.LogicalCallContext, call);
        }
    }

    public class BondCalcProviderTests
    {
        // 4% yearly coupon, redeemed on 11/01/2027, calculated on 10/01/2025 (the parameters tree's
        // calcdate; one ex-day, so this year's coupon is gone): the flow is 4 in one year and 104 in
        // two. A last price of 4 / 1.06 + 104 / 1.06^2 = 3.773585 + 92.559630 = 96.333215 yields 6%,
        // given as a fraction. Net of a 25% coupon tax and the default 20% gains tax on the discount,
        // the flow is 3 and 103 - 0.2 * (100 - 96.333215) = 102.266643: 4.602484% net, nominal too
        // since the bond is not linked.
        [Fact]
        public void GrossYieldOfABondItemComesFromItsLastPrice()
        {
            var core = new CalcCore();
            core.Values["1101|last_known"] = 96.333215;
            CalcCore.WithParams(() =>
            {
                var paramManager = new ParamManager2(core.Core);
                var coreBond = new CoreBond(core.Core, paramManager);
                coreBond.BondManager.LoadBondsFromDB(double.NaN); // no database here: no bonds
                var rec = new BondRec { Code = 1101, LinkAsset = "nominal", Principal_PercentFinalYear = 100, ParValue = 100, Tax = 25 };
                rec.SetSimpleBond(4.0, 1, new DateTime(2027, 1, 11), new DateTime(2020, 1, 11), new DateTime(2021, 1, 11));
                rec.SetXDate(BondRec.BondXDateKind.Days, 1, true);
                Assert.True(coreBond.BondManager.AddBondRec(rec));
                var provider = new BondCalcProvider(paramManager, coreBond);
                provider.Initialize(core.Core);

                object yield = provider.GetData("calc-user", new Item("1101"), new Field("yield_bruto"), null);

                Assert.IsType<double>(yield);
                Assert.Equal(0.06, (double)yield, 6);
                Assert.Equal(0.046025, (double)provider.GetData("calc-user", new Item("1101"), new Field("yield_neto_nominal"), null), 6);
                Assert.Equal(CoreResult.NotFound, provider.GetData("calc-user", new Item("1102"), new Field("yield_bruto"), null));
            }, "CalcDate", "10/01/2025", "cpi", "100", "CpiDate", "15/12/2024");
        }

        // The same bond before its first trade, with no last price: its net flow still ends in the
        // redemption of 100 and the last coupon of 4 less its 25% tax.
        [Fact]
        public void ABondWithoutAPriceStillShowsItsNetFlow()
        {
            var core = new CalcCore();
            CalcCore.WithParams(() =>
            {
                var paramManager = new ParamManager2(core.Core);
                var coreBond = new CoreBond(core.Core, paramManager);
                coreBond.BondManager.LoadBondsFromDB(double.NaN);
                var rec = new BondRec { Code = 1101, LinkAsset = "nominal", Principal_PercentFinalYear = 100, ParValue = 100, Tax = 25 };
                rec.SetSimpleBond(4.0, 1, new DateTime(2027, 1, 11), new DateTime(2020, 1, 11), new DateTime(2021, 1, 11));
                rec.SetXDate(BondRec.BondXDateKind.Days, 1, true);
                Assert.True(coreBond.BondManager.AddBondRec(rec));
                var provider = new BondCalcProvider(paramManager, coreBond);
                provider.Initialize(core.Core);

                Assert.EndsWith(", 103, 103, 103\n", (string)provider.GetData("calc-user", new Item("1101"), new Field("flow"), null));
            }, "CalcDate", "10/01/2025", "cpi", "100", "CpiDate", "15/12/2024");
        }

        // A bond record with no link asset at all (null) has the empty asset key, as one whose
        // asset the tables lack.
        [Fact]
        public void ABondWithNoLinkAssetHasTheEmptyAssetKey()
        {
            var core = new CalcCore();
            CalcCore.WithParams(() =>
            {
                var paramManager = new ParamManager2(core.Core);
                var coreBond = new CoreBond(core.Core, paramManager);
                coreBond.BondManager.LoadBondsFromDB(double.NaN);
                var rec = new BondRec { Code = 1101, Principal_PercentFinalYear = 100, ParValue = 100, Tax = 25 };
                rec.SetSimpleBond(4.0, 1, new DateTime(2027, 1, 11), new DateTime(2020, 1, 11), new DateTime(2021, 1, 11));
                rec.SetXDate(BondRec.BondXDateKind.Days, 1, true);
                Assert.True(coreBond.BondManager.AddBondRec(rec));
                var provider = new BondCalcProvider(paramManager, coreBond);
                provider.Initialize(core.Core);

                Assert.Equal("", provider.GetData("calc-user", new Item("1101"), new Field("asset_key"), null));
                Assert.Equal("bondcommission", provider.GetData("calc-user", new Item("1101"), new Field("commission_key"), null));
            }, "CalcDate", "10/01/2025", "cpi", "100", "CpiDate", "15/12/2024");
        }
    }

    public class BSCalcProviderTests
    {
        // A call (derivativetype 1) on item 1200 at 110, strike 100, a year to expiry, the
        // parameters' 5% yearly rate and flat 20% sigma (no smile: volvol 0):
        // d1 = (ln 1.1 + ln 1.05 + 0.2^2 / 2) / 0.2 = 0.820502, d2 = 0.620502,
        // N(d1) = 0.794035, N(d2) = 0.732536; price = 110 * 0.794035 - 100 / 1.05 * 0.732536 = 17.578486.
        [Fact]
        public void AnOptionsTheoreticalPriceComesFromItsBaseAssetAndTheParameters()
        {
            var core = new CalcCore();
            core.Types["8001"] = ItemType.option;
            core.Values["8001|internal_symbol"] = "1200";
            core.Values["8001|exercise_price_nominal"] = 100.0;
            core.Values["8001|derivativetype"] = 1;
            core.Values["8001|underlying_mult"] = 1.0;
            core.Values["8001|internal_expiration_date_bursa"] = DateTime.Today.AddDays(365);
            core.Values["8001|last_known"] = 17.0;
            core.Values["1200|last_known"] = 110.0;
            CalcCore.WithParams(() =>
            {
                var provider = new BSCalcProvider(new ParamManager2(core.Core));
                core.Provider = provider;
                provider.Initialize(core.Core);

                Assert.Equal(17.578486, (double)provider.GetData("calc-user", new Item("8001"), new Field("bs_price"), null), 5);
            }, "Sigma", "20", "IRate", "5", "CmdIRate", "0");
        }
    }

    public class CalculatorsProviderTests
    {
        [Fact]
        public void AFormulaCompiledAtRunTimeServesItsField()
        {
            var core = new CalcCore();
            core.Values["1234|last"] = 101.5;
            var provider = new CalculatorsProvider();
            provider.Initialize(core.Core);
            try
            {
                BaseCalculator calc = CalculatorCreator.CreateFormulaCalculator("twice_last", "GetFieldDouble(new Field(\"last\")) * 2");
                calc.Initialize(provider);
                provider.AddNewCalculator(calc);

                Assert.Equal(203.0, provider.GetData("", new Item("1234"), new Field("twice_last")));
                Assert.Equal(CoreResult.NotFound, provider.GetData("", new Item("1234"), new Field("thrice_last")));
            }
            finally
            {
                provider.Close();
            }
        }
    }

    public class FastCalcProviderTests
    {
        [Fact]
        public void ASpreadFieldIsCalculatedFromTheItemsQuotes()
        {
            var core = new CalcCore();
            core.Values["1234|bid"] = 100.0;
            core.Values["1234|ask"] = 101.0;
            var provider = new FastCalcProvider();
            string dir = Environment.CurrentDirectory;
            try
            {
                // the fields file ships beside the program, which runs in its folder
                Environment.CurrentDirectory = Path.GetDirectoryName(typeof(FastCalcProvider).Assembly.Location);
                Assert.True(provider.Initialize(core.Core));
            }
            finally
            {
                Environment.CurrentDirectory = dir;
            }

            Assert.Equal(0.01, (double)provider.GetData("", new Item("1234"), new Field("buy_sell_spread_pcg")), 10);
            Assert.Equal(CoreResult.NotFound, provider.GetData("", new Item("1234"), new Field("no_such_field")));
        }
    }
}

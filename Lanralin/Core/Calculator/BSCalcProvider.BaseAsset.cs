/*
 * Resolves the underlying asset of an item and the rate to price it at, and publishes both as the
 * "commodity" and "commodity_rate" outputs of the baseasset field group. For a warrant, the asset
 * comes from the "original_commodity" field that the prelude group sets, and it is priced at that
 * asset's last known value. Other items take the asset from the BaseAsset parameter or from that
 * same field. Their rate comes from the BaseAssetRate parameter, which can replace the last known
 * value or shift it. The bs and margins groups read these two outputs back through
 * TryGetBaseAssetPrice, so they rely on this group having written them.
 */
using System;
using System.Xml.Schema;

using Lanralin.Core;
using Lanralin.RegExp2;

namespace Lanralin.Core.Calculator
{
    public partial class BSCalcProvider //base asset fields
    {

        /// <summary>
        /// Registers a field in the baseasset group, which OnCalculate routes to
        /// CalcBaseAssetValues.
        /// </summary>
        private FieldInfo DefineBaseAssetField(string symbol, string caption, Type dataType, Formatter formatter, bool isInternal)
        {
            return DefineField(symbol, caption, dataType, formatter, isInternal, "baseasset");
        }

        //used to be bond calculator fields
        private void InitBaseAssetFields()
        {
            Formatter F6 = Formatter.GetDefault(typeof(double));

            // Marked internal; it carries the resolved Item rather than a number.
            DefineBaseAssetField("commodity", "נכס בסיס", typeof(string), null, true);
            DefineBaseAssetField("commodity_rate", "שער נכס בסיס לחישוב", typeof(double), F6, false);
        }

        private void CalcBaseAssetValues(string userId, Item item, string Symbol, Context context, ParamsValues pvalues)
        {
            ItemType itemType = GetItemType(item);
            Item commodItem = null;
            double commodPrice = double.NaN;

            // Warrants ignore the BaseAsset and BaseAssetRate parameters entirely.
            if (itemType == ItemType.warrant)
            {
                if (!TryGetWarrantBaseAsset(userId, item, out commodPrice, out commodItem))
                {
                    // With no resolved asset, neither output is written for this item.
                    return;
                }
                SetOutput(context, item, pvalues, "commodity", commodItem);
                SetOutput(context, item, pvalues, "commodity_rate", commodPrice);
                return;
            }

            commodItem = GetCommodityItem(userId, item, Symbol, context, pvalues);//from param or from field
            if (commodItem == null)
            {
                return;
            }
            SetOutput(context, item, pvalues, "commodity", commodItem);
            commodPrice = GetCommodityPrice(userId, commodItem, pvalues);
            SetOutput(context, item, pvalues, "commodity_rate", commodPrice);
        }

        private Item GetCommodityItem(string userId, Item item, string Symbol, Context context, ParamsValues pvalues)
        {
            Item commodItem = null;
            // A non-empty BaseAsset parameter wins over the field and is used as a symbol without
            // any lookup.
            string commodSymbol = GetStringParameter(pvalues, "BaseAsset");

            if (string.IsNullOrEmpty(commodSymbol))
            {
                commodItem = GetFieldItem(userId, item, "original_commodity");
            }
            else
            {
                commodItem = new Item(commodSymbol);
            }

            return commodItem;
        }

        private double GetCommodityPrice(string userId, Item cItem, ParamsValues pvalues)
        {
            string param = GetStringParameter(pvalues, "BaseAssetRate");
            double last_known = GetFieldDouble(userId, cItem, "last_known");
            double result = double.NaN;

            if (string.IsNullOrEmpty(param))
            {
                result = last_known;
                // Zero becomes NaN only on this no-parameter path; the relative forms below use
                // last_known exactly as read.
                if (result == 0)//some item kinds contain 0 in last known
                {
                    result = double.NaN;
                }
                return result;
            }

            // Accepts an optional sign, digits and dots, and an optional trailing percent; spaces
            // or any other text fail the match and give NaN.
            RxMatch match = param.SafeMatch(@"^([\+-]?)([\d\.]+)(%?)$");
            if (!match.Success)
            {
                return double.NaN;
            }
            double rxval;
            // Text with several dots passes the pattern but fails the parse, which also gives NaN.
            if (!double.TryParse(match.D2, out rxval))
            {
                return double.NaN;
            }
            bool hasSign = match.D1 != "";
            if (match.D1 == "-")
            {
                rxval *= -1;
            }
            bool isPercent = match.D3 == "%";
            // A bare number such as "1250" is an absolute rate and is used as is.
            if (!hasSign && !isPercent)
            {
                result = rxval;
                return result;
            }

            // Percent applies with or without a sign: with last_known 200, "5%" and "+5%" give 210
            // and "-5%" gives 190.
            if (isPercent)
            {
                result = last_known * (1 + rxval / 100);
                return result;
            }
            // A signed number is an offset: with last_known 200, "+10" gives 210 and "-10" gives
            // 190.
            result = last_known + rxval;
            return result;
        }

        private bool TryGetWarrantBaseAsset(string userId, Item item, out double cprice, out Item cItem)
        {
            cprice = double.NaN;
            cItem = GetFieldItem(userId, item, "original_commodity");
            if (cItem == null)
            {
                return false;
            }
            // Unlike GetCommodityPrice, a zero last_known is passed through as zero here.
            cprice = GetFieldDouble(userId, cItem, "last_known");
            return true;
        }

        private string GetStringParameter(ParamsValues pvals, string p)
        {
            object value;
            // The name is lower-cased before the lookup, so parameter keys are matched in lower
            // case; a missing entry and a null value both give null, which callers treat like an
            // empty parameter.
            if (!pvals.TryGetValue(p.FastToLower(), out value) || value == null)
            {
                return null;
            }
            return value.ToString();
        }
    }
}

/*
 * Classifies a security symbol into an exchange category by fetching its security type code from
 * the client data service, then maps that category to session start and end times, a new-trade-day
 * time and weekend days. It also picks numeric format strings for displaying values, by data kind,
 * instrument type and current price. The session fields store only a time of day on day 1/1/1, and
 * the trade-time methods graft that time onto today's date. String and item overloads funnel into
 * the same symbol-based path, and the only shared state is the set of static time fields.
 */
using System;
using Lanralin.Core;
using Lanralin.CoreClient;
using System.Text.RegularExpressions;

namespace Solvelin.Ace.UI
{
    //
    // This class supports semantic of TradeDay & TradePeriod
    // From 5.7.0.40 supports exchange type & trading time under different types of exhange
    //
    public static class BursaTradePeriod
    {
        /// <summary>
        /// Category that selects which pair of session times and which weekend rule apply to a
        /// symbol.
        /// </summary>
        public enum ItemExchangeType
        {
            ISR = 0,
            US = 1,
            Unknown = 2,
        }

        /// <summary>
        /// Only the hour, minute and second of these values are read by the trade-time methods; the
        /// year 1 date part is ignored.
        /// </summary>
        private static DateTime m_IsraelExchangeStartTime  = new DateTime(1, 1, 1, 8, 30, 0);
        private static DateTime m_IsraelExchangeEndTime = new DateTime(1, 1, 1, 17, 35, 0);

        private static DateTime m_IntlExchangeStartTime = new DateTime(1, 1, 1, 16, 30, 0);
        /// <summary>
        /// Midnight plus one day minus one millisecond gives 23:59:59.999, so the session runs
        /// through the whole day without rolling into the next date.
        /// </summary>
        private static DateTime m_IntlExchangeEndTime = (new DateTime(1, 1, 1, 0, 0, 0)).AddDays(1).AddMilliseconds(-1);

        private static DateTime m_UnknownExchangeStartTime = new DateTime(1, 1, 1, 0, 0, 0);
        private static DateTime m_UnknownExchangeEndTime = (new DateTime(1, 1, 1, 0, 0, 0)).AddDays(1).AddMilliseconds(-1);

        public static ItemExchangeType GetExchangeType(string symbol)
        {
            if (string.IsNullOrEmpty(symbol))
            {
                return ItemExchangeType.Unknown;
            }
            else
            {
                // A non-empty symbol is wrapped in a new item so both overloads share the
                // type-code lookup below.
                return GetExchangeType(new Item(symbol));
            }
        }

        public static ItemExchangeType GetExchangeType(Item item)
        {
            if (item == null || string.IsNullOrEmpty(item.Symbol))
            {
                return ItemExchangeType.Unknown;
            }

            // The code comes from the data service, so the result depends on that service having
            // data for the symbol; any failure to read it yields 0, which falls to the default
            // branch.
            int TypeCode = GetItemTypeCode(item.Symbol);

            switch (TypeCode)
            {
                case 15:
                case 35:
                case 41:
                case 42:
                case 43:
                case 44:
                case 45:
                case 46:
                case 47:
                case 56:
                case 57:
                    return ItemExchangeType.ISR;
                case 20:
                case 23:
                case 24:
                case 26:
                case 49:
                case 50:
                case 51:
                case 53:
                case 62:
                case 63:
                    return ItemExchangeType.Unknown;
                default:
                    return ItemExchangeType.Unknown;
            }
        }

        /// <summary>
        /// Accepts the type code as a double, int or numeric string. For example 15.0 gives 15,
        /// "41" gives 41, and "abc", null or any other type gives 0.
        /// </summary>
        private static int GetItemTypeCode(string symbol)
        {
            object TypeObj = CoreClient.Instance.GetData(symbol, "sec_type_code");

            if (null != TypeObj)
            {
                if (TypeObj is double ||
                    TypeObj is int)
                {
                    return Convert.ToInt32(TypeObj);
                }
            }

            if (TypeObj is string)
            {
                int TypeValue;

                if (false == int.TryParse((string)TypeObj, out TypeValue))
                {
                    return 0;
                }
                else
                {
                    return TypeValue;
                }
            }

            return 0;
        }

        /// <summary>
        /// Works from the symbol text alone, without the data service. "AAPL" is not all digits, so
        /// it counts as international; "70012345" has eight digits and a 700 prefix, so it is
        /// international; "7001234" is too short, so it is not.
        /// </summary>
        public static bool IsIntl(string symbol)
        {
            if (string.IsNullOrEmpty(symbol))
            {
                return false;
            }

            if (false == Regex.Match(symbol, @"^\d+$").Success)
            {
                return true;
            }


                return symbol.Length >= 8 && 
                    (symbol.StartsWith("700") || 
                    symbol.StartsWith("701") ||
                    symbol.StartsWith("702") ||
                    symbol.StartsWith("703"));
        }

        public static bool IsIntl(Item item)
        {
            if (null == item)
            {
                return false;
            }

            return IsIntl(item.Symbol);
        }

        //(Israel Exchange)

        public static DateTime IsraelExchangeStartTime
        {
            get
            {
                return m_IsraelExchangeStartTime;
            }
        }

        public static DateTime IsraelExchangeEndTime
        {
            get
            {
                return m_IsraelExchangeEndTime;
            }
        }

        public static DateTime IntlExchangeStartTime
        {
            get
            {
                return m_IntlExchangeStartTime;
            }
        }

        public static DateTime IntlExchangeEndTime
        {
            get
            {
                return m_IntlExchangeEndTime;
            }
        }

        public static DateTime UnknownExchangeStartTime
        {
            get
            {
                return m_UnknownExchangeStartTime;
            }
        }

        public static DateTime UnknownExchangeEndTime
        {
            get
            {
                return m_UnknownExchangeEndTime;
            }
        }


        /// <summary>
        /// Takes the category's start time of day and applies it to today. An Israel symbol gives
        /// today at 08:30:00, and an unknown one gives today at midnight.
        /// </summary>
        public static DateTime StartTradeTime(string symbol)
        {
            DateTime dt = ExchangeStartTime(symbol);

            DateTime sTime = System.DateTime.Today;

            // Adding hours, minutes and seconds separately drops the milliseconds, so the unknown
            // end time of 23:59:59.999 becomes today at 23:59:59.
            sTime =  sTime.AddHours(dt.Hour);
            sTime = sTime.AddMinutes(dt.Minute);

            return sTime.AddSeconds(dt.Second);
        }

        public static DateTime EndTradeTime(string symbol)
        {
            DateTime dt = ExchangeEndTime(symbol);

            DateTime sTime = System.DateTime.Today;

            sTime =  sTime.AddHours(dt.Hour);
            sTime = sTime.AddMinutes(dt.Minute);

            return sTime.AddSeconds(dt.Second);

        }

        /// <summary>
        /// Returns the moment today at which a new trading day begins for the symbol's category.
        /// Israel gives 01:00, and an unknown category gives one second past midnight.
        /// </summary>
        public static DateTime NewTradeDayTime(string symbol)
        {
            ItemExchangeType Type = GetExchangeType(symbol);

            if (ItemExchangeType.US == Type)
            {
                return System.DateTime.Today.AddHours(8);
            }
            else if (ItemExchangeType.ISR == Type)
            {
                return System.DateTime.Today.AddHours(1);

            }
            else
            {
                return System.DateTime.Today.AddSeconds(1);
            }
        }

        public static DateTime ExchangeStartTime(string symbol)
        {
            ItemExchangeType Type = GetExchangeType(symbol);

            if (ItemExchangeType.US == Type)
            {
                return IntlExchangeStartTime;
            }
            else if (ItemExchangeType.ISR == Type)
            {
                return IsraelExchangeStartTime;
            }
            else
            {
                return UnknownExchangeStartTime;
            }
        }

        /// <summary>
        /// A null item becomes a null symbol, which the string overload classifies as unknown, so
        /// the full-day range is returned instead of an exception.
        /// </summary>
        public static DateTime ExchangeStartTime(Item item)
        {
            string ItemCode = null;
            if (item != null)
            {
                ItemCode = item.Symbol;
            }

            return ExchangeStartTime(ItemCode);
        }


        public static DateTime ExchangeEndTime(string symbol)
        {
            ItemExchangeType Type = GetExchangeType(symbol);

            if (ItemExchangeType.US == Type)
            {
                return IntlExchangeEndTime;
            }
            else if (ItemExchangeType.ISR == Type)
            {
                return IsraelExchangeEndTime;
            }
            else
            {
                return UnknownExchangeEndTime;
            }
        }

        public static DateTime ExchangeEndTime(Item item)
        {
            string ItemCode = null;
            if (item != null)
            {
                ItemCode = item.Symbol;
            }

            return ExchangeEndTime(ItemCode);

        }

        //返回指定日期是否为周末
        public static bool IsHolidayDate(string symbol, DateTime dt)
        {
            // Only the day of week is tested, with no calendar of exchange holidays. Israel
            // symbols treat Friday and Saturday as weekend days, and all others treat Saturday and
            // Sunday.
            if (ItemExchangeType.ISR == GetExchangeType(symbol))
            {
                return dt.DayOfWeek == DayOfWeek.Saturday || dt.DayOfWeek == DayOfWeek.Friday;
            }
            else
            {
                return dt.DayOfWeek == DayOfWeek.Saturday || dt.DayOfWeek == DayOfWeek.Sunday;
            }
        }

        //指定证券或变量的合适的数据格式
        public static string GetRecommendRateFormat(Item item, HistSqlDataKind dataKind, double rate = double.NaN)
        {
            //automatically select a suitable format specifier string based on the given item & dataKind & rate
            if (item == null || dataKind == HistSqlDataKind.MTD || dataKind == HistSqlDataKind.YTD)
                return "f2";
            // The data-kind checks come first and return a fixed format whatever the instrument,
            // so none of them needs the item info lookup or the price.
            if (dataKind == HistSqlDataKind.WORKINGCAPITAL || dataKind == HistSqlDataKind.TOTALASSETS || dataKind == HistSqlDataKind.TOTALDEBT
                || dataKind == HistSqlDataKind.TOTALEQUITY || dataKind == HistSqlDataKind.OWNERSEQUITY || dataKind == HistSqlDataKind.TOTALLIABILITIES)
                return "#,###K"; //Financial Statements - Balance Sheet
            if (dataKind == HistSqlDataKind.CAPITALEXPENDITURE) return "#,###";  //Financial Statements - Cash Flow
            if (dataKind == HistSqlDataKind.DIVIDENDPAYOUT) return "0.00";
            if (dataKind == HistSqlDataKind.DIVIDENDYIELD) return "0.00";

            // An item that already carries info is used directly; otherwise the info is fetched by
            // symbol. Missing info or an empty symbol gives the generic "f2".
            ItemInfo itemInfo = item as ItemInfo;
            if (itemInfo == null) itemInfo = CoreClient.Instance.GetItemInfo(item.Symbol);
            if (itemInfo == null || string.IsNullOrEmpty(itemInfo.Symbol))
                return "f2";
            ItemType instType = itemInfo.ItemType;

            // Share counts are checked before the price is read, because their format depends only
            // on the instrument type.
            if (dataKind == HistSqlDataKind.SHARESOUTSTANDING)
            {
                if (instType == ItemType.Bond || instType == ItemType.MutualFund) return "f0"; //No data
                return "#,###M"; //millions is more suitable for share outstanding
            }

            // With no rate given, the last price is fetched; if that is also NaN, every comparison
            // below is false. An index then gets "f0", FX gets "f2", a quote gets "f4" and other
            // types get "f2".
            if (Double.IsNaN(rate))
                rate = GetDoubleField(item.Symbol, "last");

            // Items in the LANRALIN madad range are formatted like Quote_Fin, whatever their real type.
            if (IsLanralinMadad(item))
                instType = ItemType.Quote_Fin;
            // The instrument type is treated as bit flags, so any value sharing a bit with the
            // financial-future flag collapses to that case before the switch.
            if ((instType & ItemType.Future_Financial) != 0)
                instType = ItemType.Future_Financial;
            // Thresholds pick the decimals. For example, an index at 850 gets "f1" and at 1500
            // gets "f0", and FX at 1.08 gets "f4".
            switch (instType)
            {
                case ItemType.Index: 
                case ItemType.ManagedCBAmp: 
                case ItemType.LANRALINBasket:
                    if (rate <= 1000) return "f1"; else return "f0";
                case ItemType.Future_Financial: return "f2";
                case ItemType.Bond:
                case ItemType.MutualFund: return "f0";
                case ItemType.FX: if (rate <= 50) return "f4"; else return "f2";
                case ItemType.DataItem:
                case ItemType.Quote_Fin:
                    if (rate > 100) return "f2";  else return "f4"; 
                // For other instrument types, a price of 2500 gives a thousands-grouped integer,
                // 5.2 gives three decimals, and a price from 10 to 1000 gives two decimals.
                default:
                    if (rate > 1000) return "#,###";
                    if (rate < 10) return "0.000";
                    return "f2";
            }
        }

        //指定证券或变量的百分比格式
        public static string GetRecommendPercentFormat(Item item)
        {
            // Always returns the same format: one fixed decimal and an optional second one, with
            // the value multiplied by 100 and shown with a percent sign.
            return "0.0#%";
        }

        //从Quote数据中取double值, 不存在或异常则返回Double.Nan
        private static double GetDoubleField(string item, string field)
        {
            // A missing field or a value that cannot be converted, such as a non-numeric string
            // that makes the conversion throw, both end as NaN, which callers read as no price.
            object value = Lanralin.CoreClient.CoreClient.Instance.GetData(item, field);
            try { if (value != null) return Convert.ToDouble(value); }
            catch { }
            return double.NaN;
        }

        // LANRALIN 马达 9997000 ~ 9998999
        public static bool IsLanralinMadad(Item item)
        {
            if (item == null || string.IsNullOrEmpty(item.Symbol))
                return false;
            int code;
            if (!int.TryParse(item.Symbol, out code)) return false;
            // The range is half-open, so 9997000 through 9998999 match. A non-numeric symbol, or
            // one too large for an int, fails the parse and returns false.
            return code >= 9997000 && code < 9999000;
        } 
    }
}

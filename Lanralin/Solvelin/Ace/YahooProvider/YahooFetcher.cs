/*
 * Polls a stock quote service on a one-shot timer and writes the values that changed into the
 * provider's data cells. In AllItems mode each tick asks for up to 50 active symbols as one CSV
 * download. The body is read asynchronously in chunks, split into a grid by CrackCsv, converted
 * per field and checked by ProcessAllItems and CheckDateConsistency, then written by UpdateCells.
 * In the other mode each symbol's quote page is fetched on its own and scraped into a quoteResult,
 * which FieldToValue maps onto the same fields. The timer is disarmed at the start of every tick
 * and re-armed on each return path, so ticks never overlap. Pending requests live in m_Requests
 * with a deadline and are pruned on every tick.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Lanralin.Core;

namespace Solvelin.Ace.YahooProvider {
    public class YahooFetcher {
        /// <summary>
        /// Query prefix for AllItems mode; GetQueryString supplies the "f=s..." field part and the
        /// "&amp;s=..." symbol list that follow it.
        /// </summary>
        private const string BaseUrl = "http://finance.yahoo.com/d/quotes.csv?";
        private const long DefaultTimerPeriod = 1000L;
        private const long MaximalTimerPeriod = 5000L;
        private const long BusyWaitPeriod = 1000L;
        /// <summary>
        /// Batch size passed to GetActiveSymbolsList. In single-item mode it also caps how many
        /// page requests one tick issues, each followed by a sleep.
        /// </summary>
        private const int GroupSize = 50;
        /// <summary>
        /// Chunk length passed to every BeginRead of a response body.
        /// </summary>
        private const int ReadBufferSize = 10240;
        /// <summary>
        /// Current poll period in ms. Start resets it to MinimalTimerPeriod, and ReadCallback
        /// resets it the same way whenever a download changed at least one cell. A download that
        /// changed nothing doubles it, up to MaximalTimerPeriod.
        /// </summary>
        private long m_TimerPeriod;
        private WebRequestPool m_WebRequestPool;
        /// <summary>
        /// Downloaded numbers and times are parsed with this culture, so '.' is the decimal mark
        /// and month names are English whatever the machine's culture is.
        /// </summary>
        private static readonly IFormatProvider usCulture = CultureInfo.CreateSpecificCulture("en-US");
        private Timer m_Timer;
        private YahooProvider m_DataProvider;
        private string m_FieldsQueryString;
        /// <summary>
        /// Provider field symbols in the same order as the field letters after "f=s". CSV column 0
        /// holds the quote symbol, so column i (i &gt;= 1) belongs to m_FieldSymbols[i - 1].
        /// </summary>
        private string[] m_FieldSymbols;
        /// <summary>
        /// Cursor into the provider's active symbol list, passed by ref so the provider can move it
        /// and successive ticks walk through the list batch by batch.
        /// </summary>
        private int m_CurrentIndex;
        /// <summary>
        /// Hours added to an intraday trade time after it is parsed in ConvertToLastTradeTime.
        /// </summary>
        private const double TimeZoneDifference = 7;
        /// <summary>
        /// Takes the trailing signed percentage of a cell, e.g. "+0.85%" out of "+1.25 - +0.85%".
        /// </summary>
        private static Regex PercentChangeRegex = new Regex(@"[+-][0-9.]*%$", RegexOptions.Compiled);
        /// <summary>
        /// Takes the number after the range dash: for "12.50 - 18.75" the match is "18.75".
        /// </summary>
        private static Regex YearHighRegex = new Regex(@"[-]*[0-9.]*$", RegexOptions.Compiled);
        /// <summary>
        /// Takes the number before the range dash plus the dash itself: for "12.50 - 18.75" the
        /// match is "12.50 -", and ConvertToYearLow drops the last character.
        /// </summary>
        private static Regex YearLowRegex = new Regex(@"^[0-9.]*(\s)*[-]", RegexOptions.Compiled);
        private static Regex DayHighRegex = new Regex(@"[-]*[0-9.]*$", RegexOptions.Compiled);
        private static Regex DayLowRegex = new Regex(@"^[0-9.]*(\s)*[-]", RegexOptions.Compiled);
        /// <summary>
        /// Shortest poll period in ms; the constructor replaces it with minTimer when minTimer is
        /// positive.
        /// </summary>
        private long MinimalTimerPeriod = DefaultTimerPeriod;
        internal YahooProvider.ConnectionStatus ConnectionStatus {
            get {
                return m_ConnectionStatus;
            }
        }
        private YahooProvider.DownloadMode m_DownloadMode = YahooProvider.DownloadMode.AllItems;
        private YahooProvider.ConnectionStatus m_ConnectionStatus = YahooProvider.ConnectionStatus.Initialized;
        /// <summary>
        /// Seconds a request may stay pending before RemoveTimeoutRequests drops it; each
        /// RequestState stores its deadline as Now plus this value.
        /// </summary>
        private const int m_ReqTimeout = 120;
        /// <summary>
        /// Pending requests, each under the smallest free integer key. The timer thread and the
        /// asynchronous I/O callbacks both touch it, which is why a concurrent dictionary is used.
        /// </summary>
        private ConcurrentDictionary<int, RequestState> m_Requests;
        /// <summary>
        /// Error and good-item counters for the hourly statistics line; ReadCallback logs them,
        /// then resets both and m_LastLogErrors.
        /// </summary>
        private int m_ValueErrors;
        private int m_GoodItems;
        private DateTime m_LastLogErrors = DateTime.Now;
        /// <summary>
        /// Any CSV field that contains "N/A" anywhere is blanked by CrackCsv, and
        /// ConvertToColumnType later turns a blank into null.
        /// </summary>
        private static Regex NARegEx = new Regex(@"N/A", RegexOptions.Compiled);
        public YahooFetcher(YahooProvider dataProvider, long minTimer, YahooProvider.DownloadMode downloadMode) {
            m_Requests = new ConcurrentDictionary<int, RequestState>();
            m_DataProvider = dataProvider;
            if(minTimer > 0) {
                MinimalTimerPeriod = minTimer;
            }
            m_TimerPeriod = MinimalTimerPeriod;
            m_DownloadMode = downloadMode;
            // The pool size depends on the mode, because single-item mode opens one request per
            // symbol.
            int maxConnections = WebRequestPool.GetDefaultPoolSize(m_DownloadMode);
            m_WebRequestPool = new WebRequestPool(maxConnections);

            TimerCallback timerDelegate = new TimerCallback(ReadValues);
            // The timer is created disarmed (due time Infinite), so ReadValues cannot run before
            // Start has built the field query string. Each later Change uses an Infinite period,
            // which keeps the timer one-shot.
            m_Timer = new Timer(timerDelegate, null, Timeout.Infinite, 0);
            Start();
        }

        /// <summary>
        /// Rebuilds the field query from the provider's current field list, resets the backoff and
        /// arms one tick. Besides the constructor, AllItems mode calls it after a failed request or
        /// read to resume polling at the minimal period.
        /// </summary>
        public void Start() {
            PrepareFieldsQueryString();
            m_TimerPeriod = MinimalTimerPeriod;
            m_Timer.Change(m_TimerPeriod, Timeout.Infinite);
        }

        /// <summary>
        /// Several internal symbols share a single download letter and are told apart later by
        /// ConvertToColumnType. wh and wl both fetch w (a "low - high" range), dh and dl both fetch
        /// m, ltt and lut both fetch l, and p1 fetches p. Any other symbol is sent unchanged, so a
        /// letter may appear twice in the query and then fills two columns.
        /// </summary>
        private static string TranslateFieldSymbol(string symbol) {
            switch(symbol) {
                case "wh":
                    return "w";
                case "wl":
                    return "w";
                case "ltt":
                    return "l";
                case "lut":
                    return "l";
                case "p1":
                    return "p";
                case "dh":
                    return "m";
                case "dl":
                    return "m";
            }

            return symbol;
        }

        /// <summary>
        /// The query always begins with "s" so that column 0 carries the symbol. For example,
        /// fields with internal symbols l1, wh and wl give "f=sl1ww".
        /// </summary>
        private void PrepareFieldsQueryString() {
            StringBuilder sb = new StringBuilder("f=s");
            YField[] fields = m_DataProvider.GetAllFields();
            m_FieldSymbols = new string[fields.Length];
            int currentIndex = 0;
            foreach(YField field in fields) {
                string fieldTranslation = TranslateFieldSymbol(field.InternalSymbol);
                if(!string.IsNullOrEmpty(fieldTranslation)) {
                    sb.Append(fieldTranslation);
                    m_FieldSymbols[currentIndex++] = field.Symbol;
                }
            }
            m_FieldsQueryString = sb.ToString();
        }

        /// <summary>
        /// Returns "" when the provider has no active symbols in this batch, and
        /// ReadValuesAllItemsMode then skips the request.
        /// </summary>
        private string GetQueryString() {
            List<string> symbolsList = m_DataProvider.GetActiveSymbolsList(ref m_CurrentIndex, GroupSize);
            if(symbolsList.Count == 0) {
                return "";
            }
            StringBuilder sb = new StringBuilder(m_FieldsQueryString);
            sb.Append("&s=");
            bool isFirst = true;
            foreach(string symbol in symbolsList) {
                if(!isFirst) {
                    sb.Append(",");
                }
                isFirst = false;
                // Symbols are kept XML-name-encoded when they contain "=" (see ProcessAllItems),
                // so they are decoded back to their raw form for the URL.
                string symbolEncoded = XmlConvert.DecodeName(symbol);
                sb.Append(symbolEncoded);
            }
            return sb.ToString();
        }

        private string GetSymbolQueryString(string symbol) {
            string baseurl = "https://finance.yahoo.com/quote/{0}";
            return string.Format(baseurl, XmlConvert.DecodeName(symbol));
        }

        /// <summary>
        /// Example: "-1.5%" gives factor -1 and pctShort "1.5" (the sign and the '%' are cut off),
        /// so the result is -0.015. A cell without a trailing percentage yields 0.
        /// </summary>
        private static double ConvertToPercentChange(string val) {
            Match m = PercentChangeRegex.Match(val);
            if(!m.Success) {
                return 0;
            }

            string pct = m.Value;
            int factor = pct[0] == '-' ? -1 : 1;
            // Substring(1, Length - 2) removes the leading sign and the trailing '%'.
            string pctShort = pct.Substring(1, pct.Length - 2);
            return factor * Convert.ToDouble(pctShort, usCulture) / 100.0;
        }

        private static double ConvertToYearHigh(string val) {
            Match m = YearHighRegex.Match(val);
            if(!m.Success) {
                return 0;
            }

            string yh = m.Value;
            return Convert.ToDouble(yh, usCulture);
        }
        private static double ConvertToYearLow(string val) {
            Match m = YearLowRegex.Match(val);
            if(!m.Success) {
                return 0;
            }

            string yl = m.Value.Substring(0, m.Value.Length - 1);
            return Convert.ToDouble(yl, usCulture);
        }
        private static double ConvertToDayHigh(string val) {
            Match m = DayHighRegex.Match(val);
            if(!m.Success) {
                return 0;
            }

            string yh = m.Value;
            return Convert.ToDouble(yh, usCulture);
        }
        private static double ConvertToDayLow(string val) {
            Match m = DayLowRegex.Match(val);
            if(!m.Success) {
                return 0;
            }

            string yl = m.Value.Substring(0, m.Value.Length - 1);
            return Convert.ToDouble(yl, usCulture);
        }

        /// <summary>
        /// Parses the text before the first '-', e.g. "4:00pm - 101.5", into a local DateTime.
        /// Without a dash, or when no format fits, it returns DateTime.MinValue. The text can be a
        /// clock time with AM/PM or a date such as "Jan 5".
        /// </summary>
        private static DateTime ConvertToLastTradeTime(string val) {
            DateTime result = DateTime.MinValue;
            if(string.IsNullOrEmpty(val)) {
                return result;
            }

            int separator = val.IndexOf('-');
            if(separator < 0) {
                return result;
            }

            // Upper-casing lets "pm" and "am" match the suffix tests below.
            val = val.Substring(0, separator).Trim().ToUpper();

            bool isPM = false;
            if(val.EndsWith("AM")) {
                val = val.Substring(0, val.Length - 2);
            } else if(val.EndsWith("PM")) {
                val = val.Substring(0, val.Length - 2);
                isPM = true;
            } else {// not HH:MM format
                // A date without a year takes the current year. A December date read in January is
                // therefore moved back one year.
                if(DateTime.TryParseExact(val, "MMM d", usCulture, DateTimeStyles.None, out result)) {
                    if(result.Month == 12) {
                        if(DateTime.Now.Month == 1) {
                            result = result.AddYears(-1);
                        }
                    }
                    return result;
                }

                return DateTime.MinValue;
            }

            if(DateTime.TryParseExact(val, "h:m", usCulture, DateTimeStyles.None, out result)) {
                // "12:15 PM" stays at 12:15, and "1:05 PM" becomes 13:05. "12:xx AM" is
                // shifted to hour 0.
                if(isPM && result.Hour < 12) {
                    result = result.AddHours(12);
                } else if(!isPM && result.Hour == 12) {
                    result = result.AddHours(-12);
                }

                // The parsed time carries today's date. Example: at 01:00 a "11:00PM" reading is
                // 22 h ahead, so it becomes yesterday's 23:00. At 10:00 a "4:00PM" reading is 6 h
                // ahead, which falls in the 1–17 h window and is rejected with MinValue. A time
                // less than 1 h ahead is kept.
                TimeSpan span = result - DateTime.Now;
                if(span.TotalHours > 17) {
                    result = result.AddDays(-1);
                } else if(span.TotalHours > 1) {
                    return DateTime.MinValue;
                }
                result = result.AddHours(TimeZoneDifference);
                if(result.Month == 12) {
                    if(DateTime.Now.Month == 1) {
                        result = result.AddYears(-1);
                    }
                }
                return result;
            } else {
                return DateTime.MinValue;
            }
        }

        private static object ConvertToColumnType(string val, YField field) {
            if(field == null) {
                return null;
            }
            if(val == null) {
                return null;
            } else {
                if(val.Length == 0) {
                    return null;
                }

                if(val.TrimStart().StartsWith("N/A")) {
                    return null;
                }
            }

            if(field.DataType == typeof(string)) {
                return val;
            }

            if(field.InternalSymbol == "c") {// ChangeInPercent
                return ConvertToPercentChange(val);
            }

            if(field.InternalSymbol == "wh") {// YearHigh
                return ConvertToYearHigh(val);
            }

            if(field.InternalSymbol == "wl") {// YearLow
                return ConvertToYearLow(val);
            }

            if(field.InternalSymbol == "dh") {// DayHigh
                return ConvertToDayHigh(val);
            }

            if(field.InternalSymbol == "dl") {// DayLow
                return ConvertToDayLow(val);
            }

            // LastUpdateTime ignores the downloaded text and records the local time of this
            // conversion.
            if(field.InternalSymbol == "lut") {// LastUpdateTime
                return DateTime.Now;
            }

            if(field.InternalSymbol == "ltt") {// LastTradeTime
                return ConvertToLastTradeTime(val);
            }

            // Other fields use the type's TypeConverter with the US culture of the downloaded text.
            // A conversion failure yields null, not an exception.
            TypeConverter converter = TypeDescriptor.GetConverter(field.DataType);
            // A type without a converter keeps the raw string.
            if(converter == null) {
                return val;
            }

            try {
                return converter.ConvertFromString(null, (CultureInfo)usCulture, val);
            } catch(Exception) {
                return null;
            }
        }

        /// <summary>
        /// Closes the response, ignoring any error, and returns the request to the pool before
        /// dropping the entry. RequestState does not hold its key, so the entry is found by
        /// scanning for the same reference. When no entry matches, only an error is logged.
        /// </summary>
        private void RemoveRequest(RequestState rs) {
            try {
                if(rs.Response != null) {
                    rs.Response.Close();
                }
            } catch(Exception) {
            }
            m_WebRequestPool.CloseWebRequest(rs.Request);
            int key = -1;
            foreach(KeyValuePair<int, RequestState> pair in m_Requests) {
                if(pair.Value == rs) {
                    key = pair.Key;
                    RequestState tmp;
                    m_Requests.TryRemove(key, out tmp);
                    return;
                }
            }
            Lanralin.AceLogger.WriteError("YahooFetcher: Trying to remove unknown request {0}", rs.Request.Address.ToString());
        }

        /// <summary>
        /// UserData holds the deadline set when the request was created. Removing entries while
        /// enumerating is allowed, because a ConcurrentDictionary enumerator does not throw on
        /// concurrent changes.
        /// </summary>
        private void RemoveTimeoutRequests() {
            foreach(KeyValuePair<int, RequestState> pair in m_Requests) {
                RequestState rs = pair.Value;
                DateTime tout = (DateTime)rs.UserData;
                if(tout < DateTime.Now) {
                    Lanralin.Logger.WriteWarning("YahooFetcher: Request timeout. Removing {0}", rs.Request.Address.ToString());
                    RemoveRequest(rs);
                }
            }
        }

        /// <summary>
        /// Timer callback for one poll tick. It re-arms the timer itself on every path, so a slow
        /// tick cannot overlap with the next one.
        /// </summary>
        private void ReadValues(object state) {
            m_Timer.Change(Timeout.Infinite, Timeout.Infinite);
            // While the provider is disabled, the tick only reschedules itself and issues no
            // request.
            if(!m_DataProvider.Enabled) {
                m_Timer.Change(m_TimerPeriod, Timeout.Infinite);
                return;
            }

            RemoveTimeoutRequests();

            // When the pool is busy, the tick retries after BusyWaitPeriod without touching the
            // symbol cursor.
            if(m_WebRequestPool.PoolBusy) {
                m_Timer.Change(BusyWaitPeriod, Timeout.Infinite);
                return;
            }

            if(m_DownloadMode == YahooProvider.DownloadMode.AllItems) {
                ReadValuesAllItemsMode();
            } else {
                ReadValuesSingleItemMode();
            }
        }

        /// <summary>
        /// Issues one CSV request for the next symbol batch. An empty batch only re-arms the timer
        /// at MinimalTimerPeriod.
        /// </summary>
        private void ReadValuesAllItemsMode() {
            string qr = GetQueryString();
            if(qr == "") {
                m_Timer.Change(MinimalTimerPeriod, Timeout.Infinite);
                return;
            }

            string url = BaseUrl + qr;
            HttpWebRequest req = m_WebRequestPool.GetNewRequest(url);
            if(req == null) {
                Trace.WriteLine("Unable to find ready WebRequest.");
                m_Timer.Change(BusyWaitPeriod, Timeout.Infinite);
                return;
            }

            RequestState rs = new RequestState(this, DateTime.Now.AddSeconds(m_ReqTimeout));
            // k is the smallest key not yet in use. With keys 0 and 1 taken, this request gets 2.
            int k = 0;
            while(!m_Requests.TryAdd(k, rs)) {
                k++;
            };
            // The request is registered before BeginGetResponse, so a callback that fires at once
            // still finds it in RemoveRequest.
            rs.Request = req;
            req.BeginGetResponse(new AsyncCallback(ResponseCallback), rs);
            // This due time is a fallback. When the response completes, ReadCallback calls Change
            // again with the adjusted period, and that replaces it.
            m_Timer.Change(m_TimerPeriod, Timeout.Infinite);
        }

        /// <summary>
        /// Fetches each symbol's quote page one after another on the timer thread, sleeping
        /// MinimalTimerPeriod after each request. With 50 symbols and 1000 ms this tick lasts about
        /// 50 s before it re-arms at twice the minimal period. ReadCallback does not re-arm in this
        /// mode.
        /// </summary>
        private void ReadValuesSingleItemMode() {
            List<string> symbolsList = m_DataProvider.GetActiveSymbolsList(ref m_CurrentIndex, GroupSize);
            if(symbolsList.Count == 0) {
                m_Timer.Change(m_TimerPeriod, Timeout.Infinite);
                return;
            }

            foreach(string symbol in symbolsList) {
                string qr = GetSymbolQueryString(symbol);
                if(qr == "") {
                    m_Timer.Change(MinimalTimerPeriod, Timeout.Infinite);
                    return;
                }

                string url = qr;
                HttpWebRequest req = m_WebRequestPool.GetNewRequest(url);
                if(req == null) {
                    Trace.WriteLine("Unable to find ready WebRequest.");
                    m_Timer.Change(BusyWaitPeriod, Timeout.Infinite);
                    return;
                }
                req.UserAgent = "Mozilla/5.0 (Windows NT 6.1; Win64; x64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/78.0.3904.108 Safari/537.36";

                RequestState rs = new RequestState(this, DateTime.Now.AddSeconds(m_ReqTimeout));
                int k = 0;
                while(!m_Requests.TryAdd(k, rs)) {
                    k++;
                };
                rs.Request = req;
                req.BeginGetResponse(new AsyncCallback(ResponseCallback), rs);
                Thread.Sleep((int)MinimalTimerPeriod);
            }
            m_Timer.Change(MinimalTimerPeriod * 2, Timeout.Infinite);
        }


        /// <summary>
        /// In AllItems mode a failed response calls Start, which resets the backoff and re-arms the
        /// timer. Single-item mode needs no restart, because its loop has already re-armed.
        /// </summary>
        private void ResponseCallback(IAsyncResult asyncResult) {
            bool success = InternalResponseCallback(asyncResult);
            if(!success && m_DownloadMode == YahooProvider.DownloadMode.AllItems) {
                Start();
            }
        }

        /// <summary>
        /// Ends the asynchronous request and starts reading the first body chunk, which chains into
        /// ReadCallback. The status becomes Connected only after that read has been started. Every
        /// failure removes the request and returns false.
        /// </summary>
        private bool InternalResponseCallback(IAsyncResult asyncResult) {
            IAsyncResult ar = null;
            RequestState rs = (RequestState)asyncResult.AsyncState;
            try {
                HttpWebRequest req = rs.Request;
                rs.Response = (HttpWebResponse)req.EndGetResponse(asyncResult);
                if(rs.Response == null) {
                    Lanralin.Logger.WriteWarning("rs.Response is null. Wonder what is the reason for that");
                    RemoveRequest(rs);
                    return false;
                }
                ar = rs.ResponseStream.BeginRead(rs.ReadBuffer, 0, ReadBufferSize, new AsyncCallback(ReadCallback), rs);
                m_ConnectionStatus = YahooProvider.ConnectionStatus.Connected;
                return true;
            } catch(WebException we) {
                Lanralin.Logger.WriteVerbose("Yahoo: web request exception: fail on getting {0} (status={1})", rs.Request.Address.ToString(), we.Status);
                // A web error whose message contains "999" sets Blocked; any other web error sets
                // Disconnected.
                if(we.Message.Contains("999")) {
                    m_ConnectionStatus = YahooProvider.ConnectionStatus.Blocked;
                } else {
                    m_ConnectionStatus = YahooProvider.ConnectionStatus.Disconnected;
                }
                RemoveRequest(rs);
                return false;
            } catch(Exception ex) {
                Lanralin.Logger.WriteVerbose("Yahoo: request fail on getting {0}", rs.Request.Address.ToString());
                Lanralin.AceLogger.WriteException(ex, "Exception in ResponseCallback.");
                m_ConnectionStatus = YahooProvider.ConnectionStatus.Disconnected;
                RemoveRequest(rs);
                return false;
            }
        }

        /// <summary>
        /// Turns the CSV text into a lineCount by N grid, where N is the number of fields on the
        /// first line. A longer later line is cut to N columns, and a shorter one leaves its
        /// missing cells null. Zero lines give null.
        /// </summary>
        private static string[,] CrackCsv(string csvData) {
            CSVReader reader = new CSVReader(new StringStream(csvData));

            int lineCount = reader.GetLineCount();
            if(lineCount == 0) {
                return null;
            }
            List<string> lineFields = reader.GetCSVLine();
            int lineFieldCount = lineFields.Count;
            string[,] strings = (string[,])Array.CreateInstance(typeof(string), lineCount, lineFieldCount);
            for(int i = 0; i < lineFieldCount; i++) {
                string val = lineFields[i];
                val = NARegEx.Match(val).Success ? "" : val;
                strings[0, i] = val;
            }

            for(int i = 1; i < lineCount; i++) {
                lineFields = reader.GetCSVLine();
                try {
                    // Only this row's loop is guarded, so one bad line is logged and the remaining
                    // lines are still read.
                    for(int j = 0; j < Math.Min(lineFieldCount, lineFields.Count); j++) {
                        string val = lineFields[j];
                        val = NARegEx.Match(val).Success ? "" : val;
                        strings[i, j] = val;
                    }
                } catch(Exception ex) {
                    Lanralin.Logger.WriteInfo("Exception in CrackCSV.");
                    Lanralin.AceLogger.WriteException(ex);
                }
            }

            return strings;
        }

        public int ValueErrors { get { return m_ValueErrors; } }
        public int GoodItems { get { return m_GoodItems; } }
        public DateTime LastLogErrors { get { return m_LastLogErrors; } }
        public int RequestsCount { get { return m_Requests.Count; } }
        private DateTime m_LastUpdate = DateTime.MinValue;
        public DateTime LastUpdate { get { return m_LastUpdate; } }

        /// <summary>
        /// Each chunk is appended as ASCII and the next read is chained. A read of 0 bytes marks
        /// the end of the body. Only then is the text parsed and written, the request removed and,
        /// in AllItems mode, the timer re-armed.
        /// </summary>
        private void ReadCallback(IAsyncResult asyncResult) {
            RequestState rs = (RequestState)asyncResult.AsyncState;
            bool allItemsDownload = m_DownloadMode == YahooProvider.DownloadMode.AllItems;
            try {
                Stream stream = rs.ResponseStream;
                int read = stream.EndRead(asyncResult);
                if(read > 0) {
                    rs.Data.Append(Encoding.ASCII.GetString(rs.ReadBuffer, 0, read));
                    IAsyncResult tmp = stream.BeginRead(rs.ReadBuffer, 0, ReadBufferSize,
                       new AsyncCallback(ReadCallback), rs);
                } else if(rs.Data.Length > 1) {
                    string csv = rs.Data.ToString();
                    int updatedCells = 0;
                    if(allItemsDownload) {
                        string[,] cells = CrackCsv(csv);
                        updatedCells = UpdateCells(cells);
                    } else {
                        quoteResult q = yahooQuoteContent2quoteResult(csv);
                        if(q != null) {
                            updatedCells = UpdateCells(q);
                        }
                    }
                    m_LastUpdate = DateTime.Now;
                    // Once an hour the error and good-item counts are logged and the window
                    // restarts.
                    if((DateTime.Now - m_LastLogErrors).TotalSeconds > 3600) {
                        Lanralin.Logger.WriteInfo("YahooFetcher: Errors: {0} Valid Items: {1} since {2}", m_ValueErrors, m_GoodItems, m_LastLogErrors.ToLongTimeString());
                        m_ValueErrors = 0;
                        m_GoodItems = 0;
                        m_LastLogErrors = DateTime.Now;
                    }
                    RemoveRequest(rs);
                    if(allItemsDownload) {
                        if(updatedCells == 0) {
                            // Backoff: with a 1000 ms minimum, downloads that change nothing give
                            // periods of 2000, 4000, 5000, 5000 ms. A single changed cell resets
                            // the period to the minimum.
                            m_TimerPeriod = Math.Min(m_TimerPeriod * 2, MaximalTimerPeriod);
                        } else {
                            m_TimerPeriod = MinimalTimerPeriod;
                        }
                        m_Timer.Change(m_TimerPeriod, Timeout.Infinite);
                    }
                } else {// read == 0 and etc.
                    Lanralin.Logger.WriteWarning("Strange. That's not suppose to happen");
                    RemoveRequest(rs);
                    if(allItemsDownload) {
                        Start();
                    }
                }
            } catch(Exception ex) {
                Lanralin.AceLogger.WriteException(ex);
                m_ConnectionStatus = YahooProvider.ConnectionStatus.Disconnected;
                RemoveRequest(rs);
                if(allItemsDownload) {
                    Start();
                }
            }
        }

        /// <summary>
        /// Scrapes one quote page into a one-element quoteResult. If the content does not fit the
        /// price pattern, the method returns null and nothing is written. Each number is parsed
        /// with the invariant culture, allowing a sign, a decimal point and thousands separators,
        /// so "1,234.50" gives 1234.5. Any value that is missing or does not parse becomes 0.
        /// </summary>
        private quoteResult yahooQuoteContent2quoteResult(string content) {
            string sPrice = "0";
            string symbol = null;

            if(content == (Lanralin.rx)@"<fin-streamer class=""[^<>""]*"" data-symbol=""([^<>""]*)"" data-testid=""qsp-price"" [^>]+><span>([-+,0-9.]+)</span></fin-streamer>") {
                symbol = Lanralin.rx.D1;
                sPrice = Lanralin.rx.D2;
            } else {
                return null;
            }

            double dPrice = 0;
            if(!double.TryParse(sPrice, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out dPrice)) {
                dPrice = 0;
            }

            string sChange = "0";
            bool bChangePresent = false;
            if(content == (Lanralin.rx)@"<fin-streamer class=""[^<>""]*"" data-symbol=""[^<>""]*"" data-testid=""qsp-price-change"" [^>]+><span class=""[^<>""]*"">([-+,0-9.]+)</span></fin-streamer>") {
                sChange = Lanralin.rx.D1;
                bChangePresent = true;
            }
            double dChange = 0;
            if(!double.TryParse(sChange, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out dChange)) {
                dChange = 0;
                bChangePresent = false;
            }
            string sQuote = "";
            // Open, previous close, volume, bid, ask and day range are searched only in sQuote.
            // When the statistics block is not found, sQuote stays empty and all of these stay 0.
            if(content == (Lanralin.rx)@"<div data-testid=""quote-statistics"".*?>(.*?)<\/div>") {
                sQuote = Lanralin.rx.D1;
            }

            string sPreviousClose = "0";
            if(sQuote == (Lanralin.rx)@"data-value=""([-+,0-9.]+)""[^<>]+ data-field=""regularMarketPreviousClose""") {
                sPreviousClose = Lanralin.rx.D1;
            }
            double dPreviousClose = 0;
            if(!double.TryParse(sPreviousClose, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out dPreviousClose)) {
                dPreviousClose = 0;
            }
            // When a change was found and the price is nonzero, the previous close is derived
            // rather than scraped. Example: price 101.5 with change -1.5 gives 103.
            if(bChangePresent && dPrice != 0) {
                dPreviousClose = dPrice - dChange;
            }

            string sOpen = "0";
            if(sQuote == (Lanralin.rx)@"data-value=""([-+,0-9.]+)""[^<>]+ data-field=""regularMarketOpen""") {
                sOpen = Lanralin.rx.D1;
            } else if(sQuote == (Lanralin.rx)@"<span[^>]*>Open</span>\s*<span[^>]*>\s*([-+,0-9.]+)\s*</span>") {
                sOpen = Lanralin.rx.D1;
            }
            double dOpen = 0;
            if(!double.TryParse(sOpen, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out dOpen)) {
                dOpen = 0;
            }

            string sVolume = "0";
            bool bInThousands = false;
            // A k or K after the volume sets bInThousands, so "12.3k" becomes 12300.
            if(sQuote == (Lanralin.rx)@"data-value=""([-+,0-9.]+)([kK])?""[^<>]+ data-field=""regularMarketVolume""") {
                sVolume = Lanralin.rx.D1;
                bInThousands = !string.IsNullOrEmpty(Lanralin.rx.D2);
            } else if(sQuote == (Lanralin.rx)@"<span[^>]*>Volume</span>\s*<span[^>]*>\s*([-+,0-9.]+)([kK])?\s*</span>") {
                sVolume = Lanralin.rx.D1;
                bInThousands = !string.IsNullOrEmpty(Lanralin.rx.D2);
            }

            double dVolume = 0;
            if(!double.TryParse(sVolume, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out dVolume)) {
                dVolume = 0;
            }
            if(bInThousands) {
                dVolume *= 1000;
            }

            string sBid = "0";
            if(sQuote == (Lanralin.rx)@"data-value=""([-+,0-9.]+)[^""]*""[^<>]+ data-field=""regularMarketBid""") {
                sBid = Lanralin.rx.D1;
            } else if(sQuote == (Lanralin.rx)@"<span[^>]*>Bid</span>\s*<span[^>]*>\s*([-+,0-9.]+)[^<>]*</span>") {
                sBid = Lanralin.rx.D1;
            }

            double dBid = 0;
            if(!double.TryParse(sBid, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out dBid)) {
                dBid = 0;
            }

            string sAsk = "0";
            if(sQuote == (Lanralin.rx)@"data-value=""([-+,0-9.]+)[^""]*""[^<>]+ data-field=""regularMarketAsk""") {
                sAsk = Lanralin.rx.D1;
            } else if(sQuote == (Lanralin.rx)@"<span[^>]*>Ask</span>\s*<span[^>]*>\s*([-+,0-9.]+)[^<>]*</span>") {
                sAsk = Lanralin.rx.D1;
            }
            double dAsk = 0;
            if(!double.TryParse(sAsk, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out dAsk)) {
                dAsk = 0;
            }

            string sLow = "0";
            string sHigh = "0";
            if(sQuote == (Lanralin.rx)@"data-value=""([-+,0-9.]+) +- +([-+,0-9.]+)""[^<>]+ data-field=""regularMarketDayRange""") {
                sLow = Lanralin.rx.D1;
                sHigh = Lanralin.rx.D2;
            } else if(sQuote == (Lanralin.rx)@"<span[^>]*>Day's Range</span>\s*<span[^>]*>\s*([-+,0-9.]+) +- +([-+,0-9.]+)\s*</span>") {
                sLow = Lanralin.rx.D1;
                sHigh = Lanralin.rx.D2;
            }
            double dLow = 0;
            if(!double.TryParse(sLow, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out dLow)) {
                dLow = 0;
            }
            double dHigh = 0;
            if(!double.TryParse(sHigh, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out dHigh)) {
                dHigh = 0;
            }

            // Only the fields set here are filled. FieldToValue later reads them by name from
            // price or summaryDetail.
            quoteResult result = new quoteResult();
            result.quoteSummary = new quoteSummary();
            result.quoteSummary.result = new qouteData[1];
            qouteData dt = new qouteData();
            dt.price = new priceData();
            dt.price.symbol = symbol;
            // shortName is the symbol followed by a space.
            dt.price.shortName = symbol + " ";
            dt.summaryDetail = new summaryDetail();

            dt.price.regularMarketPrice = new dataElm() { raw = dPrice };
            dt.price.regularMarketChange = new dataElm() { raw = dChange };

            dt.price.regularMarketPreviousClose = new dataElm() { raw = dPreviousClose };
            dt.price.regularMarketOpen = new dataElm() { raw = dOpen };
            dt.price.regularMarketDayLow = new dataElm() { raw = dLow };
            dt.price.regularMarketDayHigh = new dataElm() { raw = dHigh };
            dt.price.regularMarketVolume = new dataElm() { raw = dVolume };
            dt.summaryDetail.bid = new dataElm() { raw = dBid };
            dt.summaryDetail.ask = new dataElm() { raw = dAsk };

            result.quoteSummary.result[0] = dt;

            return result;
        }

        /// <summary>
        /// Converts row index of the grid into a field-to-value table. Columns are paired with
        /// m_FieldSymbols shifted by one, and the loop stops at whichever runs out first. A
        /// conversion exception counts as a value error and fails the whole item. A duplicate field
        /// in values makes Add throw, which also fails the item.
        /// </summary>
        private bool processItem(string symbol, string[,] cells, int index, Hashtable values) {
            for(int i = 1; i < 1 + Math.Min(cells.GetLength(1), m_FieldSymbols.Length); i++) {
                try {
                    string fieldName = m_FieldSymbols[i - 1];
                    YField field = m_DataProvider.GetFieldInfo(fieldName) as YField;
                    if(field == null) {
                        Lanralin.AceLogger.WriteError("YhooFetcher: LanralinField {0} not found", fieldName);
                        continue;
                    }

                    // updatetime is never taken from the download; UpdateCells stamps it whenever
                    // another value of the item changes.
                    if(field.Symbol == "updatetime") {
                        continue;
                    }

                    object value = null;
                    try {
                        value = ConvertToColumnType(cells[index, i], field);
                    } catch {
                        m_ValueErrors++;
                        return false;
                    }
                    values.Add(field, value);
                } catch(Exception ex) {
                    Lanralin.Logger.WriteInfo("processItem {0} failed", symbol);
                    Lanralin.AceLogger.WriteException(ex);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Builds a table of symbol to field values, one grid row per symbol. A single failed row
        /// makes the method return false, and UpdateCells then writes nothing for the whole
        /// download.
        /// </summary>
        private bool ProcessAllItems(string[,] newCells, Hashtable items) {
            for(int j = 0; j < newCells.GetLength(0); j++) {
                string symbol = newCells[j, 0];
                // Symbols containing "=" are stored XML-name-encoded, which GetQueryString
                // reverses when it builds the URL.
                if(symbol.Contains("=")) {
                    symbol = XmlConvert.EncodeName(symbol);
                }

                Hashtable values = new Hashtable();
                if(!processItem(symbol, newCells, j, values)) {
                    return false;
                }

                // When a symbol appears in two rows, the later row wins.
                if(items.ContainsKey(symbol)) {
                    items[symbol] = values;
                } else {
                    items.Add(symbol, values);
                }
            }

            return true;
        }

        /// <summary>
        /// Only the lasttradetime value is checked. A null value passes. A time more than 48 h in
        /// the future fails, and so does a time older than the value already stored. Any exception
        /// also fails the check.
        /// </summary>
        private bool CheckDateConsistency(string item, Hashtable values) {
            DateTime now = DateTime.Now;
            foreach(YField key in values.Keys) {
                if(key.Symbol == "lasttradetime") {
                    try {
                        object obj = values[key];
                        if(obj == null) {
                            return true;
                        }

                        DateTime ltt = (DateTime)obj;
                        TimeSpan tspan = ltt - now;
                        if(tspan.TotalHours > 48) {
                            return false;
                        }

                        // When nothing is stored yet (not a DateTime), the new time is accepted.
                        object tmpObj = m_DataProvider.GetDataInternal(item, key.Symbol, true);
                        if(tmpObj is DateTime) {
                            DateTime tmpDate = (DateTime)tmpObj;
                            if(ltt >= tmpDate) {
                                return true;
                            } else {
                                return false;
                            }
                        } else {
                            return true;
                        }
                    } catch {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Writes only the values that are non-null and differ from what is stored, and stamps
        /// updatetime for each one. The returned count of changed fields drives the backoff in
        /// ReadCallback. ProcessAllItems failing gives 0.
        /// </summary>
        private int UpdateCells(string[,] newCells) {
            Hashtable items = new Hashtable();
            if(!ProcessAllItems(newCells, items)) {
                return 0;
            }

            int countChanged = 0;
            foreach(string item in items.Keys) {
                Hashtable values = items[item] as Hashtable;
                // The first item whose date check fails returns 0. Items handled before it in this
                // loop have already been written.
                if(!CheckDateConsistency(item, values)) {
                    return 0;
                }

                m_GoodItems++;
                foreach(YField field in values.Keys) {
                    object obj = values[field];
                    // A null name marks the item as bad and writes the symbol itself as its name;
                    // a present name marks it as good.
                    if(field.Symbol == "name") {
                        if(obj == null) {
                            m_DataProvider.SetBadItem(item);
                            obj = item;
                        } else {
                            m_DataProvider.SetGoodItem(item);
                        }
                    }

                    object tmpObj = m_DataProvider.GetDataInternal(item, field.Symbol, true);

                    if(obj != null && !obj.Equals(tmpObj)) {
                        m_DataProvider.SetData(item, field.Symbol, obj);
                        m_DataProvider.SetData(item, "updatetime", DateTime.Now);
                        countChanged++;
                    }
                }
            }
            return countChanged;
        }

        /// <summary>
        /// Maps the page's symbol to the provider's symbol and writes every field that FieldToValue
        /// resolves, again only when it changed. It returns 1 on completion whether or not anything
        /// changed, and 0 on any exception.
        /// </summary>
        private int UpdateCells(quoteResult res) {
            if(res==null|| res.quoteSummary == null || res.quoteSummary.result == null) { return 0; }
            try {

                string symbol = res.quoteSummary.result[0].price.symbol;
                symbol = m_DataProvider.GetSymbolFromYahooSymbol(symbol);

                for(int i = 0; i < m_FieldSymbols.Length; i++) {
                    string fieldName = m_FieldSymbols[i];
                    object value = FieldToValue(fieldName, res);
                    if(fieldName == "name") {
                        if(value == null) {
                            m_DataProvider.SetBadItem(symbol);
                            value = symbol;
                        } else {
                            m_DataProvider.SetGoodItem(symbol);
                        }
                    }

                    object tmpObj = m_DataProvider.GetDataInternal(symbol, fieldName, true);

                    if(value != null && !value.Equals(tmpObj)) {
                        m_DataProvider.SetData(symbol, fieldName, value);
                        m_DataProvider.SetData(symbol, "updatetime", DateTime.Now);
                    }
                }
                return 1;
            } catch(Exception ex) {
                Lanralin.Logger.WriteVerbose("Exception: {0}",ex.Message);
            }

            return 0;
        }

        /// <summary>
        /// Looks up a field's value in the scraped quote. It returns null when the field is
        /// unknown, its internal symbol is empty, or the chosen section is missing.
        /// </summary>
        private object FieldToValue(string fld, quoteResult res) {
            if(res == null || res.quoteSummary == null || res.quoteSummary.result.Length == 0) return null;

            bool usePrice = true;
            YField field = m_DataProvider.GetFieldInfo(fld) as YField;
            if(field == null) {
                return null;
            }

            string internalSymbol = field.InternalSymbol.ToLower();

            if(internalSymbol == "") return null;
            // Internal symbols with a _d_ or _p_ prefix choose between summaryDetail and price.
            // Any other internal symbol is looked up in price as it stands.
            if(internalSymbol == (Lanralin.rx_i)@"^_([dp])_") {
                internalSymbol = Lanralin.rx.Post;
                usePrice = Lanralin.rx.D1.ToLower() != "d";
            }

            if(usePrice) {
                if(res.quoteSummary.result[0].price != null)
                    return res.quoteSummary.result[0].price.GetFieldValue(internalSymbol);
            } else {
                if(res.quoteSummary.result[0].summaryDetail != null)
                    return res.quoteSummary.result[0].summaryDetail.GetFieldValue(internalSymbol);
            }
            return null;
        }
    }
}

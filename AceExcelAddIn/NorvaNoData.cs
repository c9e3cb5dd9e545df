/*
 * Holds one connection's settings, session details and call counters, and ToFullString turns them
 * into a multi-line status text with an optional error block appended. The static part throttles
 * commands by name across all instances. AddCommandTime records when a command last ran, and
 * AllowCommand lets it through only if more than a minute has passed since then; pause and play
 * always pass. A command is held back only after AddCommandTime has recorded it.
 */
using Lanralin;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace JalnoVan
{
    public class NorvaNoData
    {
        public string CoreUrl
        {
            set;
            get;
        }

        public string IISUrl
        {
            set;
            get;
        }

        public string UserId
        {
            set;
            get;
        }

        public bool IsConnected
        {
            set;
            get;
        }

        public string SessionId
        {
            set;
            get;
        }

        public string AppFolder
        {
            set;
            get;
        }

        public string LoginToken
        {
            set;
            get;
        }

        public int DataTimerInterval
        {
            set;
            get;
        }

        public double ThCounter
        {
            set;
            get;
        }

        public double TCounter
        {
            set;
            get;
        }

        public int ChachedDataCount
        {
            set;
            get;
        }

        public double TotalRequestFuncs
        {
            set;
            get;
        }

        public double TotalReceivFuncs
        {
            set;
            get;
        }

        public double GetDataCalls
        {
            set;
            get;
        }

        public double AddTopicCalls
        {
            set;
            get;
        }

        public double RemoveTopicCalls
        {
            set;
            get;
        }

        public double RequestFuncs
        {
            set;
            get;
        }

        public double ReceivFuncs
        {
            set;
            get;
        }

        /// <summary>
        /// Builds the text one line per group: null strings print as "null", the counters print in
        /// one abbreviated line, and errmsginfo adds its own full text only when it is not null.
        /// </summary>
        public string ToFullString(ErrorMsgInfo errmsginfo)
        {
            StringBuilder stb = new StringBuilder();
            // The FFF part drops trailing zeros of the milliseconds, so 14:05:09.500 prints as
            // 14:05:09.5;.
            stb.AppendLine("DisplayTime: " + System.DateTime.Now.ToString("dd/MM/yy HH:mm:ss.FFF;") + string.Format(" THC={0}, TC={1}",this.ThCounter,this.TCounter));
            stb.AppendLine(string.Format("   Dealer: {0}; CoreUrl: {1}; User: {2};", this.IISUrl ?? "null", this.CoreUrl ?? "null", this.UserId ?? "null"));
            stb.AppendLine(string.Format("   Connected:   {0};", this.IsConnected));
            stb.AppendLine(string.Format("   AppFolder:  {0};", this.AppFolder ?? "null"));
            stb.AppendLine(string.Format("   DataTimerInterval:  {0};", this.DataTimerInterval));
            stb.AppendLine(string.Format("   CachedDataCount:   {0};", this.ChachedDataCount));
            stb.AppendLine(string.Format("   session=    {0};", this.SessionId ?? "null"));
            stb.AppendLine(string.Format("   LoginToken= {0};", this.LoginToken ?? "null"));
            stb.AppendLine(string.Format("   TRQF={0} ,RQF={1} ,TRCF={2}, RCF={3}, ATC={4}, RTC={5}, GDC={6}", this.TotalRequestFuncs, this.RequestFuncs, this.TotalReceivFuncs, this.ReceivFuncs, this.AddTopicCalls, this.RemoveTopicCalls, this.GetDataCalls));
            if (errmsginfo != null)
            {
                stb.AppendLine(errmsginfo.ToFullString());
            }

            return stb.ToString();
        }

        /// <summary>
        /// Shared by every instance; keys use the dictionary's default comparer, so "Refresh" and
        /// "refresh" are tracked apart, unlike the lowercased immediate check.
        /// </summary>
        static Dictionary<string, DateTime> m_NorvaNoCommandLastTime = new Dictionary<string, DateTime>();
        public static Dictionary<string, DateTime> NorvaNoCommandLastTime
        {
            get
            {
                return m_NorvaNoCommandLastTime;
            }
        }

        /// <summary>
        /// Filled on first use by IsImmediateCommand, and it holds lowercase names only.
        /// </summary>
        static HashSet<string> m_ImmediateCommand = new HashSet<string>();

        /// <summary>
        /// One minute; AllowCommand needs a strictly longer gap than this.
        /// </summary>
        static TimeSpan AllowCommandTimeDiff = new TimeSpan(0, 1, 0);

        private static bool IsImmediateCommand(string cmd)
        {
            if (m_ImmediateCommand.Count == 0)
            {
                m_ImmediateCommand.Add("pause");
                m_ImmediateCommand.Add("play");
            }
            if (string.IsNullOrEmpty(cmd))
                return false;
            return m_ImmediateCommand.Contains(cmd.ToLower());
        }

        public static void AddCommandTime(string cmd)
        {
            if (string.IsNullOrEmpty(cmd))
                return;
            // Overwrites any earlier time, so only the latest run of each command counts.
            NorvaNoCommandLastTime[cmd] = DateTime.Now;
        }

        public static bool AllowCommand(string cmd)
        {
            if (string.IsNullOrEmpty(cmd))
                return false;
            if (IsImmediateCommand(cmd))
                return true;
            DateTime t;
            if (!m_NorvaNoCommandLastTime.TryGetValue(cmd,out t))
                return true;
            // Example: a command recorded at 10:00:00 is refused at 10:00:30 and at exactly
            // 10:01:00, and is allowed from just after 10:01:00.
            return (DateTime.Now - t) > AllowCommandTimeDiff;
        }


    }
}

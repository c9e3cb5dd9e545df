/*
 * Keeps the latest message for each of thirteen error and diagnostic categories and renders them
 * together as one multi-line report. Eleven setters stamp the incoming text with the local time
 * through ToLogMsg. The two data-error properties store their text unchanged. Each setter
 * overwrites the previous value, so only the most recent message per category survives.
 */
using System;

using System.Text;

namespace JalnoVan
{
    public class ErrorMsgInfo
    {
        /// <summary>
        /// Prefixes the local time in day/month/year order, so 120 milliseconds prints as .12
        /// because the FFF specifier drops trailing zeros. A null message is written as the word
        /// null rather than left blank.
        /// </summary>
        private static string ToLogMsg(string s)
        {
            return string.Format("{0} {1}",DateTime.Now.ToString("dd/MM/yy HH:mm:ss.FFF"), s??"null");
        }
        public string LastExError
        {
            get { return m_LastExError; }
            // Even an empty or null value becomes a non-empty timestamped entry, so a stamped
            // property is empty only until its first assignment.
            set { m_LastExError = ToLogMsg(value); }
        }
        public string LastSetVerbose
        {
            get { return m_LastSetVerbose; }
            set { m_LastSetVerbose = ToLogMsg(value); }
        }
        public string InitCoreServ
        {
            get { return m_InitCoreServ; }
            set { m_InitCoreServ = ToLogMsg(value);; }
        }
        public string LoginError
        {
            get { return m_LoginError; }
            set { m_LoginError = ToLogMsg(value); }
        }
        public string OpenServiceClient
        {
            get { return m_OpenServiceClient; }
            set { m_OpenServiceClient = ToLogMsg(value); }
        }
        public string RefreshToken
        {
            get { return m_RefreshToken; }
            set { m_RefreshToken = ToLogMsg(value); }
        }
        public string ServiceFailed
        {
            get { return m_ServiceFailed; }
            set { m_ServiceFailed = ToLogMsg(value); }
        }
        public string SessionLogin
        {
            get { return m_SessionLogin; }
            set { m_SessionLogin = ToLogMsg(value); }
        }
        public string DataTimerError
        {
            get { return m_DataTimerError; }
            set { m_DataTimerError = ToLogMsg(value); }
        }
        public string LastRecvNaValue
        {
            get { return m_LastRecvNaValue; }
            set { m_LastRecvNaValue = ToLogMsg(value); }
        } 
        public string LastRetNaValue
        {
            get { return m_LastRetNaValue; }
            set { m_LastRetNaValue = ToLogMsg(value); }
        }
        public string LastReqDataErr
        {
            get { return m_LastReqDataErr; }
            // Unlike the properties above, this one and LastRecvDataErr keep the caller's text as
            // given, with no timestamp and no null substitution.
            set { m_LastReqDataErr = value; }
        }
        public string LastRecvDataErr
        {
            get { return m_LastRecvDataErr; }
            set { m_LastRecvDataErr = value; }
        }
        /// <summary>
        /// Builds one indented line per property in a fixed order, each ending in a semicolon. The
        /// last two lines are labelled LastRequestError and LastReceiveError rather than by their
        /// property names. Categories that were never set still get a line with an empty value.
        /// </summary>
        public string ToFullString()
        {
            StringBuilder r = new StringBuilder();
            r.AppendLine(string.Format("   LastExError:    {0}; ", LastExError));
            r.AppendLine(string.Format("   LastSetVerbose: {0}; ", LastSetVerbose));
            r.AppendLine(string.Format("   InitCoreServ:   {0}; ", InitCoreServ));
            r.AppendLine(string.Format("   LoginError:     {0};", LoginError));
            r.AppendLine(string.Format("   OpenServiceClient:  {0}; ", OpenServiceClient));
            r.AppendLine(string.Format("   RefreshToken:   {0}; ", RefreshToken));
            r.AppendLine(string.Format("   ServiceFailed:  {0}; ", ServiceFailed));
            r.AppendLine(string.Format("   SessionLogin:   {0}; ", SessionLogin));
            r.AppendLine(string.Format("   DataTimerError: {0}; ", DataTimerError));
            r.AppendLine(string.Format("   LastRecvNaValue:    {0}; ", LastRecvNaValue));
            r.AppendLine(string.Format("   LastRetNaValue:    {0}; ", LastRetNaValue));
            r.AppendLine(string.Format("   LastRequestError:    {0}; ", LastReqDataErr));
            r.AppendLine(string.Format("   LastReceiveError:    {0}; ", LastRecvDataErr));
            return r.ToString();
        }
        /// <summary>
        /// All backing fields start empty, so a fresh instance reports blank entries rather than
        /// nulls.
        /// </summary>
        private string m_LastExError = string.Empty;
        private string m_LastSetVerbose = string.Empty;
        private string m_InitCoreServ = string.Empty;
        private string m_LoginError = string.Empty;
        private string m_OpenServiceClient = string.Empty;
        private string m_RefreshToken = "";
        private string m_ServiceFailed = "";
        private string m_SessionLogin = "";
        private string m_DataTimerError = "";
        private string m_LastRecvNaValue = string.Empty;
        private string m_LastRetNaValue = string.Empty;
        private string m_LastReqDataErr=string.Empty;
        private string m_LastRecvDataErr = string.Empty;
    }
}

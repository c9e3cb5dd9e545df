// Stand-in for the aiefarm browser (browser windows of IE or Chrome hosted by a farm process; not served
// by any package registry). Mono has no browser engine here, so aiebrowser is a plain HTML text view: it
// reads the page it is sent to (a file, or http/https) and shows its text without the markup, in the colours
// of the style of the page's body (black on white when it gives none), as a browser draws them. No script
// runs in it, so pages send it no notifications and EvalScript does nothing. Only the members the code
// calls are here.
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Solvelin.AIEBrowser
{
    /// <summary>A message of the browser to its host.</summary>
    public class iemessage
    {
        public enum Notification
        {
            None,
            Navigation,
            MenuOption
        }

        public Notification NotifyCode { get; set; }
        public int IntParam { get; set; }
        public long LongParam { get; set; }
        public string StrParam { get; set; }
    }

    public class aieBrowserEventArgs : EventArgs
    {
        public aieBrowserEventArgs(string url, iemessage message)
        {
            Url = url;
            Message = message ?? new iemessage();
        }

        public string Url { get; private set; }
        public iemessage Message { get; private set; }
    }

    /// <summary>Creates the browsers; the host program initializes it once and ends it on exit.</summary>
    public static class aiefarm
    {
        public enum BROWSER_TYPE
        {
            BROWSER_IE = 0,
            INTERNET = 0,
            BROWSER_CEF = 1,
            CHROME = 1
        }

        private static Color m_BackColor = SystemColors.Window;

        public static void Initialize(string folder, BROWSER_TYPE defaultType, params string[] hostNames)
        {
        }

        public static void End()
        {
        }

        public static void SetBackgroundColor(Color color)
        {
            m_BackColor = color;
        }

        public static aiebrowser GetBrowser(Form owner, BROWSER_TYPE type)
        {
            return new aiebrowser(type) { BackColor = m_BackColor };
        }
    }

    public class aiebrowser : UserControl
    {
        public delegate void aieBrowserMessageHandler(aieBrowserEventArgs e);

        public event aieBrowserMessageHandler AddressChanged;
        public event aieBrowserMessageHandler aieMessageReceived;
        public event aieBrowserMessageHandler FKeyDown;
        public event aieBrowserMessageHandler HTMLNotify;

        private readonly TextBox m_View = new TextBox();
        private string m_Url;

        public aiebrowser(aiefarm.BROWSER_TYPE type)
        {
            BrowserType = type;
            m_View.Multiline = true;
            m_View.ReadOnly = true;
            m_View.ScrollBars = ScrollBars.Vertical;
            m_View.Dock = DockStyle.Fill;
            Controls.Add(m_View);
        }

        public aiefarm.BROWSER_TYPE BrowserType { get; private set; }

        /// <summary>The view runs in this process.</summary>
        public int ProcessId => System.Diagnostics.Process.GetCurrentProcess().Id;

        public string Url => m_Url;

        public string DocumentText => m_View.Text;

        public override Color BackColor
        {
            get { return base.BackColor; }
            set { base.BackColor = value; m_View.BackColor = value; }
        }

        public void Navigate(string url)
        {
            m_Url = url;
            string text;
            try
            {
                Uri uri;
                if (Uri.TryCreate(url, UriKind.Absolute, out uri) && !uri.IsFile)
                    using (var wc = new WebClient())
                        text = wc.DownloadString(uri);
                else
                    text = File.ReadAllText(uri != null ? uri.LocalPath : url);
            }
            catch (Exception ex)
            {
                text = url + Environment.NewLine + ex.Message;
            }
            LoadHtml(text);
            AddressChanged?.Invoke(new aieBrowserEventArgs(url, null));
        }

        /// <summary>Shows the given HTML as text.</summary>
        public void LoadHtml(string html)
        {
            m_View.Text = ToPlainText(html);
            m_View.BackColor = BodyColor(html, "background-color") ?? SystemColors.Window;
            m_View.ForeColor = BodyColor(html, "color") ?? SystemColors.WindowText;
        }

        /// <summary>A colour of the style of the page's body tag; null when it gives none.</summary>
        private static Color? BodyColor(string html, string style)
        {
            string body = Regex.Match(html ?? "", @"<body\b[^>]*>", RegexOptions.IgnoreCase).Value;
            Match m = Regex.Match(body, @"(?<![\w-])" + style + @"\s*:\s*([^;""']+)", RegexOptions.IgnoreCase);
            try
            {
                return m.Success ? ColorTranslator.FromHtml(m.Groups[1].Value.Trim()) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>The text of a page: scripts, styles, title and tags dropped, entities decoded.</summary>
        public static string ToPlainText(string html)
        {
            if (string.IsNullOrEmpty(html))
                return "";
            string s = Regex.Replace(html, @"<(script|style|title)[^>]*>.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"<(br|/p|/div|/tr|/h\d|/li)[^>]*>", "\r\n", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, "<[^>]*>", "");
            s = WebUtility.HtmlDecode(s);
            return Regex.Replace(s, @"\r?\n(\s*\r?\n)+", "\r\n").Trim().Replace("\r\n", "\n").Replace("\n", "\r\n");
        }

        /// <summary>No script engine runs in the text view.</summary>
        public object EvalScript(string script)
        {
            return null;
        }

        /// <summary>The view is a child control, so it moves with its parent.</summary>
        public void Moved()
        {
        }

        public override void Refresh()
        {
            if (m_Url != null)
                Navigate(m_Url);
            base.Refresh();
        }
    }
}

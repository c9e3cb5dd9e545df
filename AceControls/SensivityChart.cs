/*
 * Shows an account sensitivity chart from a local HTML page in a browser control. GetUri builds a
 * file URL to that page and passes the symbol, core server address, session, skin stylesheet,
 * context and control type name as query parameters. A skin change navigates again, so the page
 * reloads with the new stylesheet.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

using Lanralin.Core;
using Lanralin;

namespace Solvelin.Ace.UI
{
    [MziControl("רגישות תיק", "רגישות תיק", "__Analize.png", MziControlUsage.Dock,"גרף רגישות תיק")]
    [TypeConverter(typeof(MziControlTypeConverter))]
    [NeededTool("Solvelin.Ace.UI.AccountChooser")]
    [AceBridge(AceBridgeType.ServerToControl)]
    public class SensivityChart : WebBrowserControl
    {
        private string m_HtmlPage;

        public SensivityChart()
        {
            m_HtmlPage = AceBase.ApplicationOptions.SensivityChart;
            m_SupportAccount = true;
            m_SupportItems = false;
            DoItemNavigate(new Item(""));
        }
        protected override void OnSkinChanged()
        {
            base.OnSkinChanged();
            DoItemNavigate(new Item(""));
        }
        /// <summary>
        /// Returns null, so no navigation happens, when there is no item or no core HTTP address.
        /// An empty address still builds the URL but leaves out the ip parameter. For symbol X with
        /// no session, skin or context, the query is ?seccode=X&amp;control=SensivityChart.
        /// </summary>
        protected override Uri GetUri(Item it)
        {
            if (it == null)
            {
                return null;
            }

            String url = "";
            string pth = Lanralin.AceFile.Instance.GetFile(null, "web\\html", m_HtmlPage);
            String ip = CoreClient.GetCoreHttpUrl();
            if (ip == null)
            {
                return null;
            }
            string sessionId = CoreClient.SessionId;

            UriBuilder uriBuilder = new UriBuilder();
            uriBuilder.Path = pth;
            uriBuilder.Host = "";
            uriBuilder.Scheme = "file://";
            url = uriBuilder.ToString() + "?seccode=" +  it.FullSymbol;
            if (!String.IsNullOrEmpty(ip))
            {
                url = url + "&ip=" + ip;
            }
            if (!String.IsNullOrEmpty(sessionId))
            {
                url = url + "&session=" + sessionId;
            }
            string cssname = AceSkinManager.Instance.CurrentSkin.GetCssFname(PrivateColorRef);
            if (!string.IsNullOrEmpty(cssname))
            {
                url = url + "&" + "skin=" + cssname;
            }

            // The context is added inside braces, and only when it names a symbol.
            if (Context != null && !String.IsNullOrEmpty(Context.Symbol))
            {
                url = url + "&context={" + Context.ToString() + "}";
            }

            url = url + "&control=" + this.GetType().Name;

            return new Uri(url);
        }
    }
}

/*
 * Registers a set of information panels for a single security. Each is a thin subclass of
 * HtmlDetailsBase or HtmlCtrlBase whose constructor passes one page setting from
 * AceBase.ApplicationOptions to the base. The attributes give each panel its display name, icon
 * file, usage and category, and tie it to the ItemChooser tool. Most classes add nothing more.
 * HodekControl fetches its data itself through CoreClient and sends it to the page as a wrapped
 * JSON string. SmartMoney makes its data depend on a permission check and reports that permission
 * to the page, and LeketBalance handles one button by opening another control.
 */
using System;
using System.ComponentModel;

using System.Windows.Forms;


using Solvelin.Ace.UI.Properties;
using Lanralin.Core;
using Lanralin.CoreClient;
using fastJSON;
using System.Web;

namespace Solvelin.Ace.UI
{
    //Html based
    #region FundComposition

    [MziControl("הרכב קרן נאמנות", "הרכב קרן נאמנות",FileName="__FundComposition.png",Usage= MziControlUsage.All,Category="מידע לנייר בודד")]
    [TypeConverter(typeof(MziControlTypeConverter))]
    [NeededTool("Solvelin.Ace.UI.ItemChooser")]
    [AceBridge(AceBridgeType.Standard)]
    public class FundCompositionExt : HtmlDetailsBase
    {
        /// <summary>
        /// C'tor
        /// </summary>
        public FundCompositionExt()
            : base(AceBase.ApplicationOptions.FundCompositionPageNew)
        {
        }
    }
    #endregion

    #region FundGeneral

    /// <summary>
    /// Like most panels here, FundGeneral is defined only by its page setting, so changing what it
    /// shows means changing FundGeneralPageNew, not this class.
    /// </summary>
    [MziControl("מידע כללי לקרן", "מידע כללי לקרן",FileName="__FundComposition.png",Usage = MziControlUsage.All, Category = "מידע לנייר בודד")]
    [TypeConverter(typeof(MziControlTypeConverter))]
    [NeededTool("Solvelin.Ace.UI.ItemChooser")]
    [AceBridge(AceBridgeType.Standard)]
    public class FundGeneral : HtmlDetailsBase
    {
        /// <summary>
        /// C'tor
        /// </summary>
        public FundGeneral()
            : base(AceBase.ApplicationOptions.FundGeneralPageNew)
        {
        }
    }
    #endregion

    #region AssetProvidentFunds

    [MziControl("קופות המחזיקות בנייר", "קופות המחזיקות בנייר",FileName="__FundComposition.png",Usage = MziControlUsage.All, Category = "מידע לנייר בודד")]
    [TypeConverter(typeof(MziControlTypeConverter))]
    [NeededTool("Solvelin.Ace.UI.ItemChooser")]
    [AceBridge(AceBridgeType.Standard)]
    public class AssetProvidentFunds : HtmlDetailsBase
    {
        /// <summary>
        /// C'tor
        /// </summary>
        public AssetProvidentFunds()
            : base(AceBase.ApplicationOptions.AssetProvidentFundsPageNew)
        {
        }
    }
    #endregion

    #region AssetProvidentFundsManagers

    [MziControl("מנהלי קופות המחזיקים בנייר", "מנהלי קופות המחזיקים בנייר",FileName="__FundComposition.png",Usage = MziControlUsage.All, Category = "מידע לנייר בודד")]
    [TypeConverter(typeof(MziControlTypeConverter))]
    [NeededTool("Solvelin.Ace.UI.ItemChooser")]
    [AceBridge(AceBridgeType.Standard)]
    public class AssetProvidentFundsManagers : HtmlDetailsBase
    {
        /// <summary>
        /// C'tor
        /// </summary>
        public AssetProvidentFundsManagers()
            : base(AceBase.ApplicationOptions.AssetProvidentFundsManagersPageNew)
        {
        }
    }
    #endregion

    #region ProvidentFundComposition

    [MziControl("הרכב קופה", "הרכב קופה",FileName="__FundComposition.png",Usage = MziControlUsage.All, Category = "מידע לנייר בודד")]
    [TypeConverter(typeof(MziControlTypeConverter))]
    [NeededTool("Solvelin.Ace.UI.ItemChooser")]
    [AceBridge(AceBridgeType.Standard)]
    public class ProvidentFundComposition : HtmlDetailsBase
    {
        /// <summary>
        /// C'tor
        /// </summary>
        public ProvidentFundComposition()
            : base(AceBase.ApplicationOptions.ProvidentFundCompositionPageNew)
        {
        }
    }
    #endregion

    #region AssetFundsManagers

    [MziControl("מנהלי קרנות המחזיקים בנייר", "מנהלי קרנות המחזיקים בנייר",FileName="__FundComposition.png",Usage = MziControlUsage.All, Category = "מידע לנייר בודד")]
    [TypeConverter(typeof(MziControlTypeConverter))]
    [NeededTool("Solvelin.Ace.UI.ItemChooser")]
    [AceBridge(AceBridgeType.Standard)]
    public class AssetFundsManagers : HtmlDetailsBase
    {
        /// <summary>
        /// C'tor
        /// </summary>
        public AssetFundsManagers()
            : base(AceBase.ApplicationOptions.AssetFundsManagersPageNew)
        {
        }
    }
    #endregion

    #region AssetFunds

    [MziControl("קרנות המחזיקות בנייר", "קרנות המחזיקות בנייר",FileName="__FundComposition.png",Usage = MziControlUsage.All, Category = "מידע לנייר בודד")]
    [TypeConverter(typeof(MziControlTypeConverter))]
    [NeededTool("Solvelin.Ace.UI.ItemChooser")]
    [AceBridge(AceBridgeType.Standard)]
    public class AssetFunds : HtmlDetailsBase
    {
        /// <summary>
        /// C'tor
        /// </summary>
        public AssetFunds()
            : base(AceBase.ApplicationOptions.AssetFundsPageNew)
        {
        }
    }
    #endregion

    #region FundDisclosure

    [MziControl("גילוי נאות קרן נאמנות", "גילוי נאות קרן נאמנות",FileName="__FundComposition.png",Usage = MziControlUsage.All, Category = "מידע לנייר בודד")]
    [TypeConverter(typeof(MziControlTypeConverter))]
    [NeededTool("Solvelin.Ace.UI.ItemChooser")]
    [AceBridge(AceBridgeType.Standard)]
    public class FundDisclosure : HtmlDetailsBase
    {
        /// <summary>
        /// C'tor
        /// </summary>
        public FundDisclosure()
            : base(AceBase.ApplicationOptions.FundDisclosurePageNew)
        {
        }
    }
    #endregion

    #region FundComposition

    /// <summary>
    /// Uses the same page setting and attribute name as FundCompositionExt, so both classes load
    /// the same page and differ only in their type name.
    /// </summary>
    [MziControl("הרכב קרן נאמנות", "הרכב קרן נאמנות",FileName="__FundComposition.png",Usage = MziControlUsage.All, Category = "מידע לנייר בודד")]
    [TypeConverter(typeof(MziControlTypeConverter))]
    [NeededTool("Solvelin.Ace.UI.ItemChooser")]
    [AceBridge(AceBridgeType.Standard)]
    public class FundComposition : HtmlDetailsBase
    {
        /// <summary>
        /// C'tor
        /// </summary>
        public FundComposition()
            : base(AceBase.ApplicationOptions.FundCompositionPageNew)
        {
        }
    }
    #endregion

    #region HistoricData

    /// <summary>
    /// Follows the same pattern with HistoricDataPageNew, but uses its own icon file instead of the
    /// shared fund image.
    /// </summary>
    [MziControl("פרטים היסטוריים", "הצגת פרטים היסטוריים לנייר ", FileName="__History.png", Usage = MziControlUsage.All, Category = "מידע לנייר בודד")]
    [TypeConverter(typeof(MziControlTypeConverter))]
    [NeededTool("Solvelin.Ace.UI.ItemChooser")]
    [AceBridge(AceBridgeType.Standard)]
    public class HistoricData : HtmlDetailsBase
    {
        /// <summary>
        /// C'tor
        /// </summary>
        public HistoricData()
            : base(AceBase.ApplicationOptions.HistoricDataPageNew)
        {
        }
    }
    #endregion

    #region HodekControl

    /// <summary>
    /// Derives from HtmlCtrlBase rather than HtmlDetailsBase and supplies its own data in
    /// OnClusterItemsChanged.
    /// </summary>
    [MziControl("חודק", "חודק",FileName="__hodek.png",Usage = MziControlUsage.All, Category = "מידע לנייר בודד")]
    [TypeConverter(typeof(MziControlTypeConverter))]
    [NeededTool("Solvelin.Ace.UI.ItemChooser")]
    [AceBridge(AceBridgeType.Standard)]
    public class HodekControl : HtmlCtrlBase
    {
        /// <summary>
        /// C'tor
        /// </summary>
        public HodekControl()
            : base(AceBase.ApplicationOptions.HodekPage)
        {
            // The flag is set before the first DoItemNavigate call, so that call already runs with
            // it turned off.
            this.SupportSetCodeJS = false;
            DoItemNavigate(new Item(""));
        }
        
        protected override void OnHtmlReady()
        {
            base.OnHtmlReady();
            // After the base readiness handling, a message of kind dummy with empty info and no
            // data is sent whenever m_PendingMessages still has entries.
            if (m_PendingMessages.Count > 0)
            {
                this.Send("dummy", "", null);
            }
        }

        /// <summary>
        /// Replaces the base handling entirely. The active item's data is fetched synchronously
        /// from CoreClient.Hodek and sent to the page as a hodek message keyed by the item's
        /// symbol, and then Sync is called. The base OnClusterItemsChanged is not called.
        /// </summary>
        public override void OnClusterItemsChanged()
        {
            Item item = GetActiveItem();
            LanralinDayResponse ret = CoreClient.Hodek(item);
            Send("hodek", item.Symbol, ret);
            this.Sync();
        }

        /// <summary>
        /// Only LanralinDayResponse payloads get the special form; every other message falls back
        /// to the base serialisation.
        /// </summary>
        protected override string StringifyMessageData(JSMessage msg)
        {
            if (!(msg.Data is LanralinDayResponse)) return base.StringifyMessageData(msg);

            if (msg.Data is LanralinDayResponse)
            {
                // The response is serialised with the shared jsonParams and then placed under the
                // key HodekResult; the doubled braces in the format string produce the literal
                // braces of the wrapping object.
                string strResult = JSON.ToJSON(msg.Data, jsonParams);
                // With false as the second argument, JavaScriptStringEncode escapes quotes,
                // backslashes and control characters but adds no surrounding quotes, so the result
                // fits inside a JavaScript string literal.
                return HttpUtility.JavaScriptStringEncode(String.Format("{{ \"HodekResult\": {0} }}", strResult), false);
            }
            return base.StringifyMessageData(msg);

        }
    }
    #endregion

    #region SmartMoney

    [MziControl("סמארט מאני", "סמארט מאני לנייר", FileName = "__trade.png", Usage = MziControlUsage.All, Category = "מידע לנייר בודד")]
    [TypeConverter(typeof(MziControlTypeConverter))]
    [NeededTool("Solvelin.Ace.UI.ItemChooser")]
    [AceBridge(AceBridgeType.Standard)]
    public class SmartMoney : HtmlDetailsBase
    {
        /// <summary>
        /// C'tor
        /// </summary>
        public SmartMoney()
            : base(AceBase.ApplicationOptions.HtmlDetailsPageNew)
        {
        }
        
        /// <summary>
        /// The permission key sm is checked on every call, so a permission change affects the next
        /// send or query.
        /// </summary>
        private bool AllowPermission()
        {
            return MziGui.Application.AllowPermission("sm");
        }

        protected override void DoSend(JSMessage msg)
        {
            // After the normal send, a cluster.newdata message for the last cluster id is followed
            // by a perm message that carries the permission as a JSON boolean. The perm message
            // has a different kind, so if it passes through DoSend it does not trigger this branch
            // again.
            base.DoSend(msg);
            if (msg.Kind == "cluster.newdata" && m_lastClusterId == msg.Info)
            {
                Send("perm", m_lastClusterId, JSON.ToJSON(AllowPermission(), jsonParams));
            }
        }
        
        protected override string GetItemDbQueryIds(string type = null)
        {
            // Without permission the method returns null instead of the base ids; with permission
            // the base ids are returned unchanged.
            if (!AllowPermission()) return null;
            return base.GetItemDbQueryIds(type);
        }

        public override void OnPermissions()
        {
            // OnClusterItemsChanged is run again after the base permission handling, so the panel
            // refreshes its items under the updated permissions.
            base.OnPermissions();
            OnClusterItemsChanged();
        }
    }
    #endregion

    #region OtcTrans

    /// <summary>
    /// OtcTrans and SmartMoney both pass HtmlDetailsPageNew, so the page setting alone does not
    /// tell them apart; SmartMoney's differences come only from its overrides.
    /// </summary>
    [MziControl("עסקאות מחוץ לבורסה", "עסקאות מחוץ לבורסה לנייר", FileName = "__trade.png", Usage = MziControlUsage.All, Category = "מידע לנייר בודד")]
    [TypeConverter(typeof(MziControlTypeConverter))]
    [NeededTool("Solvelin.Ace.UI.ItemChooser")]
    [AceBridge(AceBridgeType.Standard)]
    public class OtcTrans : HtmlDetailsBase
    {
        /// <summary>
        /// C'tor
        /// </summary>
        public OtcTrans()
            : base(AceBase.ApplicationOptions.HtmlDetailsPageNew)
        {
        }
    }
    #endregion

    #region HoldersTrans

    /// <summary>
    /// HoldersTrans and LeketHolder both pass LeketHolderPageNew and the same icon, so they load
    /// the same page under different names and descriptions.
    /// </summary>
    [MziControl("תנועות בעלי עניין", "תנועות בעלי עניין בחברה",FileName="__LeketHolder.png",Usage = MziControlUsage.All, Category = "מידע לנייר בודד")]
    [TypeConverter(typeof(MziControlTypeConverter))]
    [NeededTool("Solvelin.Ace.UI.ItemChooser")]
    [AceBridge(AceBridgeType.Standard)]
    public class HoldersTrans : HtmlDetailsBase
    {
        /// <summary>
        /// C'tor
        /// </summary>
        public HoldersTrans()
            : base(AceBase.ApplicationOptions.LeketHolderPageNew)
        {
        }
    }
    #endregion

    #region LeketBalance

    [MziControl("דוחות כספים", "הצגת דוחות כספים לנייר והחברה",FileName="__LeketBalance.png",Usage = MziControlUsage.All, Category = "מידע לנייר בודד")]
    [TypeConverter(typeof(MziControlTypeConverter))]
    [NeededTool("Solvelin.Ace.UI.ItemChooser")]
    [AceBridge(AceBridgeType.Standard)]
    public class LeketBalance : HtmlDetailsBase
    {
        /// <summary>
        /// C'tor
        /// </summary>
        public LeketBalance()
            : base(AceBase.ApplicationOptions.LeketBalancePageNew)
        {
        }

        /// <summary>
        /// One button label, compared by exact text, opens FinancialReportControl for the active
        /// item and returns; every other click goes to the base handler.
        /// </summary>
        protected override void OnButtonClick(string text)
        {
            if (text == "פתח דוחות כספיים מלאים")
            {
                OpenSingleControl("Solvelin.Ace.UI.FinancialReportControl", GetActiveItem());
                return;
            }
            base.OnButtonClick(text);
        }

    }
    #endregion

    #region LeketGeneral

    [MziControl("פרטים כללים ", "הצגת פרטים כללים לנייר והחברה ",FileName="__LeketGeneral.png",Usage = MziControlUsage.All, Category = "מידע לנייר בודד")]
    [TypeConverter(typeof(MziControlTypeConverter))]
    [NeededTool("Solvelin.Ace.UI.ItemChooser")]
    [AceBridge(AceBridgeType.Standard)]
    public class LeketGeneral : HtmlDetailsBase
    {
        /// <summary>
        /// C'tor
        /// </summary>
        public LeketGeneral()
            : base(AceBase.ApplicationOptions.LeketGeneralPageNew)
        {
        }
    }
    #endregion

    #region LeketHolde

    [MziControl("אחזקות בעלי עניין", "אחזקות בעלי עניין בנייר",FileName="__LeketHolder.png",Usage = MziControlUsage.All, Category = "מידע לנייר בודד")]
    [TypeConverter(typeof(MziControlTypeConverter))]
    [NeededTool("Solvelin.Ace.UI.ItemChooser")]
    [AceBridge(AceBridgeType.Standard)]
    public class LeketHolder : HtmlDetailsBase
    {
        /// <summary>
        /// C'tor
        /// </summary>
        public LeketHolder()
            : base(AceBase.ApplicationOptions.LeketHolderPageNew)
        {
        }
    }
    #endregion
}

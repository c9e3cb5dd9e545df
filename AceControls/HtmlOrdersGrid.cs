/*
 * Hosts the orders table as an HTML grid tied to an account. GetCql builds the order query from
 * the cluster's columns, or a default field list, and the current account, and PerformWhere
 * narrows that query by a status filter chosen in the page. browser__HTMLNotify routes page
 * notifications: edit opens a floating order feed, delete fetches the order's details on a
 * background task before a confirmation dialog, and cancel-all gathers details for a list of
 * orders before one bulk dialog. Notifications not recognized here go to the base grid.
 */
using Lanralin;
using Lanralin.Core;
using Solvelin.AIEBrowser;
using fastJSON;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// this is a customized ace grid 
    /// the sql should be replace with html page!!!!
    /// </summary>
    ///  
    [MziControl("טבלת הוראות", "טבלת הוראות", "__orders.png", MziControlUsage.Dock, "מסחר")]
    [TypeConverter(typeof(MziControlTypeConverter))]
    [NeededTool("Solvelin.Ace.UI.AccountChooser")]
    public class HtmlOrdersGrid : HtmlGridBase
    {
        /// <summary>
        /// Passes the configured orders page to the base grid. The template name set below is also
        /// the key for the default field list in GetCql, and navigating to an empty item loads the
        /// page with no security selected.
        /// </summary>
        public HtmlOrdersGrid()
            : base(AceBase.ApplicationOptions.OrdersPage)
        {
            m_HtmlTemplate = "ordersgrid";
            m_SupportAccount = true;
            m_SupportItems = false;
            SupportSetCodeJS = false;
            DoItemNavigate(new Item(""));
        }

        /// <summary>
        /// the query will be build using the fields set for this cluster 
        /// </summary>
        /// <returns></returns>
        protected override string GetCql()
        {
            // Columns configured on the cluster take priority. Only when there are none does the
            // default field list stored for the ordersgrid template apply.
            string fields = this.Cluster.Columns.Count > 0 ?
                     Lanralin.Core.Cluster.FieldInfoListTostring(Cluster.Columns, Cluster.Core) : HtmlClusterBase.ClustersFields[m_HtmlTemplate];
            if (string.IsNullOrEmpty(fields))
            {
                // An empty field list cannot form a select, so building stops here with an error.
                throw (E)("error - no cluster fields for " + m_HtmlTemplate);
            }

            string account = null;
            if (Cluster != null && Cluster.Context != null)
            {
                account = Cluster.Context["account"];
            }
            // Falls back to the last account used in the application, and to the literal none when
            // there is no such account, so the query always names an account.
            if (string.IsNullOrEmpty(account))
            {
                account = string.IsNullOrEmpty(AceBase.LastAccountUsed) ? "none" : AceBase.LastAccountUsed;
            }
            
            // Doubled braces produce literal braces. For fields name,orderop and account 123 this
            // gives select name,orderop from {order:all,account:123}# headers none,nototal sortby
            // orderid desc Context '123'. With account none the Context clause is left off.
            string cql = $"select {fields} from {{order:all,account:{account}}}# headers none,nototal sortby orderid desc";
            if (account != "none")
            {
                cql += $" Context '{account}'";
            }
            return cql;
        }

        /// <summary>
        /// The checks run in order. Each handled notification returns without calling the base
        /// handler, so only unmatched URLs reach it.
        /// </summary>
        protected override void browser__HTMLNotify(Solvelin.AIEBrowser.aieBrowserEventArgs e)
        {
            string url = e.Url;
            if (url == (rx)"toren.where:\\s*")
            {
                PerformWhere(rx.Post);
                return;
            }
            if (url == (rx)"^toren.editorder=")
            {
                NotifyEditOrder(rx.Post);
                return;
            }
            if (url == (rx)"toren.delorder=")
            {
                NotifyDelOrder(rx.Post);
                return;
            }
            if (url == (rx)"cancelall")
            {
                PerforCancellAllOrders(url);
                return;
            }
            base.browser__HTMLNotify(e);
        }

        /// <summary>
        /// Expects a JSON object with AccountId, OrderId and Symbol. The order's name, operation,
        /// sub-operation, rate and amount are fetched on a background task, so the UI thread does
        /// not wait on the core call.
        /// </summary>
        private void NotifyDelOrder(string orderJson)
        {
            var json = fastJSON.JSON.Parse(orderJson) as Dictionary<string, object>;
            int accountId = Convert.ToInt32(json["AccountId"]);
            int orderId = Convert.ToInt32(json["OrderId"]);
            string symbol = Convert.ToString(json["Symbol"]);
            string context = $"{{account:{accountId},type:order,id:{orderId}}}";
            Task.Factory.StartNew(() =>
            {
                var response = this.CoreClient.GetManyFields(symbol, "name,orderop,ordersubop,orderrate,orderamount", context);
                if (response.Error.Length > 0)
                {
                    AceMessageBox.Show(AceMessageBoxButtons.OK,
                         AceMessageBoxResult.NONE, "מחיקת הוראה", "לא ניתן לאחזר פרטי הוראה");
                    return;
                }
                // BeginInvoke moves the rest of the work onto the control's UI thread, where the
                // modal dialog is created.
                BeginInvoke(new Action<int, int, string, Lanralin.Core.ArrayResponse>(ShowDelPopup),
                    accountId, orderId, symbol, response);
            });
        }

        /// <summary>
        /// Values come in the order NotifyDelOrder requested them, from index 0 for name to index 4
        /// for amount, and rate and amount must parse as decimals. The order is cancelled only
        /// after the user confirms with OK, and a result starting with err: is reported in a
        /// message box.
        /// </summary>
        private void ShowDelPopup(int accountId, int orderId, string symbol, Lanralin.Core.ArrayResponse orderDetails)
        {
            var values = orderDetails.Values;
            string name = values[0];
            string op = values[1];
            string subop = values[2];
            string rate = values[3];
            string amount = values[4];

            var foem = new DelOrderDialog
            {
                OrderId = orderId.ToString(),
                Op = op,
                SubOp = subop,
                Amount = Convert.ToDecimal(amount),
                Rate = Convert.ToDecimal(rate)
            };
            foem.SetSymbol(symbol, name);
            if (foem.ShowDialog() == DialogResult.OK)
            {
                string err = AceBase.TradeHelper.CancelOrder(accountId, orderId, symbol);
                if (err == (rx_i)"^err:")
                {
                    string er = rx.Post;
                    AceMessageBox.Show("מחיקת הוראה נכשלה", er);
                }
            }
        }

        /// <summary>
        /// Expects JSON with seccode, account, order and viewType. An empty order leaves the id out
        /// of the context: account 5 and order 77 give account:5,type:order,id:77. The order feed
        /// opens as a 530 by 450 floating window and gets its context before SetItem is called.
        /// </summary>
        private void NotifyEditOrder(string orderJson)
        {
            var json = fastJSON.JSON.Parse(orderJson) as Dictionary<string, object>;
            string symbol = Convert.ToString(json["seccode"]);
            string account = Convert.ToString(json["account"]);
            string order = Convert.ToString(json["order"]);
            string viewType = Convert.ToString(json["viewType"]);

            if (string.IsNullOrEmpty(symbol) || string.IsNullOrEmpty(account) || string.IsNullOrEmpty(viewType))
            {
                Lanralin.AceLogger.WriteError("Edit order - missing parameters");
                return;
            }
            string context = $"account:{account},type:order";
            if (!string.IsNullOrEmpty(order))
            {
                context += $",id:{order}";
            }
            
            var contextObj = new Lanralin.Core.Context(context);
            var itemInfo = new Lanralin.Core.ItemInfo(new Item(symbol) { ViewType = viewType });
            HtmlOrderFeed orderFeed = MziControlHelper.OpenFloating(typeof(Solvelin.Ace.UI.HtmlOrderFeed),
                new Size(530, 450), false) as HtmlOrderFeed;
            orderFeed.Context = contextObj;
            orderFeed.SetItem(itemInfo, order);
        }

        /// <summary>
        /// Maps a status filter name from the page to a where expression over the internal order
        /// status fields. all yields an empty string and an unknown name yields null, and
        /// PerformWhere treats both as no filter.
        /// </summary>
        string GetWhere(string wtype)
        {
            string where = null;
            switch (wtype)
            {
                case "active_and_fill":
                    where = "(orderstatus_internal=\"cancelled\" and ordertotalfillamount> 0) or (orderstatus_internal=\"approved\" and (orderxstatus_internal=\"accepted\" or orderxstatus_internal=\"partfill\" or orderxstatus_internal=\"filled\"))";
                    break;
                //פעילות
                case "active":
                    where = "orderstatus_internal=\"approved\" and (orderxstatus_internal=\"accepted\" or orderxstatus_internal=\"partfill\")";
                    break;
                case "rejected":
                    where = "orderxstatus_internal=\"rejected\"";
                    break;
                case "changed":
                    where = "orderstatus_internal=\"changed\"";
                    break;
                case "all":
                    where = "";
                    break;
            }
            return where;
        }

        /// <summary>
        /// Rebuilds the base query each time, so filters never stack. For example, rejected appends
        /// where orderxstatus_internal="rejected".
        /// </summary>
        private void PerformWhere(string wtype)
        {
            string where = GetWhere(wtype);
            string cql = GetCql();
            if (!string.IsNullOrEmpty(where))
            {
                cql += string.Format(" where {0}", where);
            }
            SetHtmlCluster(cql);
        }

        /// <summary>
        /// Expects a JSON object whose cancelall key holds a list of objects with AccountId,
        /// OrderId and Symbol. Details are fetched one by one on the calling thread, and orders
        /// whose lookup reports an error are skipped. The dialog opens only when at least one order
        /// is left. Any exception, such as a missing key, is logged and then reported to the user.
        /// </summary>
        private void PerforCancellAllOrders(string orderJson)
        {
            try
            {
                Dictionary<string, object> json = JSON.Parse(orderJson) as Dictionary<string, object>;
                if (json.Count == 0)
                {
                    return;
                }
                object oCancelAllObj;
                if (!json.TryGetValue("cancelall", out oCancelAllObj))
                {
                    return;
                }
             
                List<object> cancelAllList = oCancelAllObj as List<object>;
                if (cancelAllList == null)
                {
                    return;
                }
                List<DelOrderInfo> ordersData = new List<DelOrderInfo>();
                for (int i = 0; i < cancelAllList.Count; i++)
                {
                    var json1 = cancelAllList[i] as Dictionary<string, object>;
                    int accountId = Convert.ToInt32(json1["AccountId"]);
                    int orderId = Convert.ToInt32(json1["OrderId"]);
                    string symbol = Convert.ToString(json1["Symbol"]);
                    string context = $"{{account:{accountId},type:order,id:{orderId}}}";
                    var response = this.CoreClient.GetManyFields(symbol, "name,orderop,ordersubop,orderrate,orderamount", context);
                    if (response.Error.Length > 0)
                    {
                        continue;
                    }
                    ordersData.Add(GetOrderInfo(accountId, orderId, symbol, response));                    
                }
                if (ordersData.Count == 0)
                {
                    return;
                }
                DeleteOrdersDialog form = new DeleteOrdersDialog();
                form.AddOrders(ordersData);
                form.ShowDialog();
            }
            catch (Exception ex)
            {
                Lanralin.AceLogger.WriteException(ex, "fail to delete all orders");
                AceMessageBox.Show("מחיקת הוראות נכשלה", "מחיקת הוראות נכשלה");
            }
        }

        /// <summary>
        /// Copies the five fetched values by position, in the field order
        /// name,orderop,ordersubop,orderrate,orderamount that the caller requested.
        /// </summary>
        private DelOrderInfo GetOrderInfo(int account, int orderId, string symbol, Lanralin.Core.ArrayResponse ar)
        {
            DelOrderInfo res = new DelOrderInfo();
            res.accountId = account;
            res.orderId = orderId;
            res.symbol = symbol;
            var values = ar.Values;
            res.name = values[0];
            res.order = values[1];
            res.suborder = values[2];
            res.rate = values[3];
            res.amount = values[4];
            return res;
        }
    }
}

/*
 * Three alert-editor dialogs share one layout, built by an abstract base: a right-aligned text, a
 * list control supplied by the subclass, and OK and Cancel buttons. Each subclass fills its list
 * and reports the user's choice once the dialog is closed. One lists the alert templates from
 * CoreClient for an item. One lists the item's other alerts as checkboxes, with those already in
 * AndAlertsIds pre-checked. One merges an alert's actions with client-performed kinds. Each public
 * constructor creates its list and passes it through a private constructor, so the same instance
 * reaches both the base layout and the subclass field.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Lanralin.Core;
using Lanralin.CoreClient;

namespace Solvelin.Ace.UI
{
    /// <summary>The dialogs of the alert editor: a list to pick from, a text above it, OK and Cancel.</summary>
    public abstract class AlertListDialog : MziForm
    {
        /// <summary>
        /// Protected so that subclasses can fill it with a template description or an alert
        /// message.
        /// </summary>
        protected readonly Label m_Text = new Label();
        protected readonly Button m_Ok = new Button();
        private readonly Button m_Cancel = new Button();

        /// <summary>
        /// The base positions the list and adds it to Controls, so subclasses only fill it: text at
        /// y 8 to 52, list at 56 to 276, buttons at 284.
        /// </summary>
        protected AlertListDialog(string caption, Control list)
        {
            Text = caption;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(360, 320);
            m_Text.Bounds = new Rectangle(10, 8, 340, 44);
            m_Text.TextAlign = ContentAlignment.MiddleRight;
            list.Bounds = new Rectangle(10, 56, 340, 220);
            m_Ok.Text = "אישור";
            m_Ok.Bounds = new Rectangle(270, 284, 80, 26);
            // Closing the modal dialog through a button sets its result, so callers read Selected,
            // GetSelectedAlerts or GetActionsList only after OK.
            m_Ok.DialogResult = DialogResult.OK;
            m_Cancel.Text = "ביטול";
            m_Cancel.Bounds = new Rectangle(180, 284, 80, 26);
            m_Cancel.DialogResult = DialogResult.Cancel;
            // Enter triggers OK and Escape triggers Cancel.
            AcceptButton = m_Ok;
            CancelButton = m_Cancel;
            Controls.AddRange(new Control[] { m_Text, list, m_Ok, m_Cancel });
        }
    }

    /// <summary>The alert templates the core offers for an item; Selected is the one picked (its name).</summary>
    public class AlertTemplatesDialog : AlertListDialog
    {
        private readonly ListBox m_List;

        public AlertTemplatesDialog(string itemId) : this(itemId, new ListBox())
        {
        }

        private AlertTemplatesDialog(string itemId, ListBox list) : base("התראה חדשה", list)
        {
            m_List = list;
            m_List.DisplayMember = "Caption";
            // A null result leaves the list empty, so OK stays disabled and Selected returns null.
            AlertTemplateInfo[] templates = CoreClient.Instance.GetAlertsTemplates(itemId);
            if (templates != null)
                m_List.Items.AddRange(templates.Where(t => t != null).ToArray<object>());
            m_List.SelectedIndexChanged += (s, e) =>
            {
                var t = m_List.SelectedItem as AlertTemplateInfo;
                m_Text.Text = t?.Description;
                m_Ok.Enabled = t != null;
            };
            // A double click closes with OK only when an item is selected.
            m_List.DoubleClick += (s, e) =>
            {
                if (m_List.SelectedItem != null)
                    DialogResult = DialogResult.OK;
            };
            // OK is disabled before the first item is selected, because selecting index 0 fires
            // the handler above, which enables it; in the reverse order, OK would stay disabled.
            m_Ok.Enabled = false;
            if (m_List.Items.Count > 0)
                m_List.SelectedIndex = 0;
        }

        /// <summary>The name of the template picked, or null.</summary>
        public string Selected
        {
            get { return (m_List.SelectedItem as AlertTemplateInfo)?.Name; }
        }
    }

    /// <summary>
    /// The other alerts of an alert's item: those checked must occur too (AND) for the alert to occur.
    /// </summary>
    public class AlertAndAlert : AlertListDialog
    {
        private readonly CheckedListBox m_List;

        public AlertAndAlert(Alert alert) : this(alert, new CheckedListBox { CheckOnClick = true })
        {
        }

        private AlertAndAlert(Alert alert, CheckedListBox list) : base("צירוף התראות", list)
        {
            m_List = list;
            m_List.DisplayMember = "Message";
            m_Text.Text = alert.Message;
            Alert[] others = CoreClient.Instance.GetAlerts(alert.ItemId, false);
            if (others == null)
                return;
            foreach (Alert other in others)
            {
                // The edited alert itself and any null entries are left out.
                if (other == null || other.Id == alert.Id)
                    continue;
                // A null AndAlertsIds leaves every alert unchecked.
                m_List.Items.Add(other, alert.AndAlertsIds != null && alert.AndAlertsIds.Contains(other.Id));
            }
        }

        /// <summary>The ids of the alerts checked.</summary>
        public List<int> GetSelectedAlerts()
        {
            // The cast holds because only Alert objects are added to the list.
            return m_List.CheckedItems.Cast<Alert>().Select(a => a.Id).ToList();
        }
    }

    /// <summary>
    /// What is done when an alert occurs: the actions checked. The list offers the actions the
    /// alert has and those the client performs (Default, Message).
    /// </summary>
    public class AlertActionsPanel : AlertListDialog
    {
        private static readonly string[] ClientActions = { "Default", "Message" };
        private readonly CheckedListBox m_List;
        private readonly Dictionary<string, AlertActionInfo> m_Actions = new Dictionary<string, AlertActionInfo>();

        public AlertActionsPanel(string message, List<AlertActionInfo> actions) : this(message, actions, new CheckedListBox { CheckOnClick = true })
        {
        }

        private AlertActionsPanel(string message, List<AlertActionInfo> actions, CheckedListBox list) : base("פעולות התראה", list)
        {
            m_List = list;
            m_Text.Text = message;
            if (actions != null)
            {
                // Actions are keyed by KindName, so for a repeated kind the last action wins.
                foreach (AlertActionInfo a in actions.Where(a => a != null && a.KindName != null))
                    m_Actions[a.KindName] = a;
            }
            // Union yields distinct kinds, the alert's own first. For example, with "Email" and
            // "Default" on the alert, the list is Email, Default, Message, with the first two
            // checked.
            foreach (string kind in m_Actions.Keys.Union(ClientActions))
                m_List.Items.Add(kind, m_Actions.ContainsKey(kind));
        }

        /// <summary>The actions checked; those the alert had keep their settings.</summary>
        public List<AlertActionInfo> GetActionsList()
        {
            var list = new List<AlertActionInfo>();
            foreach (string kind in m_List.CheckedItems)
            {
                AlertActionInfo a;
                // A kind that the alert did not have gets a new action built with "False" and
                // null.
                list.Add(m_Actions.TryGetValue(kind, out a) ? a : new AlertActionInfo(kind, "False", null));
            }
            return list;
        }
    }
}

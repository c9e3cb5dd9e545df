using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using Lanralin;
using Lanralin.Core;
using Lanralin.CoreClient;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// The client's popup ("breaking") messages: the messages of the core's popup message group
    /// (GetMsgGroup of PopupPageId), read every UpdateInterval, are queued once each, and the
    /// client's timer shows them one at a time (PopupMessage, AceMsgPopupDialog) while the options
    /// let it (ShowPopupMessages). In the dialog the user may confirm all the queued messages and/or
    /// ask not to be shown popup messages any more.
    /// </summary>
    public class AcePopupManager
    {
        public static readonly AcePopupManager Instance = new AcePopupManager();

        public const string PopupPageId = "popup";
        public const int UpdateInterval = 30000;

        private readonly Queue<MsgGroupItem> m_Queue = new Queue<MsgGroupItem>();
        private readonly HashSet<MsgGroupItem> m_Seen = new HashSet<MsgGroupItem>();
        private System.Threading.Timer m_UpdateTimer;
        private AceMsgPopupDialog m_Dialog;
        private bool m_Suspended;

        private AcePopupManager()
        {
        }

        public int MegsInQueue
        {
            get { lock (m_Queue) return m_Queue.Count; }
        }

        public void Initialize()
        {
            m_Suspended = false;
            if (m_UpdateTimer == null)
                m_UpdateTimer = new System.Threading.Timer(UpdateTimer, null, 0, UpdateInterval);
        }

        /// <summary>Shows no more messages (the client is closing).</summary>
        public void SuspendUpdates()
        {
            m_Suspended = true;
        }

        /// <summary>Stops reading the messages.</summary>
        public void AbortUpdate()
        {
            if (m_UpdateTimer != null)
                m_UpdateTimer.Dispose();
            m_UpdateTimer = null;
        }

        private void UpdateTimer(object state)
        {
            try
            {
                if (CoreClient.Instance.GetConnectionStatus() != ConnectionStatus.Online)
                    return;
                AddMessages(CoreClient.Instance.GetMsgGroup(PopupPageId));
            }
            catch (Exception x)
            {
                AceLogger.WriteException(x, "AcePopupManager: failed to read the popup messages");
            }
        }

        /// <summary>Queues the group's messages that were not queued before.</summary>
        private void AddMessages(MsgGroup group)
        {
            if (group == null || group.Msgs == null)
                return;
            lock (m_Queue)
            {
                foreach (MsgGroupItem item in group.Msgs)
                {
                    if (item != null && !item.IsEmptyMsg && m_Seen.Add(item))
                        m_Queue.Enqueue(item);
                }
            }
        }

        /// <summary>
        /// Shows the next queued message, unless a message is shown, the updates are suspended or
        /// the options ask for no popup messages.
        /// </summary>
        public void PopupMessage()
        {
            if (m_Suspended || m_Dialog != null)
                return;
            AceApplicationOptions options = AceBase.ApplicationOptions;
            if (options != null && !options.ShowPopupMessages)
                return;
            MsgGroupItem item;
            lock (m_Queue)
            {
                if (m_Queue.Count == 0)
                    return;
                item = m_Queue.Dequeue();
            }
            m_Dialog = new AceMsgPopupDialog();
            m_Dialog.MsgItem = item;
            m_Dialog.Show(MziGui.Application != null ? MziGui.Application.AceBar : null);
        }

        /// <summary>
        /// The user's answer: OK confirms all the queued messages, Ignore asks for no more popup
        /// messages, Abort both.
        /// </summary>
        public void OnPopupDialogResult(AceMsgPopupDialog dialog)
        {
            if (dialog == m_Dialog)
                m_Dialog = null;
            DialogResult res = dialog.DialogResult;
            if (res == DialogResult.OK || res == DialogResult.Abort)
            {
                lock (m_Queue)
                    m_Queue.Clear();
            }
            if ((res == DialogResult.Ignore || res == DialogResult.Abort) && AceBase.ApplicationOptions != null)
                AceBase.ApplicationOptions.ShowPopupMessages = false;
        }
    }
}

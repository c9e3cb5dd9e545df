/*
 * Queues desktop alerts, built either from messages or from explicit fields, and shows them one at
 * a time in a DesktopAlert window. DesktopAlertInfo holds one alert's trimmed text, image, level
 * and source object, and defines IsLike and Equals, which the manager uses to drop duplicates.
 * DesktopAlertManager keeps a level-ordered list under TimedLock, and a 200 ms timer calls Show.
 * Show opens a window for the head of the list, lets a BigRedBar message displace a lesser one on
 * screen, or refreshes the waiting count. Window events advance, clear or open messages, and
 * cleanup after a window closes is deferred by a one-shot timer, after which Show runs again.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using Solvelin.Ace;
using Lanralin;
using Lanralin.Message;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// Immutable description of one alert, except for Level. Its text fields are set from
    /// constructor arguments after TrimNewLinesFromStart.
    /// </summary>
    public class DesktopAlertInfo
    {
        private LanralinMessageType m_Type;
        /// <summary>
        /// Builds the alert from a message: the sender, subject and level come from the message,
        /// the description is GetShortDescription(100), and the message itself becomes UserObject.
        /// MarkAsRead and the manager's lookups rely on that UserObject.
        /// </summary>
        public DesktopAlertInfo(LanralinMessage message, Image image)
            : this(message.MessageType, message.Sender, message.Subject, message.GetShortDescription(100), image, message, message.Level)
        {

        }

        private string m_Sender = string.Empty;
        private string m_Subject = string.Empty;
        private string m_Description = string.Empty;
        private Image m_Image;
        private object m_UserObject;
        private LanralinMessageLevel m_Level;
        /// <summary>
        /// When image is null, the type's image from AceMessageTypeProperties is used, so Image is
        /// non-null whenever that lookup returns one. The importance argument becomes Level, which
        /// EnqueueAlert uses for ordering.
        /// </summary>
        public DesktopAlertInfo(LanralinMessageType type, string sender, string subject, string description, Image image, object userObject, LanralinMessageLevel importance)
        {
            m_Type = type;
            m_Sender = TrimNewLinesFromStart(sender);
            m_Subject = TrimNewLinesFromStart(subject);
            m_Description = TrimNewLinesFromStart(description);
            if (image == null)
                m_Image = AceMessageTypeProperties.GetImage(m_Type);
            else
                m_Image = image;
            m_UserObject = userObject;
            m_Level = importance;
        }

        /// <summary>
        /// The first non-empty field decides, checked in the order Subject, Sender, Description.
        /// For example, a Hebrew-free subject gives No even if the sender contains Hebrew. If all
        /// three are empty, the result is Yes.
        /// </summary>
        public RightToLeft GetRightToLeft()
        {
            if (!String.IsNullOrEmpty(Subject))
            {
                if (FensaVio.Misc.ContainsHebrew(Subject))
                    return RightToLeft.Yes;
                else
                    return RightToLeft.No;
            }
            if (!String.IsNullOrEmpty(Sender))
            {
                if (FensaVio.Misc.ContainsHebrew(Sender))
                    return RightToLeft.Yes;
                else
                    return RightToLeft.No;
            }
            if (!String.IsNullOrEmpty(Description))
            {
                if (FensaVio.Misc.ContainsHebrew(Description))
                    return RightToLeft.Yes;
                else
                    return RightToLeft.No;
            }
            return RightToLeft.Yes;
        }
        private string TrimNewLinesFromStart(string value)
        {
            return value + (Lanralin.rx)@"^(\r\n)*" / string.Empty + (Lanralin.rx)@"^(\n)" / string.Empty;
        }
        /// <summary>
        /// Similarity test used to drop duplicate alerts. It ignores Level and UserObject, so two
        /// alerts for different messages with identical text, type and image count as alike.
        /// </summary>
        public bool IsLike(DesktopAlertInfo a)
        {
            if (a == null)
                return false;
            // base.Equals is object reference equality here, so the same instance is always alike.
            if (base.Equals(a))
                return true;
            if (a.Sender == this.Sender && a.Subject == this.Subject &&
                a.Description == this.Description && a.Type == this.Type)
            {
                // Images match when both are null or when Image.Equals holds. A null image on the
                // argument side with a non-null one on this side gives false.
                if ((a.Image == null && this.Image == null) ||
                    (a.Image != null && a.Image.Equals(this.Image)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Only alerts whose UserObject is a LanralinMessage can be marked. Any other payload is
        /// ignored.
        /// </summary>
        internal void MarkAsRead()
        {
            LanralinMessage message = this.UserObject as LanralinMessage;
            if (message != null)
            {
                AceMessagesManager.Instance.MarkMessage(message, true);
            }
        }

        public LanralinMessageType Type
        {
            get { return m_Type; }
        }
        public string Sender
        {
            get { return m_Sender; }
        }
        public string Subject
        {
            get { return m_Subject; }
        }
        public string Description
        {
            get { return m_Description; }
        }
        public Image Image
        {
            get { return m_Image; }
        }
        public object UserObject
        {
            get { return m_UserObject; }
        }
        public LanralinMessageLevel Level
        {
            get { return m_Level; }
            set { m_Level = value; }
        }

        /// <summary>
        /// Stricter than IsLike: it also requires equal UserObjects, either both null or equal by
        /// UserObject.Equals. Level is still not compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            DesktopAlertInfo a = obj as DesktopAlertInfo;
            if (a == null)
                return false;
            if (this.IsLike(a))
            {
                if ((a.UserObject == null && this.UserObject == null) ||
                    (a.UserObject != null && a.UserObject.Equals(this.UserObject)))
                    return true;
            }
            return false;
        }
    }
    /// <summary>
    /// Owns the alert queue and the single visible alert window for one owner control. Construct it
    /// on the UI thread so the polling timer ticks there, and dispose it to stop polling.
    /// </summary>
    public class DesktopAlertManager : System.IDisposable
    {
        /// <summary>
        /// Static, so it is shared by every manager. It counts open WaitForOk alerts, and the
        /// application windows stay disabled until it drops below 1.
        /// </summary>
        private static int m_WaitingForOkCounter = 0;
        /// <summary>
        /// The alert currently on screen. It can be null or disposed, so every use checks both.
        /// </summary>
        private DesktopAlert m_DesktopAlert;
        /// <summary>
        /// Modal alert opened by Edit. While it is non-null, Show does nothing.
        /// </summary>
        private DesktopAlert m_EditDesktopAlert;
        /// <summary>
        /// Ordered by descending Level value, with arrival order kept among equal levels. It also
        /// serves as the lock object for TimedLock.
        /// </summary>
        private List<DesktopAlertInfo> m_AlertsQueue = new List<DesktopAlertInfo>();
        private bool m_CloseAndClear = false; //close the desktop alert and clear the queue afterwards

        public event EventHandler SubjectLinkClicked;
        public event EventHandler SourceLinkClicked;

        private DesktopAlertBehaviour m_Behaviour = new DesktopAlertBehaviour();
        /// <summary>
        /// Polls the queue every 200 ms. That polling is how a newly added alert gets shown, since
        /// AddAlert itself does not call Show.
        /// </summary>
        private System.Windows.Forms.Timer m_CheckAlertsQueueTimer = new System.Windows.Forms.Timer() { Interval = 200 };
        private ShowNewDesktopAlertDelegate m_ShowNewDesktopAlertDelegate;
        private UpdateWaitingcounterDelegate m_UpdateWaiting_counterDelegate;
        private MoveToNextMessageDelegate m_MoveToNextMessageDelegate;
        private AceControlBase m_Owner;
        private MziFrameWin m_MessagesFrameWin;
        public DesktopAlertManager(AceControlBase owner)
        {
            m_ShowNewDesktopAlertDelegate = new ShowNewDesktopAlertDelegate(this.ShowNewDesktopAlert);
            m_UpdateWaiting_counterDelegate = new UpdateWaitingcounterDelegate(this.UpdateWaitingCounter);
            m_MoveToNextMessageDelegate = new MoveToNextMessageDelegate(this.MoveToNextMessage);
            m_Owner = owner;
            m_CheckAlertsQueueTimer.Tick += new EventHandler(HandleCheckAlertsQueueTimerTick);
            m_CheckAlertsQueueTimer.Start();
        }

        public void Delete()
        {
            Delete(false);
        }

        /// <summary>
        /// Queued alerts are cleared under the lock. The visible alert is force-closed afterwards,
        /// outside the lock, and is not marked read here.
        /// </summary>
        public void Delete(bool markAsRead)
        {
            using (TimedLock.Lock(m_AlertsQueue))
            {
                if (markAsRead)
                {
                    foreach (DesktopAlertInfo dai in m_AlertsQueue)
                    {
                        dai.MarkAsRead();
                    }
                }
                m_AlertsQueue.Clear();
            }
            if (m_DesktopAlert != null)
                m_DesktopAlert.ForceClose();
        }
        /// <summary>
        /// Silently drops null alerts, alerts arriving in silent mode or with desktop alerts
        /// switched off, alerts that are IsLike an entry already queued, and alerts whose message
        /// equals the one on screen. The sound plays only after an alert was actually enqueued.
        /// </summary>
        public void AddAlert(DesktopAlertInfo alert)
        {
            if (alert == null)
                return;
            if (AceBase.Application.SilentMode)
                return;
            if (((AceApplicationOptions)(AceBase.Application.Options)).ShowDesktopAlerts == false)
                return;
            using (TimedLock.Lock(m_AlertsQueue))
            {
                if (ContainsSimilarInQueue(alert))
                    return;
                if (m_DesktopAlert != null && !m_DesktopAlert.IsDisposed && !m_DesktopAlert.Disposing)
                {
                    LanralinMessage m = alert.UserObject as LanralinMessage;
                    if (m != null && m.Equals(m_DesktopAlert.AlertInfo.UserObject as LanralinMessage))
                        return;
                }
                EnqueueAlert(alert);
            }
            if (Behaviour.PlaySound)
                System.Media.SystemSounds.Asterisk.Play();

        }

        /// <summary>
        /// Runs on the timer and after a window closes. With a live window, it either preempts it
        /// for a BigRedBar alert or just refreshes the waiting count. Without one, it pops the head
        /// of the queue into a new window.
        /// </summary>
        private void Show()
        {
            if (MziGui.Application.SuspendDesktopAlerts || m_AlertsQueue.Count == 0 || m_EditDesktopAlert != null)
                return;
            int waiting;

            if (m_DesktopAlert != null && !m_DesktopAlert.IsDisposed && !m_DesktopAlert.Disposing)
            {
                LanralinMessage m = m_DesktopAlert.AlertInfo.UserObject as LanralinMessage;
                // Preemption only happens when the displayed message is not BigRedBar and the
                // queue head is. The displaced alert is reinserted at index 1, right behind the
                // BigRedBar one, so it returns after it. Index 1 is valid even when the queue
                // holds a single entry.
                if (m != null && m.Level != LanralinMessageLevel.BigRedBar)
                {
                    bool bigRedIsNext = false;
                    using (TimedLock.Lock(m_AlertsQueue))
                    {
                        LanralinMessage m2 = m_AlertsQueue[0].UserObject as LanralinMessage;
                        if (m2 != null && m2.Level == LanralinMessageLevel.BigRedBar)
                        {
                            bigRedIsNext = true;
                            m_AlertsQueue.Insert(1, m_DesktopAlert.AlertInfo);
                        }
                    }
                    if (bigRedIsNext)
                    {
                        // MoveToNextMessage reuses the open window for the BigRedBar alert instead
                        // of opening a new one.
                        MoveToNextMessage();
                        return;
                    }
                }
                this.UpdateWaitingCounter();
                return;
            }


            DesktopAlertInfo currentAlert;
            if (PopAlert(out currentAlert, out waiting))
            {
                this.ShowNewDesktopAlert(currentAlert, waiting);
            }
        }

        /// <summary>
        /// Marshals to the AceBar's thread through BeginInvoke when needed. It then shows the
        /// number of queued alerts behind the visible one.
        /// </summary>
        private void UpdateWaitingCounter()
        {
            if (MziGui.Application.AceBar.InvokeRequired)
            {
                MziGui.Application.AceBar.BeginInvoke(m_UpdateWaiting_counterDelegate);
                return;
            }
            m_DesktopAlert.Waiting = m_AlertsQueue.Count;
        }

        private bool ContainsSimilarInQueue(DesktopAlertInfo alert)
        {
            using (TimedLock.Lock(m_AlertsQueue))
                return m_AlertsQueue.Find((a) => alert.IsLike(a)) != null;
        }

        /// <summary>
        /// The caller must hold the queue lock. The scan walks backwards to the last entry whose
        /// Level value is greater than or equal to the new one and inserts just after it. Example:
        /// levels [3,2,2,1] plus a new 2 stop at index 2 and give [3,2,2,2,1]. A new 4 finds no
        /// match and goes to index 0.
        /// </summary>
        private int EnqueueAlert(DesktopAlertInfo newAlert)
        {
            if (m_AlertsQueue.Count == 0)
            {
                m_AlertsQueue.Add(newAlert);
                return 0;
            }
            for (int i = m_AlertsQueue.Count - 1; i >= 0; i--)
            {
                if ((int)newAlert.Level <= (int)m_AlertsQueue[i].Level)
                {
                    m_AlertsQueue.Insert(i + 1, newAlert);
                    return i + 1;
                }
            }
            m_AlertsQueue.Insert(0, newAlert);
            return 0;
        }

        /// <summary>
        /// Removes only the first queued alert for the message. An alert already on screen is
        /// unaffected.
        /// </summary>
        public void RemoveAlert(LanralinMessage message)
        {
            using (TimedLock.Lock(m_AlertsQueue))
            {
                int p = FindAlert(message);
                if (p == -1 || p >= m_AlertsQueue.Count)
                    return;
                m_AlertsQueue.RemoveAt(p);
            }
        }

        /// <summary>
        /// Matches by message.Equals against each UserObject cast to LanralinMessage. It returns
        /// the index, or -1 for a null message or no match. The caller must hold the lock.
        /// </summary>
        private int FindAlert(LanralinMessage message)
        {
            if (message == null)
                return -1;
            int i = 0;
            foreach (DesktopAlertInfo info in m_AlertsQueue)
            {
                if (message.Equals(info.UserObject as LanralinMessage))
                {
                    return i;
                }
                i++;
            }
            return -1;
        }

        private void RegisterToEvents(DesktopAlert da)
        {
            da.Closed += new EventHandler(HandleDesktopAlertClosed);
            da.CloseClicked += new EventHandler(HandleDesktopAlertCloseClicked);
            da.SubjectLinkClicked += new EventHandler(HandleSubjectLinkClicked);
            da.SourceLinkClicked += new EventHandler(HandleSourceLinkClicked);
            da.TimedOut += new EventHandler(HandleDesktopAlertTimedOut);
            da.ForwardClicked += new EventHandler(HandleDesktopAlertForwardClicked);
            da.OkClicked += new EventHandler(HandleDesktopAlertOkClicked);
        }

        /// <summary>
        /// Reuses OldLocation when some screen fully contains an alert-sized rectangle placed
        /// there. Otherwise it uses the bottom-right corner of the working area of the screen
        /// holding that point, or else the AceBar's screen. Example: a working area ending at
        /// 1920,1040 with AlertSize 300x100 gives 1620,940.
        /// </summary>
        private Point GetLocation()
        {
            Screen newScreen = null;
            if (OldLocation != Point.Empty)
            {
                foreach (Screen s in Screen.AllScreens)
                {
                    if (s.Bounds.Contains(new Rectangle(OldLocation, DesktopAlert.AlertSize)))
                        return OldLocation;
                    if (s.Bounds.Contains(OldLocation))
                        newScreen = s;
                }
            }
            if (newScreen == null)
                newScreen = Screen.AllScreens[MziGui.Application.AceBar.GetScreenId()];
            int x = (newScreen.WorkingArea.Right - DesktopAlert.AlertSize.Width);
            int y = newScreen.WorkingArea.Bottom - DesktopAlert.AlertSize.Height;
            return new Point(x, y);
        }

        /// <summary>
        /// Always replaces any existing window rather than reusing it. The previous alert is closed
        /// and disposed first, so only one alert window exists at a time.
        /// </summary>
        private void ShowNewDesktopAlert(DesktopAlertInfo alertToShow, int waiting)
        {
            if (MziGui.Application.AceBar.InvokeRequired)
            {
                MziGui.Application.AceBar.BeginInvoke(m_ShowNewDesktopAlertDelegate, alertToShow, waiting);
                return;
            }


            // If closing raises Closed, the deferred handler later receives the old instance. That
            // instance no longer equals m_DesktopAlert, so the new window is left alone.
            if (m_DesktopAlert != null)
            {
                if (!m_DesktopAlert.Disposing && !m_DesktopAlert.IsDisposed)
                {
                    m_DesktopAlert.Close();
                    m_DesktopAlert.Dispose();
                }
                m_DesktopAlert = null;
            }



            m_DesktopAlert = new DesktopAlert(m_Owner, this, Behaviour.FadeOut, !Behaviour.WaitForOk);
            m_DesktopAlert.StartOpacity = 99;

            RegisterToEvents(m_DesktopAlert);
            // A new window starts without a pending close-and-clear request from the previous one.
            m_CloseAndClear = false;
            m_DesktopAlert.AlertInfo = alertToShow;
            m_DesktopAlert.Waiting = waiting;
            m_DesktopAlert.Location = GetLocation();
            // In WaitForOk mode the alert is topmost and owned by the AceBar, and every notebook
            // and the AceBar are disabled. HandleDesktopAlertFormClosed re-enables them once the
            // shared counter falls below 1.
            if (Behaviour.WaitForOk)
            {
                m_DesktopAlert.Visible = false;
                m_WaitingForOkCounter++;
                m_DesktopAlert.TopMost = true;
                m_DesktopAlert.FormClosed += new FormClosedEventHandler(HandleDesktopAlertFormClosed);
                m_DesktopAlert.Show(MziGui.Application.AceBar);
                foreach (MziNotebook notebook in MziGui.Application.WindowCollection)
                {
                    notebook.Enabled = false;
                }
                MziGui.Application.AceBar.Enabled = false;
            }
            else
            {
                m_DesktopAlert.ShowWithoutActivate();
            }
        }

        /// <summary>
        /// Advances the open window to the next queued alert. The alert shown before is dropped,
        /// unless Show already reinserted it. With nothing left, the window is force-closed.
        /// </summary>
        private void MoveToNextMessage()
        {
            if (m_DesktopAlert == null || m_DesktopAlert.Disposing || m_DesktopAlert.IsDisposed)
                return;
            if (MziGui.Application.AceBar.InvokeRequired)
            {
                MziGui.Application.AceBar.BeginInvoke(m_MoveToNextMessageDelegate);
                return;
            }
            DesktopAlertInfo currentAlert;
            int waiting;
            if (PopAlert(out currentAlert, out waiting))
            {
                m_DesktopAlert.AlertInfo = currentAlert;
                m_DesktopAlert.Waiting = waiting;
            }
            else if (m_AlertsQueue.Count == 0)
            {
                m_DesktopAlert.ForceClose();
                return;
            }

        }

        /// <summary>
        /// Returns Cancel if an edit alert is already open. Otherwise it clears the queue and the
        /// visible alert, then suspends alert display while the modal DesktopAlert built from
        /// Behaviour is up. Only Closed is hooked, so link and button handlers do not run for it.
        /// </summary>
        public DialogResult Edit()
        {
            if (m_EditDesktopAlert != null)
                return DialogResult.Cancel;
            Delete();
            MziGui.Application.SuspendDesktopAlerts = true;
            m_EditDesktopAlert = new DesktopAlert(m_Owner, this, Behaviour);
            m_EditDesktopAlert.Location = GetLocation();
            m_EditDesktopAlert.Closed += new EventHandler(HandleDesktopAlertClosed);
            DialogResult result = m_EditDesktopAlert.ShowDialog();
            MziGui.Application.SuspendDesktopAlerts = false;
            return result;
        }

        public DesktopAlert ActiveAlert
        {
            get { return m_DesktopAlert; }
        }
        public DesktopAlertBehaviour Behaviour
        {
            get { return m_Behaviour; }
            set { m_Behaviour = value; }
        }
        /// <summary>
        /// Last position of a closed alert. Point.Empty means no position has been saved yet, and
        /// GetLocation falls back to the screen corner.
        /// </summary>
        public Point OldLocation { get; set; }

        /// <summary>
        /// Does nothing when the queue is empty, even if an alert is on screen. Otherwise it
        /// collects the displayed message first, then the queued ones in order. It clears
        /// everything without marking anything read, and opens the list outside the lock.
        /// </summary>
        internal void OpenAllMessages()
        {
            if (this.m_AlertsQueue == null || this.m_AlertsQueue.Count == 0)
                return;
            List<LanralinMessage> messages = new List<LanralinMessage>();
            using (TimedLock.Lock(m_AlertsQueue))
            {
                if (m_DesktopAlert != null)
                {
                    LanralinMessage ma = m_DesktopAlert.AlertInfo.UserObject as LanralinMessage;
                    if (ma != null)
                        messages.Add(ma);
                }
                foreach (DesktopAlertInfo alert in this.m_AlertsQueue)
                {
                    LanralinMessage m = alert.UserObject as LanralinMessage;
                    if (m != null)
                        messages.Add(m);
                }
                this.Delete();
            }
            WebBrowserControl.Show(messages);
        }

        /// <summary>
        /// Paired with the increment in ShowNewDesktopAlert. Windows stay disabled while any
        /// manager still has a WaitForOk alert open.
        /// </summary>
        private void HandleDesktopAlertFormClosed(object sender, FormClosedEventArgs e)
        {
            m_WaitingForOkCounter--;
            if (m_WaitingForOkCounter < 1)
            {
                foreach (MziNotebook notebook in MziGui.Application.WindowCollection)
                {
                    notebook.Enabled = true;
                }
                MziGui.Application.AceBar.Enabled = true;
            }
        }

        /// <summary>
        /// Messages are marked read only in WaitForOk mode. In both modes the window moves on to
        /// the next alert.
        /// </summary>
        private void HandleDesktopAlertOkClicked(object sender, EventArgs e)
        {
            DesktopAlert da = sender as DesktopAlert;
            if (da == null)
                return;
            if (this.Behaviour.WaitForOk)
            {
                da.MarkAsRead();
            }
            MoveToNextMessage();
        }

        /// <summary>
        /// Same handling as OK: mark read in WaitForOk mode, then advance.
        /// </summary>
        private void HandleDesktopAlertForwardClicked(object sender, EventArgs e)
        {
            DesktopAlert da = sender as DesktopAlert;
            if (da == null)
                return;
            if (this.Behaviour.WaitForOk)
            {
                da.MarkAsRead();
            }
            MoveToNextMessage();
        }

        /// <summary>
        /// Removes the head of the queue and reports how many remain, as the window's waiting
        /// count. It returns false with a null alert and -1 when the queue is empty.
        /// </summary>
        private bool PopAlert(out DesktopAlertInfo alert, out int waiting)
        {
            alert = null;
            waiting = -1;
            using (TimedLock.Lock(m_AlertsQueue))
            {
                if (m_AlertsQueue.Count == 0)
                    return false;
                alert = m_AlertsQueue[0];
                m_AlertsQueue.RemoveAt(0);
                waiting = m_AlertsQueue.Count;
                return true;
            }
        }

        /// <summary>
        /// Saves the position for the next alert. The rest of the cleanup runs on a 1 ms one-shot
        /// timer, so it happens on a later pass of the message loop. The closed alert travels in
        /// the timer's Tag.
        /// </summary>
        private void HandleDesktopAlertClosed(object sender, EventArgs e)
        {
            DesktopAlert da = sender as DesktopAlert;
            if (da == null)
                return;
            OldLocation = da.Location;
            Timer t = new Timer() { Interval = 1 };
            t.Tick += new EventHandler(HandleAfterDesktopAlertClosed);
            t.Tag = da;
            t.Start();
        }

        /// <summary>
        /// The timer is stopped, unhooked and disposed first, so this runs only once per close.
        /// </summary>
        private void HandleAfterDesktopAlertClosed(object sender, EventArgs e)
        {
            Timer t = sender as Timer;
            if (t == null)
                return;
            t.Stop();
            t.Tick -= new EventHandler(HandleAfterDesktopAlertClosed);
            DesktopAlert da = t.Tag as DesktopAlert;
            t.Dispose();
            if (da == null)
                return;
            using (TimedLock.Lock(m_AlertsQueue))
            {
                // A close requested through the close button without WaitForOk empties the whole
                // queue here. It then returns without reopening anything.
                if (m_CloseAndClear)
                {
                    m_AlertsQueue.Clear();
                    m_CloseAndClear = false;
                    return;
                }
            }
            // Fields are cleared only when they still reference this instance, so a newer window
            // is never dropped. Show then displays any alert still queued.
            if (da == m_EditDesktopAlert)
                m_EditDesktopAlert = null;
            if (da == m_DesktopAlert)
                m_DesktopAlert = null;
            if (m_AlertsQueue.Count > 0)
            {
                Show();
            }

        }

        private void HandleDesktopAlertTimedOut(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// The message is read before ForceClose. The first click opens it through
        /// WebBrowserControl.Show and remembers that frame. Later clicks add a new browser to the
        /// same frame's splitter panel until the frame closes. The public event is raised with the
        /// alert as sender.
        /// </summary>
        private void HandleSubjectLinkClicked(object sender, EventArgs e)
        {
            DesktopAlert da = sender as DesktopAlert;
            if (da == null)
                return;

            LanralinMessage m = da.AlertInfo.UserObject as LanralinMessage;
            da.ForceClose();
            if (m != null)
            {
                if (MessagesFrameWin == null)
                {
                    WebBrowserControl wbc = WebBrowserControl.Show(m);
                    MessagesFrameWin = MziFrameWin.GetAceFrameWin(wbc);
                }
                else
                {
                    WebBrowserControl wbc = new WebBrowserControl();
                    MessagesFrameWin.MziSplitterPanel.AddControl(wbc);
                    wbc.NavigateTo(m);
                }
            }
            if (this.SubjectLinkClicked != null)
                this.SubjectLinkClicked(sender, EventArgs.Empty);
        }

        /// <summary>
        /// Maximizes the owner control, then clears the queue and the visible alert without marking
        /// them read.
        /// </summary>
        private void HandleSourceLinkClicked(object sender, EventArgs e)
        {
            MziGui.MaximizeMziControl(m_Owner, MaximizeType.Left);
            this.Delete();
            if (this.SourceLinkClicked != null)
                this.SourceLinkClicked(sender, EventArgs.Empty);
        }

        /// <summary>
        /// Without WaitForOk, this only flags that the queue should be cleared once the window's
        /// close is handled. With WaitForOk, the shown message is marked read, except for the edit
        /// alert.
        /// </summary>
        private void HandleDesktopAlertCloseClicked(object sender, EventArgs e)
        {
            if (Behaviour.WaitForOk == false)
            {
                m_CloseAndClear = true;
                return;
            }
            DesktopAlert da = sender as DesktopAlert;
            if (da == null || da == m_EditDesktopAlert)
                return;
            da.MarkAsRead();
        }

        private void HandleCheckAlertsQueueTimerTick(object sender, EventArgs e)
        {
            if (m_AlertsQueue.Count == 0)
                return;
            Show();
        }

        /// <summary>
        /// The setter moves the Closed subscription from the old frame to the new one. Assigning
        /// the same frame does nothing.
        /// </summary>
        private MziFrameWin MessagesFrameWin
        {
            get { return m_MessagesFrameWin; }
            set
            {
                if (m_MessagesFrameWin == value)
                    return;
                if (m_MessagesFrameWin != null)
                {
                    m_MessagesFrameWin.Closed -= new EventHandler(HandleMessagesFrameWinClosed);
                }
                m_MessagesFrameWin = value;
                if (m_MessagesFrameWin != null)
                {
                    m_MessagesFrameWin.PlsCloseAll = true;
                    m_MessagesFrameWin.Closed += new EventHandler(HandleMessagesFrameWinClosed);
                }
            }
        }

        /// <summary>
        /// Forgetting the frame makes the next subject click open a fresh one.
        /// </summary>
        private void HandleMessagesFrameWinClosed(object sender, EventArgs e)
        {
            this.MessagesFrameWin = null;
        }
        /// <summary>
        /// Stops polling before clearing, so no new window is opened from the queue afterwards.
        /// </summary>
        public void Dispose()
        {
            m_CheckAlertsQueueTimer.Tick -= new EventHandler(HandleCheckAlertsQueueTimerTick);
            m_CheckAlertsQueueTimer.Stop();
            m_CheckAlertsQueueTimer.Dispose();
            this.Delete();
        }

        /// <summary>
        /// Delegates used with BeginInvoke to rerun these methods on the AceBar's thread.
        /// </summary>
        private delegate void MoveToNextMessageDelegate();
        private delegate void ShowNewDesktopAlertDelegate(DesktopAlertInfo alertToShow, int waiting);
        private delegate void UpdateWaitingcounterDelegate();

    }
}

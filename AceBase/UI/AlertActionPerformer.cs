/*
 * Polls the core client on a timer for newly occurred alerts and sends each batch to a list dialog
 * or to per-alert message boxes. It also tracks pause windows per alert, and these decide whether
 * the dialog is opened. The timer callback fetches alerts since the last watermark and asks
 * CheckIfToDisplay whether any alert is unpaused, then ShowDefaultDialog marshals the batch onto
 * the UI thread. ResetPauseDisplay, ClearPauseDisplay, CheckIfToDisplay and GetTimeToDisplay all
 * share m_AlertsNextDisplay under m_AlertsLockObj. Start begins polling and Cleanup disposes the
 * timer, while the remaining methods open or flash floating alert controls and format time gaps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Ace = Solvelin.Ace;
using Lanralin;
using Lanralin.Core;
using Lanralin.CoreClient;

namespace Solvelin.Ace.UI
{
	public class AlertActionPerformer
	{
		/// <summary>
		/// Maps an alert id to the alert as it was when paused, plus the time its pause ends.
		/// GetTimeToDisplay reads an entry with id 0 as a pause on every alert.
		/// </summary>
		private Dictionary<int, Tuple<AlertBase, DateTime>> m_AlertsNextDisplay = new Dictionary<int, Tuple<AlertBase, DateTime>>(); // Holds details for pause display
		private Set<int> m_AlertsId = new Set<int>();
		/// <summary>
		/// Guards m_AlertsNextDisplay, which is read and written both from the timer's thread-pool
		/// thread and from the UI thread.
		/// </summary>
		private object m_AlertsLockObj = new object();

		/// <summary>
		/// The single instance is created by the static constructor. The 500 ms interval stays in
		/// effect unless Start passes a larger value.
		/// </summary>
		private AlertActionPerformer( )
		{
			m_Timer = new System.Timers.Timer();
			m_Timer.Elapsed += m_Timer_Elapsed;
			m_Timer.AutoReset = true;
			m_Timer.Interval = 500;
		}

		public static readonly AlertActionPerformer Instance;

		static AlertActionPerformer()
		{
			Instance = new AlertActionPerformer();
		}


		/// <summary>
		/// Sets list display mode and starts polling. Values under 500 are ignored, so Start(200)
		/// polls every 500 ms and Start(2000) polls every 2 s.
		/// </summary>
		public void Start(int timer)
		{
			m_DefaultControl = AlertDefaultDisplayControl.List;
			if (timer >= 500)
				m_Timer.Interval = timer;
			m_Timer.Start();
		}

		/// <summary>
		/// Watermark passed to the core client. It starts at DateTime.MinValue, then moves to each
		/// batch's MaxOccurredTime.
		/// </summary>
		DateTime m_LastFetchTime;
		AlertDefaultDisplayControl m_DefaultControl;
		private System.Timers.Timer m_Timer;

		/// <summary>
		/// Stopping the timer halts polling, and setting false restarts it whether or not Start was
		/// called.
		/// </summary>
		internal bool SuspendActoins
		{
			set
			{
				if (value)
				{
					m_Timer.Stop();
				}
				else
				{
					m_Timer.Start();
				}
			}
		}

		/// <summary>
		/// Runs on a thread-pool thread. The timer is stopped while the fetch runs so ticks cannot
		/// overlap, and the finally block restarts it unless Cleanup has nulled it.
		/// </summary>
		private void m_Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			System.Timers.Timer timer = m_Timer;
			try
			{
				timer.Stop();
				AlertsOccurred alerts = CoreClient.Instance.GetAlertsOccurred(m_LastFetchTime);
				if (alerts == null)
					return;
				if (alerts.Alerts == null || alerts.Alerts.Length == 0)
				{
					// An empty batch whose MaxOccurredTime is MinValue removes every pause.
					if (alerts.MaxOccurredTime == DateTime.MinValue)
						ClearPauseDisplay(null);
					return;
				}

				var alertsToDo = alerts.Alerts.ToList();

				// The MinValue check skips the warning on the first fetch, where a large backlog
				// is expected.
				if (alertsToDo.Count > 20 && m_LastFetchTime != DateTime.MinValue)
				{
					Logger.WriteWarning("Alert Action Perforemr - suspicious number of new alerts ({0}) ???", alertsToDo.Count);
				}
				// The watermark advances before display, so an exception while showing alerts does
				// not cause the same batch to be fetched again.
				m_LastFetchTime = alerts.MaxOccurredTime;

				if (m_DefaultControl == AlertDefaultDisplayControl.List)
				{
					// In list mode every batch is added to the dialog, and show only decides
					// whether the dialog gets opened.
					bool show = CheckIfToDisplay(alertsToDo);
					
					ShowDefaultDialog(alertsToDo, show);
				}
				else
				{
					foreach (AlertToShow al in alertsToDo)
					{
						if (al.ActionsList == null || al.ActionsList.Count == 0)
						{
							PreformDefault(al);
							continue;
						}
						// Each action of kind "Default" or "Message" shows a box, so an alert with
						// both kinds shows two; other kinds are ignored.
						foreach (AlertActionInfo item in al.ActionsList)
						{
							switch (item.KindName)
							{
								case "Default":
								case "Message":
									PreformDefault(al);
									break;
							}
						}
					}
				}
			}
			catch (Exception exc)
			{
				AceLogger.WriteException(exc, "Failed to perform alerts actions");
			}
			finally
			{
				if (m_Timer != null)
					m_Timer.Start();
			}
		}

		public delegate void VoidDelegateAlerts(List<AlertToShow> alerts, bool show);
		private VoidDelegateAlerts m_ShowAlert;
		private AlertsOccuredDailog m_ListForm;

		/// <summary>
		/// When called off the UI thread, re-posts itself to the AceBar control's thread with
		/// BeginInvoke and caches the delegate. The batch is copied and the caller's list emptied
		/// under the lock.
		/// </summary>
		private void ShowDefaultDialog(List<AlertToShow> alertsToDo, bool show)
		{
			var control = AceBase.Application.AceBar;
			if (control.InvokeRequired)
			{
				if (m_ShowAlert == null)
					m_ShowAlert = new VoidDelegateAlerts(ShowDefaultDialog);
				control.BeginInvoke(m_ShowAlert, alertsToDo, show);
				return;
			}

			List<AlertToShow> trcvalertList = null;
			using (TimedLock.Lock(this.m_AlertsLockObj))
			{
				trcvalertList = new List<AlertToShow>(alertsToDo);
				alertsToDo.Clear();
			}
			if (m_ListForm == null)
				m_ListForm = new AlertsOccuredDailog();

			m_ListForm.AddToList(trcvalertList);

			// The form is reused across batches and opened only when it is hidden and at least one
			// alert is unpaused.
			if (!m_ListForm.Visible && show)
				m_ListForm.ShowDialog(control);
		}

		private void PreformDefault(AlertToShow al)
		{
			// In list mode this shows nothing.
			if (m_DefaultControl == AlertDefaultDisplayControl.List)
				return;

			AceMessageBox.Show("התראה התרחשה", al.ToString());
		}

		/// <summary>
		/// minutes 0 removes pauses for the given alerts, or all pauses when null. A value of -1
		/// pauses until a time derived from the DailyResetHour property; any other value pauses for
		/// that many minutes from now.
		/// </summary>
		public void ResetPauseDisplay(int minutes, AlertBase[] alertsToPause)
		{
			if (minutes == 0)
			{
				ClearPauseDisplay(alertsToPause);
				return;
			}

			DateTime now = DateTime.Now;
			DateTime dtEndPause;
			if (minutes == -1)
			{
				string time = CoreClient.Instance.GetAlertsEnvProperty("DailyResetHour");
				TimeSpan ts;
				if (!TimeSpan.TryParse(time, out ts))
				{
					Logger.WriteError("GetAlertsEnvProperty(\"DailyResetHour\") return bad value {0}. use default of 4:00 ", time);
					ts = TimeSpan.FromHours(4);
				}
				// Example: with 4:00, today's midnight plus 25 + 4 hours gives 05:00 tomorrow.
				dtEndPause = DateTime.Now.Date.AddHours(25 + ts.TotalHours);
			}
			else
			{
				dtEndPause = now.AddMinutes(minutes);
			}

			var list = alertsToPause;

			// A null list pauses every alert the core returns and first clears existing pauses. If
			// that fetch returns null, nothing changes.
			bool takeAll = alertsToPause == null;
			if (takeAll)
			{
				var palerts = CoreClient.Instance.GetAlerts(null, false);
				if (palerts == null)
					return;
				list = new AlertBase[palerts.Length];
				palerts.CopyTo(list, 0);
			}

			using (TimedLock.Lock(m_AlertsLockObj))
			{
				if (takeAll)
					m_AlertsNextDisplay.Clear();

				foreach (AlertBase a in list)
				{
					// The indexer overwrites an existing pause for the same id instead of
					// throwing.
					m_AlertsNextDisplay[a.Id] = new Tuple<AlertBase, DateTime>(a, dtEndPause);
				}
			}
		}

		/// <summary>
		/// Null removes all pauses, and ids that have no entry are ignored.
		/// </summary>
		public void ClearPauseDisplay(AlertBase[] alertsList)
		{
			using (TimedLock.Lock(m_AlertsLockObj))
			{
				if (alertsList == null)
				{
					m_AlertsNextDisplay.Clear();
				}
				else
				{
					foreach (var al in alertsList)
					{
						m_AlertsNextDisplay.Remove(al.Id);
					}
				}
			}
		}

		/// <summary>
		/// Check if any off the displayed alerts on pause are cause core restart (new modified date)
		/// remove stale alertsNExtDisplay Info
		/// </summary>
		/// <param name="newAlerts"></param>
		/// <returns></returns>
		internal bool CheckIfToDisplay(List<AlertToShow> newAlerts)
		{
			// Returns true at once when nothing is paused. An alert that has no pause entry sets
			// true. So does one whose pause has ended or whose Created differs from the paused
			// snapshot, and its entry is then removed; still-paused alerts are flagged
			// InPauseDisplay. Example: one still-paused alert plus one new alert gives true, and
			// the paused one is shown flagged.
			using (TimedLock.Lock(m_AlertsLockObj))
			{
				if (m_AlertsNextDisplay.Count == 0)
					return true;

				bool show = false;

				foreach (var a in newAlerts)
				{
					if (m_AlertsNextDisplay.TryGetValue(a.Id, out Tuple<AlertBase, DateTime> tuple))
					{
						if (a.Created != tuple.Item1.Created || DateTime.Now >= tuple.Item2)
						{
							m_AlertsNextDisplay.Remove(a.Id);
							show = true;
						}
						else
						{
							a.InPauseDisplay = true;
						}
					}
					else
					{
						show = true;
					}
				}
				return show;
			}
		}


		/// <summary>
		/// Returns the remaining pause, or zero if the alert is not paused or its pause has
		/// expired. An id-0 entry is checked before the alert's own entry and takes precedence.
		/// </summary>
		public TimeSpan GetTimeToDisplay(int alertId)
		{
			using (TimedLock.Lock(m_AlertsLockObj))
			{
				if (m_AlertsNextDisplay.Count > 0)
				{
					if (m_AlertsNextDisplay.TryGetValue(0, out Tuple< AlertBase, DateTime> tuple)  || // tupple with id == 0 means - all alerts are Paused
						m_AlertsNextDisplay.TryGetValue(alertId, out tuple))
					{
						DateTime now = DateTime.Now;
						if (tuple.Item2 > now)
							return tuple.Item2 - now;
					}
				}
			}
			return TimeSpan.Zero;
		}

		/// <summary>
		/// Asks for confirmation, then deletes through the core client, which returns a non-empty
		/// string on failure; that text is shown to the user.
		/// </summary>
		public void DeleteAlert(IWin32Window win, AlertBase alert)
		{
			if (alert is null)
				return;

			if (AceMessageBox.Show(win, AceMessageBoxButtons.OKCancel, AceMessageBoxResult.Ok, "מחיקת התראה", "האם למחוק התראה {0}?", alert.Message) != AceMessageBoxResult.Ok)
				return;

			var result = CoreClient.Instance.DeleteAlert(alert.Id);

			if (!string.IsNullOrEmpty(result))
				AceMessageBox.Show(win, "שמירת התראות", result + " : נכשל");
		}

		public void OpenOccurredLogControl()
		{
			// Flashes the first visible log list if there is one, otherwise opens a new floating
			// one.
			var visibleControlsList = MziControlHelper.GetVisibleControls(typeof(AlertsOccuredLogList).Name);
			AlertsOccuredLogList alertsOccuredLogList = null;
			if (visibleControlsList.Count > 0)
				alertsOccuredLogList = visibleControlsList[0] as AlertsOccuredLogList;

			if (alertsOccuredLogList == null)
			{
				alertsOccuredLogList = new AlertsOccuredLogList();
				MziControlHelper.OpenFloatingControl(alertsOccuredLogList, System.Drawing.Size.Empty, false);
			}
			else
			{
				FlushExistControl(alertsOccuredLogList);
			}
		}

		public void OpenStatusControl()
		{
			var visibleControlsList = MziControlHelper.GetVisibleControls(typeof(AlertsGrid).Name);
			AlertsGrid alertsGrid = null;
			if (visibleControlsList.Count > 0)
				alertsGrid = visibleControlsList[0] as AlertsGrid;

			if (alertsGrid == null)
			{
				alertsGrid = new AlertsGrid();
				MziControlHelper.OpenFloatingControl(alertsGrid, System.Drawing.Size.Empty, false);
			}
			else
			{
				FlushExistControl(alertsGrid);
			}
		}

    public void OpenEditor(AlertToShow alert)
		{
			if (alert is null)
				return;
			// Looks the alert up by its id as a string, so an alert deleted since it was listed
			// shows a message instead of an editor.
			if (!IsAlertExist(alert))
			{
				AceMessageBox.Show("עריכת התראה", "ההתראה נמחקה מהמערכת!");
				return;
			}
			OpenEditor(alert.ItemId, alert.Id, null);
		}

		private bool IsAlertExist(AlertToShow alert)
		{
			var existAlert = CoreClient.Instance.GetAlert(alert.Id.ToString(), false);

			if (existAlert is null)
				return false;
			return true;
		}

		/// <summary>
		/// Keeps one editor per item id by flashing an existing one. alertId and templateName are
		/// used only when a new editor is created.
		/// </summary>
		public void OpenEditor(string itemId, int alertId, string templateName)
		{
			AlertEditor alertEditor = FindAlertEditorInVisiblePages(itemId);
			if (alertEditor == null)
			{
				alertEditor = new AlertEditor(itemId, alertId, templateName);
				MziControlHelper.OpenFloatingControl(alertEditor, System.Drawing.Size.Empty, false);
			}
			else
			{
				FlushExistControl(alertEditor);
			}
		}

		private AlertEditor FindAlertEditorInVisiblePages(string itemid)
		{
			var visibleControlsList = MziControlHelper.GetVisibleControls(typeof(AlertEditor).Name);
			foreach (var item in visibleControlsList)
			{
				var editor = item as AlertEditor;
				if(editor.ItemId == itemid)
				{
					return editor;
				}
			}
			return null;
		}

		private void FlushExistControl(Control control)
		{
			new ControlFlasher(control) { FlashCount = 5 }.Flash();
		}

		/// <summary>
		/// Cases of one day or more return first. Example: 30 hours has Days 1 and gives the
		/// single-day text, 50 hours gives the plural text with 2, and with fmtHours 90 minutes
		/// gives the hours text with 1 and 45 minutes gives "45:00".
		/// </summary>
		public static string FormatTimeGap(TimeSpan diff, bool fmtHours)
		{
			if (diff == TimeSpan.Zero)
				return "מיידי";
			if (diff.Days == 1)
				return "מעל יום";
			if (diff.TotalDays > 1)
				return string.Format("מעל {0} ימים", diff.Days);

			if (fmtHours)
			{
				if (diff.TotalHours > 1)
					return string.Format("מעל {0} שעות", diff.Hours);
				return diff.ToString("mm\\:ss");
			}

			return diff.ToString("hh\\:mm\\:ss");
		}
		/// <summary>
		/// A tick already running sees the null field and does not restart the timer.
		/// </summary>
		public void Cleanup()
		{
			if (m_Timer != null)
			{
				m_Timer.Dispose();
				m_Timer = null;
			}
		}
	}
}

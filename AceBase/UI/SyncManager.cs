using System;
using System.Collections.Generic;
using System.Linq;
using Lanralin;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// מנהל סינכרון בין קונטרולסים
	/// </summary>
	public static class SyncManager
	{
		/// <summary>
		/// Registry of kinds the public calls accept; GetSyncDestinations, GetSyncSources and
		/// DoSync throw for any kind not added here.
		/// </summary>
		static HashSet<string> syncSupportKind = new HashSet<string>();
		// src->dest
		static Dictionary<string, Dictionary<object /*src*/, HashSet<object /*dest*/>>> syncDict = new Dictionary<string, Dictionary<object, HashSet<object>>>();
		/// <summary>
		/// Per kind, the syncables already given a value in the current DoSync pass; cleared for
		/// every kind when the queue drains.
		/// </summary>
		static Dictionary<string, HashSet<ILanralinSyncable>> SyncVisited = new Dictionary<string, HashSet<ILanralinSyncable>>();
		/// <summary>
		/// Pending (kind, source) pairs; only the outermost DoSync call drains it, nested calls
		/// just enqueue.
		/// </summary>
		static Queue<Tuple<string, ILanralinSyncable>> SyncTodo = new Queue<Tuple<string, ILanralinSyncable>>();

		/// <summary>
		/// The kinds the controls sync by: article, item bridge, account and financial report.
		/// </summary>
		static SyncManager()
		{
			foreach (string kind in new[] { AceBase.ArticleSyncName, AceBase.BridgeSyncName, AceBase.AccountSyncName, AceBase.FinReportSyncName })
				AddSyncSupportKind(kind);
		}

		public static void AddSyncSupportKind(string kind)
		{
			syncSupportKind.Add(kind);
			// Dictionary.Add throws on a repeated kind, so each kind may be registered only once.
			SyncVisited.Add(kind, new HashSet<ILanralinSyncable>());
		}

		/// <summary>
		/// הוספת סינכרון
		/// </summary>
		/// <param name="kind">איזה סינכרון</param>
		/// <param name="src">מקור</param>
		/// <param name="dest">יעד</param>
		/// <param name="bidir">דו כיווני</param>
		public static void AddSync(string kind, object src, object dest, bool bidir = true)
		{
			// Links are stored one way, src to dest; a bidirectional link is two entries, added by
			// the recursive call below with bidir off so it stops after one step.
			if (!syncDict.ContainsKey(kind))
				syncDict.Add(kind, new Dictionary<object, HashSet<object>>());
			if (!syncDict[kind].ContainsKey(src))
				syncDict[kind].Add(src, new HashSet<object>());
			syncDict[kind][src].Add(dest);
			if (bidir)
				AddSync(kind, dest, src, bidir: false);
		}

		/// <summary>
		/// הסרת סינכרון
		/// </summary>
		/// <param name="kind">איזה סינכרון</param>
		/// <param name="src">מקור</param>
		/// <param name="dest">יעד</param>
		/// <param name="bidir">דו כיווני</param>
		public static void RemoveSync(string kind, object src, object dest, bool bidir = true)
		{
			if (!syncDict.ContainsKey(kind))
				return;

			if (!syncDict[kind].ContainsKey(src))
				return;

			// The reachable set is collected before the edge is removed, so the controls that were
			// fed through dest are still found and told.
			HashSet<ILanralinSyncable> toupdate = new HashSet<ILanralinSyncable>();
			if (src is ILanralinSyncable)
				toupdate.Add(src as ILanralinSyncable);
			if (dest is ILanralinSyncable)
			{
				toupdate.Add(dest as ILanralinSyncable);
				foreach (var x in GetAllSync(kind, dest as ILanralinSyncable))
					toupdate.Add(x);
			}

			syncDict[kind][src].Remove(dest);

			foreach (var x in toupdate)
				x.NotifyUpdate("Removed");
			// The reverse edge is removed with bidir off; if it is absent the early returns above
			// end the call without notifying.
			if (bidir)
				RemoveSync(kind, dest, src, bidir: false);
		}

		/// <summary>
		/// ניתוק סינכרון
		/// </summary>
		/// <param name="kind">איזה סינכרון</param>
		/// <param name="src">מקור</param>
		/// <param name="bidir">דו כיווני</param>
		/// <param name="donotify">צריך להודיע על שינוי</param>
		public static void ClearSync(string kind, object src, bool bidir = true, bool donotify = true)
		{
			if (!syncDict.ContainsKey(kind))
				return;

			// Unless donotify is set, this set stays empty and no NotifyUpdate is sent.
			HashSet<ILanralinSyncable> toupdate = new  HashSet<ILanralinSyncable>();
			if (syncDict[kind].ContainsKey(src))
			{
				if (src is ILanralinSyncable && donotify)
					toupdate = GetAllSync(kind, src as ILanralinSyncable);

				syncDict[kind].Remove(src);
			}

			if (bidir)
			{
				List<object> todelete = new List<object>();
				foreach (var x in syncDict[kind])
				{
					object source = x.Key;
					var destinations = x.Value;
					// A key is notified only if src is still reachable from it, checked before its
					// direct edge to src is removed below.
					if (source is ILanralinSyncable && donotify && GetAllSync(kind, source as ILanralinSyncable).Contains(src))
						toupdate.Add(source as ILanralinSyncable);
					destinations.Remove(src);
					// Sources left with no destinations are collected and removed after the loop,
					// because the dictionary cannot change while it is enumerated.
					if (destinations.Count == 0)
						todelete.Add(source);
				}
				foreach (var x in todelete)
					syncDict[kind].Remove(x);
			}

			foreach (var x in toupdate)
				x.NotifyUpdate("Removed");
		}

		/// <summary>
		/// אסור לאותו סייב להיות בשתי קבוצות סינכרון - מקור ויעד.
		/// לכן מוודאים שההכרזה הנוכחית זהה להכרזות כמקור, ואם כן, אז העתקה
		/// </summary>
		/// <param name="kind">איזה סינכרון</param>
		/// <param name="me">האוביקט שביקש הכרזות מקור</param>
		public static void ReSyncMe(string kind, ILanralinSyncable me)
		{
			if (!syncDict.ContainsKey(kind))
				return;
			// For the article kind a source counts only if it wants article sync and is currently
			// syncable.
			bool isarticle = string.Compare(kind, AceBase.ArticleSyncName, true) == 0;
			foreach (var src in syncDict[kind].Keys)
			{
				if (src is ILanralinSyncable)
				{
					var iaocsrc = src as ILanralinSyncable;
					if (iaocsrc != me)
					{
						// An inactive AceControlBase source is passed over when its value is null;
						// a non-null value is still copied.
						bool skip = src is AceControlBase && !(src as AceControlBase).ActiveStatus;
						if (GetAllSync(kind, iaocsrc).Contains(me))
						{
							object res = iaocsrc.GetSyncValue(kind);
							if (!isarticle || iaocsrc.SyncToArticle && iaocsrc.IsSyncable)
							{
								if (res != null || !skip)
								{
									me.SetSyncValue(kind, res);
									// Only the first matching source is copied from; the order of
									// dictionary keys decides which one.
									break;
								}
							}
						}
					}
				}
			}
		}
		
		/// <summary>
		/// אסור לאותו סייב להיות בשתי קבוצות סינכרון - מקור ויעד.
		/// לכן מוודאים שההכרזה הנוכחית זהה להכרזות כמקור, ואם כן, אז העתקה
		/// </summary>
		/// <param name="src">האוביקט שביקש הכרזות מקור</param>
		public static void ReSyncMe(ILanralinSyncable src)
		{
			foreach (var kind in syncSupportKind)
			{
				ReSyncMe(kind, src);
			}
		}

		/// <summary>
		/// קבלת היעדים של המקור, כרשימה
		/// </summary>
		/// <param name="src">המקור</param>
		/// <param name="kind">סוג הסינכרון</param>
		/// <returns></returns>
		public static HashSet<object> GetSyncDestinations(ILanralinSyncable src, string kind)
		{
			if (!syncSupportKind.Contains(kind))
				throw new AceException("bad sync kind: " + kind);

			HashSet<object> lst = new HashSet<object>();

			if (syncDict.ContainsKey(kind))
			{
				// The returned set is the stored one, so changes to it change the links; an
				// unknown source gets a fresh empty set.
				if (syncDict[kind].TryGetValue(src, out lst))
					return lst;
			}

			return new HashSet<object>();
		}

		/// <summary>
		/// קבלת המקורות של היעד, כרשימה
		/// </summary>
		/// <param name="dest">היעד</param>
		/// <param name="kind">סוג הסינכרון</param>
		/// <returns></returns>
		public static HashSet<object> GetSyncSources(ILanralinSyncable dest, string kind)
		{
			if (!syncSupportKind.Contains(kind))
				throw new AceException("bad syn kind: " + kind);
			var lst = new HashSet<object>();
			if (!syncDict.ContainsKey(kind))
				return lst;
			foreach (var item in syncDict[kind])
			{
				object src = item.Key;
				foreach (object destobj in item.Value)
				{
					if (destobj == dest)
					{
						lst.Add(src);
						break;
					}
				}
			}
			return lst;
		}

		/// <summary>
		/// רוצה לקבל את כל היעדים של המקור, גם עקיפין
		/// </summary>
		/// <param name="kind">סוג הסינכרון</param>
		/// <param name="src">מקור</param>
		/// <returns></returns>
		private static HashSet<ILanralinSyncable> GetAllSync(string kind, ILanralinSyncable src)
		{
			HashSet<ILanralinSyncable> lst = new HashSet<ILanralinSyncable>();
			if (!syncDict.ContainsKey(kind))
				return lst;

			HashSet<object> todo;
			if (!syncDict[kind].TryGetValue(src, out todo))
				return lst;

			// Copy so the loop below never clears the stored destination set.
			todo = new HashSet<object>(todo);
			HashSet<object> done = new HashSet<object>();
			// Marking src done keeps it out of the result even when a bidirectional link leads
			// back to it.
			done.Add(src);

			// Breadth-first walk over the link graph; the done set stops cycles, e.g. A<->B ends
			// after visiting B once.
			while (todo.Count > 0)
			{
				var newtodo = new HashSet<object>(todo);
				todo.Clear();
				foreach (var x in newtodo)
				{
					if (!done.Contains(x))
					{
						// Non-syncable nodes are still walked through, so syncables behind them
						// are reached, but are not returned.
						if (x is ILanralinSyncable)
							lst.Add(x as ILanralinSyncable);
						done.Add(x);

						HashSet<object> neighbors;
						if (syncDict[kind].TryGetValue(x, out neighbors))
							foreach (var y in neighbors)
								todo.Add(y);
					}
				}
			}

			return lst;
		}

		static volatile bool m_InSync = false;
		/// <summary>
		/// מטעין ערך לכל היעדים של המקור. זאת כדי להתחיל בתהליך. חובה להפעיל שוב בסוף אתחול ונפילה למנוחות אחר שינוי 
		/// </summary>
		/// <param name="src0">המקור</param>
		/// <param name="kind0">סוג הסינכרון</param>
		public static void DoSync(ILanralinSyncable src0, string kind0)
		{
			if (!syncSupportKind.Contains(kind0))
				throw new AceException("bad sync kind: " + kind0);

			lock (m_LockObj)
			{
				// A source already reached in this pass is ignored, which keeps a control that
				// reacts to SetSyncValue from restarting the spread.
				if (SyncVisited[kind0].Contains(src0)) // המקור כבר טופל
					return;

				SyncTodo.Enqueue(Tuple.Create(kind0, src0));
			}

			// A queue longer than one means an outer DoSync is draining it and will pick this
			// entry up.
			if (SyncTodo.Count > 1)
			{
				// לא פותחים רקורסיה
				return;
			}

			while (SyncTodo.Count > 0)
			{
				// Set around each step; seeing it already set means DoSync was re-entered from
				// inside a step.
				if (m_InSync)
					throw new AceException("illegal recursion in DoSync()");
				m_InSync = true;
				Tuple<string, ILanralinSyncable> todo;
				lock (m_LockObj)
				{
					todo = SyncTodo.Peek();
					if (SyncVisited[todo.Item1].Contains(todo.Item2)) // המקור כבר טופל
					{
						SyncTodo.Dequeue();
						m_InSync = false;
						continue;
					}
				}
				HashSet<ILanralinSyncable> controls = GetAllSync(todo.Item1, todo.Item2);
				lock (m_LockObj)
				{
					// Controls already set in this pass are dropped, so each control gets at most
					// one value per kind per pass.
					controls.ExceptWith(SyncVisited[todo.Item1]);
					if (controls.Count == 0)
					{
						SyncTodo.Dequeue();
						m_InSync = false;
						continue;
					}
					// Targets are marked visited before their values are set, so a DoSync they
					// trigger finds them handled.
					SyncVisited[todo.Item1].UnionWith(controls);
				}

				object val = null;
				try
				{
					val = todo.Item2.GetSyncValue(todo.Item1);
				}
				catch (Exception exc)
				{
					AceLogger.WriteException(exc, string.Format("failed to get sync value of {0} kind {1}", todo.Item2.GetType().Name, todo.Item1));
				}
				// A null source value sets nothing, yet its targets stay marked visited for the
				// rest of the pass.
				if (val != null)
				{
					foreach (var x in controls)
					{
						// A failing control is logged and the others still receive the value.
						try
						{
							x.SetSyncValue(todo.Item1, val);
						}
						catch (Exception exc)
						{
							AceLogger.WriteException(exc, string.Format("failed to sync control {0} to kind {1} val {2}", x.GetType().Name, todo.Item1, val));
						}
					}
				}
				lock (m_LockObj)
				{
					SyncTodo.Dequeue();
				}
				m_InSync = false;
			}
			// Clearing visited sets lets the next change spread again from any control.
			lock (m_LockObj)
			{
				foreach (var kind in syncSupportKind)
					SyncVisited[kind].Clear();
			}
		}

		static object m_LockObj = new object();
	}
}

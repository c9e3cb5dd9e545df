using System;
using System.Collections;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// Controls (tool strips and others) hook SystemEvents.UserPreferenceChanged and are kept
	/// alive by it after they are disposed: a layout that is loaded again leaves the old one's
	/// controls behind. This removes the handlers of the given object, or, for null, of every
	/// disposed control. It reads SystemEvents' own list of handlers (.NET Framework's); where the
	/// runtime keeps none (Mono's SystemEvents raises no such event) there is nothing to remove.
	/// </summary>
	public static class UnhookSystemEventUserPreferenceChangedEvent
	{
		public static void UnhookObject(object obj)
		{
			const BindingFlags flags = BindingFlags.Static | BindingFlags.NonPublic;
			var handlers = typeof(SystemEvents).GetField("_handlers", flags)?.GetValue(null) as IDictionary;
			object key = typeof(SystemEvents).GetField("OnUserPreferenceChangedEvent", flags)?.GetValue(null);
			if (handlers == null || key == null || !handlers.Contains(key))
				return;
			foreach (object info in new ArrayList((ICollection)handlers[key]))
			{
				var d = info.GetType().GetField("_delegate", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(info) as UserPreferenceChangedEventHandler;
				if (d == null)
					continue;
				var control = d.Target as Control;
				if (obj != null ? d.Target == obj : control != null && control.IsDisposed)
					SystemEvents.UserPreferenceChanged -= d;
			}
		}
	}
}

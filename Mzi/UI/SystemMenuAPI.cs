using System.Windows.Forms;

using Lanralin.Windows;

using Solvelin.Ace.Util;
using Lanralin;
using Solvelin.Ace;


namespace Solvelin.Ace.UI
{
	#region "SystemMenuAPI code"
	/// <summary>
	/// Class to add your extra commands to the system menu
	/// </summary>
	public class SystemMenuAPI
	{
		public static int GetSysMenuHandle(Form form)
		{
			// false returns the current system menu rather than resetting it to the default.
			return Win32.GetSystemMenu((int)form.Handle, false);
		}

		public static long RemoveSysMenu(int mnuHandle, int mnuPosition)
		{
			// 1024 and 2048 are passed as the Win32 menu flags for by-position removal and
			// separator.
			return Win32.RemoveMenu(mnuHandle, mnuPosition, 1024);
		}

		public static long AppendSysMenu(int mnuHandle, int MenuID, string mnuText)
		{
			return Win32.AppendMenu(mnuHandle, 0, MenuID, mnuText);
		}

		public static long AppendSeparator(int mnuHandle)
		{
			return Win32.AppendMenu(mnuHandle, 2048, 0, null);
		}
	}
	#endregion
}

/*
 * Contract for user-facing notifications: message boxes and pop-up error messages tagged with a
 * severity and extra parameters, and tray icons set or removed by id.
 */
using Lanralin;
using System.Diagnostics;


namespace Solvelin.Ace
{

    public interface IExtMessenger
    {
        void MessageBox(TraceEventType severeLevel, string caption, string text, params object[] parms);
        void PopUpErrorMessage(TraceEventType severeLevel, string sender, string subject, string text, params object[] parms);
        void TrayIconSet(string id, System.Drawing.Image image, string toolTip);
        void TrayIconRemove(string id);

    }
}

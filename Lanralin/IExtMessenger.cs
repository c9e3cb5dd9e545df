/*
 * Contract for user messages, each graded by a TraceEventType severity and given text plus a
 * params array of arguments, and for tray icons that are set and removed by a string id.
 */
using System.Drawing;
using System.Diagnostics;
using FensaVio;

namespace Lanralin
{
    public interface IExtMessenger
    {
        void MessageBox(TraceEventType severeLevel, string caption, string text, params object[] parms);
        void PopUpErrorMessage(TraceEventType severeLevel, string sender, string subject, string text, params object[] parms);
        void TrayIconSet(string id, Image image, string toolTip);
        void TrayIconRemove(string id);
    }

}

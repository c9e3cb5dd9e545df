// Stand-in for Excel's interop assembly (Microsoft.Office.Interop.Excel, not served by any package
// registry): only the types the add-in names. Excel itself, the host program, is not rebuilt; the
// RTD calls that it makes come from the Add-in Express stand-in (stubs/AddinExpress.MSO).
using System;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>Excel's application object, as the add-in's module exposes its host.</summary>
    public interface _Application
    {
    }

    /// <summary>What Excel hands an RTD server: UpdateNotify asks Excel to call RefreshData.</summary>
    public interface IRTDUpdateEvent
    {
        void UpdateNotify();
        int HeartbeatInterval { get; set; }
        void Disconnect();
    }

    /// <summary>A real-time data server, as Excel's RTD worksheet function calls it.</summary>
    public interface IRtdServer
    {
        int ServerStart(IRTDUpdateEvent CallbackObject);
        object ConnectData(int TopicID, ref Array Strings, ref bool GetNewValues);
        Array RefreshData(ref int TopicCount);
        void DisconnectData(int TopicID);
        int Heartbeat();
        void ServerTerminate();
    }
}

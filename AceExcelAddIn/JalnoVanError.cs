/*
 * Names the error states used by the add-in: none, not initialized, disconnected, connecting, and
 * a missing or bad parameter.
 */
using AddinExpress.MSO;
using Excel = Microsoft.Office.Interop.Excel;
using System.Web.Services.Protocols;
using Lanralin.Core;
using System.Web.Security;
using Microsoft.Win32;
using System.ServiceModel;
using Lanralin.CoreClient.Services;
using Lanralin.Web;

namespace JalnoVan
{
    enum JalnoVanError
    {
        None,
        NotInitialized,
        Disconnected,
        Connecting,
        MissingParameter,
        BadParameter
    }
}

using System;
using System.ServiceModel;
using System.Web;

using Misc;

using Lanralin.Core;

namespace Lanralin.Core
{
    /// <summary>
    /// This contract has no WebGet attributes, so it is reached through SOAP bindings rather than
    /// the query-string URLs. Its namespace is also empty, unlike "solvelin".
    /// </summary>
    [ServiceContract(Namespace = "")]
    public interface ISpreadService
    {
        [OperationContract()]
        string Rtd(String sid, String topic, String cellContext, String[] args);

        /// <summary>
        /// Returns one string per entry in funcs.
        /// </summary>
        [OperationContract()]
        String[] RtdList(String sid, SpreadFuncInfo[] funcs);

        [OperationContract()]
        String GetStatus(String sid);
    }

}

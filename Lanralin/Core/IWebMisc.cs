/*
 * Single GET operation, geturl, which returns a string for an item, a service kind and a context;
 * s, k and ctx bind itemid, srvkind and context.
 */
using System;
using System.Web;
using System.ServiceModel;
using System.ServiceModel.Web;


using Lanralin.Core;

namespace Lanralin.Core
{
    [ServiceContract(Namespace = "solvelin")]
    public interface IWebMisc
    {
        [OperationContract()]
        [WebGet(
            UriTemplate = "geturl?s={itemid}&k={srvkind}&ctx={context}&session={sid}",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)
        ]
        String ItemUrl(String sid, String itemid, String srvkind, String context);

    }

}

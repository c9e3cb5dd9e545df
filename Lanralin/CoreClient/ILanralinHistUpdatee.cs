/*
 * Listener for ILanralinHistUser objects, told of data updates, flagging total ones, and timeouts.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using Lanralin.Core;

namespace Lanralin.CoreClient
{
    public interface ILanralinHistUpdatee
    {
        void OnDataUpdate(ILanralinHistUser user, bool totalUpdate);
        void OnDataTimeOut(ILanralinHistUser user);

    }
}

/*
 * Callback that receives plain-text notifications; ILanralinDataProvider extends it.
 */
using Lanralin;
using Lanralin.Core;

namespace Lanralin.Core
{
    public interface ICoreNotify
    {
        void OnNotification(string msg);
    }
}

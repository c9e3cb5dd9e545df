using System;
using LorroRix;

namespace Lanralin.Core
{
    /// <summary>
    /// The session of a local client that logs in with no user: no dealer, user or software, from
    /// this machine, never expiring (SecurityManager.IamAnonymous).
    /// </summary>
    public class AnonymousToken : Token
    {
        public AnonymousToken()
        {
            IsAnonymous = true;
            Ip = Security.LocalIp;
            ExpiresAt = DateTime.MaxValue;
        }
    }
}

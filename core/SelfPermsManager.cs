using LorroRix;

namespace Lanralin.Core
{
    /// <summary>
    /// Keeps the core's own token, the one the dealer gives the core itself (null while it has
    /// none), with the permissions the core runs under.
    /// </summary>
    public class SelfPermsManager
    {
        public static readonly SelfPermsManager Instance = new SelfPermsManager();

        public Token Token { get; private set; }

        public void SetToken(Token token)
        {
            Token = token;
            if (token == null)
                Logger.WriteInfo("SelfPermsManager: no own token");
            else
                Logger.WriteInfo("SelfPermsManager: own token {0} (services: {1})", token.Id, token.Services);
        }
    }
}

using LorroRix;

namespace Lanralin.Core
{
    /// <summary>
    /// A user's token seen without its user (setting NoUserData): the same dealer, software,
    /// permissions, machine and expiry, but no user id, so the user's own data (storages, user
    /// fields, accounts) is never reached. The original token stays at hand in OrigToken.
    /// </summary>
    public class UserlessToken : Token
    {
        public UserlessToken(Token token)
        {
            OrigToken = token;
            DealerId = token.DealerId;
            Software = token.Software;
            Version = token.Version;
            Services = token.Services;
            ServicesPerms = token.ServicesPerms;
            Machine = token.Machine;
            Ip = token.Ip;
            ExpiresAt = token.ExpiresAt;
            IsIntranet = token.IsIntranet;
            IsAnonymous = token.IsAnonymous;
        }

        public Token OrigToken { get; private set; }

        public override string UserId { get { return ""; } set { } }

        public override string ToString()
        {
            return OrigToken.ToString();
        }

        public override int GetHashCode()
        {
            return OrigToken.GetHashCode();
        }
    }
}

/*
 * Read-only view of a session: user ID, session ID and an untyped token.
 */
namespace Lanralin.Core
{
    public interface ISession
    {
        string UserId { get; }
        string SessionId { get; }
        object CurrentToken { get; }
    }
}

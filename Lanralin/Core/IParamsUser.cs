/*
 * Lets an implementer react before a user's parameters change.
 */
namespace Lanralin.Core
{
    public interface IParamsUser
    {
        void BeforeParamsChange(string userId);
    }
}

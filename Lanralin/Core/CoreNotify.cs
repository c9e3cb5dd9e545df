/*
 * Empty marker base class that the notification types nested in CoreResult derive from.
 */
namespace Lanralin.Core
{
    public class CoreNotify
    {
    }
}

/*
 * Three manager states, numbered implicitly from zero in declaration order.
 */
using Lanralin.Message;
using System.Runtime.Serialization.Json;

namespace Lanralin.Core
{
    public enum AceMessagesManagerState
    {
        Disconnected,
        Active,
        NonFuctional,
    }
}

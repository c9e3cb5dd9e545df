namespace Lanralin
{
    /// <summary>
    /// Priorities of the service statuses (LanralinServiceStatus.Priority), by the class of the
    /// service: an error under priority 10 decides the system status.
    /// </summary>
    public static class LanralinServiceStatusType
    {
        /// <summary>A database the core serves from: between the dealer token (1) and file downloads (3).</summary>
        public const int Class = 2;
    }
}

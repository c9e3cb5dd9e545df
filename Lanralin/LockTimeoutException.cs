using System;

namespace Lanralin
{
    /// <summary>
    /// Thrown by TimedLock when the lock on an object is not had in time.
    /// </summary>
    public class LockTimeoutException : Exception
    {
        public LockTimeoutException(object lockTarget)
            : base("Timeout waiting for lock on " + lockTarget)
        {
        }
    }
}

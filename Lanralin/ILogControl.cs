using FensaVio;
using Solvelin.CSL;

namespace Lanralin
{
    /// <summary>
    /// Single-method logging sink. It takes a finished message with no level argument.
    /// </summary>
    public interface ILogControl
    {
        /// <summary>
        /// Writes a message to the log.
        /// </summary>
        /// <param name="mesg">The mesg.</param>
        void LogWrite(string mesg);
    }
}

/*
 * Event signature and arguments that hand one AsyncInvocationException to handlers, fixed at
 * construction and exposed read-only.
 */
namespace Solvelin.Ace
{
    public delegate void AsyncInvocationExceptionEventHandler(object sender, AsyncInvocationExceptionEventArgs e);

    public class AsyncInvocationExceptionEventArgs : System.EventArgs
    {
        /// <summary>
        /// Set only by the constructor, so handlers all see the same exception object.
        /// </summary>
        private AsyncInvocationException m_Exception;

        public AsyncInvocationExceptionEventArgs(AsyncInvocationException exception)
        {
            m_Exception = exception;
        }

        public AsyncInvocationException Exception
        {
            get { return m_Exception; }
        }
    }
}

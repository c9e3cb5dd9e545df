namespace Solvelin.Ace
{
    /// <summary>
    /// Raised when an asynchronous call throws, with the exception passed in the event data.
    /// </summary>
    public delegate void AsyncInvocationExceptionEventHandler(object sender, AsyncInvocationExceptionEventArgs e);
}

/*
 * Exception type that carries a message and wraps the exception that caused it.
 */
using System;

namespace Lanralin.Utils
{
    public class BatException : Exception
    {
        /// <summary>
        /// The only constructor, so every instance is built with both a message and a cause.
        /// </summary>
        public BatException( string msg, Exception inner ) : base( msg, inner )
        {
        }
    }
}

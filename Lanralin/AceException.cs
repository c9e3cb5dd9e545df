/*
 * Defines a serializable exception; the message-only and format constructors also write the
 * message to the info log, while the empty and inner-exception constructors don't.
 */
using System;

namespace Lanralin
{
    [Serializable]
    public class AceException : Exception
    {
        public AceException()
            : base()
        {
        }

        public AceException(string s)
            : base(s)
        {
            Logger.WriteInfo("AceException: {0} ", s);

        }

        /// <summary>
        /// Formats the arguments, then chains to the single-message constructor, so the formatted
        /// text gets logged as well.
        /// </summary>
        public AceException(string format, params object[] args)
            : this(string.Format(format, args))
        {

        }

        public AceException(string s, Exception innerException)
            : base(s, innerException)
        {

        }

        protected AceException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {

        }
    }
}

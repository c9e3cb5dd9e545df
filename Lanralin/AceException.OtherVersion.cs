/*
 * Exception type whose message-only and format constructors log the message at info level on
 * creation; the parameterless, inner-exception and serialization constructors do not log.
 */
using System;
using System.Runtime.Serialization;

namespace Lanralin
{
    [Serializable]
    public class AceException : Exception
    {
        public AceException() { }
        public AceException(string s)
            : base(s)
        {
            Logger.WriteInfo("AceException: {0} ", s);
        }
        /// <summary>
        /// The message is formatted before chaining, so a format that does not match args throws
        /// here and nothing is logged.
        /// </summary>
        public AceException(string format, params object[] args)
            : this(string.Format(format, args))
        {
        }

        public AceException(string s, Exception innerException) : base(s, innerException) { }
        protected AceException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}

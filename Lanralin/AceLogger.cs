/*
 * AceLogger adds nothing to Logger; AceException is a plain message-carrying exception.
 */
using System;

namespace Lanralin
{
    public class AceLogger : Logger
    {

    }

    public class AceException : System.Exception
    {
        public AceException() { }
        public AceException(string s) : base(s) { }
    }
}

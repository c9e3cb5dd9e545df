/*
 * Wraps a failed data fetch, keeping the inner exception's message and a separate text meant for
 * display.
 */
using System;

namespace Lanralin.Core.HistRate
{
    public class LanralinHistException : Exception
    {
        private static readonly String DefaultErrorDescription = "נכשל בהבאת נתונים";
       
        public readonly String HumanReadableMessage;


        /// <summary>
        /// Uses the default description as HumanReadableMessage.
        /// </summary>
        public LanralinHistException(Exception inner) 
            : this(DefaultErrorDescription, inner)
        {
        }

        public LanralinHistException(String description, Exception inner)
            : base(inner.Message, inner)
        {
            this.HumanReadableMessage = description;
        }
    }
}

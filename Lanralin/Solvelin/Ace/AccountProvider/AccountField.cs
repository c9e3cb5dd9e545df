/*
 * Defines a column descriptor for account data: it passes symbol, caption, value type and
 * formatter to FieldInfo and leaves the other base arguments null or empty.
 */
using System;
using Lanralin.Core;

namespace Solvelin.Ace.AccountProvider
{
    public class AccountField : FieldInfo
    {
        public AccountField(string symbol, string caption, Type type, Formatter formatter)
            : base(symbol, null, caption, null, string.Empty, type, formatter)
        {
        }
    }
}

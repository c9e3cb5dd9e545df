/*
 * Bit flags choosing which account fields a search matches.
 */
using System;

namespace Solvelin.Ace.AccountProvider
{
    [Flags]
    public enum AccountSearchOptions
    {
        None = 0x0,
        SearchName = 0x1,
        SearchId = 0x2,
        /// <summary>
        /// Sets the low sixteen bits, covering both defined flags.
        /// </summary>
        All = 0xFFFF
    }
}

#region Using directives

using System;

#endregion // Using directives

namespace Lanralin.Core
{   
    /// <summary>
    /// Enumerates the company search
    /// options - case sensitive, type of search in the company's name.
    /// </summary>
    [FlagsAttribute]
    public enum CompanySearchOptions : int
    {
        None = 0,

        CaseSensitive = 1,

        SearchName = 2,

        /// <summary>
        /// An alias: searching the full name sets the same bit as SearchName, so the two cannot be
        /// told apart.
        /// </summary>
        SearchFullName = SearchName,

        Default = SearchFullName,

        /// <summary>
        /// Sets the low 16 bits, covering every defined flag and any added later below bit 16.
        /// </summary>
        All = UInt16.MaxValue
    }
}

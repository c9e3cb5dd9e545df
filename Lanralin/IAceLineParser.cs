/*
 * Contract for reading text lines and parsing one into a string-keyed dictionary of values plus an
 * out string.
 */
using System.Collections.Generic;

namespace Lanralin
{
    interface IAceLineParser
    {
        Dictionary<string, object> ParseLine(string line, out string keysymb);
        string ReadLine();
    }
}

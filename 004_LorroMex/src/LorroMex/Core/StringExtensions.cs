/*
 * Adds an ordinal, case-ignoring substring test to strings. An empty value matches any source,
 * because IndexOf returns 0.
 */
using System;

namespace LorroMex.Core
{
    public static class StringExtensions
    {
        /// <summary>
        /// Ordinal, case-insensitive Contains.
        /// </summary>
        public static bool ContainsIgnoreCase(this string source, string value)
        {
            return source.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}

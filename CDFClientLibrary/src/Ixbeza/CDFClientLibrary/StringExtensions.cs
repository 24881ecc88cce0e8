/*
 * Adds a null, empty or whitespace-only check on strings, used to reject unnamed CDFs and blank
 * log messages.
 */
using System;

namespace Ixbeza.CDFClientLibrary
{
    internal static class StringExtensions
    {
        public static bool IsNullOrWhiteSpace(this string str)
        {
            return String.IsNullOrEmpty(str) || str.Trim().Length == 0;
        }
    }
}

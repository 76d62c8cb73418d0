using System;

namespace System
{
    public static class StringExtensions
    {
        public static string ToJsSafe(this string s)
        {
            // Escapes backslashes first, then single quotes; other characters pass through unchanged.
            return s.Replace(@"\", @"\\").Replace("'", @"\'");
        }
    }
}

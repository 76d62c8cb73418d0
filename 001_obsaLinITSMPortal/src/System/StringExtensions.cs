/*
 * Escapes each single quote with a backslash, e.g. it's becomes it\'s; null input throws.
 */
using System;

namespace System
{
    public static class StringExtensions
    {
        public static string ToJsSafe(this string s)
        {
            return s.Replace("'", @"\'");
        }
    }
}

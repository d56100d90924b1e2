/*
 * Lets a format string call String.Format on itself via With.
 */
using System;

namespace LibraryDB
{
    public static class StringExtensions
    {
        public static string With(this string format, params object[] args)
        {
            return String.Format(format, args);
        }
    }
}

/*
 * Strips every character except ASCII letters, digits, spaces and hyphens; e.g. "a_b-c!" becomes
 * "ab-c".
 */
using System;
using System.Text.RegularExpressions;

namespace DorlaDex.Common.Utilities
{
    public static class StringHelper
    {
        public static String GetCleanString(String strInput)
        {
            // The hyphen comes last in the class, so it is matched literally, not read as a range.
            Regex _regex = new Regex("[^a-zA-Z0-9 -]");
            return _regex.Replace(strInput, "");
        }
    }
}

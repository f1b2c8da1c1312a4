using System.Collections.Generic;
using ShellExtension.services;

namespace ShellExtension.util
{
    /// <summary>
    /// windows_support's value readers as extension methods on the request dictionaries.
    /// </summary>
    static class dictionary_values
    {
        public static bool get_string_value(this Dictionary<string, object> dict, string key, out string value)
        {
            return windows_support.get_string_value(dict, key, out value);
        }

        public static bool get_long_value(this Dictionary<string, object> dict, string key, out ulong value)
        {
            return windows_support.get_long_value(dict, key, out value);
        }
    }

    static class DebugAssert
    {
        public static void Assert(bool condition, string message)
        {
            System.Diagnostics.Debug.Assert(condition, message);
        }
    }
}

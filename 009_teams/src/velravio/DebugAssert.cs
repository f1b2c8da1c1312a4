using System;

namespace velravio.util
{
    /// <summary>
    /// A configuration check that holds in every build: a false condition throws
    /// DebugAssertException, which the start-up handler reports.
    /// </summary>
    public class DebugAssert
    {
        public static void test(bool condition, string message)
        {
            if (!condition)
                throw new DebugAssertException(message);
        }
    }

    public class DebugAssertException : Exception
    {
        public DebugAssertException(string message) : base(message)
        {
        }
    }
}

using System;

namespace ValmeLor
{
    /// <summary>
    /// Thrown where the code meets a state it does not expect; the catch that follows reports it.
    /// </summary>
    class DebugAssert : Exception
    {
        public DebugAssert(string message) : base(message)
        {
        }
    }
}

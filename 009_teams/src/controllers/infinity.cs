using System;

namespace teams.controllers.infinity
{
    /// <summary>
    /// A failed call to the ValmeLor (GalmeTix) service; status is the HTTP status it answered.
    /// </summary>
    public class InfinityException : Exception
    {
        public int status;

        public InfinityException(int status, string message) : base(message)
        {
            this.status = status;
        }
    }
}

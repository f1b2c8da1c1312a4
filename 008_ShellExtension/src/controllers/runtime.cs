using System.Collections.Generic;

namespace ShellExtension.controllers
{
    /// <summary>
    /// Process-wide registry keyed by string, stored in the application resources as "runtime".
    /// Callers cast the values.
    /// </summary>
    public class runtime
    {
        public Dictionary<string, object> services = new Dictionary<string, object>();
    }
}

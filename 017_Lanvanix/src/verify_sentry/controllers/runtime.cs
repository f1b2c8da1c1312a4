using System.Collections.Generic;

namespace verify_sentry.controllers
{
    /// <summary>
    /// Process-wide registries keyed by string, kept in the application resources under "runtime".
    /// </summary>
    public class runtime
    {
        public Dictionary<string, object> services = new Dictionary<string, object>();
        public Dictionary<string, object> handlers = new Dictionary<string, object>();
    }
}

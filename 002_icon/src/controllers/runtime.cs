using System.Collections.Generic;

namespace icon.controllers
{
    /// <summary>
    /// Process-wide registries keyed by string, kept in the application resources under "runtime".
    /// </summary>
    public class runtime
    {
        public Dictionary<string, object> properties = new Dictionary<string, object>();
        public lifecycle application_lifecycle;
        public Dictionary<string, object> workers = new Dictionary<string, object>();
        public Dictionary<string, object> view_models = new Dictionary<string, object>();
        public Dictionary<string, System.Windows.Window> windows = new Dictionary<string, System.Windows.Window>();
    }
}

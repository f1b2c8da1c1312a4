using System.Collections.Generic;
using System.Windows;

namespace teams.controllers
{
    /// <summary>
    /// Process-wide registries keyed by string, stored in the application resources as "runtime".
    /// Callers cast the values.
    /// </summary>
    public class runtime
    {
        public Dictionary<string, object> services = new Dictionary<string, object>();
        public Dictionary<string, object> workers = new Dictionary<string, object>();
        public Dictionary<string, object> models = new Dictionary<string, object>();
        public Dictionary<string, string> global_properties = new Dictionary<string, string>();
        public Dictionary<string, Window> windows = new Dictionary<string, Window>();
        public Dictionary<string, teams.ui.loader.dialog_instance> dialogs = new Dictionary<string, teams.ui.loader.dialog_instance>();
    }
}

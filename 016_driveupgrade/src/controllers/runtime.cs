/*
 * Holds the named registries that the upgrade process shares through App.runtime. Each one maps a
 * string key to an object, except windows, which maps keys to WPF windows. Callers cast entries
 * back to concrete types, so the type stored under each key must not change.
 */
using System.Collections.Generic;

namespace drive_upgrade.controllers
{
    public class runtime
    {
        public Dictionary<string, object> servers = new Dictionary<string, object>();
        public Dictionary<string, object> services = new Dictionary<string, object>();
        public Dictionary<string, object> controllers = new Dictionary<string, object>();
        public Dictionary<string, object> handlers = new Dictionary<string, object>();
        public Dictionary<string, object> workers = new Dictionary<string, object>();
        public Dictionary<string, object> models = new Dictionary<string, object>();
        public Dictionary<string, System.Windows.Window> windows = new Dictionary<string, System.Windows.Window>();
        public runtime() 
        {
            
        }
    }
}

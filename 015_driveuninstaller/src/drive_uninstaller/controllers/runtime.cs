/*
 * Holds the application's shared objects in named maps grouped by role, reached through
 * App.runtime. Values are stored as object and cast back by callers, except in windows, which
 * holds Window. Setting a key adds or replaces an entry; reading a missing key throws
 * KeyNotFoundException.
 */
using System.Collections.Generic;
using System.Windows;

namespace drive_uninstaller.controllers
{
    public class runtime
    {
        public Dictionary<string, object> servers = new Dictionary<string, object>();
        public Dictionary<string, object> services = new Dictionary<string, object>();
        public Dictionary<string, object> controllers = new Dictionary<string, object>();
        public Dictionary<string, object> handlers = new Dictionary<string, object>();
        public Dictionary<string, object> workers = new Dictionary<string, object>();
        public Dictionary<string, object> models = new Dictionary<string, object>();
        public Dictionary<string, Window> windows = new Dictionary<string, Window>();
    }
}

/*
 * Holds shared name-keyed registries of services, handlers and windows.
 */
using System.Windows;
using System.Collections.Generic;

namespace support_diagnostics.controllers
{
    /** runtime **/
    public class runtime
    {
        public Dictionary<string, object> services = new Dictionary<string, object>();
        public Dictionary<string, object> handlers = new Dictionary<string, object>();
        /// <summary>
        /// request_exit closes the window under "app.session.window", so that key must be
        /// registered first.
        /// </summary>
        public Dictionary<string, Window> windows = new Dictionary<string, Window>();
    };
}

using System.Collections.Generic;

namespace dradevex.controllers
{
    /** runtime **/
    public class runtime
    {
        public Dictionary<string, object> services = new Dictionary<string, object>();
        public Dictionary<string, object> handlers = new Dictionary<string, object>();
        public Dictionary<string, System.Windows.Window> windows = new Dictionary<string, System.Windows.Window>();
    };
}

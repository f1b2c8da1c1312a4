using System.Collections.Generic;
using System.Diagnostics;

namespace teams.handlers.view_handlers
{
    /// <summary>
    /// Events of the main window itself: its help links open in the browser.
    /// </summary>
    class main
    {
        public static Dictionary<string, object> _config = new Dictionary<string, object>();

        public static void dispatch(string view_name, Dictionary<string, object> parameters)
        {
            switch (view_name)
            {
                case "open_help":
                    Process.Start((string)_config["gateway.help"]);
                    break;

                case "open_gateway_api":
                    Process.Start((string)_config["gateway.api"]);
                    break;

                default:
                    Debug.Assert(false);
                    break;
            }
        }

        public static void update_config(Dictionary<string, object> config)
        {
            foreach (string key in config.Keys)
            {
                _config[key] = config[key];
            }
        }
    }
}

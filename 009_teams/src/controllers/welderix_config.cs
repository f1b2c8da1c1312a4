using System.Collections.Generic;

namespace teams.controllers
{
    /// <summary>
    /// The sync folder and virtual drive settings control.initialize hands in
    /// (sync.folder.default, virtual.drive.letter.default).
    /// </summary>
    class welderix_config
    {
        public static Dictionary<string, object> _config = new Dictionary<string, object>();

        public static void update_config(Dictionary<string, object> config)
        {
            foreach (string key in config.Keys)
            {
                _config[key] = config[key];
            }
        }

        public static string getConfiguredSyncFolder()
        {
            return (string)_config["sync.folder.default"];
        }
    }
}

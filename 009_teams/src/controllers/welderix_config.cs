using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace teams.controllers
{
    /// <summary>
    /// Admin settings of the installation: welderix_config.json in the product folder under
    /// Program Files, written by the installer. A "syncFolder" entry there overrides the default
    /// sync folder.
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
            InstallerCommon.InstallerConfig installer = new InstallerCommon.InstallerConfig(Product.Package.BuildConfig.programfiles_install_folder);
            string path = Path.Combine(installer.systemPathProgram, installer.productId, "welderix_config.json");
            if (File.Exists(path))
            {
                Dictionary<string, object> adminSettings = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
                if (adminSettings != null && adminSettings.ContainsKey("syncFolder") && adminSettings["syncFolder"] is string && (string)adminSettings["syncFolder"] != "")
                    return (string)adminSettings["syncFolder"];
            }

            return (string)_config["sync.folder.default"];
        }
    }
}

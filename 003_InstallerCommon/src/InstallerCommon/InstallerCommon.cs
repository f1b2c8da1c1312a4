/*
 * Writes and patches the configuration files of the installed components. These are JSON settings
 * for the sync daemon, the GalmeTix service and its scripts, the passthrough process list and
 * admin settings, plus an INF text template and the install and daemon access tokens.
 * ApplicationConfig pairs the installer settings with component file paths given once to its
 * constructor, and each update method reads one of those paths, doing nothing when it is null.
 * JSON is parsed into plain dictionaries and lists, changed in place, and written back through
 * save_config, which pretty-prints it with FormatOutput. AutoUpdateData keeps build numbers in its
 * own JSON file, loading it once and rewriting it whole on each change.
 */
namespace InstallerCommon
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Web.Script.Serialization;

    /// <summary>
    /// Instance methods need the component paths and the installer settings. The static helpers
    /// work only from the paths passed to them.
    /// </summary>
    public class ApplicationConfig
    {
        /// <summary>
        /// Input to updateAppConfig: the file to rewrite and a map from literal text to its
        /// replacement text.
        /// </summary>
        public struct AppConfigValues
        {
            public Dictionary<string, string> appConfigValues;
            public string appConfigPath;
        }

        /// <summary>
        /// Holds component file paths. distConfigPath, galmeTixPath, distPassthroughPath and
        /// syncmfConfigPath are checked for null by the update methods, and syncDaemonPath is
        /// written into the GalmeTix config.
        /// </summary>
        public class ModuleConfig
        {
            public string distConfigPath;
            public string galmeTixPath;
            // component icon paths
            public string distPassthroughPath;
            public string syncPath;
            public string syncShellPath;
            public string gatewayShellPath;
            public string syncDaemonPath;
            public string syncConfigPath;
            public string iconPath;
            public string shellExtConfigPath;
            public string syncmfConfigPath;
            public string appBuild;
            public ModuleConfig(
            string distConfigPath,
            string galmeTixPath,
            string distPassthroughPath,
            string syncPath,
            string syncShellPath,
            string gatewayShellPath,
            string syncDaemonPath,
            string syncConfigPath,
            string iconPath,
            string shellExtConfigPath,
            string syncmfConfigPath,
            string appBuild
            )
            {
                this.distConfigPath = distConfigPath;
                this.galmeTixPath = galmeTixPath;
                this.distPassthroughPath = distPassthroughPath;
                this.syncPath = syncPath;
                this.syncShellPath = syncShellPath;
                this.gatewayShellPath = gatewayShellPath;
                this.syncDaemonPath = syncDaemonPath;
                this.syncConfigPath = syncConfigPath;
                this.iconPath = iconPath;
                this.shellExtConfigPath = shellExtConfigPath;
                this.syncmfConfigPath = syncmfConfigPath;
                this.appBuild = appBuild;
            }
        }

        private ModuleConfig moduleConfig;

        private InstallerConfig installerConfig;
        /// <summary>
        /// Paths are copied into a ModuleConfig as given; nothing is checked or read from disk
        /// here.
        /// </summary>
        public ApplicationConfig(
            InstallerConfig _installerConfig,
            string distConfigPath,
            string galmeTixPath,
            string distPassthroughPath,
            string syncPath,
            string syncShellPath,
            string gatewayShellPath,
            string syncDaemonPath,
            string syncConfigPath,
            string iconPath,
            string shellExtConfigPath,
            string syncmfConfigPath,
            string appBuild)
        {
            this.installerConfig = _installerConfig;
            // component paths
            this.moduleConfig = new ModuleConfig(
                distConfigPath,
                galmeTixPath,
                distPassthroughPath,
                syncPath,
                syncShellPath,
                gatewayShellPath,
                syncDaemonPath,
                syncConfigPath,
                iconPath,
                shellExtConfigPath,
                syncmfConfigPath,
                appBuild
                );
        }

        /// <summary>
        /// Writes a new session file holding only the port, a thread-pool size of 50 and the data
        /// folder, replacing any earlier content. For example, port 8080 produces a file with
        /// exactly these three keys.
        /// </summary>
        static public void createSyndDaemonUserSessionConfig(
            string path,
            int daemonPort,
            String dataFolder)
        {
            Dictionary<string, object> _dictConfig = new Dictionary<string, object>();
            _dictConfig["sync_dist.deploy.server.port"] = daemonPort;
            _dictConfig["sync_dist.server.thread.pool"] = 50;
            _dictConfig["sync_dist.deploy.dir"] = dataFolder;
            save_config(
               path,
               _dictConfig);
        }

        static public Dictionary<string, object> getSyndDaemonUserSessionConfig(
            string path)
        {
            // Null, rather than an empty dictionary, signals a missing file. A file that exists
            // but holds invalid JSON throws from the deserializer.
            if (!System.IO.File.Exists(path))
            {
                return null;
            }
            string appConfig = get_app_config_file(path);

            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(appConfig);
        }

        /// <summary>
        /// Writes a file whose only key is applicationUpdatesEnabled, so any other settings that
        /// were in that file are dropped.
        /// </summary>
        public void createWelderixConfigAdminSettingsConfig(
            string path,
            bool autoUpdate)
        {
            Dictionary<string, object> _dictConfig = new Dictionary<string, object>();
            _dictConfig["applicationUpdatesEnabled"] = autoUpdate;
            save_config(
               path,
               _dictConfig);
        }

        public Dictionary<string, object> getWelderixConfigAdminSettingsConfig(
           string path)
        {
            if (!System.IO.File.Exists(path))
            {
                return null;
            }
            string appConfig = get_app_config_file(path);

            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(appConfig);
        }

        /// <summary>
        /// Reads, patches and rewrites the existing daemon config. The two keys are set through the
        /// indexer, so they are added or overwritten while all other keys are kept. A missing file
        /// throws from get_app_config_file.
        /// </summary>
        public void updateDaemonConfigJson()
        {
            string DistConfigPath = this.moduleConfig.distConfigPath;
            if (DistConfigPath != null)
            {
                string appConfig = get_app_config_file(DistConfigPath);
                Dictionary<string, object> accountDictionary = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(appConfig);

                accountDictionary["sync_dist.deploy.data.dir"] = this.installerConfig.installSyncDaemonDataDirInConfigFile;
                accountDictionary["sync_dist.deploy.setting.file"] = this.installerConfig.installSyncDaemonConfigFile;

                save_config(DistConfigPath, accountDictionary);

                // The data folder is created only when the daemon runs as system, and a failure to
                // create it is ignored.
                if (this.installerConfig.installSyncDaemonAsSystem)
                {
                    try
                    {
                        System.IO.Directory.CreateDirectory(this.installerConfig.installSyncDaemonDataPath);
                    }
                    catch
                    {
                        //eat it to alleviate access denied issues
                    }
                }
            }
        }

        public void updateInfinityDistConfigJson()
        {
            string GalmeTixPath = this.moduleConfig.galmeTixPath;
            // Per-user access folder, e.g. <local appdata>\<productId>\GalmeTix\access; the
            // ECL and filtering files are expected inside it.
            string driverDataFolder = Path.Combine(
               this.installerConfig.systemPathUserLocalAppdata,
               this.installerConfig.productId,
               "GalmeTix",
               "access");

            string expectedUserECL = Path.Combine(driverDataFolder,
                          "userecl.json");

            string expectedFiltering = Path.Combine(driverDataFolder,
                          "filtering.json");

            // Every value below comes from the settings. The config.json next to the GalmeTix
            // binary is replaced as a whole, not merged with what was there.
            if (GalmeTixPath != null)
            {
                // generate config json
                Dictionary<string, object> _dictValmeLor = new Dictionary<string, object>();
                _dictValmeLor.Add("log.path", this.installerConfig.galmeTixLogPath);
                _dictValmeLor.Add("userecl.path", expectedUserECL);
                _dictValmeLor.Add("filtering.json.path", expectedFiltering);
                // The three passthrough files are expected in the same folder as GalmeTixPath.
                _dictValmeLor.Add("passthrough_change_detection.json.path", Path.Combine(Path.GetDirectoryName(GalmeTixPath), "passthrough_change_detection_refresh.json"));
                _dictValmeLor.Add("passthrough_refresh.json.path", Path.Combine(Path.GetDirectoryName(GalmeTixPath), "passthrough_refresh.json"));
                _dictValmeLor.Add("passthrough_sparse.json.path", Path.Combine(Path.GetDirectoryName(GalmeTixPath), "passthrough_sparse.json"));
                _dictValmeLor.Add("operations.log.minifilter.enabled", true);
                _dictValmeLor.Add("operations.log.service.enabled", true);
                _dictValmeLor.Add("operations.log.service.level", "Normal");
                _dictValmeLor.Add("operations.sync.daemon.path", this.moduleConfig.syncDaemonPath);
                _dictValmeLor.Add("operations.sync.daemon.data.path", this.installerConfig.installSyncDaemonDataPath);
                _dictValmeLor.Add("operations.start.sync.daemon", this.installerConfig.startupSyncDaemonWithValmeLor);
                _dictValmeLor.Add("galmetix.operation.sync.refresh.timeout", this.installerConfig.galmeTixOperationSyncRefreshTimeout);
                _dictValmeLor.Add("galmetix.operation.sync.download.timeout", this.installerConfig.galmeTixOperationSyncDownloadTimeout);
                _dictValmeLor.Add("sync.daemon.http.url", this.installerConfig.syncDaemonUrl);
                _dictValmeLor.Add("syncmf.port_key", this.installerConfig.syncmfPortKey);
                _dictValmeLor.Add("syncmf.name", this.installerConfig.syncmfName);
                // service.name drops the extension from the service file name, so svc.exe gives
                // svc, while service.name.file in the script sections keeps it.
                _dictValmeLor.Add("service.name", Path.GetFileNameWithoutExtension(this.installerConfig.galmeTixServceName));
                _dictValmeLor.Add("service.name.display", this.installerConfig.galmeTixServceDisplayName);
                _dictValmeLor.Add("windows.registry.key.app", this.installerConfig.registryAppGuidKey);

                // Each script section gets its own log file under galmeTixLogPath.
                string InstallerScriptLogPath = Path.Combine(this.installerConfig.galmeTixLogPath, "Install.log");
                Dictionary<string, object> _dictScriptDriveInstall = new Dictionary<string, object>();
                _dictScriptDriveInstall.Add("log.path", InstallerScriptLogPath);

                string RegistratorLogPath = Path.Combine(this.installerConfig.galmeTixLogPath, "RegisterInfinity.log");
                Dictionary<string, object> _dictScriptRegisterInfinity = new Dictionary<string, object>();
                _dictScriptRegisterInfinity.Add("log.path", RegistratorLogPath);
                _dictScriptRegisterInfinity.Add("service.name", Path.GetFileNameWithoutExtension(this.installerConfig.galmeTixServceName));
                _dictScriptRegisterInfinity.Add("service.name.display", this.installerConfig.galmeTixServceDisplayName);
                _dictScriptRegisterInfinity.Add("service.name.file", this.installerConfig.galmeTixServceName);

                string UnregisterLogPath = Path.Combine(this.installerConfig.galmeTixLogPath, "UnregisterInfinity.log");
                Dictionary<string, object> _dictScriptUnregisterInfinity = new Dictionary<string, object>();
                _dictScriptUnregisterInfinity.Add("log.path", UnregisterLogPath);
                _dictScriptUnregisterInfinity.Add("service.name", Path.GetFileNameWithoutExtension(this.installerConfig.galmeTixServceName));
                _dictScriptUnregisterInfinity.Add("service.name.display", this.installerConfig.galmeTixServceDisplayName);
                _dictScriptUnregisterInfinity.Add("service.name.file", this.installerConfig.galmeTixServceName);

                string RegisterMinifilterLogPath = Path.Combine(this.installerConfig.galmeTixLogPath, "syncmf_register.log");
                Dictionary<string, object> _dictScriptRegisterMinifilter = new Dictionary<string, object>();
                _dictScriptRegisterMinifilter.Add("log.path", RegisterMinifilterLogPath);
                _dictScriptRegisterMinifilter.Add("minifilter.name", this.installerConfig.syncmfName);
                _dictScriptRegisterMinifilter.Add("minifilter.file.name", this.installerConfig.syncmfInfFileName);

                string UnregisterMinifilterLogPath = Path.Combine(this.installerConfig.galmeTixLogPath, "syncmf_unregister.log");
                Dictionary<string, object> _dictScriptUnregisterMinifilter = new Dictionary<string, object>();
                _dictScriptUnregisterMinifilter.Add("log.path", UnregisterMinifilterLogPath);
                _dictScriptUnregisterMinifilter.Add("minifilter.name", this.installerConfig.syncmfName);
                _dictScriptUnregisterMinifilter.Add("minifilter.file.name", this.installerConfig.syncmfInfFileName);

                string InstallMinifilterLogPath = Path.Combine(this.installerConfig.galmeTixLogPath, "syncminifilter_install.log");
                Dictionary<string, object> _dictScriptInstallMinifilter = new Dictionary<string, object>();
                _dictScriptInstallMinifilter.Add("log.path", InstallMinifilterLogPath);

                string UninstallMinifilterLogPath = Path.Combine(this.installerConfig.galmeTixLogPath, "syncminifilter_uninstall.log");
                Dictionary<string, object> _dictScriptUninstallMinifilter = new Dictionary<string, object>();
                _dictScriptUninstallMinifilter.Add("log.path", UninstallMinifilterLogPath);

                // Top-level keys name each section, and Add would throw on a repeated key, so
                // every section name stays unique.
                Dictionary<string, object> _dictInfinityDistConfigParams = new Dictionary<string, object>();
                _dictInfinityDistConfigParams.Add("win.galmetix.service", _dictValmeLor);
                _dictInfinityDistConfigParams.Add("win.drive.install.script", _dictScriptDriveInstall);
                _dictInfinityDistConfigParams.Add("win.galmetix.register.script", _dictScriptRegisterInfinity);
                _dictInfinityDistConfigParams.Add("win.galmetix.unregister.script", _dictScriptUnregisterInfinity);
                _dictInfinityDistConfigParams.Add("win.syncmf.register.script", _dictScriptRegisterMinifilter);
                _dictInfinityDistConfigParams.Add("win.syncmf.unregister.script", _dictScriptUnregisterMinifilter);
                _dictInfinityDistConfigParams.Add("win.syncminfilter.install.script", _dictScriptInstallMinifilter);
                _dictInfinityDistConfigParams.Add("win.syncminfilter.uninstall.script", _dictScriptUninstallMinifilter);

                // config.json is written before the access folder is created, and a failure to
                // create that folder is ignored.
                save_config(System.IO.Path.Combine(Path.GetDirectoryName(GalmeTixPath), "config.json"), _dictInfinityDistConfigParams);

                try
                {
                    System.IO.Directory.CreateDirectory(driverDataFolder);
                }
                catch
                {
                    //eat it to alleviate access denied issues
                }
            }
        }

        /// <summary>
        /// Returns true only when it appended entries and rewrote the file. It returns false when
        /// the path is null or the sync application is already listed.
        /// </summary>
        public bool updatePassthroughJson()
        {
            string PassthroughPath = this.moduleConfig.distPassthroughPath;
            if (PassthroughPath != null)
            {
                string appConfig = get_app_config_file(PassthroughPath);
                // JavaScriptSerializer turns JSON arrays into ArrayList and JSON objects into
                // Dictionary<string, object>, which the cast and the loop below rely on.
                Dictionary<string, object> fileDictionary = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(appConfig);

                object processes;
                fileDictionary.TryGetValue("welderix_processes", out processes);
                ArrayList processList = processes as ArrayList;

                // A missing key and a non-array value both throw, so the file is never rewritten
                // in a shape this code does not expect.
                if (processList == null)
                {
                    throw new Exception("Assert passthrough.json bad format (missing welderix_process)");
                }

                bool foundName = false;
                string welderixProcessName = Path.GetFileNameWithoutExtension(this.installerConfig.syncApplicationName);
                // Every element must be a JSON object, or the loop throws InvalidCastException.
                // Names compare exactly, so Sync.exe as syncApplicationName matches an entry named
                // Sync.
                foreach (Dictionary<string, object> dict in processList)
                {
                    if (dict.ContainsKey("name") && dict["name"].ToString() == welderixProcessName)
                    {
                        // we have already patched it in on other installs
                        // leave it alone
                        foundName = true;
                        break;
                    }
                }

                // Only the sync application name decides. When it is absent, all six names are
                // appended, even if some of the others are already listed.
                if (!foundName)
                {
                    Dictionary<string, object> _dict = new Dictionary<string, object>();
                    _dict.Add("name", Path.GetFileNameWithoutExtension(this.installerConfig.syncApplicationName));
                    _dict.Add("description", String.Format("welderix sync suite ({0})", this.installerConfig.productName));
                    processList.Add(_dict);

                    _dict = new Dictionary<string, object>();
                    _dict.Add("name", Path.GetFileNameWithoutExtension(this.installerConfig.syncDaemonName));
                    _dict.Add("description", String.Format("welderix sync suite ({0})", this.installerConfig.productName));
                    processList.Add(_dict);

                    _dict = new Dictionary<string, object>();
                    _dict.Add("name", Path.GetFileNameWithoutExtension(this.installerConfig.gatewayShellName));
                    _dict.Add("description", String.Format("welderix sync suite ({0})", this.installerConfig.productName));
                    processList.Add(_dict);

                    _dict = new Dictionary<string, object>();
                    _dict.Add("name", Path.GetFileNameWithoutExtension(this.installerConfig.galmeTixServceName));
                    _dict.Add("description", String.Format("welderix sync suite ({0})", this.installerConfig.productName));
                    processList.Add(_dict);

                    _dict = new Dictionary<string, object>();
                    _dict.Add("name", Path.GetFileNameWithoutExtension(this.installerConfig.syncShellName));
                    _dict.Add("description", String.Format("welderix sync suite ({0})", this.installerConfig.productName));
                    processList.Add(_dict);

                    _dict = new Dictionary<string, object>();
                    _dict.Add("name", Path.GetFileNameWithoutExtension(this.installerConfig.shellExtName));
                    _dict.Add("description", String.Format("welderix sync suite ({0})", this.installerConfig.productName));
                    processList.Add(_dict);


                    // processList is the same object already stored in the dictionary, so this
                    // assignment only restates it before saving.
                    fileDictionary["welderix_processes"] = processList;
                    save_config(PassthroughPath, fileDictionary);
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// An existing token is kept, and a new GUID is written and true returned only when the
        /// token file is missing. An empty existing file still counts as a token, because ReadToEnd
        /// gives an empty string, not null. A missing folder throws DirectoryNotFoundException,
        /// which is not caught here.
        /// </summary>
        public bool createInstallToken()
        {
            string installToken = null;
            try
            {
                installToken = get_install_token(installerConfig.programInstallTokenPath);
            }
            catch (System.IO.FileNotFoundException)
            {
            }
            if (installToken == null)
            {
                installToken = System.Guid.NewGuid().ToString();
                // Write, not WriteLine, so the file holds the bare GUID that
                // createDaemonAccessToken compares by exact string.
                using (var stream = new FileStream(installerConfig.programInstallTokenPath, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete))
                using (StreamWriter writer = new StreamWriter(stream))
                    writer.Write(installToken);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Copies the install token into the daemon access token file. If the file already holds
        /// the same token, it returns false without writing. Otherwise it writes the token and
        /// returns true, setting appRestartRequired only when a different, older token was
        /// replaced. A missing install token file throws.
        /// </summary>
        static public bool createDaemonAccessToken(string installTokenPath, string syncDaemonAccessTokenPath, out bool appRestartRequired)
        {
            appRestartRequired = false;
            string installToken = get_install_token(installTokenPath);
            if (System.IO.File.Exists(syncDaemonAccessTokenPath))
            {
                string syncDaemonAccessToken = "";
                using (var stream = new FileStream(syncDaemonAccessTokenPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (StreamReader reader = new StreamReader(stream))
                {
                    syncDaemonAccessToken = reader.ReadToEnd();
                }

                // The comparison is exact, so a trailing newline or space in either file counts as
                // a difference.
                if (syncDaemonAccessToken == installToken)
                {
                    return false;
                }
                appRestartRequired = true;
            }
            // create missing directory
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(syncDaemonAccessTokenPath));
            }
            catch
            {
                //eat it to alleviate access denied issues
            }
            using (var stream = new FileStream(syncDaemonAccessTokenPath, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (StreamWriter writer = new StreamWriter(stream))
                writer.Write(installToken);
            return true;
        }

        /// <summary>
        /// Plain text substitution done pair by pair, each pass working on the result of the last.
        /// A value inserted by one pair can therefore be matched by a later key: with {A→B, B→C}
        /// enumerated in that order, A ends up as C. An empty key throws ArgumentException.
        /// </summary>
        static public void updateAppConfig(AppConfigValues spec)
        {
            string appConfig = get_app_config_file(spec.appConfigPath);

            foreach (var getvalPair in spec.appConfigValues)
            {
                appConfig = appConfig.Replace(getvalPair.Key, getvalPair.Value);
            }

            save_app_config_file(spec.appConfigPath, appConfig);
        }

        public void updateSyncmfInf()
        {
            // update syncmf.infs
            string InfinitySyncmfInfPath = this.moduleConfig.syncmfConfigPath;
            // Each fixed literal in the INF text is replaced everywhere it occurs by the matching
            // setting, and a literal absent from the file leaves that part unchanged. The file is
            // overwritten in place, so a later run only changes text that still matches a literal.
            if (InfinitySyncmfInfPath != null)
            {
                string appConfig = get_app_config_file(InfinitySyncmfInfPath);

                // For example, syncmfPortKey 5 turns "PortKey = 0" into "PortKey = 5".
                string portKeyString = "PortKey = " + this.installerConfig.syncmfPortKey;
                appConfig = appConfig.Replace("PortKey = 0", portKeyString);
                appConfig = appConfig.Replace("186620.0", this.installerConfig.syncmfAltitude);
                appConfig = appConfig.Replace("CatalogFile = syncmf.cat", this.installerConfig.syncmfCatDiskFileString);
                appConfig = appConfig.Replace("syncmf.sys = 1,,", this.installerConfig.syncmfSourceDiskFileString);

                appConfig = appConfig.Replace("ServiceName = \"syncmf0\"", this.installerConfig.syncmfServiceNameString);
                appConfig = appConfig.Replace("DriverName = \"syncmf\"", this.installerConfig.syncmfDriverNameString);
                appConfig = appConfig.Replace("DiskId1 = \"syncmf Device Installation Disk\"", this.installerConfig.syncmfDiskIdString);
                appConfig = appConfig.Replace("DefaultInstance = \"syncmf\"", this.installerConfig.syncmfDefaultInstanceString);
                appConfig = appConfig.Replace("Instance1.Name = \"syncmf\"", this.installerConfig.syncmfInstanceString);

                write_config(InfinitySyncmfInfPath, appConfig);
            }
        }

        /// <summary>
        /// FileMode.Open throws FileNotFoundException for a missing file, which createInstallToken
        /// catches. The whole content is returned, including any trailing newline.
        /// </summary>
        static public string get_install_token(string installTokenPath)
        {
            string installToken = null;
            using (var stream = new FileStream(installTokenPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (StreamReader reader = new StreamReader(stream))
            {
                installToken = reader.ReadToEnd();
            }
            return installToken;
        }

        /// <summary>
        /// Returns the whole file as text; a missing file or folder throws.
        /// </summary>
        static public string get_app_config_file(string app_config_path)
        {
            string app_config_data = null;
            using (var stream = new FileStream(app_config_path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (StreamReader reader = new StreamReader(stream))
            {
                app_config_data = reader.ReadToEnd();
            }
            return app_config_data;
        }

        /// <summary>
        /// Creates the parent folder, then truncates and writes. WriteLine adds a line break after
        /// the content.
        /// </summary>
        static public void save_app_config_file(string app_config_path, string app_config_data)
        {
            // create missing directory
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(app_config_path));
            // write
            using (var stream = new FileStream(app_config_path, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (StreamWriter writer = new StreamWriter(stream))
                writer.WriteLine(app_config_data);
        }

        /// <summary>
        /// Serializes the dictionary and pretty-prints it before writing, so every JSON file saved
        /// through here is tab-indented.
        /// </summary>
        static private void save_config(
            string config_path,
            Dictionary<string, object> config_dict)
        {

            string app_config_data = FormatOutput(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(config_dict));

            save_app_config_file(config_path, app_config_data);
        }

        private void write_config(string config_path, string config_data)
        {
            // create missing directory
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(config_path));

            using (var stream = new FileStream(config_path, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (StreamWriter writer = new StreamWriter(stream))
                writer.WriteLine(config_data);
        }

        /// <summary>
        /// Re-indents compact JSON one character at a time, tracking whether it is inside a string
        /// so that commas, brackets and colons there are copied untouched. For example,
        /// {"a":1,"b":[2]} becomes {, then tab "a": tab 1, then tab "b": tab [, then two tabs 2,
        /// then tab ], then }, each on its own CRLF-separated line.
        /// </summary>
        private static string FormatOutput(string jsonString)
        {
            StringBuilder sb = new StringBuilder();
            bool escaping = false;
            bool inQuotes = false;
            int indentation = 0;


            foreach (char ch in jsonString)
            {
                // A backslash makes the next character literal, so an escaped quote does not
                // toggle inQuotes.
                if (escaping)
                {
                    escaping = false;
                    sb.Append(ch);
                }
                else
                {
                    if (ch == '\\')
                    {
                        escaping = true;
                        sb.Append(ch);
                    }
                    else if (ch == '\"')
                    {
                        inQuotes = !inQuotes;
                        sb.Append(ch);
                    }
                    else if (!inQuotes)
                    {
                        if (ch == ',')
                        {
                            sb.Append(ch);
                            sb.Append("\r\n");
                            sb.Append('\t', indentation);
                        }
                        else if (ch == '[' || ch == '{')
                        {
                            sb.Append(ch);
                            sb.Append("\r\n");
                            sb.Append('\t', ++indentation);
                        }
                        else if (ch == ']' || ch == '}')
                        {
                            // Closing brackets go on a new line one level out, so an empty {}
                            // still gets a blank indented line between its braces.
                            sb.Append("\r\n");
                            sb.Append('\t', --indentation);
                            sb.Append(ch);
                        }
                        else if (ch == ':')
                        {
                            // A tab, not a space, follows each key's colon.
                            sb.Append(ch);
                            sb.Append('\t');
                        }
                        else
                            sb.Append(ch);
                    }
                    else
                        sb.Append(ch);
                }
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Keeps build numbers by loading the file once and rewriting it whole on each change.
    /// read_autoupdate_data does not catch parse errors and can store null, so every getter and
    /// setter checks for null.
    /// </summary>
    public class AutoUpdateData
    {
        private string configDataPath;

        private AutoUpdateProgramData autoUpdateProgramData;
        public AutoUpdateData(string path)
        {
            this.configDataPath = path;
            this.autoUpdateProgramData = this.read_autoupdate_data();
        }
        // autoupdate.json
        public void set_build_nbr(string version)
        {
            if (this.autoUpdateProgramData == null)
                this.autoUpdateProgramData = new AutoUpdateProgramData();
            this.autoUpdateProgramData.buildNbr = version;

            save_autoupdate_data();
        }

        public int get_build_nbr()
        {
            if (autoUpdateProgramData != null && autoUpdateProgramData.buildNbr != null)
            {
                // Convert.ToInt32 throws when a build number is out of int range or not numeric.
                return Convert.ToInt32(autoUpdateProgramData.buildNbr);
            }
            return 0;
        }

        /// <summary>
        /// Both setters save the whole object, so setting one number also rewrites the current
        /// value of the other.
        /// </summary>
        public void set_pending_install_build_nbr(string version)
        {
            if (this.autoUpdateProgramData == null)
                this.autoUpdateProgramData = new AutoUpdateProgramData();
            this.autoUpdateProgramData.pendingInstallBuildNbr = version;

            save_autoupdate_data();
        }


        public int get_pending_install_build_nbr()
        {
            if (autoUpdateProgramData != null && autoUpdateProgramData.pendingInstallBuildNbr != null)
            {
                // As in get_build_nbr, non-numeric or out-of-range text throws and a null field
                // gives 0.
                return Convert.ToInt32(autoUpdateProgramData.pendingInstallBuildNbr);
            }
            return 0;
        }

        public void save_autoupdate_data()
        {
            // create missing directory
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(this.configDataPath));
            }
            catch (Exception)
            {
                //eat it to alleviate access denied issues/nonexistent issues
            }
            string appConfig = Utils.FormatOutput(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(this.autoUpdateProgramData));

            // FileMode.Create truncates the old file before writing.
            using (var stream = new FileStream(this.configDataPath, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (StreamWriter writer = new StreamWriter(stream))
                writer.WriteLine(appConfig);

        }

        public AutoUpdateProgramData read_autoupdate_data()
        {
            AutoUpdateProgramData _dataFile = new AutoUpdateProgramData();
            string appConfig = "";
            try
            {
                using (var stream = new FileStream(this.configDataPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (StreamReader reader = new StreamReader(stream))
                {
                    appConfig = reader.ReadToEnd();
                }
            }
            catch (DirectoryNotFoundException)
            {
                //
                // The directory may not exist yet so not to worry.
                //
                return _dataFile;
            }
            catch (FileNotFoundException)
            {
                //
                // The file may not exist yet so not to worry.
                //
                return _dataFile;
            }
            // Unlike the missing-file case, invalid JSON throws from here, and a JSON null is
            // returned as null.
            _dataFile = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<AutoUpdateProgramData>(appConfig);
            return _dataFile;
        }

    }
    public class AutoUpdateProgramData
    {
        public string buildNbr;
        public string pendingInstallBuildNbr;
    }
}

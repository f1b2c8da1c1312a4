/*
 * Writes the JSON and text configuration files that installed modules read. The values come from
 * an InstallerConfig and from module paths fixed at construction. Instance methods that target a
 * module path skip their work when that path is null; the static helpers take paths directly and
 * need no instance. JSON goes through save_config, which serializes a dictionary, pretty-prints it
 * with FormatOutput, creates the parent folder and overwrites the whole file. The token methods
 * depend on each other: the install token file that createInstallToken writes must exist before
 * createDaemonAccessToken copies its content to the daemon's access token path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Serilog;
using System.IO;
using System.Web.Script.Serialization;

namespace InstallerCommon
{
    public class ApplicationConfig
    {
        /// <summary>
        /// Paths given to the constructor; updateDaemonConfigJson, updateInfinityDistConfigJson,
        /// updatePassthroughJson and updateSyncmfInf each do nothing when the path they use here is
        /// null.
        /// </summary>
        ModuleConfig moduleConfig;
        /// <summary>
        /// Source of the install settings written into the files alongside the module paths; this
        /// class only reads it.
        /// </summary>
        InstallerConfig installerConfig;

        /// <summary>
        /// Plain holder of the constructor's path arguments, copied one to one into same-named
        /// fields.
        /// </summary>
        public class ModuleConfig
        {
            public string distConfigPath;
            public string galmeTixPath;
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

            public ModuleConfig(string distConfigPath, string galmeTixPath, string distPassthroughPath, string syncPath, string syncShellPath, string gatewayShellPath, string syncDaemonPath, string syncConfigPath, string iconPath, string shellExtConfigPath, string syncmfConfigPath, string appBuild)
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

        /// <summary>
        /// Input to updateAppConfig: a text file path plus literal search-to-replacement pairs
        /// applied to that file's content.
        /// </summary>
        public struct AppConfigValues
        {
            public string appConfigPath;
            public Dictionary<string, string> appConfigValues;
        }


        public ApplicationConfig(InstallerConfig _installerConfig, string distConfigPath, string galmeTixPath, string distPassthroughPath, string syncPath, string syncShellPath, string gatewayShellPath, string syncDaemonPath, string syncConfigPath, string iconPath, string shellExtConfigPath, string syncmfConfigPath, string appBuild)
        {
            this.installerConfig = _installerConfig;
            moduleConfig = new ModuleConfig(distConfigPath, galmeTixPath, distPassthroughPath, syncPath, syncShellPath, gatewayShellPath, syncDaemonPath, syncConfigPath, iconPath, shellExtConfigPath, syncmfConfigPath, appBuild);
        }

        /// <summary>
        /// Builds a new three-key JSON file and overwrites any existing one, so keys it doesn't set
        /// are dropped; the thread pool size is fixed at 50. Example: a daemonPort of 8080 is
        /// written as the JSON number 8080 under the deploy server port key, not as a string.
        /// </summary>
        public static void createSyndDaemonUserSessionConfig(string path, int daemonPort, string dataFolder)
        {
            Dictionary<String, Object> config = new Dictionary<string, object>();
            config["sync_dist.deploy.server.port"] = daemonPort;
            config["sync_dist.server.thread.pool"] = 50;
            config["sync_dist.deploy.dir"] = dataFolder;

            save_config(path, config);
        }

        /// <summary>
        /// Returns null when the file is missing, otherwise the top-level JSON object as a
        /// dictionary. MaxJsonLength is raised to int.MaxValue so large files pass the serializer's
        /// default size limit.
        /// </summary>
        public static Dictionary<String, Object> getSyndDaemonUserSessionConfig(string path)
        {
            if (!File.Exists(path))
                return null;

            string fileAccess = get_app_config_file(path);

            JavaScriptSerializer ser = new JavaScriptSerializer();
            ser.MaxJsonLength = int.MaxValue;
            return ser.Deserialize<Dictionary<String, Object>>(fileAccess);
        }

        /// <summary>
        /// Writes a one-key JSON file holding the update flag as a JSON boolean, replacing the
        /// whole file; no instance state is used.
        /// </summary>
        public void createWelderixConfigAdminSettingsConfig(string path, bool autoUpdate)
        {
            Dictionary<String, Object> config = new Dictionary<string, object>();
            config["applicationUpdatesEnabled"] = autoUpdate;

            save_config(path, config);
        }

        /// <summary>
        /// Same read as getSyndDaemonUserSessionConfig: null for a missing file, else the
        /// deserialized top-level object.
        /// </summary>
        public Dictionary<String, Object> getWelderixConfigAdminSettingsConfig(string path)
        {
            if (!File.Exists(path))
                return null;

            string fileAccess = get_app_config_file(path);

            JavaScriptSerializer ser = new JavaScriptSerializer();
            ser.MaxJsonLength = int.MaxValue;
            return ser.Deserialize<Dictionary<String, Object>>(fileAccess);
        }

        /// <summary>
        /// Read-modify-write on distConfigPath: the existing JSON is loaded, two keys are set or
        /// overwritten, and all other keys are written back, reformatted by FormatOutput. The file
        /// must already exist, since get_app_config_file opens it with FileMode.Open and throws
        /// otherwise.
        /// </summary>
        public void updateDaemonConfigJson()
        {
            if (moduleConfig.distConfigPath != null)
            {
                string my_config_data = get_app_config_file(moduleConfig.distConfigPath);
                JavaScriptSerializer ser = new JavaScriptSerializer();
                ser.MaxJsonLength = int.MaxValue;
                Dictionary<String, Object> configDict = ser.Deserialize<Dictionary<String, Object>>(my_config_data);
                // This key gets installSyncDaemonDataDirInConfigFile, while the folder created
                // below is installSyncDaemonDataPath; the two are separate InstallerConfig values
                // and are not compared here.
                configDict["sync_dist.deploy.data.dir"] = installerConfig.installSyncDaemonDataDirInConfigFile;
                configDict["sync_dist.deploy.setting.file"] = installerConfig.installSyncDaemonConfigFile;
                // Save the file
                save_config(moduleConfig.distConfigPath, configDict);

                // Create sync-daemon data directory
                if (installerConfig.installSyncDaemonAsSystem)
                {
                    // Runs only for a daemon installed as system, and only after the config is
                    // saved; any failure creating the folder is swallowed, so the method still
                    // returns normally.
                    try
                    {
                        Directory.CreateDirectory(installerConfig.installSyncDaemonDataPath);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// The config is written next to galmeTixPath as config.json, not to galmeTixPath
        /// itself. Each script section gets its own log file under galmeTixLogPath.
        /// </summary>
        public void updateInfinityDistConfigJson()
        {
            string path = moduleConfig.galmeTixPath;
            // Per-product folder under local app data. For example, productId P1 gives <local
            // appdata>\P1\GalmeTix\access. It holds the two JSON paths set below and is created at
            // the end of this method, though those files are not written here.
            string my_dirs = Path.Combine(installerConfig.systemPathUserLocalAppdata, installerConfig.productId, "GalmeTix", "access");

            if (path != null)
            {
                // Dictionary.Add throws ArgumentException on a repeated key, so every key added to
                // a section must be distinct.
                Dictionary<String, Object> valmeLorConfigDict = new Dictionary<string, object>();
                {
                    valmeLorConfigDict.Add("log.path", installerConfig.galmeTixLogPath);
                    valmeLorConfigDict.Add("userecl.path", Path.Combine(my_dirs, "userecl.json"));
                    valmeLorConfigDict.Add("filtering.json.path", Path.Combine(my_dirs, "filtering.json"));
                    // These three files sit beside the module file: a galmeTixPath of
                    // C:\App\svc.exe yields C:\App\passthrough_refresh.json and so on.
                    valmeLorConfigDict.Add("passthrough_change_detection.json.path", Path.Combine(Path.GetDirectoryName(path), "passthrough_change_detection_refresh.json"));
                    valmeLorConfigDict.Add("passthrough_refresh.json.path", Path.Combine(Path.GetDirectoryName(path), "passthrough_refresh.json"));
                    valmeLorConfigDict.Add("passthrough_sparse.json.path", Path.Combine(Path.GetDirectoryName(path), "passthrough_sparse.json"));
                    valmeLorConfigDict.Add("operations.log.minifilter.enabled", true);
                    valmeLorConfigDict.Add("operations.log.service.enabled", true);
                    valmeLorConfigDict.Add("operations.log.service.level", "Normal");
                    valmeLorConfigDict.Add("operations.sync.daemon.path", moduleConfig.syncDaemonPath);
                    valmeLorConfigDict.Add("operations.sync.daemon.data.path", installerConfig.installSyncDaemonDataPath);
                    valmeLorConfigDict.Add("operations.start.sync.daemon", installerConfig.startupSyncDaemonWithValmeLor);
                    valmeLorConfigDict.Add("galmetix.operation.sync.refresh.timeout", installerConfig.galmeTixOperationSyncRefreshTimeout);
                    valmeLorConfigDict.Add("galmetix.operation.sync.download.timeout", installerConfig.galmeTixOperationSyncDownloadTimeout);
                    valmeLorConfigDict.Add("sync.daemon.http.url", installerConfig.syncDaemonUrl);
                    valmeLorConfigDict.Add("syncmf.port_key", installerConfig.syncmfPortKey);
                    valmeLorConfigDict.Add("syncmf.name", installerConfig.syncmfName);
                    // Only the base name is stored here, so a service file name svc.exe becomes
                    // svc; the register and unregister sections also keep the full file name under
                    // service.name.file.
                    valmeLorConfigDict.Add("service.name", Path.GetFileNameWithoutExtension(installerConfig.galmeTixServceName));
                    valmeLorConfigDict.Add("service.name.display", installerConfig.galmeTixServceDisplayName);
                    valmeLorConfigDict.Add("windows.registry.key.app", installerConfig.registryAppGuidKey);
                }

                // logPath is reused for every section, so each dictionary must take its value
                // before the next reassignment.
                string logPath = Path.Combine(installerConfig.galmeTixLogPath, "Install.log");
                Dictionary<String, Object> driveExeConfigDict = new Dictionary<string, object>();
                {
                    driveExeConfigDict.Add("log.path", logPath);
                }

                logPath = Path.Combine(installerConfig.galmeTixLogPath, "RegisterInfinity.log");
                Dictionary<String, Object> driveRegisterExeConfigDict = new Dictionary<string, object>();
                {
                    driveRegisterExeConfigDict.Add("log.path", logPath);
                    driveRegisterExeConfigDict.Add("service.name", Path.GetFileNameWithoutExtension(installerConfig.galmeTixServceName));
                    driveRegisterExeConfigDict.Add("service.name.display", installerConfig.galmeTixServceDisplayName);
                    driveRegisterExeConfigDict.Add("service.name.file", installerConfig.galmeTixServceName);
                }

                logPath = Path.Combine(installerConfig.galmeTixLogPath, "UnregisterInfinity.log");
                Dictionary<String, Object> driveUnregisterExeConfigDict = new Dictionary<string, object>();
                {
                    driveUnregisterExeConfigDict.Add("log.path", logPath);
                    driveUnregisterExeConfigDict.Add("service.name", Path.GetFileNameWithoutExtension(installerConfig.galmeTixServceName));
                    driveUnregisterExeConfigDict.Add("service.name.display", installerConfig.galmeTixServceDisplayName);
                    driveUnregisterExeConfigDict.Add("service.name.file", installerConfig.galmeTixServceName);
                }

                logPath = Path.Combine(installerConfig.galmeTixLogPath, "syncmf_register.log");
                Dictionary<String, Object> syncmfRegisterExeConfigDict = new Dictionary<string, object>();
                {
                    syncmfRegisterExeConfigDict.Add("log.path", logPath);
                    syncmfRegisterExeConfigDict.Add("minifilter.name", installerConfig.syncmfName);
                    syncmfRegisterExeConfigDict.Add("minifilter.file.name", installerConfig.syncmfInfFileName);
                }

                logPath = Path.Combine(installerConfig.galmeTixLogPath, "syncmf_unregister.log");
                Dictionary<String, Object> syncmfUnregisterExeConfigDict = new Dictionary<string, object>();
                {
                    syncmfUnregisterExeConfigDict.Add("log.path", logPath);
                    syncmfUnregisterExeConfigDict.Add("minifilter.name", installerConfig.syncmfName);
                    syncmfUnregisterExeConfigDict.Add("minifilter.file.name", installerConfig.syncmfInfFileName);
                }

                logPath = Path.Combine(installerConfig.galmeTixLogPath, "syncminifilter_install.log");
                Dictionary<String, Object> syncminfilterInstallExeConfigDict = new Dictionary<string, object>();
                {
                    syncminfilterInstallExeConfigDict.Add("log.path", logPath);
                }

                logPath = Path.Combine(installerConfig.galmeTixLogPath, "syncminifilter_uninstall.log");
                Dictionary<String, Object> syncminfilterUninstallExeConfigDict = new Dictionary<string, object>();
                {
                    syncminfilterUninstallExeConfigDict.Add("log.path", logPath);
                }

                // Each top-level key maps to one section dictionary, which the serializer writes
                // as a nested JSON object.
                Dictionary<String, Object> configDict = new Dictionary<string, object>();
                {
                    configDict.Add("win.galmetix.service", valmeLorConfigDict);
                    configDict.Add("win.drive.install.script", driveExeConfigDict);
                    configDict.Add("win.galmetix.register.script", driveRegisterExeConfigDict);
                    configDict.Add("win.galmetix.unregister.script", driveUnregisterExeConfigDict);
                    configDict.Add("win.syncmf.register.script", syncmfRegisterExeConfigDict);
                    configDict.Add("win.syncmf.unregister.script", syncmfUnregisterExeConfigDict);
                    configDict.Add("win.syncminfilter.install.script", syncminfilterInstallExeConfigDict);
                    configDict.Add("win.syncminfilter.uninstall.script", syncminfilterUninstallExeConfigDict);
                }

                // Save the file
                save_config(Path.Combine(Path.GetDirectoryName(path), "config.json"), configDict);

                // Create service data directory
                try
                {
                    // Created only after config.json is saved; failures are ignored and the method
                    // still returns normally.
                    Directory.CreateDirectory(my_dirs);
                }
                catch { }
            }
        }

        /// <summary>
        /// Adds the suite's six processes to welderix_processes once. Returns true only when the
        /// file was changed.
        /// </summary>
        public bool updatePassthroughJson()
        {
            string path = moduleConfig.distPassthroughPath;
            if (path != null)
            {
                string my_config_data = get_app_config_file(path);

                JavaScriptSerializer ser = new JavaScriptSerializer();
                ser.MaxJsonLength = int.MaxValue;
                Dictionary<String, Object> configDict = ser.Deserialize<Dictionary<String, Object>>(my_config_data);
                // A missing process list key makes the dictionary indexer throw
                // KeyNotFoundException; the null check below catches a value that is present but
                // is not a JSON array.
                ArrayList pt_procs = configDict["welderix_processes"] as ArrayList;

                if (pt_procs == null)
                {
                    throw new Exception("Assert passthrough.json bad format (missing welderix_process)");
                }

                // Check if config is already there
                bool isConfigured = false;
                String expect_pt_name = Path.GetFileNameWithoutExtension(installerConfig.syncApplicationName);
                // Each entry is cast to a dictionary, so an entry that isn't a JSON object throws
                // InvalidCastException. Only the sync application's base name is looked for,
                // compared case-sensitively: a syncApplicationName of Sync.exe matches an entry
                // named Sync. Once it is found, the other five names are neither checked nor
                // added.
                foreach (Dictionary<String, Object> proc_dict in pt_procs)
                {
                    if (proc_dict.ContainsKey("name"))
                    {
                        if (proc_dict["name"].ToString() == expect_pt_name)
                        {
                            isConfigured = true;
                            break;
                        }
                    }
                }

                // Appends all six entries in a fixed order, without checking whether any of the
                // other five names already exist in the list.
                if (isConfigured == false)
                {
                    Dictionary<String, Object> proc_dict;

                    proc_dict = new Dictionary<string, object>();
                    proc_dict.Add("name", Path.GetFileNameWithoutExtension(installerConfig.syncApplicationName));
                    // With productName Pro, the description is the fixed suite text followed by
                    // (Pro); all six entries share this text.
                    proc_dict.Add("description", string.Format("welderix sync suite ({0})", installerConfig.productName));
                    pt_procs.Add(proc_dict);

                    proc_dict = new Dictionary<string, object>();
                    proc_dict.Add("name", Path.GetFileNameWithoutExtension(installerConfig.syncDaemonName));
                    proc_dict.Add("description", string.Format("welderix sync suite ({0})", installerConfig.productName));
                    pt_procs.Add(proc_dict);

                    proc_dict = new Dictionary<string, object>();
                    proc_dict.Add("name", Path.GetFileNameWithoutExtension(installerConfig.gatewayShellName));
                    proc_dict.Add("description", string.Format("welderix sync suite ({0})", installerConfig.productName));
                    pt_procs.Add(proc_dict);

                    proc_dict = new Dictionary<string, object>();
                    proc_dict.Add("name", Path.GetFileNameWithoutExtension(installerConfig.galmeTixServceName));
                    proc_dict.Add("description", string.Format("welderix sync suite ({0})", installerConfig.productName));
                    pt_procs.Add(proc_dict);

                    proc_dict = new Dictionary<string, object>();
                    proc_dict.Add("name", Path.GetFileNameWithoutExtension(installerConfig.syncShellName));
                    proc_dict.Add("description", string.Format("welderix sync suite ({0})", installerConfig.productName));
                    pt_procs.Add(proc_dict);

                    proc_dict = new Dictionary<string, object>();
                    proc_dict.Add("name", Path.GetFileNameWithoutExtension(installerConfig.shellExtName));
                    proc_dict.Add("description", string.Format("welderix sync suite ({0})", installerConfig.productName));
                    pt_procs.Add(proc_dict);

                    configDict["welderix_processes"] = pt_procs;

                    // Save the file
                    save_config(path, configDict);

                    return true;
                }
            }

            // Reached when distPassthroughPath is null or the list already had the sync
            // application, so false also means no file was written.
            return false;
        }

        /// <summary>
        /// Keeps an existing token so a reinstall reuses it, and writes a new one only when the
        /// token file is missing; returns true exactly when a new token was written. Only
        /// FileNotFoundException is caught, so a missing parent folder raises
        /// DirectoryNotFoundException, and FileMode.Create below does not create folders either.
        /// </summary>
        public bool createInstallToken()
        {
            string installToken = null;
            // Check if the token file already exist - presumably the uninstaller failed to remove this file
            try
            {
                installToken = get_install_token(installerConfig.programInstallTokenPath);
            }
            catch (FileNotFoundException) { }
            
            // Only a missing file leaves this null; an existing empty file reads as an empty
            // string and is kept as the token.
            if (installToken == null)
            {
                // Guid.ToString() gives the default hyphenated form of 32 hex digits in five
                // groups, 36 characters in all, written with no trailing newline.
                installToken = System.Guid.NewGuid().ToString();
                using (FileStream fs = new FileStream(installerConfig.programInstallTokenPath, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete))
                using (StreamWriter sw = new StreamWriter(fs))
                {
                    sw.Write(installToken);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Copies the install token into the daemon's access token file when the two differ.
        /// Returns false when the file already holds exactly the same text, and true otherwise.
        /// appRestartRequired becomes true only when an older, different token is replaced, so a
        /// first-time write returns true with the flag false. The install token file must exist,
        /// since get_install_token throws when it doesn't.
        /// </summary>
        public static bool createDaemonAccessToken(string installTokenPath, string syncDaemonAccessTokenPath, out bool appRestartRequired)
        {
            appRestartRequired = false;
            string installToken = get_install_token(installTokenPath);

            // Check if our existing access token is the same
            if (File.Exists(syncDaemonAccessTokenPath))
            {
                string syncDaemonAccessToken = "";
                using (FileStream fs = new FileStream(syncDaemonAccessTokenPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (StreamReader sr = new StreamReader(fs))
                {
                    syncDaemonAccessToken = sr.ReadToEnd();
                }

                // Exact string comparison, so any extra whitespace or line break in either file
                // counts as a difference; both token writers in this class use Write, which adds
                // none.
                if (syncDaemonAccessToken == installToken)
                    return false;

                appRestartRequired = true;
            }

            // Create the directory if it's not there
            try
            {
                // CreateDirectory does nothing when the folder exists; any other failure is
                // swallowed here and then surfaces from the FileStream below.
                Directory.CreateDirectory(Path.GetDirectoryName(syncDaemonAccessTokenPath));
            }
            catch { } // Ignore if the directory already exists

            // Write the token
            using (FileStream fs = new FileStream(syncDaemonAccessTokenPath, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (StreamWriter sw = new StreamWriter(fs))
            {
                sw.Write(installToken);
            }

            return true;
        }

        /// <summary>
        /// Applies the pairs as literal ordinal text replacements in the dictionary's enumeration
        /// order, each on the output of the previous one. A replacement value that contains a later
        /// key is therefore replaced again. A key that isn't found leaves the text unchanged
        /// without error; the file must exist.
        /// </summary>
        public static void updateAppConfig(AppConfigValues spec)
        {
            string config_data = get_app_config_file(spec.appConfigPath);
            foreach (var kvp in spec.appConfigValues)
            {
                config_data = config_data.Replace(kvp.Key, kvp.Value);
            }
            save_app_config_file(spec.appConfigPath, config_data);
        }

        /// <summary>
        /// Fills a driver INF template in place by exact text replacement. Each literal must match
        /// the template character for character, including spaces and quotes; a literal that isn't
        /// found is silently left as it was. Most replacements swap a whole line for a prebuilt
        /// line from installerConfig; only the port key line is built here.
        /// </summary>
        public void updateSyncmfInf()
        {
            string path = moduleConfig.syncmfConfigPath;
            if (path != null)
            {
                string config_data = get_app_config_file(path);

                // For example, a syncmfPortKey of 7 gives the line PortKey = 7 in place of the
                // template's PortKey = 0.
                string portKey = "PortKey = " + installerConfig.syncmfPortKey;
                config_data = config_data.Replace("PortKey = 0", portKey);
                // The placeholder number is replaced by installerConfig.syncmfAltitude everywhere
                // it appears in the text, not on one line only.
                config_data = config_data.Replace("186620.0", installerConfig.syncmfAltitude);
                config_data = config_data.Replace("CatalogFile = syncmf.cat", installerConfig.syncmfCatDiskFileString);
                config_data = config_data.Replace("syncmf.sys = 1,,", installerConfig.syncmfSourceDiskFileString);
                config_data = config_data.Replace("ServiceName = \"syncmf0\"", installerConfig.syncmfServiceNameString);
                config_data = config_data.Replace("DriverName = \"syncmf\"", installerConfig.syncmfDriverNameString);
                config_data = config_data.Replace("DiskId1 = \"syncmf Device Installation Disk\"", installerConfig.syncmfDiskIdString);
                config_data = config_data.Replace("DefaultInstance = \"syncmf\"", installerConfig.syncmfDefaultInstanceString);
                config_data = config_data.Replace("Instance1.Name = \"syncmf\"", installerConfig.syncmfInstanceString);
                write_config(path, config_data);
            }
        }

        /// <summary>
        /// Returns the file's entire content unchanged. A missing file or folder throws
        /// FileNotFoundException or DirectoryNotFoundException; createInstallToken catches the
        /// first.
        /// </summary>
        public static string get_install_token(string installTokenPath)
        {
            string installToken = null;
            using (FileStream fs = new FileStream(installTokenPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (StreamReader sr = new StreamReader(fs))
            {
                installToken = sr.ReadToEnd();
            }

            return installToken;
        }

        /// <summary>
        /// Reads the whole file as text. FileShare.Read lets other readers in, but the open fails
        /// while another process has the file open for writing, and a missing file throws.
        /// </summary>
        public static string get_app_config_file(String app_config_path)
        {
            string config_data = null;
            using (FileStream fs = new FileStream(app_config_path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (StreamReader sr = new StreamReader(fs))
            {
                config_data = sr.ReadToEnd();
            }

            return config_data;
        }

        /// <summary>
        /// Creates the parent folder, then truncates and rewrites the file; WriteLine appends a
        /// line break after the data.
        /// </summary>
        public static void save_app_config_file(String app_config_path, String app_config_data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(app_config_path));

            using (FileStream fs = new FileStream(app_config_path, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (StreamWriter sw = new StreamWriter(fs))
            {
                sw.WriteLine(app_config_data);
            }
        }

        /// <summary>
        /// The whole file is replaced, so only keys in config_dict survive. Serialization and
        /// formatting happen before any disk access, so a serialization error leaves the existing
        /// file untouched.
        /// </summary>
        private static void save_config(String config_path, Dictionary<String, Object> config_dict)
        {
            JavaScriptSerializer json = new JavaScriptSerializer();
            json.MaxJsonLength = int.MaxValue;
            string serialized = json.Serialize(config_dict);
            string serializedOut = FormatOutput(serialized);

            Directory.CreateDirectory(Path.GetDirectoryName(config_path));

            using (FileStream fs = new FileStream(config_path, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (StreamWriter sw = new StreamWriter(fs))
            {
                sw.WriteLine(serializedOut);
            }
        }

        /// <summary>
        /// Same write as save_app_config_file, used by updateSyncmfInf for its INF text.
        /// </summary>
        private void write_config(string config_path, string config_data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(config_path));

            using (FileStream fs = new FileStream(config_path, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (StreamWriter sw = new StreamWriter(fs))
            {
                sw.WriteLine(config_data);
            }
        }

        /// <summary>
        /// Pretty-prints compact JSON in one character scan. Outside string literals, a comma or
        /// opening bracket is followed by a new line, and an opening bracket also raises the tab
        /// indent. A closing bracket drops the indent on a new line before itself, and a colon
        /// gains a trailing tab. Example: {"a":1,"b":[2]} becomes the lines {; tab "a": tab 1,; tab
        /// "b": tab [; two tabs 2; tab ]; }. Brackets must balance, since an extra closing one
        /// makes the indent negative and Append throws ArgumentOutOfRangeException.
        /// </summary>
        internal static String FormatOutput(String jsonString)
        {
            var stringBuilder = new StringBuilder();

            bool escaping = false;
            bool inQuotes = false;
            int indentation = 0;

            foreach (char character in jsonString)
            {
                // The character after a backslash is copied as is, so an escaped quote inside a
                // string does not toggle inQuotes.
                if (escaping)
                {
                    escaping = false;
                    stringBuilder.Append(character);
                }
                else
                {
                    if (character == '\\')
                    {
                        escaping = true;
                        stringBuilder.Append(character);
                    }
                    else if (character == '\"')
                    {
                        // Unescaped quotes toggle inQuotes, so commas, brackets and colons inside
                        // string values are copied unchanged.
                        inQuotes = !inQuotes;
                        stringBuilder.Append(character);
                    }
                    else if (!inQuotes)
                    {
                        if (character == ',')
                        {
                            stringBuilder.Append(character);
                            // Line breaks are CRLF, and indentation is one tab per nesting level.
                            stringBuilder.Append("\r\n");
                            stringBuilder.Append('\t', indentation);
                        }
                        else if (character == '[' || character == '{')
                        {
                            stringBuilder.Append(character);
                            stringBuilder.Append("\r\n");
                            stringBuilder.Append('\t', ++indentation);
                        }
                        else if (character == ']' || character == '}')
                        {
                            stringBuilder.Append("\r\n");
                            stringBuilder.Append('\t', --indentation);
                            stringBuilder.Append(character);
                        }
                        else if (character == ':')
                        {
                            stringBuilder.Append(character);
                            stringBuilder.Append('\t');
                        }
                        else
                        {
                            stringBuilder.Append(character);
                        }
                    }
                    else
                    {
                        stringBuilder.Append(character);
                    }
                }
            }

            return stringBuilder.ToString();
        }
    }
}

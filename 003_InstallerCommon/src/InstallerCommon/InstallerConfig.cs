/*
 * Builds one object that holds every name, path, registry key and filter-driver string the
 * installer needs. The constructor derives all of them from the compiled settings in
 * Product.Package.BuildConfig, the machine's special folders and an optional program folder name.
 * Most values join productId, productName or productGuid with fixed suffixes, so changing one
 * identifier moves every path, executable name and key built from it. The constructor then probes
 * two candidate program folders for an existing install through Utils.GetInstalledBuild and passes
 * the finished object to InstallVersion. RepairStatus is a separate plain record of installation
 * state flags with fixed defaults.
 */
using System;
using System.IO;
using Utils = InstallerCommon.Utils;
using Product.Package;


namespace InstallerCommon
{
    /// <summary>
    /// All fields are public and writable, so a caller can override any value after construction.
    /// Nothing here recomputes the values that were derived from it.
    /// </summary>
    public class InstallerConfig
    {
        /// <summary>
        /// Root registry path for the per-product keys. The SHELLEXT, SYNCCLIENT, UPDATE,
        /// SYNCDAEMON, INSTALLER and VERSIONING suffixes below are appended after productGuid to
        /// form paths of the shape &lt;root&gt;\&lt;productGuid&gt;\&lt;suffix&gt;.
        /// </summary>
        public const string WINDOWS_REGISTRY_APPLICATION_KEY = "SOFTWARE\\ObbeVo\\GalmeTix";
        /// <summary>
        /// The same path without the leading SOFTWARE segment; it is used only to build
        /// registryAppGuidSubKey.
        /// </summary>
        public const string WINDOWS_REGISTRY_APPLICATION_SUBKEY = "ObbeVo\\GalmeTix";
        /// <summary>
        /// Stored as-is in registrySyncFolderKey, without the root or the GUID in front.
        /// </summary>
        public const string WINDOWS_REGISTRY_SHELLEXTENSION_SYNCFOLDERS_KEY = "SHELLEXTSYNCFOLDERS";
        public const string WINDOWS_REGISTRY_APPLICATION_SHELLEXTENSION_KEY = "SHELLEXT.APP";
        public const string WINDOWS_REGISTRY_APPLICATION_SYNC_CLIENT_KEY = "SYNCCLIENT.APP";
        public const string WINDOWS_REGISTRY_APPLICATION_AUTOUPDATE_KEY = "UPDATE.APP";
        public const string WINDOWS_REGISTRY_APPLICATION_SYNC_DAEMON_KEY = "SYNCDAEMON.APP";
        public const string WINDOWS_REGISTRY_APPLICATION_INSTALL_KEY = "INSTALLER.APP";
        public const string WINDOWS_REGISTRY_APPLICATION_VERSIONING_KEY = "VERSIONING.CONTROL";
        public const string WINDOWS_REGISTRY_APPLICATION_VERSIONING_SENTINEL_FILE_KEY = "SENTINELFILE";
        private const string GALMETIX_INSTALL_FOLDER = "GalmeTix";
        /// <summary>
        /// Fixed account id given to cloudStorageProvider_AccountId; unlike the other provider
        /// values, it does not follow the product identifiers.
        /// </summary>
        private const string CLOUD_STORAGE_PROVIDER_ACCOUNT_ID = "mainfolder";
        public String cloudStorageProvider_StorageProviderId;
        public String cloudStorageProvider_AccountId;
        public String cloudStorageProvider_CLSID;

        public String productName;
        public String productId;
        public String productGuid;
        public String productGatewayGuid;
        public String systemPathUserLocalAppdata;
        public String systemPathUserProfile;

        public String systemPathProgram;
        public String systemPathDesktop;
        public String systemPathStartmenu;
        public String systemPathStartup;
        public String systemPathCommonAppdata;

        public String systemPathSystem;

        public String installFolderNameGalmeTix;

        public String commonProgramData;
        public String programInstallTokenPath;
        /// <summary>
        /// Folder under systemPathProgram that holds the binaries. It defaults to productId, but a
        /// caller can supply a different name.
        /// </summary>
        public String programFilesX86FolderName;

        public bool installValmeLorAsSystem;
        public bool installSyncDaemonAsSystem;
        public bool startupSyncDaemonWithValmeLor;

        public String userInstallPath;
        public String installSyncDaemonDataPath;
        public String installSyncDaemonConfigFile;
        /// <summary>
        /// The data directory as it is written into the daemon's config file. It is an absolute
        /// path in system mode and a '~/' home-relative form otherwise, so it can differ from
        /// installSyncDaemonDataPath.
        /// </summary>
        public String installSyncDaemonDataDirInConfigFile;
        /// <summary>
        /// Stays null when the first install probe fails, because the constructor assigns it only
        /// on success.
        /// </summary>
        public String installedMajorBuildPath;
        public String galmeTixLogPath;

        public int installedMajorBuild;
        public int installedGalmeTixBuild;
        /// <summary>
        /// Filled by a second probe that always looks under systemPathProgram\productId, whatever
        /// programFilesX86FolderName is. The path stays null when that probe fails.
        /// </summary>
        public String productIdInstalledMajorBuildPath;
        public int productIdInstalledMajorBuild;

        public String syncApplicationName;
        public String galmeTixServceName;
        public String galmeTixServceDisplayName;
        public String syncDaemonName;
        public String shellExtName;
        public String syncShellName;
        public String gatewayShellName;
        public String shellExtShortcutName;
        public String shortcutName;
        public String syncDaemonShortcutName;
        public String autoUpgraderName;
        public String authenticationMonitorName;
        public String supportDiagnosticName;
        public String syncmfPortKey;
        public String syncmfAltitude;
        public String syncmfName;
        public String syncmfInfFileName;
        public String syncmfCatFileName;
        public String syncmfSysFileName;
        public String syncmfSourceDiskFileString;
        public String syncmfCatDiskFileString;
        public String syncmfServiceNameString;
        public String syncmfDriverNameString;
        public String syncmfDiskIdString;
        public String syncmfDefaultInstanceString;
        public String syncmfInstanceString;
        public int shellExtPort;

        public String shellExtServerUrl;
        public String syncAppUrl;
        public String syncDaemonUrl;
        public String galmeTixUrl;
        public String autoUpdateAppUrl;

        public String registryAppKey;
        public String registryAppGuidKey;
        public String registryAppGuidSubKey;
        public String registrySyncFolderKey;
        public String registrySyncClientApplicationKey;
        public String registryShellExtensionApplicationKey;
        public String registrySyncDaemonApplicationKey;
        public String registryAutoUpdateApplicationKey;
        public String registryInstallerApplicationKey;
        public String registryVersioningControlKey;

        public String pathSyncMountLocalFolder;
        public String pathSyncMountRemoteFolder;
        public String galmeTixDefaultSyncFolder;

        // default settings...
        public String galmeTixOperationSyncRefreshTimeout;
        public String galmeTixOperationSyncDownloadTimeout;

        public int upgradeLimit;

        public InstallVersion installVersion;

        /// <summary>
        /// Order matters: programFilesX86FolderName must be settled before programInstallTokenPath
        /// and the install probes use it, and the system-mode flags must be read before the daemon
        /// paths branch on them.
        /// </summary>
        public InstallerConfig(String programFilesFolderName = null)
        {
            productName = Product.Package.BuildConfig.welderix_dist_build_product_name;
            productId = Product.Package.BuildConfig.welderix_dist_build_product_id;
            productGuid = Product.Package.BuildConfig.welderix_dist_build_product_guid;
            productGatewayGuid = Product.Package.BuildConfig.welderix_dist_build_product_gateway_guid;

            // The configured port is read as a 32-bit integer, so the full TCP port range up to
            // 65535 is accepted here.
            shellExtPort = System.Convert.ToInt32(Product.Package.BuildConfig.app_partner_shellext_server_tcp_host_port);
            shellExtServerUrl = Product.Package.BuildConfig.app_partner_shell_extension_server_http_url;
            syncAppUrl = Product.Package.BuildConfig.app_partner_sync_app_http_url;
            syncDaemonUrl = Product.Package.BuildConfig.app_partner_daemon_sync_http_url;

            galmeTixUrl = Product.Package.BuildConfig.galmetix_server_url;

            syncmfPortKey = Product.Package.BuildConfig.welderix_dist_build_syncmf_port_key;
            syncmfAltitude = Product.Package.BuildConfig.welderix_dist_build_syncmf_port_altitude;


            // Flags
            installValmeLorAsSystem = Product.Package.BuildConfig.install_galmetix_as_system;
            installSyncDaemonAsSystem = Product.Package.BuildConfig.install_sync_daemon_as_system;
            startupSyncDaemonWithValmeLor = Product.Package.BuildConfig.startup_sync_daemon_from_galmetix;

            galmeTixOperationSyncRefreshTimeout = Product.Package.BuildConfig.galmetix_operation_sync_refresh_timeout;
            galmeTixOperationSyncDownloadTimeout = Product.Package.BuildConfig.galmetix_operation_sync_download_timeout;

            // Update path to binaries if a program files folder name has been supplied...
            if (programFilesFolderName != null)
            {
                programFilesX86FolderName = programFilesFolderName;
            }
            else
            {
                programFilesX86FolderName = productId;
            }

            // Directories
            commonProgramData = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), productId);
            systemPathUserProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            systemPathUserLocalAppdata = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            // On 64-bit Windows this is the 32-bit program files folder, and every binary and
            // token path below is built on it.
            systemPathProgram = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86); // SpecialFolder.ProgramFilesX86

            // Desktop, start menu and startup are the all-users locations, so shortcuts placed
            // there apply to every account.
            systemPathDesktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory); // SpecialFolder.CommonDesktopDirectory
            systemPathStartmenu = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu);
            systemPathStartup = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);
            systemPathCommonAppdata = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            // SystemX86 plus config\systemprofile\AppData\Local is the local app-data folder of
            // the LocalSystem profile. The log path and the system-mode daemon paths sit under it.
            systemPathSystem = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "config\\systemprofile\\AppData\\Local"); // SpecialFolder.SystemX86

            installFolderNameGalmeTix = GALMETIX_INSTALL_FOLDER;

            // Example: with the default folder name this is <ProgramFilesX86>\P\install.token.
            // RepairProduct passes it to createDaemonAccessToken.
            programInstallTokenPath = System.IO.Path.Combine(systemPathProgram, programFilesX86FolderName, "install.token");

            userInstallPath = System.IO.Path.Combine(systemPathUserLocalAppdata, productId);
            
            galmeTixLogPath = System.IO.Path.Combine(systemPathSystem, productId, GALMETIX_INSTALL_FOLDER, "log");

            // Example for productId "P" outside system mode: the data path is
            // <LocalAppData>\P\Sync Dist, the config entry is "~/AppData/Local/P/Sync Dist" and
            // the config file is "~/AppData/Local/P/setting.json". In system mode all three are
            // absolute paths under systemPathSystem\P.
            if (installSyncDaemonAsSystem)
            {
                installSyncDaemonDataPath = System.IO.Path.Combine(systemPathSystem, productId, "Sync Dist");
                installSyncDaemonDataDirInConfigFile = System.IO.Path.Combine(systemPathSystem, productId, "Sync Dist");
                installSyncDaemonConfigFile = System.IO.Path.Combine(systemPathSystem, productId, "setting.json");
            }
            else
            {
                installSyncDaemonDataPath = System.IO.Path.Combine(userInstallPath, "Sync Dist");
                installSyncDaemonDataDirInConfigFile = String.Format("~/AppData/Local/{0}/Sync Dist", productId);
                installSyncDaemonConfigFile = String.Format("~/AppData/Local/{0}/setting.json", productId);
            }

            // Preferences
            pathSyncMountLocalFolder = productName;
            pathSyncMountRemoteFolder = "/";
            galmeTixDefaultSyncFolder = String.Format("{0}\\*", System.IO.Path.Combine(systemPathUserProfile, productName));

            // Registry
            registryAppKey = WINDOWS_REGISTRY_APPLICATION_KEY;
            // Example: productGuid G gives <root>\G. Each component key below adds one more
            // segment, such as <root>\G\SYNCCLIENT.APP.
            registryAppGuidKey = String.Format("{0}\\{1}", WINDOWS_REGISTRY_APPLICATION_KEY, productGuid);
            registryAppGuidSubKey = String.Format("{0}\\{1}", WINDOWS_REGISTRY_APPLICATION_SUBKEY, productGuid);
            registrySyncFolderKey = WINDOWS_REGISTRY_SHELLEXTENSION_SYNCFOLDERS_KEY;
            registrySyncClientApplicationKey = String.Format("{0}\\{1}\\{2}", WINDOWS_REGISTRY_APPLICATION_KEY, productGuid, WINDOWS_REGISTRY_APPLICATION_SYNC_CLIENT_KEY);
            registryShellExtensionApplicationKey = String.Format("{0}\\{1}\\{2}", WINDOWS_REGISTRY_APPLICATION_KEY, productGuid, WINDOWS_REGISTRY_APPLICATION_SHELLEXTENSION_KEY);
            registryAutoUpdateApplicationKey = String.Format("{0}\\{1}\\{2}", WINDOWS_REGISTRY_APPLICATION_KEY, productGuid, WINDOWS_REGISTRY_APPLICATION_AUTOUPDATE_KEY);
            registrySyncDaemonApplicationKey = String.Format("{0}\\{1}\\{2}", WINDOWS_REGISTRY_APPLICATION_KEY, productGuid, WINDOWS_REGISTRY_APPLICATION_SYNC_DAEMON_KEY);
            registryInstallerApplicationKey = String.Format("{0}\\{1}\\{2}", WINDOWS_REGISTRY_APPLICATION_KEY, productGuid, WINDOWS_REGISTRY_APPLICATION_INSTALL_KEY);
            registryVersioningControlKey = String.Format("{0}\\{1}\\{2}", WINDOWS_REGISTRY_APPLICATION_KEY, productGuid, WINDOWS_REGISTRY_APPLICATION_VERSIONING_KEY);

            // Upgrade
            upgradeLimit = 1;


            // Provider id and CLSID reuse productName and productGuid, so they change together
            // with the product identifiers.
            cloudStorageProvider_StorageProviderId = productName;
            cloudStorageProvider_CLSID = productGuid;
            cloudStorageProvider_AccountId = CLOUD_STORAGE_PROVIDER_ACCOUNT_ID;


            // Filter driver files...
            syncmfName = String.Format("{0}_mf", productId);

            syncmfInfFileName = String.Format("{0}.inf", syncmfName);
            syncmfCatFileName = String.Format("{0}.cat", syncmfName);
            syncmfSysFileName = String.Format("{0}.sys", syncmfName);

            syncmfSourceDiskFileString = String.Format("{0}.sys = 1,,", syncmfName);
            syncmfCatDiskFileString = String.Format("CatalogFile = {0}.cat", syncmfName);
            syncmfServiceNameString = String.Format("ServiceName = \"{0}\"", syncmfName);
            syncmfDriverNameString = String.Format("DriverName = \"{0}\"", syncmfName);
            syncmfDiskIdString = String.Format("DiskId1 = \"{0} Device Installation Disk\"", syncmfName);
            syncmfDefaultInstanceString = String.Format("DefaultInstance = \"{0}\"", productId);
            syncmfInstanceString = String.Format("Instance1.Name = \"{0}\"", productId);


            // Let's setup the applications and services ...
            syncApplicationName = String.Format("{0}.exe", productId);
            galmeTixServceName = String.Format("{0}_service.exe", productId);
            galmeTixServceDisplayName = String.Format("{0} Service", productName);
            syncDaemonName = String.Format("{0}_daemon.exe", productId);
            syncShellName = String.Format("{0}_shell.exe", productId);
            gatewayShellName = String.Format("{0}_gateway_shell.exe", productId);
            shellExtName = String.Format("{0}_shell_extension.exe", productId);
            autoUpgraderName = String.Format("{0}_upgrade.exe", productId);
            authenticationMonitorName = String.Format("{0}_auth.exe", productId);
            supportDiagnosticName = String.Format("{0}_diagnostic.exe", productId);

            // shortcutName is just productId. RepairProduct prefixes it with "Shortcut to " and
            // builds its .lnk file names from productName and the other shortcut names.
            shortcutName = String.Format("{0}", productId);
            syncDaemonShortcutName = String.Format("{0} Daemon", productId);
            shellExtShortcutName = String.Format("{0} Shell Extension", productId);

            // Probes <ProgramFilesX86>\<programFilesX86FolderName> for an existing install. On
            // success installedMajorBuild names a subfolder, so build 7 gives
            // <ProgramFilesX86>\P\7.
            if (Utils.GetInstalledBuild(System.IO.Path.Combine(systemPathProgram, programFilesX86FolderName), installFolderNameGalmeTix, null, out installedMajorBuild, out installedGalmeTixBuild))
            {
                installedMajorBuildPath = System.IO.Path.Combine(systemPathProgram, programFilesX86FolderName, installedMajorBuild.ToString());
            }

            // Reset before the second probe so the path stays null when nothing is found under the
            // productId folder.
            productIdInstalledMajorBuildPath = null;
            productIdInstalledMajorBuild = 0;

            int productIdGalmeTixBuild;

            // Repeats the probe under the productId folder, which gives a different result from
            // the first probe only when a caller supplied another program folder name.
            if (Utils.GetInstalledBuild(System.IO.Path.Combine(systemPathProgram, productId), installFolderNameGalmeTix, null, out productIdInstalledMajorBuild, out productIdGalmeTixBuild))
            {
                productIdInstalledMajorBuildPath = System.IO.Path.Combine(systemPathProgram, productId, productIdInstalledMajorBuild.ToString());
            }

            // Created last, after every field has been assigned, because it receives this whole
            // object.
            installVersion = new InstallVersion(this);
        }
    }

    public class RepairStatus
    {
        public int installed_version;
        public int installed_galmetix_version;
        public int upgrade_galmetix_version;

        public bool galmetix_service_running;
        public bool install_galmetix;
        public bool gateway_running;
        public bool sync_daemon_running;
        public bool sync_daemon_operational;

        public bool sync_app_exists;
        public bool sync_app_running;

        public bool shell_extension_app_exists;
        public bool shell_extension_app_running;

        public bool autoupdate_app_exists;
        public bool autoupdate_app_running;

        public bool welderix_auth_app_exists;
        public bool welderix_auth_app_running;

        public bool sync_mount_exists;
        public bool syncmf_requires_unregistering;

        /// <summary>
        /// Everything starts false or zero except syncmf_requires_unregistering, which starts true
        /// and stays true until a caller clears it.
        /// </summary>
        public RepairStatus()
        {
            installed_version = 0;
            installed_galmetix_version = 0;
            upgrade_galmetix_version = 0;
            galmetix_service_running = false;
            install_galmetix = false;
            gateway_running = false;
            sync_daemon_running = false;
            sync_daemon_operational = false;
            sync_app_exists = false;
            sync_app_running = false;
            shell_extension_app_exists = false;
            shell_extension_app_running = false;
            autoupdate_app_exists = false;
            autoupdate_app_running = false;
            welderix_auth_app_exists = false;
            welderix_auth_app_running = false;
            sync_mount_exists = false;
            syncmf_requires_unregistering = true;
        }
    }
}

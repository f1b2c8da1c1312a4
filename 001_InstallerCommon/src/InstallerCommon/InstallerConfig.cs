/*
 * Builds the installer's settings from build-time constants in Product.Package.BuildConfig and
 * from Windows special folders, all in one constructor. Product identity values (name, id, guid)
 * come first, and every later field is derived from them: install and data paths, executable and
 * shortcut names, filter-driver INF strings and registry key paths. The constructor then looks in
 * the program files folder for an already installed build and records its number and path. It ends
 * by creating InstallVersion with this instance, so that object is built only after every other
 * field is set.
 */
using System;
using System.Linq;
using System.IO;

namespace InstallerCommon
{
    /// <summary>
    /// All settings are public fields computed once in the constructor. Changing a source field
    /// afterwards, such as productId, does not update the paths and names already derived from it.
    /// </summary>
    public class InstallerConfig
    {
        // registry key management for the application
        public const string WINDOWS_REGISTRY_APPLICATION_KEY = @"SOFTWARE\ObbeVo\GalmeTix";
        /// <summary>
        /// The same key path as WINDOWS_REGISTRY_APPLICATION_KEY without the leading SOFTWARE
        /// segment. It is used to build registryAppGuidSubKey.
        /// </summary>
        public const string WINDOWS_REGISTRY_APPLICATION_SUBKEY = @"ObbeVo\GalmeTix";
        public const string WINDOWS_REGISTRY_SHELLEXTENSION_SYNCFOLDERS_KEY = "SHELLEXTSYNCFOLDERS";
        
        /// <summary>
        /// These component names are appended after the product guid to form the per-component
        /// registry paths built near the end of the constructor.
        /// </summary>
        public const string WINDOWS_REGISTRY_APPLICATION_SHELLEXTENSION_KEY = "SHELLEXT.APP";
        public const string WINDOWS_REGISTRY_APPLICATION_SYNC_CLIENT_KEY = "SYNCCLIENT.APP";
        public const string WINDOWS_REGISTRY_APPLICATION_AUTOUPDATE_KEY = "UPDATE.APP";
        public const string WINDOWS_REGISTRY_APPLICATION_SYNC_DAEMON_KEY = "SYNCDAEMON.APP";
        public const string WINDOWS_REGISTRY_APPLICATION_INSTALL_KEY = "INSTALLER.APP";
        public const string WINDOWS_REGISTRY_APPLICATION_VERSIONING_KEY = "VERSIONING.CONTROL";
        public const string WINDOWS_REGISTRY_APPLICATION_VERSIONING_SENTINEL_FILE_KEY = "SENTINELFILE";

        /// <summary>
        /// The three cloud storage provider fields are filled late in the constructor from
        /// productName, productGuid and the fixed account id constant.
        /// </summary>
        public string cloudStorageProvider_StorageProviderId;
        public string cloudStorageProvider_AccountId;
        public string cloudStorageProvider_CLSID;

        public string productName;
        public string productId;
        public string productGuid;              // guid
        public string productGatewayGuid;       // gateway guid

        public string systemPathUserLocalAppdata;      // %localappdata
        public string systemPathUserProfile;           // %userprofile%

        public string systemPathProgram;        // systems drive program files folder
        public string systemPathDesktop;
        public string systemPathStartmenu;
        public string systemPathStartup;

        public string systemPathCommonAppdata;
        public string systemPathSystem;
        public string installFolderNameGalmeTix;       // GalmeTix

        public string commonProgramData;

        /// <summary>
        /// Points at install.token inside the program files folder chosen by the constructor
        /// argument, or inside productId when no argument is given.
        /// </summary>
        public string programInstallTokenPath;

        // root folder name in program files
        public string programFilesX86FolderName;

        // flag if required to install the valmelor as a system wide process
        public bool installValmeLorAsSystem;

        // flag if required to install the sync daemon as a system wide process
        public bool installSyncDaemonAsSystem = false;

        // flag if required to start the sync daemon as part of the ValmeLor startup
        public bool startupSyncDaemonWithValmeLor;

        // program data
        public string userInstallPath;                    // %appdata%\Local\productName
        /// <summary>
        /// Despite the trailing comments, these two paths and installSyncDaemonDataDirInConfigFile
        /// fall under the system profile's local app data when installSyncDaemonAsSystem is true,
        /// and under the current user's local app data otherwise.
        /// </summary>
        public string installSyncDaemonDataPath;        // %appdata%\Local\productName\Sync Dist
        public string installSyncDaemonConfigFile;      // %appdata%\Local\productName\setting.json

        // where the sync daemon reads the sync folders from for each user profile
        public string installSyncDaemonDataDirInConfigFile; 

        /// <summary>
        /// Stays null unless Utils.GetInstalledBuild finds a build under the program files folder
        /// named by programFilesX86FolderName.
        /// </summary>
        public string installedMajorBuildPath;
        public string galmeTixLogPath;

        /// <summary>
        /// Both build numbers are filled through out parameters of Utils.GetInstalledBuild.
        /// installedMajorBuild also names the build subfolder in installedMajorBuildPath.
        /// </summary>
        public int installedMajorBuild;
        public int installedGalmeTixBuild;

        /// <summary>
        /// Same lookup as installedMajorBuildPath, but always under the folder named productId. It
        /// differs from that lookup only when a custom program files folder name was passed.
        /// </summary>
        public string productIdInstalledMajorBuildPath;
        public int productIdInstalledMajorBuild;

        // filenames used during install 
        public string syncApplicationName;                        
        public string galmeTixServceName;
        public string galmeTixServceDisplayName;              
        public string syncDaemonName;                           
        public string shellExtName;                      
        public string syncShellName;                     
        public string gatewayShellName;                  
        public string shellExtShortcutName;                      
        public string shortcutName;                              
        public string syncDaemonShortcutName;                   
        public string autoUpgraderName;                       
        public string authenticationMonitorName;
        public string supportDiagnosticName;

        // filter related attributes         
        public string syncmfPortKey;
        public string syncmfAltitude;
        public string syncmfName;                               // WeldeRix_mf
        public string syncmfInfFileName;                              // Welderix_mf.inf
        public string syncmfCatFileName;                              // Welderix_mf.cat
        public string syncmfSysFileName;                              // Welderix_mf.sys
        public string syncmfSourceDiskFileString;               // Welderix_mf.sys = 1,,
        public string syncmfCatDiskFileString;                  // CatalogFile = Welderix_mf.cat
        public string syncmfServiceNameString;
        public string syncmfDriverNameString;
        public string syncmfDiskIdString;
        public string syncmfDefaultInstanceString;
        public string syncmfInstanceString;

        /// <summary>
        /// Parsed from build config text. See the constructor for what happens when that text is
        /// not numeric.
        /// </summary>
        public int shellExtPort;
        public string shellExtServerUrl;
        public string syncAppUrl;
        public string syncDaemonUrl;
        public string galmeTixUrl;
        public string autoUpdateAppUrl;

        // registry root keys for product 
        public string registryAppKey;
        public string registryAppGuidKey;
        public string registryAppGuidSubKey;
        public string registrySyncFolderKey;

        public string registrySyncClientApplicationKey;
        public string registryShellExtensionApplicationKey;
        public string registrySyncDaemonApplicationKey;
        public string registryAutoUpdateApplicationKey;
        public string registryInstallerApplicationKey;
        public string registryVersioningControlKey;

        // galmetix local mount and remote folder initial connection 
        public string pathSyncMountLocalFolder;
        public string pathSyncMountRemoteFolder;        // always / , cant change 

        public string galmeTixDefaultSyncFolder;   // default sync folder under the user profile

        // time out (in seconds) for sync refresh requests
        public string galmeTixOperationSyncRefreshTimeout;
        // time out (in seconds) for file download requests
        public string galmeTixOperationSyncDownloadTimeout;

        /// <summary>
        /// Fixed at 1 in the constructor.
        /// </summary>
        public int upgradeLimit;

        /// <summary>
        /// Created last in the constructor and given this instance, so it can read any of the
        /// fields set before it.
        /// </summary>
        public InstallVersion installVersion;
        private const string GALMETIX_INSTALL_FOLDER = "GalmeTix";

        // Sync folder for each Windows user profiles
        private const string CLOUD_STORAGE_PROVIDER_ACCOUNT_ID = "mainfolder";

        /// <summary>
        /// Passing null, which is also the default, makes the program files folder name equal
        /// productId. Any other value, including an empty string, is used as given. The constructor
        /// also reads the file system through Utils.GetInstalledBuild, so its results depend on
        /// what is already installed.
        /// </summary>
        public InstallerConfig(string programFilesFolderName = null)
        {
            productName = Product.Package.BuildConfig.welderix_dist_build_product_name;
            productId = Product.Package.BuildConfig.welderix_dist_build_product_id;
            productGuid = Product.Package.BuildConfig.welderix_dist_build_product_guid;
            productGatewayGuid = Product.Package.BuildConfig.welderix_dist_build_product_gateway_guid;

            // Convert.ToInt32 throws on text that is not numeric, and that exception leaves the
            // constructor. The result is stored in the int field.
            shellExtPort = Convert.ToInt32(Product.Package.BuildConfig.app_partner_shellext_server_tcp_host_port);
            shellExtServerUrl = Product.Package.BuildConfig.app_partner_shell_extension_server_http_url;
            syncAppUrl = Product.Package.BuildConfig.app_partner_sync_app_http_url;
            syncDaemonUrl = Product.Package.BuildConfig.app_partner_daemon_sync_http_url;
            galmeTixUrl = Product.Package.BuildConfig.galmetix_server_url;

            syncmfPortKey = Product.Package.BuildConfig.welderix_dist_build_syncmf_port_key;
            syncmfAltitude = Product.Package.BuildConfig.welderix_dist_build_syncmf_port_altitude;

            // start the valmelor as a system user service running under NT account 
            installValmeLorAsSystem = Product.Package.BuildConfig.install_galmetix_as_system;
            // These build config values replace the field initializer of
            // installSyncDaemonAsSystem. The flag read here decides which branch later sets the
            // sync daemon paths.
            installSyncDaemonAsSystem = Product.Package.BuildConfig.install_sync_daemon_as_system;
            startupSyncDaemonWithValmeLor = Product.Package.BuildConfig.startup_sync_daemon_from_galmetix;

            galmeTixOperationSyncRefreshTimeout = Product.Package.BuildConfig.galmetix_operation_sync_refresh_timeout;
            galmeTixOperationSyncDownloadTimeout = Product.Package.BuildConfig.galmetix_operation_sync_download_timeout;

            // the default program files folder is synonymous with the productId
            // however we need the flexibliity to specify something else
            if (programFilesFolderName != null)
            {
                // Only the program files lookups use this name. commonProgramData, userInstallPath
                // and the second build lookup use productId directly.
                programFilesX86FolderName = programFilesFolderName;
            }
            else
            {
                programFilesX86FolderName = productId;
            }

            // common data path is the %programdata% folder
            commonProgramData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), productId);

            // shortcut and environment settings
            systemPathUserProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            systemPathUserLocalAppdata = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // ProgramFilesX86 is used on purpose here, so systemPathProgram is the 32-bit program
            // files folder, and every program files path below is built from it.
            systemPathProgram = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            systemPathDesktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
            systemPathStartmenu = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu);
            systemPathStartup = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);

            systemPathCommonAppdata = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // Appends config\systemprofile\AppData\Local to the 32-bit system folder. This gives
            // the local app data folder of the LocalSystem account profile, which is where
            // system-run components keep their data.
            systemPathSystem = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), @"config\systemprofile\AppData\Local");

            // install folder for GalmeTix
            installFolderNameGalmeTix = GALMETIX_INSTALL_FOLDER;

            // Sits under programFilesX86FolderName, while welderix_config.json elsewhere is placed
            // under productId. The two match only when no custom folder name is given.
            programInstallTokenPath = Path.Combine(systemPathProgram, programFilesX86FolderName, "install.token");
            // application file install folders 
            userInstallPath = Path.Combine(systemPathUserLocalAppdata, productId);
            
            // The log path is always under the system profile. It does not depend on
            // installSyncDaemonAsSystem.
            galmeTixLogPath = Path.Combine(systemPathSystem, productId, GALMETIX_INSTALL_FOLDER, "log");

            // When true, the data path and the path written into the daemon config are the same
            // absolute folder. Otherwise the config gets a home-relative form with forward
            // slashes, for example productId "abc" gives "~/AppData/Local/abc/Sync Dist". That
            // form is expanded for each user profile rather than fixed to the installing user.
            if (installSyncDaemonAsSystem)
            {
                installSyncDaemonDataPath = Path.Combine(systemPathSystem, productId, "Sync Dist");
                installSyncDaemonDataDirInConfigFile = Path.Combine(systemPathSystem, productId, "Sync Dist");
                installSyncDaemonConfigFile = Path.Combine(systemPathSystem, productId, "setting.json");
            }
            else
            {
                installSyncDaemonDataPath = Path.Combine(userInstallPath, "Sync Dist");
                installSyncDaemonDataDirInConfigFile = String.Format("~/AppData/Local/{0}/Sync Dist", productId);
                installSyncDaemonConfigFile = String.Format("~/AppData/Local/{0}/setting.json", productId); ;
            }

            // initial connection to remote server configuration
            pathSyncMountLocalFolder = productName;
            pathSyncMountRemoteFolder = "/";
            galmeTixDefaultSyncFolder = String.Format(@"{0}\*", Path.Combine(systemPathUserProfile, productName));
            // registry keys 
            registryAppKey = WINDOWS_REGISTRY_APPLICATION_KEY;
            // Each key is the application key followed by the product guid, for example
            // SOFTWARE\...\GalmeTix\{guid}. The sub key variant drops the leading SOFTWARE
            // segment.
            registryAppGuidKey = String.Format(@"{0}\{1}", WINDOWS_REGISTRY_APPLICATION_KEY, productGuid);
            registryAppGuidSubKey = String.Format(@"{0}\{1}", WINDOWS_REGISTRY_APPLICATION_SUBKEY, productGuid);
            // The sync folder key is the bare constant, not prefixed with the application key or
            // the guid.
            registrySyncFolderKey = String.Format(@"{0}", WINDOWS_REGISTRY_SHELLEXTENSION_SYNCFOLDERS_KEY);

            // Each component key adds one more segment after the guid. For example, the sync
            // client key is the application key, then the guid, then SYNCCLIENT.APP.
            registrySyncClientApplicationKey = String.Format(@"{0}\{1}\{2}", WINDOWS_REGISTRY_APPLICATION_KEY, productGuid, WINDOWS_REGISTRY_APPLICATION_SYNC_CLIENT_KEY);
            registryShellExtensionApplicationKey = String.Format(@"{0}\{1}\{2}", WINDOWS_REGISTRY_APPLICATION_KEY, productGuid, WINDOWS_REGISTRY_APPLICATION_SHELLEXTENSION_KEY);
            registryAutoUpdateApplicationKey = String.Format(@"{0}\{1}\{2}", WINDOWS_REGISTRY_APPLICATION_KEY, productGuid, WINDOWS_REGISTRY_APPLICATION_AUTOUPDATE_KEY);
            registrySyncDaemonApplicationKey = String.Format(@"{0}\{1}\{2}", WINDOWS_REGISTRY_APPLICATION_KEY, productGuid, WINDOWS_REGISTRY_APPLICATION_SYNC_DAEMON_KEY);
            registryInstallerApplicationKey = String.Format(@"{0}\{1}\{2}", WINDOWS_REGISTRY_APPLICATION_KEY, productGuid, WINDOWS_REGISTRY_APPLICATION_INSTALL_KEY);
            registryVersioningControlKey = String.Format(@"{0}\{1}\{2}", WINDOWS_REGISTRY_APPLICATION_KEY, productGuid, WINDOWS_REGISTRY_APPLICATION_VERSIONING_KEY);
            
            // max folders to check for uninstall old versions 
            upgradeLimit = 1;              // remove the last vers only 

            // syncmf filter registration related
            cloudStorageProvider_StorageProviderId = productName;
            cloudStorageProvider_CLSID = productGuid;
            cloudStorageProvider_AccountId = CLOUD_STORAGE_PROVIDER_ACCOUNT_ID;

            // Every file name and INF line from here to the instance strings derives from
            // syncmfName. For example, productId "abc" gives "abc_mf", "abc_mf.inf" and
            // "ServiceName = \"abc_mf\"".
            syncmfName = String.Format("{0}_mf", productId);                                               // Welderix_mf 
            syncmfInfFileName = String.Format(@"{0}.inf", syncmfName);                                     // Welderix_mf.inf
            syncmfCatFileName = String.Format(@"{0}.cat", syncmfName);                                     // Welderix_mf.cat
            syncmfSysFileName = String.Format(@"{0}.sys", syncmfName);                                     // Welderix_mf.sys
            syncmfSourceDiskFileString = String.Format(@"{0}.sys = 1,,", syncmfName);                      // Welderix_mf.sys = 1,,
            syncmfCatDiskFileString = String.Format("CatalogFile = {0}.cat", syncmfName);                  // Welderix_mf.cat
            syncmfServiceNameString = String.Format("ServiceName = \"{0}\"", syncmfName);                  // welderix_mf
            syncmfDriverNameString = String.Format("DriverName = \"{0}\"", syncmfName);                    // welderix_mf
            syncmfDiskIdString = String.Format("DiskId1 = \"{0} Device Installation Disk\"", syncmfName);  // welderix_mf
            // Unlike the lines above, the two instance strings use the bare productId and not
            // syncmfName.
            syncmfDefaultInstanceString = String.Format("DefaultInstance = \"{0}\"", productId);           // welderix
            syncmfInstanceString = String.Format("Instance1.Name = \"{0}\"", productId);                   // welderix 

            // application file names 
            syncApplicationName = String.Format("{0}.exe", productId);                       // welderix.exe 
            // The service executable name is built from productId, but its display name is built
            // from productName.
            galmeTixServceName = String.Format("{0}_service.exe", productId);
            galmeTixServceDisplayName = String.Format("{0} Service", productName);
            syncDaemonName = String.Format("{0}_daemon.exe", productId);                     // welderix_daemon.exe 
            syncShellName = String.Format("{0}_shell.exe", productId);                     // welderix_shell.exe 
            gatewayShellName = String.Format("{0}_gateway_shell.exe", productId);           // welderix_gateway_shell.exe 
            shellExtName = String.Format("{0}_shell_extension.exe", productId);             // welderix_shell_extension.exe
            autoUpgraderName = String.Format("{0}_upgrade.exe", productId);                 // welderix_upgrade.exe 
            authenticationMonitorName = String.Format("{0}_auth.exe", productId);           // welderix_auth.exe  
            supportDiagnosticName = String.Format("{0}_diagnostic.exe", productId);         // welderix_diagnostic.exe

            shortcutName = String.Format("{0}", productId);                                 // welderix
            syncDaemonShortcutName = String.Format("{0} Daemon", productId);
            shellExtShortcutName = String.Format("{0} Shell Extension", productId);

            // Reset explicitly so that the path stays null whenever the lookup below returns
            // false.
            installedMajorBuildPath = null;

             // query and determine if theres a product with the the default folder e.g.(%programfiles%\productId\[iddddddd])
            if (Utils.GetInstalledBuild(Path.Combine(systemPathProgram, programFilesX86FolderName), installFolderNameGalmeTix, null, out installedMajorBuild, out installedGalmeTixBuild))
            {
                // The build number becomes the folder name. For example, build 1234 gives <program
                // files>\<folder name>\1234.
                installedMajorBuildPath = Path.Combine(systemPathProgram, programFilesX86FolderName, installedMajorBuild.ToString());
            }

            // Defaults kept when no build is found under the productId folder. The lookup discards
            // its second build number.
            productIdInstalledMajorBuildPath = null;
            productIdInstalledMajorBuild = 0;

            // query and determine if theres a product with the productId product id folder e.g.(%programfiles%\welderix\[iddddddd])
            if (Utils.GetInstalledBuild(Path.Combine(systemPathProgram, productId), installFolderNameGalmeTix, null, out productIdInstalledMajorBuild, out _))
            {
                productIdInstalledMajorBuildPath = Path.Combine(systemPathProgram, productId, productIdInstalledMajorBuild.ToString());
            }

            // Must stay the last statement, because InstallVersion receives this instance after
            // all of its fields have been assigned.
            installVersion = new InstallVersion(this);
        }
    }
}

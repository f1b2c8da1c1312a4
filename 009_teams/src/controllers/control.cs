/*
 * Sets up the desktop client process and then runs it. initialize reads installer settings, the
 * --userpath argument and per-user registry values, builds loopback HTTP URIs and file paths from
 * them, and pushes them as configuration dictionaries into the loggers, view handlers, workers and
 * other modules, registering the services and models in App.runtime. start then either forwards
 * the command-line arguments to an existing process that answers on the client port and requests
 * exit, or starts a background HttpListener on that port and dispatches the arguments locally;
 * shutdown clears the listener flag and stops both workers. The static fields syncClientHttpUri,
 * configurationFault and httpListenerActive carry state from initialize into start and the
 * listener thread, so initialize must run first. WelderixEncrypt separately supplies AES-CBC
 * helpers that derive the key from a SHA-256 hash of a string, store the IV in front of the
 * ciphertext, and read or write dist.dat files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Collections;
using System.IO;
using System.Threading;
using System.Reflection;
using System.Net;
using System.Security.Cryptography;
using teams.ui.app_session_window;

using teams.handlers.view_handlers;
using teams.handlers.commandargs;

using teams.services;

using System.Management;
using System.Xml.Serialization;
using welderix.Util;

using SharpRaven.Data;
using System.Dynamic;

using Lanvanix.Util;
using InstallerCommon;

namespace teams.controllers
{
    class control
    {
        /// <summary>
        /// One generator per controller, published as App.runtime.models["random"] in initialize so
        /// other modules share this instance instead of creating their own.
        /// </summary>
        private Random random_method = new Random();
        public static string developer_decrypt_key = @"DEVELOPER_DECRYPT_KEY_PLACEHOLDER";

        /// <summary>
        /// Shared by shutdown and the listener thread. It is set true when the listener starts, and
        /// set false by shutdown or when lifecycle.application_shutdown is seen; either one ends
        /// the accept loop within about one 100 ms poll.
        /// </summary>
        private static bool httpListenerActive = true;
        private static string syncClientHttpUri = null;
        /// <summary>
        /// Set by initialize when any of the four ports or the daemon ID is missing. It is logged,
        /// passed to the command-argument dispatcher in start, and never cleared in this class.
        /// </summary>
        private static bool configurationFault = false;

        /// <summary>
        /// Looks up the logger service on every call, so it only works after initialize has
        /// registered App.runtime.services["logger"].
        /// </summary>
        private static void log(string message)
        {
            ((teams.services.logger)App.runtime.services["logger"]).log(message);
        }

        /// <summary>
        /// The order of steps matters: logger configuration and service registration come before
        /// the first log call, and every module's static config is set before start creates the
        /// session window and listener.
        /// </summary>
        public void initialize()
        {
            runtime app_runtime = App.runtime;
   
            // Workaround for Render Failure Bug, 8.1 Explorer Crash
            RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;

            // Undefine SSL 3.0, TLS 1.0 And 1.1, Define TLS 1.2
            System.Net.ServicePointManager.UseNagleAlgorithm = true;
            // Raises the per-endpoint limit on concurrent outgoing connections for the whole
            // process to 40, above the framework's default.
            System.Net.ServicePointManager.DefaultConnectionLimit = 40;
            // Each &= ~flag clears one protocol bit from the process-wide set and |= adds TLS 1.2.
            // Bits not named here are left as they were.
            System.Net.ServicePointManager.SecurityProtocol &= ~SecurityProtocolType.Ssl3;
            System.Net.ServicePointManager.SecurityProtocol &= ~SecurityProtocolType.Tls;
            System.Net.ServicePointManager.SecurityProtocol &= ~SecurityProtocolType.Tls11;
            System.Net.ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            // Command Argument Parsing
            string userPathArgument = null;
            // Element 0 is the executable path, so user arguments begin at index 1. The same array
            // is read again in start.
            string[] args = Environment.GetCommandLineArgs();
            // When "--userpath" is found, ++a consumes the following element as its value, so that
            // value is never itself tested as an option. If the option repeats, the last
            // occurrence wins.
            for (int a = 0; a < args.Length; a++)
            {
                if (args[a] == "--userpath")
                {
                    // If "--userpath" is the last argument, no value is taken and the default
                    // installer-derived paths stay in use.
                    if (args.Length > a + 1)
                    {
                        userPathArgument = args[++a];
                        userPathArgument = userPathArgument.Replace(@"\\", @"\");
                    }
                }
            }

            // Parse entry location to determine build folder
            string runtimeLocation = Assembly.GetEntryAssembly().Location;
            // Supplies the profile and app-data folders, product ID, registry keys and installed
            // version that the rest of this method builds on.
            InstallerConfig installer = new InstallerConfig(Product.Package.BuildConfig.programfiles_install_folder);
            // The user profile folder; it becomes the parent of the default sync folder below.
            string dialog_path = installer.systemPathUserProfile;
            string local_app_data_path = installer.systemPathUserLocalAppdata;
            int product_version = installer.installVersion.version;

            // Sentry settings are applied first, so the configuration-fault report below already
            // uses the product ID, version, the fixed server name "win.desktop" and the message
            // cap of 25.
            Dictionary<string, object> sentry_config = new Dictionary<string, object>();
            sentry_config["diagnostics.sentry.enabled"] = Product.Package.BuildConfig.diagnosticsSentryEnabled;
            sentry_config["diagnostics.sentry.project.id"] = Product.Package.BuildConfig.diagnosticsSentryProjectId;
            sentry_config["diagnostics.sentry.project.name"] = Product.Package.BuildConfig.diagnosticsSentryProjectName;
            sentry_config["diagnostics.sentry.uri"] = Product.Package.BuildConfig.diagnosticsSentryUri;
            sentry_config["diagnostics.sentry.server.name"] = "win.desktop";
            sentry_config["diagnostics.sentry.build.environment"] = "NA";
            sentry_config["diagnostics.sentry.product_id"] = installer.productId;
            sentry_config["diagnostics.sentry.product_version"] = product_version;
            sentry_config["diagnostics.sentry.message.max"] = 25;
            welderix.Util.Sentry.update_config(sentry_config);

            // The defaults are built from installer.productId, while the --userpath overrides
            // below use the BuildConfig product_id.
            string sync_access_token_path = Path.Combine(installer.userInstallPath, installer.productId, "access.token");
            // This path ends in "sync_daemon", so its parent, sync_dist_path, is the "Sync Dist"
            // folder, e.g. LocalAppData\X\Sync Dist for product ID X.
            string sync_log_path = Path.Combine(installer.systemPathUserLocalAppdata, installer.productId, "Sync Dist", "sync_daemon");
            string sync_dist_path = Path.GetDirectoryName(sync_log_path);
            string sync_infinity_path = Path.Combine(installer.systemPathUserLocalAppdata, installer.productId, "GalmeTix", "access");
            // The product ID appears three times, e.g. ID X gives LocalAppData\X\X\log\X.log.
            string operations_log_path = Path.Combine(installer.systemPathUserLocalAppdata, installer.productId, installer.productId, "log", installer.productId + ".log");

            string product_name = Product.Package.BuildConfig.welderix_dist_build_product_name;
            string product_id = Product.Package.BuildConfig.welderix_dist_build_product_id;

            if (userPathArgument != null)
            {
                sync_access_token_path = $@"{userPathArgument}\{product_id}\access.token";
                sync_log_path = $@"{userPathArgument}\Sync Dist\sync_daemon";
                sync_dist_path = $@"{userPathArgument}\Sync Dist";
                sync_infinity_path = $@"{userPathArgument}\GalmeTix\access";
                operations_log_path = $@"{userPathArgument}\{product_id}\log\{product_id}.log";
            }

            // One dictionary configures three logger classes, so they all write to
            // operations_log_path with operations logging on. It must be applied before the logger
            // service is created and log() is first called.
            Dictionary<string, object> logger_config = new Dictionary<string, object>();
            logger_config["log.path"] = operations_log_path;
            logger_config["operations.log.enabled"] = true;
            teams.services.logger.update_config(logger_config);
            Lanvanix.Util.Logger.update_config(logger_config);
            App.runtime.services["logger"] = new teams.services.logger();

            // The installer-common logger gets the same path and is registered separately under
            // "common.logger".
            InstallerCommon.Logger.update_config(logger_config);
            App.runtime.services["common.logger"] = new InstallerCommon.Logger();

            App.runtime.services["windows_support"] = new teams.services.windows_support();

            App.runtime.global_properties["about.product"] = product_name;
            App.runtime.global_properties["about.version"] = product_version.ToString();

            // The blank lines separate this run from earlier runs in the same log file.
            log("\r\n\r\n");
            log("Starting Up");
            log("Configuring " + App.runtime.global_properties["about.product"] + " Version " + App.runtime.global_properties["about.version"]);

            // Each service URI is set only if its integer port can be read from HKCU under the
            // sync-client key; otherwise it stays null and is passed on as null below.
            string syncDaemonHttpUri = null;
            string shellExtensionHttpUri = null;
            string infinityServceHttpUri = null;
            // PORT is the port this client itself listens on; start uses the resulting URI for
            // both the ping and the HttpListener prefix.
            if (teams.services.windows_support.update_registry.windows_registry_read_int(Microsoft.Win32.RegistryHive.CurrentUser, installer.registrySyncClientApplicationKey, "PORT", out int syncClientPort))
            {
                syncClientHttpUri = $"http://127.0.0.1:{syncClientPort}";
            }
            if (teams.services.windows_support.update_registry.windows_registry_read_int(Microsoft.Win32.RegistryHive.CurrentUser, installer.registrySyncClientApplicationKey, "SYNCDAEMON.PORT", out int syncDaemonPort))
            {
                syncDaemonHttpUri = $"http://127.0.0.1:{syncDaemonPort}";
            }
            if (teams.services.windows_support.update_registry.windows_registry_read_int(Microsoft.Win32.RegistryHive.CurrentUser, installer.registrySyncClientApplicationKey, "SHELLEXTENSION.PORT", out int shellExtensionPort))
            {
                shellExtensionHttpUri = $"http://127.0.0.1:{shellExtensionPort}";
            }
            if (teams.services.windows_support.update_registry.windows_registry_read_int(Microsoft.Win32.RegistryHive.CurrentUser, installer.registrySyncClientApplicationKey, "INFINITYSERVICE.PORT", out int infinityServicePort))
            {
                infinityServceHttpUri = $"http://127.0.0.1:{infinityServicePort}";
            }
            // The daemon ID is read from the separate sync-daemon key. When the read fails,
            // whatever value it left in syncDaemonId is still logged and placed into configs as a
            // string below.
            bool daemon_has_id = teams.services.windows_support.update_registry.windows_registry_read_int(Microsoft.Win32.RegistryHive.CurrentUser, installer.registrySyncDaemonApplicationKey, "ID", out int syncDaemonId);

            // A missing value does not stop initialization: the fault is flagged, logged and sent
            // to Sentry, and every config below still receives the null URIs.
            if ((syncClientHttpUri == null) || (syncDaemonHttpUri == null) || (shellExtensionHttpUri == null) || (infinityServceHttpUri == null) || (daemon_has_id == false))
            {
                // Registry Defines TCP port for incoming HTTP request from welderix App and Sync Daemon
                controllers.control.configurationFault = true;
                // Each value is printed in brackets, so a missing URI shows as empty brackets,
                // e.g. [syncDaemon:].
                string mssg = $"Invalid port configuration [syncClient:{syncClientHttpUri}] [syncDaemon:{syncDaemonHttpUri}] [shellExtension:{shellExtensionHttpUri}] [infinityService:{infinityServceHttpUri}] [syncDaemonID:{syncDaemonId}]";
                log(mssg);
                Exception exc = new Exception(mssg);
                welderix.Util.Sentry.SendErrorToSentry(exc, "Canopy Sync Client", "Invalid port configuration", null, ErrorLevel.Error);
            }

            // Sync Daemon Access Config
            Dictionary<string, object> daemon_access_config = new Dictionary<string, object>();
            // Tells AccessToken which file holds the sync daemon's access token, which is either
            // the default or the --userpath location.
            daemon_access_config["daemon.sync.access.token.path"] = sync_access_token_path;
            Lanvanix.Util.AccessToken.update_config(daemon_access_config);

            // The default sync folder is the profile joined with the product name, e.g.
            // C:\Users\me\Name, and it is also handed to virtualDrive. The default drive letter is
            // "O:".
            string sync_folder_default = Path.Combine(dialog_path, Product.Package.BuildConfig.welderix_dist_build_product_name);
            string virtual_drive_letter_default = "O:";
            Dictionary<string, object> config_mount = new Dictionary<string, object>();
            config_mount["sync.folder.default"] = sync_folder_default;
            config_mount["virtual.drive.letter.default"] = virtual_drive_letter_default;
            welderix_config.update_config(config_mount);

            Dictionary<string, object> handlers_commandargs_lifecycle = new Dictionary<string, object>();
            handlers_commandargs_lifecycle["ui.title"] = product_name;
            teams.handlers.commandargs.lifecycle.update_config(handlers_commandargs_lifecycle);

            // The main view handler and the monitor both receive the sync daemon URI under
            // "server.url", not the client's own URI.
            Dictionary<string, object> main_config = new Dictionary<string, object>();
            main_config["ui.title"] = product_name;
            main_config["server.url"] = syncDaemonHttpUri;
            main_config["gateway.api"] = Product.Package.BuildConfig.gateway_api_url;
            main_config["gateway.help"] = Product.Package.BuildConfig.support_url;
            teams.handlers.view_handlers.main.update_config(main_config);

            Dictionary<string, object> monitor_config = new Dictionary<string, object>();
            monitor_config["server.url"] = syncDaemonHttpUri;
            teams.handlers.view_handlers.monitor.update_config(monitor_config);

            // This module takes string values and is filled with Add, which throws on a duplicate
            // key, so each key may be added only once.
            Dictionary<string, string> handlers_view_handlers_canopyMount_config = new Dictionary<string, string>();
            handlers_view_handlers_canopyMount_config.Add("ui.title", product_name);
            handlers_view_handlers_canopyMount_config.Add("product.id", product_id);
            handlers_view_handlers_canopyMount_config.Add("daemon.sync.http.url", syncDaemonHttpUri);
            
            handlers_view_handlers_canopyMount_config.Add("drive.folder.remote.path", installer.pathSyncMountRemoteFolder);

            string shell_icon_path = Path.Combine(installer.installedMajorBuildPath, installer.productId, @"icon.exe");
            // Appending ",0" forms the "file,index" icon-resource string, here pointing at the
            // first icon in icon.exe.
            string storage_provider_icon_resource = shell_icon_path + ",0";
            handlers_view_handlers_canopyMount_config.Add("windows.provider.storage_provider_id", installer.cloudStorageProvider_StorageProviderId);
            handlers_view_handlers_canopyMount_config.Add("windows.provider.clsid", installer.cloudStorageProvider_CLSID);
            handlers_view_handlers_canopyMount_config.Add("windows.provider.account_id", installer.cloudStorageProvider_AccountId);
            handlers_view_handlers_canopyMount_config.Add("windows.provider.icon_resource", storage_provider_icon_resource);
            handlers_view_handlers_canopyMount_config.Add("product.guid", Product.Package.BuildConfig.welderix_dist_build_product_guid);
            handlers_view_handlers_canopyMount_config.Add("gateway.guid", Product.Package.BuildConfig.welderix_dist_build_product_gateway_guid);
            handlers_view_handlers_canopyMount_config.Add("windows.registry.key.app", installer.registryAppKey);

            handlers_view_handlers_canopyMount_config.Add("canopy.gateway.http.url", Product.Package.BuildConfig.canopy_gateway_http_url);

            teams.handlers.view_handlers.canopyMount.module_static_config(handlers_view_handlers_canopyMount_config);

            // Both executables come from "Sync Dist" under the installed major build path, not
            // from the per-user sync_dist_path chosen above.
            string sync_shell_app_path = Path.Combine(installer.installedMajorBuildPath, "Sync Dist", installer.syncShellName);
            string sync_gateway_app_path = Path.Combine(installer.installedMajorBuildPath, "Sync Dist", installer.gatewayShellName);

            Dictionary<string, object> sync_menu_config = new Dictionary<string, object>();
            sync_menu_config["ui.title"] = product_name;
            sync_menu_config["daemon.sync.http.url"] = syncDaemonHttpUri;
            sync_menu_config["daemon.sync.process.id"] = syncDaemonId.ToString();
            sync_menu_config["daemon.sync.shell.start.path"] = sync_shell_app_path;
            sync_menu_config["daemon.sync.gatewayshell.start.path"] = sync_gateway_app_path;
            sync_menu_config["daemon.sync.log.path"] = sync_log_path;
            sync_menu_config["daemon.sync.dist.path"] = sync_dist_path;
            sync_menu_config["util.mf.server.url"] = infinityServceHttpUri;
            // Joins the app GUID key and the gateway GUID with a backslash; the same key is built
            // again below as gw_registry_key for the startup worker.
            sync_menu_config["windows.gateway.registry.key"] = $@"{installer.registryAppGuidKey}\{Product.Package.BuildConfig.welderix_dist_build_product_gateway_guid}";
            teams.handlers.view_handlers.sync_menu.update_config(sync_menu_config);

            Dictionary<string, string> virtualDrive_config = new Dictionary<string, string>();
            virtualDrive_config.Add("ui.title", product_name);
            virtualDrive_config.Add("product.id", product_id);
            virtualDrive_config.Add("daemon.sync.http.url", syncDaemonHttpUri);
            virtualDrive_config.Add("drive.folder.local.folder", sync_folder_default);
            virtualDrive_config.Add("drive.folder.remote.path", installer.pathSyncMountRemoteFolder);
            virtualDrive_config.Add("windows.product.registry.key", installer.registryAppGuidKey);
            teams.handlers.view_handlers.virtualDrive.module_static_config(virtualDrive_config);
                        
            App.runtime.models["random"] = random_method;

            // The UI loader receives the view dispatch delegate before any window exists; the
            // session window slot is only filled in start.
            teams.ui.loader.Instance.initialize(teams.dispatch.dispatchView.view_dispatch_delegate);
            
            App.runtime.windows["app.session.window"] = null;

            Dictionary<string, object> filter_json_config = new Dictionary<string, object>();
            string filterJsonPath = Path.Combine(sync_infinity_path, "filtering.json");
            filter_json_config["filter.json.path"] = filterJsonPath;
            FilterJson.update_config(filter_json_config);

            Dictionary<string, object> GalmeTixConfig = new Dictionary<string, object>();
            // The daemon's process name and ID are passed to GalmeTix, sync_daemon and sync_menu
            // alike, so they all refer to the same daemon process.
            GalmeTixConfig["daemon.sync.process.name"] = "velravio_daemon";
            GalmeTixConfig["daemon.sync.process.id"] = syncDaemonId.ToString();
            GalmeTixConfig["daemon.sync.http.url"] = syncDaemonHttpUri;
            GalmeTixConfig["daemon.sync.access.token.path"] = sync_access_token_path;
            GalmeTixConfig["util.mf.server.url"] = infinityServceHttpUri;
            GalmeTixConfig["infinity.drive.service.name"] = installer.galmeTixServceName;
            GalmeTix.update_config(GalmeTixConfig);

            Dictionary<string, string> canopyState_config = new Dictionary<string, string>();
            canopyState_config.Add("product.guid", Product.Package.BuildConfig.welderix_dist_build_product_guid);
            canopyState_config.Add("gateway.guid", Product.Package.BuildConfig.welderix_dist_build_product_gateway_guid);
            canopyState_config.Add("windows.registry.key.app", installer.registryAppKey);
            canopyState.module_static_config(canopyState_config);
            
            Dictionary<string, object> syncDaemon_config = new Dictionary<string, object>();
            // This title is the fixed string "welderix" rather than product_name, unlike the other
            // modules.
            syncDaemon_config["ui.title"] = "welderix";
            syncDaemon_config["server.url"] = syncDaemonHttpUri;
            syncDaemon_config["daemon.sync.http.url"] = syncDaemonHttpUri;
            syncDaemon_config["daemon.sync.process.name"] = "velravio_daemon";
            syncDaemon_config["daemon.sync.process.id"] = syncDaemonId.ToString();
            syncDaemon_config["daemon.sync.shell.start.path"] = sync_shell_app_path;
            syncDaemon_config["daemon.sync.gatewayshell.start.path"] = sync_gateway_app_path;
            syncDaemon_config["daemon.sync.log.path"] = sync_log_path;
            syncDaemon_config["shell_extension.server.http.url"] = shellExtensionHttpUri;
            syncDaemon_config["util.mf.server.url"] = infinityServceHttpUri;
            sync_daemon.update_config(syncDaemon_config);

            // The worker instance is registered here; its class-level config is applied just
            // after, and shutdown later stops it through this key.
            app_runtime.workers["sync.monitor"] = new teams.workers.sync_monitor();

            Dictionary<string, object> syncMonitor_config = new Dictionary<string, object>();
            // The monitor is configured with the activity filter "Active" and the sync daemon URI
            // under both URL keys.
            syncMonitor_config["sync.monitor.activity.filter"] = "Active";
            syncMonitor_config["server.url"] = syncDaemonHttpUri;
            syncMonitor_config["daemon.sync.http.url"] = syncDaemonHttpUri;
            syncMonitor_config["product.name"] = product_name;
            teams.workers.sync_monitor.update_config(syncMonitor_config);

            string gw_registry_key = $@"{installer.registryAppGuidKey}\{Product.Package.BuildConfig.welderix_dist_build_product_gateway_guid}";

            Dictionary<string, object> startupWorker_config = new Dictionary<string, object>();
            startupWorker_config["product.name"] = product_name;
            startupWorker_config["product.id"] = product_id;
            startupWorker_config["server.url"] = syncDaemonHttpUri;
            startupWorker_config["galmetix.server.url"] = infinityServceHttpUri;
            startupWorker_config["windows.gateway.registry.key"] = gw_registry_key;
            startupWorker_config["gateway.path"] = "/";
            // Unlike the other modules, the startup worker receives its settings through its
            // constructor rather than a static update_config.
            app_runtime.workers["startup.worker"] = new teams.workers.startupWorker(startupWorker_config);

            ///////////////////////
            // Run Time Models
            App.runtime.models["user.authentication.requirements"] = new Dictionary<string, object>();

            // Resets the session-window and main-dialog slots to null so that later lookups find
            // the keys present but empty until start creates the window.
            App.runtime.windows["app.session.window"] = null;
            App.runtime.dialogs["ui.main.instance"] = null;

            // Stored as the string "True", not a bool, in global_properties.
            App.runtime.global_properties["operations.start.explorer"] = "True";
            App.runtime.global_properties["operations.show.splash"] = "True";

            // The configuration dump prints null URIs as empty text.
            log($"Configuration:");
            log($"\t product id: {installer.productId}");
            log($"\t build: {product_version}");
            log($"\t user app data: {local_app_data_path}");
            log($"\t http uri: {syncClientHttpUri}");
            log($"\t canopy gateway uri: {handlers_view_handlers_canopyMount_config["canopy.gateway.http.url"]}");
            log($"\t sync daemon http uri: {syncDaemonHttpUri}");
            log($"\t sync daemon id: {syncDaemonId}");
            log($"\t shell extension http uri: {shellExtensionHttpUri}");
            log($"\t infinity service http uri: {infinityServceHttpUri}");
            // Prints False whenever initialize flagged a missing port or daemon ID.
            log($"\t valid configuration: {!controllers.control.configurationFault}");
        }

        /// <summary>
        /// Decides between acting as a forwarder to an existing instance and becoming the running
        /// instance with its own listener.
        /// </summary>
        public void start()
        {
            runtime app_runtime = App.runtime;

            // The session window is created before the existing-instance check, so it is built
            // even in a process that forwards its arguments and exits.
            app_runtime.windows["app.session.window"] = new app_session_window();

            // The full array, including the executable path at index 0, is what gets forwarded or
            // dispatched below.
            string[] args = Environment.GetCommandLineArgs();
            string command_arg = "";
            if (args.Length > 2)
                command_arg = args[2];

            try
            {
                // InstallerConfig is built again here only to get the sync application's file
                // name.
                InstallerCommon.InstallerConfig installer = new InstallerCommon.InstallerConfig(Product.Package.BuildConfig.programfiles_install_folder);
                // Process.ProcessName carries no extension, so the name is stripped, e.g.
                // "App.exe" becomes "App".
                string process_name = Path.GetFileNameWithoutExtension(installer.syncApplicationName);
                // Forwarding needs both a matching process and a successful ping on the client
                // URI. If this executable has that name, the process check matches this process
                // too, and the ping is what decides.
                if (isProcessPresent(process_name) == true)
                {
                    //We can still make startup request.
                    if (welderix.Util.Teams.Ping(controllers.control.syncClientHttpUri))
                    {
                        log($"Existing {installer.syncApplicationName} process is running.");
                        try
                        {
                            // If there are args, they go out
                            welderix.Util.Teams.CommandArgs(controllers.control.syncClientHttpUri, args);
                        }
                        catch (Exception exc)
                        {
                            log("welderix.Util.Teams.CommandArgs() Unexpected Error " + exc.Message);
                        }
                        // Exit is requested after forwarding even if forwarding threw, so this
                        // process never starts its own listener.
                        lifecycle.Instance.request_exit();
                        return;
                    }
                }
            }
            catch (Exception exc)
            {
                // A failure during the check is reported, and start continues as though no other
                // instance were running.
                welderix.Util.Sentry.SendErrorToSentry(exc, "welderix.Util.Teams.Ping()", ErrorLevel.Error);
                log("welderix.Util.Teams.Ping() Unexpected Error " + exc.Message);
            }

            log("Starting welderix Sync application.");

            // Enforce trailing /
            string http_server_uri = syncClientHttpUri;
            // Without a PORT value there is no listener, but the command arguments are still
            // dispatched below.
            if (http_server_uri != null)
            {
                if (!http_server_uri.EndsWith("/")) http_server_uri += "/";

                start_http_listener(http_server_uri);
            }

            // Reached on every path except the forward-and-exit return, and receives the fault
            // flag so the dispatcher can react to a bad configuration.
            teams.dispatch.dispatchCommandArg.command_arg_dispatcher(args, configurationFault);
        }

        /// <summary>
        /// Clearing the flag ends the listener loop at its next 100 ms poll. The casts assume
        /// initialize registered both workers under these keys.
        /// </summary>
        public void shutdown()
        {
            runtime app_runtime = App.runtime;

            controllers.control.httpListenerActive = false;

            ((teams.workers.sync_monitor)app_runtime.workers["sync.monitor"]).stop();
            ((teams.workers.startupWorker)app_runtime.workers["startup.worker"]).stop();
        }

        /// <summary>
        /// Runs the listener on a background thread so the method returns at once and the thread
        /// does not keep the process alive. The argument must be a valid HttpListener prefix ending
        /// in "/".
        /// </summary>
        public static void start_http_listener (string httpServerUri)
        {
            ThreadStart threadStart = delegate ()
            {
                bool alreadyRetried = false;
                bool retry = true;

                /* Retry server startup until success of if alreadyRetried */
                while (retry)
                {
                    try
                    {
                        // Cleared at the start of every attempt; only the catch branches set it
                        // again, so a normal close of the listener ends the thread.
                        retry = false;

                        // A new listener is created on each attempt, so a retry never reuses one
                        // whose Start failed.
                        HttpListener httpServerListener = new HttpListener();
                        httpServerListener.Prefixes.Add(httpServerUri);
                        httpServerListener.Start();
                        httpListenerActive = true;
                        // Each pass begins one asynchronous accept; http_dispatch handles the
                        // request and receives the listener as its state so it can finish the
                        // call.
                        while (httpListenerActive)
                        {
                            try
                            {
                                IAsyncResult result =
                                    httpServerListener.BeginGetContext(new AsyncCallback(teams.dispatch.dispatchHttp.http_dispatch), httpServerListener);

                                // Runs once per accept cycle, so this line appears for every
                                // request and not only at startup.
                                log($"httpListener started [{httpServerUri}]");

                                // Wait for the result.
                                while ((!result.IsCompleted) && (httpListenerActive == true))
                                {
                                    // Waits in 100 ms slices rather than indefinitely, so the
                                    // shutdown flags are checked at least ten times a second.
                                    result.AsyncWaitHandle.WaitOne(100);  // Polled in this manner to allow application to shut down orderly

                                    // The application-wide shutdown flag also stops the listener,
                                    // even if shutdown() was never called.
                                    if (lifecycle.application_shutdown == true)
                                    {
                                        httpListenerActive = false;
                                        log($"Application shutting down.  Exiting the HttpListener.");
                                        // Leaves the wait loop; because the flag is now false, the
                                        // outer loop ends too and the listener is closed.
                                        break;
                                    }
                                }
                            }
                            catch (Exception exc)
                            {
                                // An error during an accept is reported and, after a one-second
                                // pause, the same listener starts another accept as long as the
                                // flag stays true.
                                welderix.Util.Sentry.SendErrorToSentry(exc, "start_http_listener()", ErrorLevel.Error);
                                log("start_http_listener() BeginGetContext Unexpected Error " + exc.Message);
                                Thread.Sleep(1000);
                            }
                        }
                        httpServerListener.Close();
                    }
                    catch (ObjectDisposedException exc)
                    {
                        // A disposed listener ends the thread without a retry.
                        log("ObjectDisposedException caught " + exc.Message);
                    }
                    catch (HttpListenerException exc)
                    {
                        // Access-denied errors are recognized by the text "Access" in the message,
                        // not by an error code.
                        if (exc.Message.Contains("Access"))
                        {
                            if (!alreadyRetried)
                            {
                                log($"HttpListenerException Access denied exception.  Changing to 'localhost'. [{exc.Message}]");

                                /* Try 'localhost' because the 127.0.0.1 was not allowed */
                                httpServerUri = httpServerUri.Replace("127.0.0.1", "localhost");
                                alreadyRetried = true;
                                retry = true;
                            }
                            else
                            {
                                // A second access-denied error ends the thread, leaving no
                                // listener for the rest of the run.
                                log($"HttpListenerException Access denied exception. 'localhost' did not resolve. http listener is not running. [{exc.Message}]");
                            }
                        }
                        else if (exc.ErrorCode == 32) /* ERROR_SHARING_VIOLATION=32 */
                        {
                            // Sharing violations (code 32) are retried every second with no upper
                            // limit.
                            log($"HttpListenerException ERROR_SHARING_VIOLATION [{exc.Message}]. Retrying connection ..");
                            retry = true;
                            Thread.Sleep(1000);
                        }
                        else if (exc.ErrorCode == 183) /* ERROR_ALREADY_EXISTS=183 */
                        {
                            // Code 183 means the prefix is already registered; it is retried every
                            // second until the registration is released.
                            log($"HttpListenerException ERROR_ALREADY_EXISTS [{exc.Message}]. Retrying connection ..");

                            retry = true;
                            Thread.Sleep(1000);
                        }
                        else
                        {
                            // Any other listener error is sent to Sentry and retried every second,
                            // so a persistent error is reported once per second.
                            welderix.Util.Sentry.SendErrorToSentry(exc, "start_http_listener()", ErrorLevel.Error);
                            log($"Http listener is not running.  start_http_listener() HttpListener Unexpected Error {exc.Message} [error-code: {exc.ErrorCode}]. Retrying connection ..");
                            retry = true;
                            Thread.Sleep(1000);
                        }
                    }
                    catch (Exception exc)
                    {
                        // Errors of other types wait ten seconds before the next attempt.
                        welderix.Util.Sentry.SendErrorToSentry(exc, "start_http_listener()", ErrorLevel.Error);
                        log("Http listener is not running.  start_http_listener() HttpListener Unexpected Error " + exc.Message);
                        retry = true;
                        Thread.Sleep(10 * 1000);
                    }
                }
            };

            Thread backgroundThread = new Thread(threadStart);
            backgroundThread.IsBackground = true;
            backgroundThread.Start();
        }

        /// <summary>
        /// Returns the highest numeric subfolder name under the given folder, e.g. subfolders 12, 7
        /// and 15 give 15 and true. It returns false when no folder number above 0 is found or the
        /// folder cannot be read.
        /// </summary>
        public static bool get_installed_product_build(out int build_nbr, string product_application_folder_path)
        {
            // Assigned first so the out value is defined on every path, including the exception
            // path.
            build_nbr = 0;
            try
            {
                Dictionary<string, List<InstallerCommon.FolderProcessing.ChildFile>> files_dictionary = new Dictionary<string, List<InstallerCommon.FolderProcessing.ChildFile>>();

                InstallerCommon.FolderProcessing fp = new InstallerCommon.FolderProcessing(product_application_folder_path);
                // With true, get_children fills fp.children_folders, which the loop reads.
                fp.get_children(true, files_dictionary);

                foreach (InstallerCommon.FolderProcessing folder in fp.children_folders)
                {
                    // ToInt16 accepts only -32768 to 32767: "abc" throws FormatException and
                    // "40000" throws OverflowException. Either one ends the scan, keeping the
                    // maximum found up to that folder.
                    int folder_name_as_int = System.Convert.ToInt16(folder.folder_name);
                    if (folder_name_as_int > build_nbr)
                        build_nbr = folder_name_as_int;
                }
            }
            catch (Exception exc)
            {
                log("check_installed_product Unexpected Exception (a) : " + exc.Message);
                log("Stack Trace : " + exc.StackTrace);
                welderix.Util.Sentry.SendErrorToSentry(exc, "get_installed_product_build", ErrorLevel.Error);
            }

            // True only when some folder gave a number above 0, even if the scan stopped early on
            // an error.
            if (build_nbr != 0)
                return true;

            return false;
        }

        /// <summary>
        /// Compares every running process name exactly and case-sensitively, e.g. "app" does not
        /// match "App"; one match is enough to return true.
        /// </summary>
        public static bool isProcessPresent(string process_name)
        {
            List<Process> processes = new List<Process>();
            Process[] local_processes = Process.GetProcesses();
            foreach (Process proc in local_processes)
            {
                if (proc.ProcessName == process_name)
                {
                    processes.Add(proc);
                }
            }
            if (processes.Count > 0)
            {
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// AES-CBC helpers whose output format is the 16-byte IV followed by the ciphertext. The
    /// string-based methods all derive a 32-byte key from SHA-256 of the UTF-8 passphrase, so the
    /// same passphrase always yields the same key.
    /// </summary>
    public static class WelderixEncrypt
    {
        /// <summary>
        /// Key must be a valid AES length (16, 24 or 32 bytes); the callers here pass 32 SHA-256
        /// bytes. A fresh random IV is generated on each call, so the same text encrypts
        /// differently every time.
        /// </summary>
        public static byte[] EncryptStringToBytes_Aes(string plainText, byte[] Key)
        {
            // https://docs.microsoft.com/en-us/dotnet/api/system.security.cryptography.aes?view=netframework-4.8
            byte[] encrypted;
            byte[] IV;
            
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = Key;
                aesAlg.GenerateIV();
                IV = aesAlg.IV;
                aesAlg.Mode = CipherMode.CBC;

                ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        // Disposing the writer flushes it and closes the CryptoStream, which
                        // writes the final padded block; reading msEncrypt before this point would
                        // miss that block. ToArray still works on the closed MemoryStream.
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {
                            //Write all data to the stream.
                            swEncrypt.Write(plainText);
                        }
                        encrypted = msEncrypt.ToArray();
                    }
                }
            }

            // Return the encrypted bytes from the memory stream.
            byte[] combinedIvCt = new byte[IV.Length + encrypted.Length];
            Array.Copy(IV, 0, combinedIvCt, 0, IV.Length);
            Array.Copy(encrypted, 0, combinedIvCt, IV.Length, encrypted.Length);

            return combinedIvCt;
        }

        /// <summary>
        /// Expects the layout written by EncryptStringToBytes_Aes. Input shorter than 16 bytes
        /// makes the ciphertext length negative and throws, and a wrong key usually throws a
        /// padding error when the stream is read.
        /// </summary>
        public static string DecryptStringFromBytes_Aes(byte[] cipherTextCombined, byte[] Key)
        {
            // https://docs.microsoft.com/en-us/dotnet/api/system.security.cryptography.aes?view=netframework-4.8
            // Declare the string used to hold
            // the decrypted text.
            string plaintext = null;

            // Create an Aes object
            // with the specified key and IV.
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = Key;

                // Get the initialization vector from the encrypted stream
                byte[] IV = new byte[aesAlg.BlockSize / 8];
                byte[] cipherText = new byte[cipherTextCombined.Length - IV.Length];

                Array.Copy(cipherTextCombined, IV, IV.Length);
                Array.Copy(cipherTextCombined, IV.Length, cipherText, 0, cipherText.Length);

                aesAlg.IV = IV;
                aesAlg.Mode = CipherMode.CBC;

                // Create a decryptor to perform the stream transform.
                ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                // Create the streams used for decryption.
                using (MemoryStream msDecrypt = new MemoryStream(cipherText))
                {
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                        {
                            // Read the decrypted bytes from the decrypting stream
                            // and place them in a string.
                            plaintext = srDecrypt.ReadToEnd();
                        }
                    }
                }
            }

            return plaintext;
        }

        /// <summary>
        /// Reads dist.dat.json from the process's current directory and writes its encrypted Base64
        /// form as one line to dist.dat.enc in that same directory, replacing any earlier file. It
        /// returns false if the read or the write fails.
        /// </summary>
        public static bool encrypt_json(string json_path, string key)
        {
            string configDistDataJson = "";

            // Open the json file and write out the result.
            try
            {
                using (var fs = new FileStream(@".\dist.dat.json", FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var sr = new StreamReader(fs))
                {
                    configDistDataJson = sr.ReadToEnd();
                }
            }
            catch (Exception)
            {
                return false;
            }

            using (SHA256Managed sha256 = new SHA256Managed())
            {
                StringBuilder str_builder = new StringBuilder();

                // Hashing turns a passphrase of any length into a 32-byte AES-256 key, e.g. "abc"
                // still gives 32 bytes. The decrypt methods derive it the same way, so the same
                // passphrase decrypts.
                byte[] keyBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(key));

                byte[] encryptBytes = EncryptStringToBytes_Aes(configDistDataJson, keyBytes);
                string base64EncryptedString = Convert.ToBase64String(encryptBytes);

                try
                {
                    //----------------------------
                    // dist.dat.enc
                    //
                    var config_path = Path.Combine(@".\",  "dist.dat.enc");
                    using (var fs = new FileStream(config_path, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete))
                    using (var sw = new StreamWriter(fs))
                    {
                        sw.WriteLine(base64EncryptedString);
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true on every path it completes; exceptions from hashing or encryption are not
        /// caught and reach the caller.
        /// </summary>
        public static bool encrypt_string(string plain_string, string key, out string b64string)
        {
            using (SHA256Managed sha256 = new SHA256Managed())
            {
                StringBuilder str_builder = new StringBuilder();

                byte[] keyBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(key));

                byte[] encryptBytes = EncryptStringToBytes_Aes(plain_string, keyBytes);
                b64string = Convert.ToBase64String(encryptBytes);
            }
            return true;
        }

        /// <summary>
        /// Reads dist.dat as Base64 text, decrypts it with the hashed passphrase, parses the JSON
        /// and returns the object under config_namespace. A missing file, bad Base64, wrong key,
        /// absent namespace or non-object value all return false with config_dict left empty.
        /// </summary>
        public static bool decrypt_dist_dat(string config_namespace, string plain_key, string install_package_path, out Dictionary<string, object> config_dict)
        {
            config_dict = new Dictionary<string, object>();

            string distDat;

            // Open the dist.dat and get the b64 string.
            try
            {
                distDat = get_dist_dat_file(install_package_path);

                using (SHA256Managed sha256 = new SHA256Managed())
                {
                    StringBuilder str_builder = new StringBuilder();

                    byte[] keyBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(plain_key));

                    // FromBase64String ignores whitespace, so the trailing newline written by the
                    // encrypt helpers is accepted. A null result from get_dist_dat_file throws
                    // here and is caught below.
                    byte[] encryptBytes = Convert.FromBase64String(distDat);
                    string decryptedDistString = DecryptStringFromBytes_Aes(encryptBytes, keyBytes);

                    System.Web.Script.Serialization.JavaScriptSerializer jsSerializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                    // Raises the serializer's length limit to Int32.MaxValue so large files are
                    // not rejected.
                    jsSerializer.MaxJsonLength = Int32.MaxValue;
                    Dictionary<string, object> dict_config = jsSerializer.Deserialize<Dictionary<string, object>>(decryptedDistString);
                    // JavaScriptSerializer returns nested JSON objects as Dictionary<string,
                    // object>, so the cast succeeds only when the namespace value is a JSON
                    // object.
                    config_dict = (Dictionary<string, object>)dict_config[config_namespace];
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Encrypts the plain dist.dat text and writes it as one Base64 line to dist.dat.encrypt in
        /// the same folder. Write failures are swallowed and still return true.
        /// </summary>
        public static bool encrypt_dist_dat_json(string plain_key, string install_package_path)
        {
            string distDat;

            // Open the dist.dat and get the b64 string.
            try
            {
                distDat = get_dist_dat_file(install_package_path);

                string base64EncryptedString;
                // If dist.dat could not be read, distDat is null; StreamWriter.Write(null) writes
                // nothing, so the output is the encryption of an empty string.
                encrypt_string(distDat, plain_key, out base64EncryptedString);

                try
                {
                    //----------------------------
                    // dist.dat.encrypt
                    //
                    var distEncryptedFile = Path.Combine(install_package_path, "dist.dat.encrypt");
                    using (var fs = new FileStream(distEncryptedFile, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete))
                    using (var sw = new StreamWriter(fs))
                    {
                        sw.WriteLine(base64EncryptedString);
                    }
                }
                catch (Exception)
                {
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// Reverses encrypt_string: a result from encrypt_string with the same passphrase returns
        /// the original text. Bad Base64 or a wrong key returns false with plain_string left null.
        /// </summary>
        public static bool decrypt_string(string b64string, string key, out string plain_string)
        {
            plain_string = null;

            try
            {
                using (SHA256Managed sha256 = new SHA256Managed())
                {
                    StringBuilder str_builder = new StringBuilder();
                    byte[] keyBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(key));
                    byte[] encryptBytes = Convert.FromBase64String(b64string);
                    plain_string = DecryptStringFromBytes_Aes(encryptBytes, keyBytes);
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the whole text of dist.dat in the given folder, or null if the file cannot be
        /// opened or read for any reason.
        /// </summary>
        public static string get_dist_dat_file(string install_package_path)
        {
            string tmpmString = null;
            var config_path = Path.Combine(install_package_path, "dist.dat");

            try
            {
                using (var fs = new FileStream(config_path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var sr = new StreamReader(fs))
                {
                    tmpmString = sr.ReadToEnd();
                }
            }
            catch (Exception)
            {
            }
            return tmpmString;
        }
    }
}

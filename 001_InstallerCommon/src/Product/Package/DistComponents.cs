/*
 * Builds the install manifest for one product. BuildConfig holds product-wide static settings, and
 * DistComponents turns a ProductPackage's per-build file names into six PackageComponent lists,
 * each naming the files to copy from the distribution folder into one component folder.
 * ProductPackage.ConfigurePackage calls SetProductPackage and then resolves every listed file into
 * a source path under distributionPath and a target path under the build or auto-update folder. A
 * PackageFile given a second argument is renamed on install. One without a second argument keeps
 * the file-name part of its distribution location, so entries under infinity\ land flat in the
 * component folder.
 */
namespace Product.Package
{
    /// <summary>
    /// Mutable static settings. ProductPackage's constructor reads programfiles_install_folder to
    /// name the folder, under the Program Files base, that holds the numbered build folders.
    /// </summary>
    public static class BuildConfig
    {
        public static string welderix_dist_build_product_name = "Larchfield";
        public static string welderix_dist_build_product_id = "larchfield";
        public static string welderix_dist_build_product_guid = "{be75da6a-5565-4e69-8604-3b95100b6417}";
        public static string welderix_dist_build_product_gateway_guid = "{14fb867c-c90e-4632-af64-858cf78ecf8f}";
        /// <summary>
        /// Ports and timeouts in this class are stored as text, not numbers, so they must be parsed
        /// before any numeric use.
        /// </summary>
        public static string welderix_dist_build_syncmf_port_key = "2675";
        public static string welderix_dist_build_syncmf_port_altitude = "186620.2675";
        public static string app_partner_shellext_server_tcp_host_port = "26752";
        public static string app_partner_shell_extension_server_http_url = (@"http://127.0.0.1:26753");
        public static string app_partner_sync_app_http_url = (@"http://127.0.0.1:26754");
        public static string app_partner_daemon_sync_http_url = (@"http://127.0.0.1:26751");
        public static string galmetix_server_url = (@"http://127.0.0.1:26750");
		public static string canopy_gateway_http_url = (@"https://app.larchfield.example/og");
        public static string gateway_api_url = (@"https://github.com/welderix/gateway-api/blob/main/gateway-api.md");
        public static string support_url = (@"https://www.welderix.example/customerservice");
        public static string programfiles_install_folder = (@"LarchfieldDrive");

        public static bool install_galmetix_as_system = true;
        public static bool install_sync_daemon_as_system = false;
        public static bool startup_sync_daemon_from_galmetix = false;
        public static string galmetix_operation_sync_refresh_timeout = (@"0");
        public static string galmetix_operation_sync_download_timeout = (@"60");

        public static bool explorer_shellext_icon_active_display = true;
        public static bool explorer_shellext_icon_cloud_display = true;
        public static bool explorer_shellext_icon_error_display = true;
        public static bool explorer_shellext_icon_lock_display = false;
        public static bool explorer_shellext_icon_synced_display = true;
        public static bool explorer_shellext_context_menu_display = true;

        public static bool diagnosticsSentryEnabled = true;
        public static string diagnosticsSentryProjectId = (@"SENTRY_PROJECT_ID_PLACEHOLDER");
        public static string diagnosticsSentryProjectName = (@"welderix_larchfield_sync");
        public static string diagnosticsSentryUri = (@"https://SENTRY_KEY_PLACEHOLDER@sentry.io/SENTRY_PROJECT_ID_PLACEHOLDER");

        public static string manifestUrl = (@"https://welderix-deploy.example/larchfield-win-dist-auto-prod-2.0.manifest");
        public static string manifestServer = (@"welderix-deploy.example");
        public static string manifestFile = (@"larchfield-win-dist-auto-prod-2.0.manifest");
        public static string manifestKey = (@"MANIFEST_KEY_PLACEHOLDER");

        /// <summary>
        /// Bounds of the auto-update check interval in minutes, so Min has to stay at or below Max.
        /// </summary>
        public static int autoUpdateCheckIntervalMinutesMin = 60;
        public static int autoUpdateCheckIntervalMinutesMax = 360;
        public static int authorizationCheckIntervalMinutes = 15;
        public static int authenticationStartupDelayMinutes = 1;
    }


    public class DistComponents
    {
        /// <summary>
        /// Appends the components in a fixed order: sync app, GalmeTix, Installer, Shell Extension,
        /// Sync Dist, Uninstaller. GetComponentFilePath scans this list in that order and returns
        /// the first match. Calling this twice on one package appends a second copy of every
        /// component. SetDistFileNames must run first, because the renamed entries copy their
        /// target names from the package fields at the moment they are built.
        /// </summary>
        public static void SetProductPackage(ProductPackage productPackage)
        {
            // The component is named by packageId, so its folder under the build path is the
            // product id rather than a fixed name.
            PackageComponent welderix_sync_component = WelderixSyncComponent(productPackage.packageId, productPackage.syncApplicationName);
            productPackage.components.Add(welderix_sync_component);

            PackageComponent galmetix_component = GalmeTixComponent(productPackage.galmeTixServceName, productPackage.syncmfInfFileName, productPackage.syncmfCatFileName, productPackage.syncmfSysFileName);
            productPackage.components.Add(galmetix_component);

            PackageComponent installer_component = InstallerComponent(productPackage.autoUpgraderName, productPackage.diagnosticName);
            productPackage.components.Add(installer_component);

            PackageComponent shell_extension_component = ShellExtensionComponent(productPackage.shellExtName);
            productPackage.components.Add(shell_extension_component);

            PackageComponent sync_dist_component = SyncDistComponent(productPackage.syncDaemonName, productPackage.syncShellName, productPackage.gatewayShellName);
            productPackage.components.Add(sync_dist_component);

            PackageComponent uninstaller_component = UninstallerComponent();
            productPackage.components.Add(uninstaller_component);
        }

        /// <summary>
        /// The executable and its .config both take their installed names from syncApplication.
        /// This keeps the .NET convention that a config sits beside its exe under the exe's name
        /// plus .config.
        /// </summary>
        public static PackageComponent WelderixSyncComponent(string installFolder, string syncApplication)
        {
            string install_folder = installFolder;

            PackageComponent welderix_sync = new PackageComponent(install_folder);
            welderix_sync.files.Add(new PackageFile(@"welderix_sync.exe", syncApplication));
            welderix_sync.files.Add(new PackageFile(@"welderix_sync.exe.config", syncApplication + ".config"));
            welderix_sync.files.Add(new PackageFile(@"icon.exe"));
            welderix_sync.files.Add(new PackageFile(@"Newtonsoft.Json.dll"));
            welderix_sync.files.Add(new PackageFile(@"SharpRaven.dll"));
            // Example: infinity\Serilog.dll resolves to the source
            // <distributionPath>\infinity\Serilog.dll and the target <build
            // path>\<packageId>\Serilog.dll, since only the file-name part of the distribution
            // location is kept.
            welderix_sync.files.Add(new PackageFile(@"infinity\Serilog.dll"));
            welderix_sync.files.Add(new PackageFile(@"infinity\Serilog.xml"));
            welderix_sync.files.Add(new PackageFile(@"infinity\Serilog.Sinks.File.dll"));
            welderix_sync.files.Add(new PackageFile(@"infinity\Serilog.Sinks.File.xml"));
            return welderix_sync;
        }

        /// <summary>
        /// The folder name is fixed as "GalmeTix". GetInstalledBuild reads buildnum.txt from
        /// galmeTixFolderName, so the two must match for the installed GalmeTix build to
        /// be found.
        /// </summary>
        public static PackageComponent GalmeTixComponent(string galmeTixServce, string syncmfInfFile, string syncmfCatFile, string syncmfSysFile)
        {
            // Every infinity\ entry installs flat into this folder, so buildnum.txt ends up
            // directly inside GalmeTix.
            string install_folder = @"GalmeTix";

            PackageComponent galmetix = new PackageComponent(install_folder);
            galmetix.files.Add(new PackageFile(@"infinity\buildnum.txt"));
            galmetix.files.Add(new PackageFile(@"infinity\config.json"));
            galmetix.files.Add(new PackageFile(@"infinity\dist.dat"));
            galmetix.files.Add(new PackageFile(@"infinity\ecl.json"));
            // The service executable and the three syncmf driver files (.inf, .cat, .sys) each
            // take their own installed name from the package; every other entry here keeps its
            // distribution name.
            galmetix.files.Add(new PackageFile(@"infinity\ValmeLor.exe", galmeTixServce));
            galmetix.files.Add(new PackageFile(@"infinity\Install.exe"));
            galmetix.files.Add(new PackageFile(@"infinity\Newtonsoft.Json.dll"));
            galmetix.files.Add(new PackageFile(@"infinity\passthrough_change_detection_refresh.json"));
            galmetix.files.Add(new PackageFile(@"infinity\passthrough_refresh.json"));
            galmetix.files.Add(new PackageFile(@"infinity\passthrough_sparse.json"));
            galmetix.files.Add(new PackageFile(@"infinity\RegisterInfinity.exe"));
            galmetix.files.Add(new PackageFile(@"infinity\Serilog.dll"));
            galmetix.files.Add(new PackageFile(@"infinity\Serilog.xml"));
            galmetix.files.Add(new PackageFile(@"infinity\Serilog.Sinks.File.dll"));
            galmetix.files.Add(new PackageFile(@"infinity\Serilog.Sinks.File.xml"));
            galmetix.files.Add(new PackageFile(@"infinity\SharpRaven.dll"));
            galmetix.files.Add(new PackageFile(@"infinity\syncmf.cat", syncmfCatFile));
            galmetix.files.Add(new PackageFile(@"infinity\syncmf.inf", syncmfInfFile));
            galmetix.files.Add(new PackageFile(@"infinity\syncmf.sys", syncmfSysFile));
            galmetix.files.Add(new PackageFile(@"infinity\syncmf_register.exe"));
            galmetix.files.Add(new PackageFile(@"infinity\syncmf_unregister.exe"));
            galmetix.files.Add(new PackageFile(@"infinity\syncminifilter_install.exe"));
            galmetix.files.Add(new PackageFile(@"infinity\syncminifilter_uninstall.exe"));
            galmetix.files.Add(new PackageFile(@"infinity\syncshell_register.exe"));
            galmetix.files.Add(new PackageFile(@"infinity\syncshell_unregister.exe"));
            galmetix.files.Add(new PackageFile(@"infinity\Uninstall.exe"));
            galmetix.files.Add(new PackageFile(@"infinity\UnregisterInfinity.exe"));
            galmetix.files.Add(new PackageFile(@"infinity\win-sync-minifilter.txt"));
            return galmetix;
        }

        public static PackageComponent InstallerComponent(string autoUpdateName, string diagnosticName)
        {
            // The auto-updater dradevex.exe and support_diagnostics.exe are renamed from package
            // fields, each with its .config renamed alongside; the remaining tools keep their
            // names.
            string install_folder = @"Installer";

            PackageComponent installer = new PackageComponent(install_folder);
            installer.files.Add(new PackageFile(@"install.exe"));
            installer.files.Add(new PackageFile(@"install.exe.config"));
            installer.files.Add(new PackageFile(@"install_coordinator.exe"));
            installer.files.Add(new PackageFile(@"install_coordinator.exe.config"));
            installer.files.Add(new PackageFile(@"launch.exe"));
            installer.files.Add(new PackageFile(@"launch.exe.config"));
            installer.files.Add(new PackageFile(@"dradevex.exe", autoUpdateName));
            installer.files.Add(new PackageFile(@"dradevex.exe.config", autoUpdateName + ".config"));
            installer.files.Add(new PackageFile(@"repair.exe"));
            installer.files.Add(new PackageFile(@"repair.exe.config"));
            installer.files.Add(new PackageFile(@"support_diagnostics.exe", diagnosticName));
            installer.files.Add(new PackageFile(@"support_diagnostics.exe.config", diagnosticName + ".config"));
            installer.files.Add(new PackageFile(@"upgrade.exe"));
            installer.files.Add(new PackageFile(@"upgrade.exe.config"));
            installer.files.Add(new PackageFile(@"verify_sentry.exe"));
            installer.files.Add(new PackageFile(@"verify_sentry.exe.config"));
            // The JSON and SharpRaven libraries come from the distribution root and the Serilog
            // files from infinity\, yet all of them install side by side in the Installer folder.
            installer.files.Add(new PackageFile(@"Newtonsoft.Json.dll"));
            installer.files.Add(new PackageFile(@"SharpRaven.dll"));
            // buildnum.txt comes from the distribution root here, while the GalmeTix copy
            // comes from the infinity subfolder.
            installer.files.Add(new PackageFile(@"buildnum.txt"));
            installer.files.Add(new PackageFile(@"infinity\Serilog.dll"));
            installer.files.Add(new PackageFile(@"infinity\Serilog.xml"));
            installer.files.Add(new PackageFile(@"infinity\Serilog.Sinks.File.dll"));
            installer.files.Add(new PackageFile(@"infinity\Serilog.Sinks.File.xml"));
            return installer;
        }

        public static PackageComponent ShellExtensionComponent(string shellExt)
        {
            // The folder name contains a space, so any command line built from these install paths
            // needs quoting.
            string install_folder = @"Shell Extension";

            PackageComponent shell_extension = new PackageComponent(install_folder);
            // Only the extension executable and its config are renamed from shellExt. Unlike the
            // other components, Serilog.dll and Serilog.Sinks.File.dll here come from the
            // distribution root, not from infinity\.
            shell_extension.files.Add(new PackageFile(@"welderix_shell_extension.exe", shellExt));
            shell_extension.files.Add(new PackageFile(@"welderix_shell_extension.exe.config", shellExt + ".config"));
            shell_extension.files.Add(new PackageFile(@"Apex.WinForms.dll"));
            shell_extension.files.Add(new PackageFile(@"IconOverlayInstaller.exe"));
            shell_extension.files.Add(new PackageFile(@"IconOverlayInstaller.exe.config"));
            shell_extension.files.Add(new PackageFile(@"Newtonsoft.Json.dll"));
            // The icons are read from infinity\ but install directly in the Shell Extension
            // folder.
            shell_extension.files.Add(new PackageFile(@"infinity\welderix.ico"));
            shell_extension.files.Add(new PackageFile(@"infinity\oxygen.ico"));
            shell_extension.files.Add(new PackageFile(@"infinity\oxygen-context-icon.ico"));
            shell_extension.files.Add(new PackageFile(@"ServerManager.exe"));
            shell_extension.files.Add(new PackageFile(@"Serilog.dll"));
            shell_extension.files.Add(new PackageFile(@"Serilog.Sinks.File.dll"));
            shell_extension.files.Add(new PackageFile(@"SharpRaven.dll"));
            shell_extension.files.Add(new PackageFile(@"SharpShell.dll"));
            shell_extension.files.Add(new PackageFile(@"ShellExtension.dll"));
            shell_extension.files.Add(new PackageFile(@"ShellExtension.dll.config"));
            shell_extension.files.Add(new PackageFile(@"syncshell_register.exe"));
            shell_extension.files.Add(new PackageFile(@"syncshell_unregister.exe"));
            shell_extension.files.Add(new PackageFile(@"infinity\win-sync-shellext.txt"));
            return shell_extension;
        }

        public static PackageComponent SyncDistComponent(string syncDaemon, string syncShell, string gatewayShell)
        {
            // Three executables are renamed from package fields; this component lists no .config
            // entry for any of them.
            string install_folder = @"Sync Dist";

            PackageComponent sync_dist = new PackageComponent(install_folder);
            sync_dist.files.Add(new PackageFile(@"welderix_sync_daemon.exe", syncDaemon));
            sync_dist.files.Add(new PackageFile(@"welderix_sync_shell.exe", syncShell));
            sync_dist.files.Add(new PackageFile(@"welderix_gateway_shell.exe", gatewayShell));
            // This config.json comes from the distribution root, while the GalmeTix one comes from
            // infinity\. Both install as config.json, but in different component folders, so their
            // targets do not collide.
            sync_dist.files.Add(new PackageFile(@"config.json"));
            sync_dist.files.Add(new PackageFile(@"start_process.exe"));
            sync_dist.files.Add(new PackageFile(@"start_process.exe.config"));
            sync_dist.files.Add(new PackageFile(@"Newtonsoft.Json.dll"));
            sync_dist.files.Add(new PackageFile(@"SharpRaven.dll"));
            return sync_dist;
        }

        public static PackageComponent UninstallerComponent()
        {
            string install_folder = @"Uninstaller";

            PackageComponent uninstaller = new PackageComponent(install_folder);
            uninstaller.files.Add(new PackageFile(@"uninstall.exe"));
            uninstaller.files.Add(new PackageFile(@"uninstall.exe.config"));
            // The icon's installed name is a fixed literal rather than a package field, so
            // SetDistFileNames does not affect it.
            uninstaller.files.Add(new PackageFile(@"register_uninstaller.ico", @"oxygenuninstaller.ico"));
            uninstaller.files.Add(new PackageFile(@"infinity\Serilog.dll"));
            uninstaller.files.Add(new PackageFile(@"infinity\Serilog.xml"));
            uninstaller.files.Add(new PackageFile(@"infinity\Serilog.Sinks.File.dll"));
            uninstaller.files.Add(new PackageFile(@"infinity\Serilog.Sinks.File.xml"));
            uninstaller.files.Add(new PackageFile(@"Newtonsoft.Json.dll"));
            uninstaller.files.Add(new PackageFile(@"SharpRaven.dll"));
            return uninstaller;
        }
    }
}

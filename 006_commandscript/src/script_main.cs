/*
 * Entry point of the install coordinator. configure reads the installer name, product folder and
 * optional option from the command line, sets up TLS, error reporting and logging, builds and
 * configures the product package and hands all of it to command_args; execute then runs the
 * default command through dispatch. Any exception escaping either step is reported to the
 * error-reporting service at fatal level, logged when the logger exists, and ends the process with
 * code 1. Argument errors end it earlier with code 4.
 */
namespace command_script
{
    using System;
    using System.Net;

    class script_main
    {
        public static InstallerCommon.Logger scriptLogger = null;

        static void Main(string[] args)
        {
            try
            {
                configure();

                execute("default_command");
            }
            catch (Exception ex)
            {
                // The report is sent before the logger check, so it is attempted even when
                // configure failed before creating the logger.
                string evt_id = welderix.Util.Sentry.SendErrorToSentry(ex, $"Unhandled Exception: install_coordinator", SharpRaven.Data.ErrorLevel.Fatal);

                // Log the exception
                if (scriptLogger != null)
                {
                    scriptLogger.log($"Unhandled Exception: install_coordinator : {ex.Message}");
                    scriptLogger.log($"Stack Trace : {ex.StackTrace}");
                }

                // Exit with code = 1
                System.Environment.Exit(1);
            }
        }

        public static void configure()
        {
            // Setup the protocols for sending REST api calls to secured servers.
            ServicePointManager.UseNagleAlgorithm = true;
            ServicePointManager.DefaultConnectionLimit = 40;
            // Clears SSL3, TLS 1.0 and TLS 1.1 from whatever protocols are already enabled and
            // adds TLS 1.2, leaving any other enabled protocols untouched.
            ServicePointManager.SecurityProtocol &= ~SecurityProtocolType.Ssl3;
            ServicePointManager.SecurityProtocol &= ~SecurityProtocolType.Tls;
            ServicePointManager.SecurityProtocol &= ~SecurityProtocolType.Tls11;
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            // Defines installer_coordinator configuration
            InstallerCommon.InstallerConfig installerConfig = new InstallerCommon.InstallerConfig(Product.Package.BuildConfig.programfiles_install_folder);
            // Read from the install config and used here only as a tag in error reports.
            int productVersion = installerConfig.installVersion.version;

            // Get sentry settings
            System.Collections.Generic.Dictionary<string, object> dict = new System.Collections.Generic.Dictionary<string, object>();
            dict.Add("diagnostics.sentry.enabled", Product.Package.BuildConfig.diagnosticsSentryEnabled);
            dict.Add("diagnostics.sentry.project.id", Product.Package.BuildConfig.diagnosticsSentryProjectId);
            dict.Add("diagnostics.sentry.project.name", Product.Package.BuildConfig.diagnosticsSentryProjectName);
            dict.Add("diagnostics.sentry.uri", Product.Package.BuildConfig.diagnosticsSentryUri);
            dict.Add("diagnostics.sentry.server.name", "win.desktop");
            dict.Add("diagnostics.sentry.build.environment", "NA");
            dict.Add("diagnostics.sentry.product_id", installerConfig.productId);
            dict.Add("diagnostics.sentry.product_version", productVersion);
            dict.Add("diagnostics.sentry.message.max", 25);

            welderix.Util.Sentry.update_config(dict);

            string appInstallerName = null;
            string instOption = null;

            // Define the logging information
            System.Collections.Generic.Dictionary<string, object> log_dict = new System.Collections.Generic.Dictionary<string, object>();
            // A relative path, so logging starts in the current working directory until it is
            // moved to the user install folder below.
            log_dict.Add("log.path", ".\\install_coordinator.log");
            log_dict.Add("operations.log.enabled", true);
            InstallerCommon.Logger.update_config(log_dict);

            // make the script Logger
            scriptLogger = new InstallerCommon.Logger();

            // Index 0 holds the program path, so the installer name is at 1, the product folder at
            // 2 and the optional option at 3.
            string[] args = System.Environment.GetCommandLineArgs();

            // With fewer than two user arguments the process exits with 4 here, which bypasses
            // Main's catch; for example, passing only an installer name gives a length of 2.
            if (args.Length < 3)
            {
                scriptLogger.log(string.Format("install_coordinator error. Incorrect command argument length of [{0}].  There should be 3 arguments.", args.Length));
                System.Environment.Exit(4);
            }
            appInstallerName = args[1];
            string productFolder = args[2];
            // Every pair of backslashes becomes a single one.
            productFolder = productFolder.Replace(@"\\", @"\");  // Catch if the productFolder arg has 2 backslashes

            // The option is read only when exactly three user arguments are given, so a fourth or
            // later argument leaves it null.
            if (args.Length == 4)
            {
                instOption = args[3];
            }

            // Get the unformatted build number from {product folder}\.install_buildnum
            int distribution_buildnum;
            InstallerCommon.Utils.get_distribution_buildnum(productFolder, scriptLogger, out distribution_buildnum);

            // Get the unformatted build number from {product folder}\infinity\.install_buildnum
            int distribution_buildnum_infinityFolder;
            // The same lookup in the infinity subfolder; its result is passed to ProductPackage as
            // a separate value.
            InstallerCommon.Utils.get_distribution_buildnum(System.IO.Path.Combine(productFolder, "infinity"), scriptLogger, out distribution_buildnum_infinityFolder);

            // Make the pPackage manipulation object
            Product.Package.ProductPackage pPackage = new Product.Package.ProductPackage(installerConfig.productId, installerConfig.installFolderNameGalmeTix, distribution_buildnum, 0, distribution_buildnum_infinityFolder, productFolder, installerConfig.systemPathProgram, installerConfig.systemPathUserLocalAppdata, false);

            // Set the distribution application names into the package
            pPackage.SetDistFileNames(installerConfig.syncApplicationName, installerConfig.galmeTixServceName, installerConfig.syncDaemonName, installerConfig.syncShellName, installerConfig.gatewayShellName, installerConfig.shellExtName, installerConfig.syncmfInfFileName, installerConfig.syncmfCatFileName, installerConfig.syncmfSysFileName, installerConfig.autoUpgraderName, installerConfig.supportDiagnosticName);

            // Both calls finish before the package is handed to command_args, which reads its
            // distributionPath and component paths.
            pPackage.InstallStatus(installerConfig);
            pPackage.ConfigurePackage();

            // Start
            scriptLogger.log($"installer_coordinator starting for [{InstallerCommon.Utils.get_current_user()}]");

            // Store the install_coordinator.log to the export folder
            try
            {
                // The path names the log file itself; its parent directory is created, and if any
                // step fails the empty catch leaves logging at the original path.
                string export_folder = System.IO.Path.Combine(installerConfig.userInstallPath, "Installer", "install_coordinator.log");
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(export_folder));
                scriptLogger.log_path = export_folder;
                // The start line is logged again so that it also appears in the new log file.
                scriptLogger.log($"installer_coordinator starting for [{InstallerCommon.Utils.get_current_user()}]");
            }
            catch { }

            // Configure the dispatch argumants
            command_script.handlers.command_args.default_config(
                appInstallerName,
                pPackage,
                installerConfig,
                scriptLogger,
                instOption
            );
        }

        /// <summary>
        /// Called by Main only after configure, so command_args is already filled when the command
        /// runs.
        /// </summary>
        public static void execute(string command_process)
        {
            command_script.handlers.dispatch.command_arg_dispatcher(command_process);
        }
    }
}

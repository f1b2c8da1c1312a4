/*
 * Runs the product's installer executables from the package's distribution folder as elevated
 * child processes and chains them by exit code. default_config must be called first to fill the
 * shared static fields. default_command then starts the named installer through install_product,
 * which blocks until the Exited handler records the child's exit code, and on success starts
 * launch.exe hidden. An upgrade, repair or unexpected-error code leads to one follow-up run of
 * upgrade.exe or repair.exe, and the final code goes to exit, which logs it and ends the whole
 * process.
 */
namespace command_script.handlers
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;

    public static class command_args
    {
        /// <summary>
        /// Codes the child installers return: 99 means success, while 88, 77 and 66 make
        /// default_command chain another installer; these are mutable public fields, not constants.
        /// </summary>
        public static int SUCCESS_EXIT_CODE = 99;
        public static int UPGRADE_EXIT_CODE = 88;
        public static int REPAIR_EXIT_CODE = 77;
        public static int UNEXPECTED_ERROR_EXIT_CODE = 66;

        public static string appInstallerName = null;
        public static string installerOption = null;
        public static Product.Package.ProductPackage productPackage = null;
        public static InstallerCommon.InstallerConfig installerConfig = null;
        public static InstallerCommon.Logger scriptLogger = null;

        /// <summary>
        /// Written by installProcessExited on the event thread and polled by install_product; both
        /// are reset at the start of each run.
        /// </summary>
        private static int installer_exit_code = 0;
        private static bool install_process_completed = false;

        /// <summary>
        /// Logs, then ends the host process with exit_code; scriptLogger must already be set by
        /// default_config.
        /// </summary>
        public static void exit(int exit_code, string message)
        {
            scriptLogger.log($"exit [exit_code:{exit_code.ToString()}] {message}");
            System.Environment.Exit(exit_code);
        }

        /// <summary>
        /// The three checks run once each and in this order, so an upgrade returning 77 is followed
        /// by a repair, but a repair returning 88 starts no upgrade. Example: the installer returns
        /// 88, upgrade.exe returns 66, repair.exe returns 99; install_product then starts
        /// launch.exe and returns 0, so the process exits with 0.
        /// </summary>
        public static void default_command()
        {
            // Install cloud
            int exit_code = install_product(appInstallerName, installerOption);

            // Check if upgrade is requested
            if (exit_code == UPGRADE_EXIT_CODE)
            {
                scriptLogger.log(string.Format("Upgrade requested. Configuring to start upgrade.exe"));
                // Chained runs pass no option, so upgrade.exe receives only the quoted
                // distribution path.
                exit_code = install_product("upgrade.exe", null);
            }

            // Check if repair is requested
            if (exit_code == REPAIR_EXIT_CODE)
            {
                scriptLogger.log(string.Format("Repair requested. Configuring to start repair.exe"));
                exit_code = install_product("repair.exe", null);
            }

            // Check if unexpected error returned. If so repair.
            if (exit_code == UNEXPECTED_ERROR_EXIT_CODE)
            {
                scriptLogger.log(string.Format("Unexpected exception returned. Starting Repair."));
                exit_code = install_product("repair.exe", null);
            }
           
            exit(exit_code, "");
        }

        /// <summary>
        /// Returns 0 when the child exited with 99 and launch.exe was started, the child's own code
        /// when it was not 99, 2 when no launch path was found, and 3 when any exception is thrown,
        /// for example when the installer cannot be started.
        /// </summary>
        private static int install_product(string installerName, string instOption)
        {
            // Clearing the flag keeps a previous run's completion from ending this run's wait
            // early.
            installer_exit_code = 0;
            install_process_completed = false;
            string installerFilePath = Path.Combine(productPackage.distributionPath, installerName);
            try
            {
                scriptLogger.log($"starting [{installerFilePath}]");
                Process installer = new Process();
                installer.StartInfo = new ProcessStartInfo(installerFilePath);
                // The runas verb asks Windows to start the installer elevated.
                installer.StartInfo.Verb = "runas";
                // The distribution path always comes first in quotes, and the option, when given,
                // follows unquoted.
                if (instOption != null)
                    installer.StartInfo.Arguments = string.Format("\"{0}\" {1}", productPackage.distributionPath, instOption);
                else
                    installer.StartInfo.Arguments = string.Format("\"{0}\"", productPackage.distributionPath);
                installer.StartInfo.CreateNoWindow = false;
                installer.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                // Exited is raised only when this is set, so without it the wait loop below would
                // never end.
                installer.EnableRaisingEvents = true;
                installer.Exited += new EventHandler(installProcessExited);
                installer.Start();

                // wait for the process to return
                while (!install_process_completed)
                {
                    // Polls every 50 ms until installProcessExited sets the flag; there is no
                    // timeout.
                    Thread.Sleep(50);
                }

                // check installer exit code
                if (installer_exit_code != SUCCESS_EXIT_CODE)
                {
                    scriptLogger.log(string.Format("install error. {0} did not return 99 success code. returned [exit_code:{1}]", installerName, installer_exit_code));
                    return installer_exit_code;
                }

                // return success
                scriptLogger.log(string.Format("{0} completed [success code {1}]", installerName, installer_exit_code));

                // Find launch application to start the system tray process
                string launchFile = productPackage.GetComponentFilePath("Installer", "launch.exe");
                // A null path returns 2 in place of the installer's success code.
                if (launchFile == null)
                {
                    scriptLogger.log(string.Format("{0} error. Bad launch path", installerName));
                    return 2;
                }

                // Start launch.exe with provided path
                scriptLogger.log(string.Format("starting launch.exe [{0}]", launchFile));

                Process launch = new Process();
                launch.StartInfo = new ProcessStartInfo(launchFile);
                launch.StartInfo.CreateNoWindow = true;
                launch.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                // launch.exe is started and not waited for, and its exit code is not read.
                launch.Start();

                scriptLogger.log(string.Format("{0} completed", installerName));
                return 0;
            }
            catch (Exception e)
            {
                scriptLogger.log(string.Format("{0} error. Unexpected exception [{1}]", installerName, e.Message));
                // Any exception becomes 3, which matches none of the chain codes, so
                // default_command exits with 3 unless an earlier check already chained.
                return 3;
            }
        }

        /// <summary>
        /// Stores the exit code before setting the completion flag, so the polling loop finds the
        /// code already written when it stops waiting.
        /// </summary>
        private static void installProcessExited(object sender, System.EventArgs e)
        {
            Process installer = sender as Process;
            installer_exit_code = installer.ExitCode;
            install_process_completed = true;
        }

        /// <summary>
        /// Must run before default_command; stores the collaborators as the shared static state
        /// every other method here reads.
        /// </summary>
        public static void default_config(string installer_name, Product.Package.ProductPackage pPackage, InstallerCommon.InstallerConfig iConfig, InstallerCommon.Logger sLogger, string installer_option)
        {
            appInstallerName = installer_name;
            productPackage = pPackage;
            installerConfig = iConfig;
            scriptLogger = sLogger;
            installerOption = installer_option;
        }
    }
}

/*
 * Repairs an installed product from a distribution package. dispatch takes the
 * check_product_installation request. check_product_installation reads build numbers and the
 * install state into a ProductPackage, then either shows why no repair is possible or calls
 * repair. repair points the shared logger at a repair log, records diagnostics in a RepairStatus,
 * stops related processes, runs the installed unregister tools and hands everything to
 * RepairProduct.repair_product. On status 1 it updates the application config and ends the process
 * with SUCCESS_EXIT_CODE; on any other status it shows an error dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using static drive_repair.ui.loader;
using InstallerCommon;
using Product.Package;
using System.IO.Compression;
using System.Threading;
using drive_repair.ui.confirm_window;



namespace drive_repair.handlers.view_handlers
{
    class install
    {
        /// <summary>
        /// Exit code the process ends with through Environment.Exit after a successful repair.
        /// </summary>
        public static int SUCCESS_EXIT_CODE = 99; // Success            
        public static int UPGRADE_EXIT_CODE = 88;
        public static int REPAIR_EXIT_CODE = 77;
        
        /// <summary>
        /// Set by dispatch and read later by check_product_installation for the build-number
        /// lookups, so it keeps the path exactly as it was passed, before the backslash clean-up.
        /// </summary>
        public static string install_package_path;
        /// <summary>
        /// Only one view name is handled. Any other name hits Debug.Assert(false), which stops a
        /// debug build and does nothing in a release build. A missing installPackagePath key throws
        /// KeyNotFoundException.
        /// </summary>
        public static void dispatch(string view_name, Dictionary<string, object> parameters)
        {

            switch (view_name)
            {
                case "check_product_installation":
                    install_package_path = (string)parameters["installPackagePath"];
                    check_product_installation(install_package_path);
                    break;
                default:
                    Debug.Assert(false);
                    break;
            }
        }

        /// <summary>
        /// In the path, each pair of backslashes becomes one, so C:\dist\\pkg turns into
        /// C:\dist\pkg. A run of three becomes two, because Replace scans left to right without
        /// overlapping matches.
        /// </summary>
        static void check_product_installation(string dist_package_path)
        {
            // Strip out any double slashes and replace with single slash.
            dist_package_path = dist_package_path.Replace("\\\\","\\");

            // The product configuration is built from the Program Files install folder fixed in
            // BuildConfig.
            var dt = Product.Package.BuildConfig.programfiles_install_folder;               
            var installer_config = new InstallerCommon.InstallerConfig(dt);
            var title_repair = string.Format("{0} Repair", installer_config.productName);
            // Progress dialog shown while the package is checked; its instance is passed on to
            // repair.
            var instance = drive_repair.ui.confirm_window.window.show_confirm_dialog_with_cancel(title_repair, "/RunBoldPreparing to repair ...." + "/RunNormal", "", true, null, true);
            int cur_ver, dri_ver;
            // Build numbers come from the package root and from a subfolder of it; cur_ver and
            // dri_ver feed the ProductPackage below.
            Utils.get_distribution_buildnum(install_package_path, (Logger)App.runtime.services["logger"], out cur_ver);
            Utils.get_distribution_buildnum(Path.Combine(install_package_path, "infinity"), (Logger)App.runtime.services["logger"], out dri_ver);

            var productPackage = new ProductPackage(
                installer_config.productId,
                installer_config.installFolderNameGalmeTix,
                cur_ver, 0, dri_ver,
                dist_package_path,
                installer_config.systemPathProgram,
                installer_config.systemPathUserLocalAppdata,
                false);
            productPackage.SetDistFileNames(
                installer_config.syncApplicationName,
                installer_config.galmeTixServceName,
                installer_config.syncDaemonName,
                installer_config.syncShellName,                
                installer_config.gatewayShellName,
                installer_config.shellExtName,

                installer_config.syncmfInfFileName,
                installer_config.syncmfCatFileName,
                installer_config.syncmfSysFileName,
                installer_config.autoUpgraderName,
                installer_config.supportDiagnosticName);
            // Fills notInstalled and olderVersion, which choose the branch below. Not installed is
            // tested first, so it wins if both flags are set.
            productPackage.InstallStatus(installer_config);

            if (productPackage.notInstalled == true) //if current version is not installed
            {
                drive_repair.ui.confirm_window.window.show_confirm_dialog_with_cancel(title_repair, "/RunBoldNot Installed" + "/RunNormal", "Cannot repair. There is not a current version installed.", false, null, true);
            }
            else if (productPackage.olderVersion == true)
            {
                drive_repair.ui.confirm_window.window.show_confirm_dialog_with_cancel(title_repair, "/RunBoldOutdated Version" + "/RunNormal", "Cannot repair from this installer. You have a newer version installed.", false, null, true);

            }
            else
            {
                // The package is configured and the repair run only when a current version is
                // installed and it is not newer than this package.
                productPackage.ConfigurePackage();                
                repair(instance, productPackage, installer_config);
            }
        }

        public static void repair(dialog_instance instance, ProductPackage productPackage, InstallerConfig installerConfig)
        {


            try
            {
                // The log goes to <systemPathSystem>\<productId>\Installer\repair.log, and
                // CreateDirectory makes every missing folder on that path. Any failure is ignored,
                // and the logger keeps the path it already had.
                var log_path = Path.Combine(installerConfig.systemPathSystem, installerConfig.productId, "Installer", "repair.log");
                Directory.CreateDirectory(Path.GetDirectoryName(log_path));
                ((Logger)App.runtime.services["logger"]).log_path = log_path;
            }
            catch
            {

            }
           
            ((Logger)App.runtime.services["logger"]).log("Admin Repairing:");
            ((Logger)App.runtime.services["logger"]).log(string.Format("[{0}]", installerConfig.productName));
            ((Logger)App.runtime.services["logger"]).log(string.Format("[{0}]", installerConfig.productId));
            ((Logger)App.runtime.services["logger"]).log(string.Format("[{0}]", installerConfig.programFilesX86FolderName));
            ((Logger)App.runtime.services["logger"]).log(string.Format("[{0}]", installerConfig.productGuid));
            ((Logger)App.runtime.services["logger"]).log(string.Format("[{0}]", installerConfig.syncmfAltitude));
            ((Logger)App.runtime.services["logger"]).log(string.Format("app.partner.shellext.server.tcp.host.port [{0}]", installerConfig.shellExtPort));
            ((Logger)App.runtime.services["logger"]).log(string.Format("app.partner.shell_extension.server.http.url [{0}]", installerConfig.shellExtServerUrl));
            ((Logger)App.runtime.services["logger"]).log(string.Format("app.partner.sync.app.http.url [{0}]", installerConfig.syncAppUrl));
            ((Logger)App.runtime.services["logger"]).log(string.Format("app.partner.daemon.sync.http.url [{0}]", installerConfig.syncDaemonUrl));
            ((Logger)App.runtime.services["logger"]).log(string.Format("galmetix.server.url [{0}]", installerConfig.galmeTixUrl));

            ((Logger)App.runtime.services["logger"]).log("Beginning Repair Diagnostics");

            // Collects the diagnostics and choices that repair_product receives at the end.
            var repair_status = new RepairStatus();

            var title_repair = string.Format("{0} Repair", installerConfig.productName);
            drive_repair.ui.confirm_window.window.show_confirm_dialog_with_cancel(title_repair, "/RunBoldRepairing ..." + "/RunNormal", "", true, null, true);

            

            // Build numbers are recorded in the status object and the log before anything is
            // stopped or removed.
            repair_status.installed_version = productPackage.installedPackageBuild;
            ((Logger)App.runtime.services["logger"]).log("Current Version Installed : " + productPackage.installedPackageBuild);


            ((Logger)App.runtime.services["logger"]).log("Repair Version to Install : " + productPackage.packageBuild);


            repair_status.upgrade_galmetix_version = productPackage.packageGalmeTixBuild;
            repair_status.installed_galmetix_version = productPackage.installedGalmeTixBuild;
            ((Logger)App.runtime.services["logger"]).log("Current GalmeTix Version Installed : " + productPackage.installedGalmeTixBuild);
            ((Logger)App.runtime.services["logger"]).log("Repair GalmeTix Version to Install : " + productPackage.packageGalmeTixBuild);


            // The service is looked up by file name without extension; for example, a service name
            // of svc.exe is pinged as svc.
            repair_status.galmetix_service_running = Utils.ping_service(Path.GetFileNameWithoutExtension(installerConfig.galmeTixServceName));
            if (repair_status.galmetix_service_running)
                ((Logger)App.runtime.services["logger"]).log("ValmeLor is running");
            else
                ((Logger)App.runtime.services["logger"]).log("Repair fault : ValmeLor is not running");


            repair_status.sync_daemon_running = Utils.is_python_package_running(installerConfig.syncDaemonName);
            if (repair_status.sync_daemon_running)
                ((Logger)App.runtime.services["logger"]).log(installerConfig.syncDaemonName + " sync daemon process is running");
            else
                ((Logger)App.runtime.services["logger"]).log("Repair fault : " + installerConfig.syncDaemonName + " sync daemon process is not running");


            var sync_app_exepath = productPackage.GetInstalledComponentFilePath(installerConfig.productId, installerConfig.syncApplicationName);
            // File.Exists returns false rather than throwing for a null or malformed path, so a
            // missing component path simply counts as absent.
            repair_status.sync_app_exists = System.IO.File.Exists(sync_app_exepath);
            if (repair_status.sync_app_exists)
                ((Logger)App.runtime.services["logger"]).log(installerConfig.syncApplicationName + " app is present");
            else
                ((Logger)App.runtime.services["logger"]).log("Repair fault : " + installerConfig.syncApplicationName + " app is not found");


            // Set to true whatever the checks above found.
            repair_status.install_galmetix = true;

            ((Logger)App.runtime.services["logger"]).log("Repair in process");

            installerConfig.installVersion.set_version("0");

            ((Logger)App.runtime.services["logger"]).log("Installed version cleared");
            // All the stops share one try block, so the first one that throws skips every stop
            // after it. The error is logged and the repair goes on.
            try
            {
                Utils.stop_process(installerConfig.syncApplicationName);
                Utils.stop_process(installerConfig.syncDaemonName);
                Utils.stop_process(installerConfig.shellExtName);
                Utils.stop_process(installerConfig.syncShellName);
                Utils.stop_process(installerConfig.gatewayShellName);
                Utils.stop_process(installerConfig.autoUpgraderName);

                // Installer helper tools are stopped by process name as well.
                Utils.stop_process("install");
                Utils.stop_process("upgrade");
                Utils.stop_process("uninstall");
                Utils.stop_process("syncmf_register");
                Utils.stop_process("syncmf_unregister");
                Utils.stop_process("syncminifilter_install");
                Utils.stop_process("syncminifilter_uninstall");
                Utils.stop_process("RegisterInfinity");
                Utils.stop_process("UnregisterInfinity");
                Utils.stop_process("syncshell_register");
                Utils.stop_process("syncshell_unregister");
            }
            catch (Exception ex)
            {
                ((Logger)App.runtime.services["logger"]).log("Unable to close the running applications.");
                ((Logger)App.runtime.services["logger"]).log(ex.ToString());
            }
            ((Logger)App.runtime.services["logger"]).log("Repair : stopped running application process");

            ((Logger)App.runtime.services["logger"]).log(string.Format("Beginning UnregisterInfinity"));
            //UnregisterGalmeTix Unregister
            var unregisterInfinity_filepath = productPackage.GetInstalledComponentFilePath("GalmeTix", "UnregisterInfinity.exe");
            // A null path means the component was not found. A nonzero exit code is only logged
            // and does not stop the repair.
            if (unregisterInfinity_filepath != null)
            {
                var exit_code = Utils.start_process(unregisterInfinity_filepath, null, null, true, true, out var output);
                if (exit_code != 0)
                    ((Logger)App.runtime.services["logger"]).log(string.Format("UnregisterInfinity did not succeed [exit_code:{0}] [{1}]", exit_code.ToString(), unregisterInfinity_filepath));
                else
                    ((Logger)App.runtime.services["logger"]).log(string.Format("UnregisterInfinity completed [{0}]", unregisterInfinity_filepath));
            }
            else
            {
                ((Logger)App.runtime.services["logger"]).log("UnregisterInfinity failed. The UnregisterInfinity.exe is not found.");
            }

            ((Logger)App.runtime.services["logger"]).log("Beggining filter driver syncmf_unregister");
            //Unregister syncminifilter
            var syncmf_unregister = productPackage.GetInstalledComponentFilePath("GalmeTix", "syncmf_unregister.exe");
            if (syncmf_unregister != null)
            {
                ((Logger)App.runtime.services["logger"]).log(string.Format("Starting syncmf_unregister script [{0}]", syncmf_unregister));
                // Started directly rather than through Utils.start_process. The wait polls
                // HasExited every 500 ms, which blocks this thread until the tool exits, and the
                // exit code is only logged.
                Process p = new Process();
                try
                {

                    p.StartInfo.Verb = "runas";
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    p.StartInfo.FileName = syncmf_unregister;
                    p.Start();
                    ((Logger)App.runtime.services["logger"]).log("Waiting for syncmf_unregister script to complete");
                    while (!p.HasExited)
                    {
                        Thread.Sleep(500);
                    }
                    ((Logger)App.runtime.services["logger"]).log(string.Format("syncmf_unregister completed [exitcode:{0}]", p.ExitCode.ToString()));
                }
                catch (Exception ex)
                {
                    ((Logger)App.runtime.services["logger"]).log("start syncmf_unregister Unexpected Exception : " + ex.Message);
                }
                finally
                {
                    // Dispose runs in finally, so the process object is released even when Start
                    // or the wait throws.
                    p.Dispose();
                }
            }

          
            ((Logger)App.runtime.services["logger"]).log(string.Format("Beginning syncshell_unregister"));
            var syncshell_unregister = productPackage.GetInstalledComponentFilePath("Shell Extension", "syncshell_unregister.exe");
            if (syncshell_unregister != null)
            {
                // Unlike the earlier unregister steps, this one also checks that the file exists.
                // When it does not, the step is skipped without a log line.
                if (File.Exists(syncshell_unregister))
                {
                    var exit_code = Utils.start_process(syncshell_unregister, null, null, true, true, out var output);
                    if (exit_code != 0)
                        ((Logger)App.runtime.services["logger"]).log("syncshell_unregister [" + syncshell_unregister + "] did not succeed : exit_code: " + exit_code.ToString());
                    else
                        ((Logger)App.runtime.services["logger"]).log("syncshell_unregister [" + syncshell_unregister + "] successfully executed.");
                }
            }

            // Fixed two-second pause between the unregister tools and the repair itself.
            System.Threading.Thread.Sleep(2000);

            var status = InstallerCommon.RepairProduct.repair_product
                   (productPackage, installerConfig, repair_status, (Logger)App.runtime.services["logger"], false);
            // repair_product reports success as 1; any other value is shown to the user in
            // brackets at the end of the error message.
            if (status == 1)
            {
                // Update the config values in the applicaton                                
                var appConfigValues = new InstallerCommon.ApplicationConfig.AppConfigValues();
                appConfigValues.appConfigValues = new Dictionary<string, string>();
                // The config path is the application file name with .config appended, so App.exe
                // gives App.exe.config. It is resolved through GetComponentFilePath rather than
                // the installed-path lookup used above, and only the one gateway URL key is
                // written.
                appConfigValues.appConfigPath = productPackage.GetComponentFilePath(installerConfig.productId, installerConfig.syncApplicationName + ".config");
                appConfigValues.appConfigValues.Add("canopyGatewayHttpUrl", Product.Package.BuildConfig.canopy_gateway_http_url);
                InstallerCommon.ApplicationConfig.updateAppConfig(appConfigValues);
                
                             
                // Ends the whole process here, so nothing after this line runs on success.
                Environment.Exit(SUCCESS_EXIT_CODE);
            }
            else
            {
                string message = "An error occured reparing the application. Please restart your computer then install the update again.\r\n[" + status.ToString() + "]";
                // On failure the method returns after the dialog, with the processes already
                // stopped and the unregister tools already run.
                drive_repair.ui.confirm_window.window.show_confirm_dialog_with_cancel(title_repair, "", message, false, null, true); return;

            }


        }

    }
}

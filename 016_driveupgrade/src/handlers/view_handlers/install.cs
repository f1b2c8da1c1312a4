/*
 * Handles the install-related views that the dispatcher routes here and drives an upgrade of the
 * installed product from a distribution package. dispatch branches on the view name. For
 * "check_product_installation" it stores the package path in install_package_path, and
 * check_product_installation then compares the package with the installed product. That method
 * either shows a refusal dialog or calls upgrade. upgrade records diagnostics, clears the
 * installed version, stops related processes, unregisters GalmeTix components when needed and
 * calls UpgradeProduct.upgrade_product. It ends with exit code 99 on success, or shows a dialog
 * whose parameters name the "uninstall" and "repair" views handled by dispatch.
 */
using InstallerCommon;
using welderix.Util;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Threading;

namespace drive_upgrade.handlers.view_handlers
{
    class install
    {
        /// <summary>
        /// Process exit codes tell the launching process the result: SUCCESS_EXIT_CODE ends a
        /// completed upgrade and REPAIR_EXIT_CODE answers the "repair" view.
        /// </summary>
        public static int SUCCESS_EXIT_CODE = 99;
        public static int UPGRADE_EXIT_CODE = 88;
        public static int REPAIR_EXIT_CODE = 77;
        public static int UNEXPECTED_ERROR_EXIT_CODE = 66;

        /// <summary>
        /// Static so that upgrade can put the package path into its repair parameters. It is
        /// assigned only in the "check_product_installation" case of dispatch and stays null until
        /// that case runs.
        /// </summary>
        public static string install_package_path;

        public static void dispatch(string view_name, Dictionary<string, object> parameters)
        {
            switch (view_name)
            {
                case "check_product_installation":
                    // Both keys are required: a missing key throws KeyNotFoundException and a
                    // wrong value type throws InvalidCastException, and neither is caught here.
                    install_package_path = (string)parameters["installPackagePath"];
                    var forceMajorUpdate = (bool)parameters["forceMajorUpdate"];
                    check_product_installation(install_package_path, forceMajorUpdate);
                    break;
                case "repair":
                    // Ends the process at once with code 77, so the break after it is never
                    // reached and any parameters are ignored.
                    Environment.Exit(install.REPAIR_EXIT_CODE);
                    break;

                case "uninstall":
                    // The uninstaller path arrives nested under "continueParameters", the same
                    // shape that upgrade builds for its Uninstall button.
                    var continueParameters = (Dictionary<string, object>)parameters["continueParameters"];
                    var uninstallPath = (string)continueParameters["uninstallPath"];

                    string output = "";
                    // The exit code from start_process is not examined; exit is requested whatever
                    // the uninstaller returned.
                    Utils.start_process(uninstallPath, null, null, true, false, out output);
                    drive_upgrade.controllers.lifecycle.Instance.request_exit();
                    break;
                default:
                    // Debug.Assert is compiled only into debug builds, so in a release build an
                    // unknown view name is silently ignored.
                    Debug.Assert(false);
                    break;
            }
        }
        
        /// <summary>
        /// Decides whether the package may be applied to what is installed, and calls upgrade only
        /// when the product can be upgraded and its installed build is above the configured limit.
        /// Every refusal shows a dialog and returns without ending the process.
        /// </summary>
        static void check_product_installation(string dist_package_path, bool forceMajorUpdate) 
        {
            // Collapses doubled separators, so a path such as C:\\dist\\pkg becomes C:\dist\pkg.
            // Only this local copy changes; the static install_package_path keeps the text it was
            // given.
            dist_package_path = dist_package_path.Replace(@"\\", @"\");
            InstallerConfig installerConfig = new InstallerConfig(Product.Package.BuildConfig.programfiles_install_folder);
            string upgradeAppTitle = $"{installerConfig.productName} Update";
            // The returned dialog is kept because it is passed to upgrade as its dialog instance.
            var window = drive_upgrade.ui.confirm_window.window.show_confirm_dialog_with_cancel(upgradeAppTitle, "/RunBoldPreparing to update ..../RunNormal", "", true, null, true);

            var productId = installerConfig.productId;
            var programFilesFoldername = installerConfig.installFolderNameGalmeTix;
            var packageBuildNumber = 0;
            // Both build numbers start at 0 and are filled through out parameters. They are read
            // from install_package_path and its "infinity" subfolder rather than from the
            // normalised dist_package_path.
            Utils.get_distribution_buildnum(install_package_path, (Logger)App.runtime.services["logger"], out packageBuildNumber);
            var packageGalmeTixBuildNumber = 0;
            Utils.get_distribution_buildnum(Path.Combine(install_package_path, "infinity"), (Logger)App.runtime.services["logger"], out packageGalmeTixBuildNumber);

            Product.Package.ProductPackage productPackage = new Product.Package.ProductPackage(installerConfig.productId, installerConfig.installFolderNameGalmeTix, packageBuildNumber, 0, packageGalmeTixBuildNumber, dist_package_path, installerConfig.systemPathProgram, installerConfig.systemPathUserLocalAppdata, false);
            productPackage.SetDistFileNames(installerConfig.syncApplicationName, installerConfig.galmeTixServceName, installerConfig.syncDaemonName, installerConfig.syncShellName, installerConfig.gatewayShellName, installerConfig.shellExtName, installerConfig.syncmfInfFileName, installerConfig.syncmfCatFileName, installerConfig.syncmfSysFileName, installerConfig.autoUpgraderName, installerConfig.supportDiagnosticName);
            // The flags tested below are read only after InstallStatus has run against
            // installerConfig, so this call must stay ahead of them.
            productPackage.InstallStatus(installerConfig);

            // The flags are tested in this order and the first true one wins. If none is true, the
            // method returns with only the "Preparing" dialog shown.
            if(productPackage.notInstalled)
            {
                drive_upgrade.ui.confirm_window.window.show_confirm_dialog_with_cancel(upgradeAppTitle, "/RunBoldNot Installed/RunNormal", "Cannot update. There is not a current version installed.", false, null, true);
                return;
            } else
            if(productPackage.olderVersion)
            {
                drive_upgrade.ui.confirm_window.window.show_confirm_dialog_with_cancel(upgradeAppTitle, "/RunBoldOutdated Version/RunNormal", "Cannot update. You have a newer version installed.", false, null, true);
                return;
            } else
            if(productPackage.requiresRepair)
            {
                drive_upgrade.ui.confirm_window.window.show_confirm_dialog_with_cancel(upgradeAppTitle, "/RunBoldRepair Required/RunNormal", $"Cannot update. The current installed version '{productPackage.installedPackageBuild}' is the same as this update. This version will have to be Repaired, not Updated.", false, null, true);
                return;
            } else
            if(productPackage.canUpgrade)
            {
                // upgradeLimit is an inclusive ceiling. With a limit of 500, an installed build of
                // 500 is refused and 501 goes on to the upgrade.
                if (productPackage.installedPackageBuild <= installerConfig.upgradeLimit)
                {
                    var exe_path = System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

                    Dictionary<string, object> continueParameters = new Dictionary<string, System.Object>
                    {
                        {"uninstallPath", Path.Combine(exe_path, "uninstall.exe") }
                    };
                    // Both buttons of this dialog name the "exit" window with an empty view, so
                    // either choice leaves the upgrade without uninstalling.
                    Dictionary<string, object> handlerParameters = new Dictionary<string, object>
                    {
                        {"continueWindow", "exit"},
                        {"continueView", ""},
                        {"continueParameters", continueParameters }
                    };

                    Dictionary<string, object> cancelHandlerParameters = new Dictionary<string, object>
                    {
                        {"cancelWindow", "exit"},
                        {"cancelView", ""},
                        {"cancelParameters", new Dictionary<string, object>() }
                    };

                    var message = $"The installed version ({productPackage.installedPackageBuild}) is too old to update to the new version ({productPackage.packageBuild}). Please download the latest version.";
                    drive_upgrade.ui.confirm_window.window.show_confirm_dialog(upgradeAppTitle, "/RunBoldCannot Update/RunNormal", message, "Close", "", false, false, handlerParameters, cancelHandlerParameters, null, false, null, null);
                    return;
                }
                // ConfigurePackage runs only on the path that actually reaches upgrade, after
                // every refusal check has passed.
                productPackage.ConfigurePackage();
                view_handlers.install.upgrade(window, productPackage, installerConfig, forceMajorUpdate);
            }
        }

        /// <summary>
        /// Performs the upgrade in place. On an OK result it writes the gateway URL into the sync
        /// application's config and exits with SUCCESS_EXIT_CODE. On any other result it offers
        /// Uninstall, Repair or Cancel. Any exception after the log setup is sent to Sentry and
        /// produces the same choice, with the Sentry id in the message.
        /// </summary>
        public static void upgrade(drive_upgrade.ui.loader.dialog_instance instance, Product.Package.ProductPackage productPackage, InstallerConfig installerConfig, bool forceMajorUpdate)
        {
            var upgradeAppTitle = $"{installerConfig.productName} Upgrade";
            var installed_version = installerConfig.installVersion.get_version();

            try
            {
                var logPath = Path.Combine(installerConfig.systemPathSystem, installerConfig.productId, "Installer", "upgrade.log");
                Directory.CreateDirectory(Path.GetDirectoryName(logPath));
                ((Logger)App.runtime.services["logger"]).log_path = logPath;
            }
            catch { }

            try
            {
                ((Logger)App.runtime.services["logger"]).log("Admin Upgrading:");
                ((Logger)App.runtime.services["logger"]).log($"[{installerConfig.productName}]");
                ((Logger)App.runtime.services["logger"]).log($"[{installerConfig.productId}]");
                ((Logger)App.runtime.services["logger"]).log($"[{installerConfig.programFilesX86FolderName}]");
                ((Logger)App.runtime.services["logger"]).log($"[{installerConfig.productGuid}]");
                ((Logger)App.runtime.services["logger"]).log($"[{installerConfig.syncmfAltitude}]");
                ((Logger)App.runtime.services["logger"]).log($"app.partner.shellext.server.tcp.host.port [{installerConfig.shellExtPort}]");
                ((Logger)App.runtime.services["logger"]).log($"app.partner.shell_extension.server.http.url [{installerConfig.shellExtServerUrl}]");
                ((Logger)App.runtime.services["logger"]).log($"app.partner.sync.app.http.url [{installerConfig.syncAppUrl}]");
                ((Logger)App.runtime.services["logger"]).log($"app.partner.daemon.sync.http.url [{installerConfig.syncDaemonUrl}]");
                ((Logger)App.runtime.services["logger"]).log($"galmetix.server.url [{installerConfig.galmeTixUrl}]");

                ((Logger)App.runtime.services["logger"]).log($"Beginning update diagnostics");

                // RepairStatus gathers what the diagnostics below find and is handed to
                // upgrade_product, together with the install_galmetix decision.
                RepairStatus repairStatus = new RepairStatus();

                upgradeAppTitle = $"{installerConfig.productName} Upgrade";
                drive_upgrade.ui.confirm_window.window.show_confirm_dialog_with_cancel(upgradeAppTitle, "/RunBoldUpdating .../RunNormal", "", true, null, true);

                repairStatus.installed_version = productPackage.installedPackageBuild;
                ((Logger)App.runtime.services["logger"]).log($"Current Version Installed : {productPackage.installedPackageBuild}");
                ((Logger)App.runtime.services["logger"]).log($"Upgrade Version to Install : {productPackage.packageBuild}");

                repairStatus.upgrade_galmetix_version = productPackage.packageGalmeTixBuild;
                repairStatus.installed_galmetix_version = productPackage.installedGalmeTixBuild;
                ((Logger)App.runtime.services["logger"]).log($"Current GalmeTix Version Installed : {productPackage.installedGalmeTixBuild}");
                ((Logger)App.runtime.services["logger"]).log($"Upgrade GalmeTix Version to Install : {productPackage.packageGalmeTixBuild}");

                // The service is looked up by its name without the extension, so a configured name
                // such as svc.exe is pinged as svc.
                repairStatus.galmetix_service_running = Utils.ping_service(Path.GetFileNameWithoutExtension(installerConfig.galmeTixServceName));
                if (repairStatus.galmetix_service_running) ((Logger)App.runtime.services["logger"]).log(@"ValmeLor is running"); else ((Logger)App.runtime.services["logger"]).log(@"Update fault : ValmeLor is not running");
                repairStatus.sync_daemon_running = Utils.is_python_package_running(installerConfig.syncDaemonName);
                if (repairStatus.sync_daemon_running) ((Logger)App.runtime.services["logger"]).log(installerConfig.syncDaemonName + " sync daemon process is running"); else ((Logger)App.runtime.services["logger"]).log(@"Update fault : " + installerConfig.syncDaemonName + " sync daemon process is not running");

                string syncAppPath = productPackage.GetInstalledComponentFilePath(installerConfig.productId, installerConfig.syncApplicationName);
                repairStatus.sync_app_exists = System.IO.File.Exists(syncAppPath);
                if (repairStatus.sync_app_exists) ((Logger)App.runtime.services["logger"]).log($"{syncAppPath} app is present"); else ((Logger)App.runtime.services["logger"]).log($"Update fault [{syncAppPath}] app is not found");

                ((Logger)App.runtime.services["logger"]).log($"Update in process");

                // The recorded version is cleared before any process is stopped. Nothing in this
                // method sets it again, whether upgrade_product succeeds or not.
                installerConfig.installVersion.set_version("0");
                ((Logger)App.runtime.services["logger"]).log($"Installed version cleared");

                // One try covers every stop_process call. An exception from any of them skips the
                // ones after it, is logged, and the upgrade carries on.
                try
                {
                    Utils.stop_process(installerConfig.syncApplicationName);
                    Utils.stop_process(installerConfig.syncDaemonName);
                    Utils.stop_process(installerConfig.shellExtName);
                    Utils.stop_process(installerConfig.syncShellName);
                    Utils.stop_process(installerConfig.gatewayShellName);
                    Utils.stop_process(installerConfig.autoUpgraderName);
                    Utils.stop_process("install");
                    Utils.stop_process("repair");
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
                catch (Exception e)
                {
                    ((Logger)App.runtime.services["logger"]).log($"Unable to close the running applications.");
                    ((Logger)App.runtime.services["logger"]).log(e.ToString());
                }
                ((Logger)App.runtime.services["logger"]).log($"Update : stopped running application process");
                // GalmeTix is reinstalled if its service is not running, the installed build is
                // lower than the package's, or forceMajorUpdate is set. For example, installed 120
                // and package 121 triggers it, while equal builds with a running service and no
                // force skip this branch.
                if ((!repairStatus.galmetix_service_running || repairStatus.installed_galmetix_version < repairStatus.upgrade_galmetix_version) || forceMajorUpdate)
                {
                    repairStatus.install_galmetix = true;

                    ((Logger)App.runtime.services["logger"]).log($"GalmeTix requires update");
                    ((Logger)App.runtime.services["logger"]).log($"Beginning UnregisterInfinity");
                    // Each unregister tool is first looked up through
                    // GetInstalledComponentFilePath, then under
                    // productIdInstalledMajorBuildPath\GalmeTix.
                    var unregisterinfinityPath = productPackage.GetInstalledComponentFilePath("GalmeTix", "UnregisterInfinity.exe");
                    if (!File.Exists(unregisterinfinityPath))
                        unregisterinfinityPath = Path.Combine(installerConfig.productIdInstalledMajorBuildPath, "GalmeTix", "UnregisterInfinity.exe");

                    if (System.IO.File.Exists(unregisterinfinityPath))
                    {
                        var unregisterinfinityOutput = "";
                        // A nonzero exit code is only logged; the upgrade continues either way.
                        var unregisterinfinityProcessResult = Utils.start_process(unregisterinfinityPath, null, null, true, true, out unregisterinfinityOutput);
                        if (unregisterinfinityProcessResult != 0)
                            ((Logger)App.runtime.services["logger"]).log($"UnregisterInfinity did not succeed [exit_code:{unregisterinfinityProcessResult.ToString()}] [{unregisterinfinityPath}]");
                        else
                            ((Logger)App.runtime.services["logger"]).log($"UnregisterInfinity completed [{unregisterinfinityPath}]");
                    } else
                    {
                        ((Logger)App.runtime.services["logger"]).log($"UnregisterInfinity failed. The UnregisterInfinity.exe is not found.");
                    }

                    ((Logger)App.runtime.services["logger"]).log($"Beggining filter driver syncmf_unregister");
                    var syncmf_unregister_path = productPackage.GetInstalledComponentFilePath("GalmeTix", "syncmf_unregister.exe");
                    if (!File.Exists(syncmf_unregister_path))
                        syncmf_unregister_path = Path.Combine(installerConfig.productIdInstalledMajorBuildPath, "GalmeTix", "syncmf_unregister.exe");

                    if (System.IO.File.Exists(syncmf_unregister_path))
                    {
                        ((Logger)App.runtime.services["logger"]).log($"Starting syncmf_unregister script [{syncmf_unregister_path}]");
                        // This tool is started directly rather than through Utils.start_process,
                        // and its exceptions are caught and logged so the upgrade continues.
                        using (Process p = new Process())
                        {
                            try
                            {
                                p.StartInfo.Verb = "runas";
                                p.StartInfo.UseShellExecute = false;
                                p.StartInfo.CreateNoWindow = true;
                                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                p.StartInfo.FileName = syncmf_unregister_path;

                                p.Start();
                                ((Logger)App.runtime.services["logger"]).log("Waiting for syncmf_unregister script to complete");
                                // Polls every 500 ms with no time limit, so the upgrade waits for
                                // as long as the tool keeps running.
                                while (!p.HasExited)
                                {
                                    Thread.Sleep(500);
                                }

                                // A nonzero code is logged as an error, and the completion line is
                                // written in both cases.
                                if (p.ExitCode != 0)
                                {
                                    ((Logger)App.runtime.services["logger"]).log($"error running syncmf_unregister.exe [exitcode:{p.ExitCode.ToString()}]");
                                }

                                ((Logger)App.runtime.services["logger"]).log($"syncmf_unregister completed [exitcode:{p.ExitCode.ToString()}]");
                            }
                            catch (Exception e)
                            {
                                ((Logger)App.runtime.services["logger"]).log("start syncmf_unregister Unexpected Exception : " + e.Message);
                            }
                        }
                    }

                    ((Logger)App.runtime.services["logger"]).log($"Beginning syncshell_unregister");
                    // The fallback path looks in the "GalmeTix" folder, not "Shell
                    // Extension". If neither file exists, this step is skipped without a log
                    // entry.
                    var syncshell_unregister_path = productPackage.GetInstalledComponentFilePath("Shell Extension", "syncshell_unregister.exe");
                    if (!File.Exists(syncshell_unregister_path))
                        syncshell_unregister_path = Path.Combine(installerConfig.productIdInstalledMajorBuildPath, "GalmeTix", "syncshell_unregister.exe");

                    if (System.IO.File.Exists(syncshell_unregister_path))
                    {
                        var syncshell_unrgister_output = "";
                        var syncshell_unregister_process_result = Utils.start_process(syncshell_unregister_path, null, null, true, true, out syncshell_unrgister_output);
                        if (syncshell_unregister_process_result != 0)
                            ((Logger)App.runtime.services["logger"]).log($"syncshell_unregister [" + syncshell_unregister_path + "] did not succeed : exit_code: " + syncshell_unregister_process_result.ToString());
                        else
                            ((Logger)App.runtime.services["logger"]).log($"syncshell_unregister [" + syncshell_unregister_path + "] successfully executed.");
                    }

                    // A fixed two-second pause after the unregister steps, taken only when
                    // GalmeTix is being reinstalled.
                    Thread.Sleep(2000);
                }
                else
                {
                    ((Logger)App.runtime.services["logger"]).log($"GalmeTix does not require upgrade.");
                }

                // The result decides between the config update plus exit and the failure dialog.
                // Exceptions thrown from here go to the outer catch.
                var upgrade_product_result = InstallerCommon.UpgradeProduct.upgrade_product(productPackage, installerConfig, repairStatus, (Logger)App.runtime.services["logger"], false);
                if (upgrade_product_result == UpgradeProduct.UPGRADE_RESULT.OK)
                {
                    // Runs only on OK. The canopyGatewayHttpUrl value is written to the sync
                    // application's .config before the process exits. If that write throws, the
                    // outer catch shows the unexpected-error dialog instead of exiting.
                    var c = new ApplicationConfig.AppConfigValues();
                    c.appConfigValues = new Dictionary<string, string>();
                    c.appConfigPath = productPackage.GetComponentFilePath(installerConfig.productId, installerConfig.syncApplicationName + ".config");
                    c.appConfigValues.Add("canopyGatewayHttpUrl", Product.Package.BuildConfig.canopy_gateway_http_url);
                    ApplicationConfig.updateAppConfig(c);
                    // Environment.Exit ends the process here, so nothing after this line in the
                    // method runs on success.
                    Environment.Exit(install.SUCCESS_EXIT_CODE);
                }
                else
                {
                    // Builds the three-button failure dialog. Uninstall names the "uninstall" view
                    // with uninstallPath, the third button named Repair names the "repair" view,
                    // and Cancel names the "exit" window.
                    var exe_path = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

                    Dictionary<string, object> continueParameters = new Dictionary<string, System.Object> {
                            {"uninstallPath", Path.Combine(exe_path, "uninstall.exe") }
                        };
                    Dictionary<string, object> handlerParameters = new Dictionary<string, object> {
                            {"continueWindow", "upgrade_window"},
                            {"continueView", "uninstall"},
                            {"continueParameters", continueParameters }
                        };
                    Dictionary<string, object> repairParameters = new Dictionary<string, System.Object> {
                            {"repairPath", Path.Combine(exe_path, "install_coordinator.exe") },
                            {"installPackagePath", install_package_path}

                        };
                    Dictionary<string, object> cancelHandlerParameters = new Dictionary<string, object> {
                            {"thirdActionWindow", "upgrade_window"},
                            {"thirdActionView", "repair"},
                            {"thirdActionParameters", repairParameters }
                        };
                    Dictionary<string, object> closeHandlerParameters = new Dictionary<string, object> {
                            {"cancelWindow", "exit"},
                            {"cancelView", ""},
                            {"cancelParameters", new Dictionary<string, object>() }
                        };
                    // The upgrade_product result is shown as status in the message so that the
                    // failing step can be reported.
                    drive_upgrade.ui.confirm_window.window.show_confirm_dialog(upgradeAppTitle, "/RunBoldUpgrade Not Completed/RunNormal",
                        $"An error occuring while upgrading. You can /RunItalicRepair/RunNormal, /RunItalicUninstall/RunNormal or /RunItalicCancel/RunNormal. Selecting Repair will repair any issues found with the previous install. Uninstall will remove {installerConfig.productName}. [status:{upgrade_product_result}]",
                        "Uninstall", "Cancel", true, false, handlerParameters, closeHandlerParameters, null, false, "Repair", cancelHandlerParameters);
                }
            }
            catch (Exception e)
            {
                // The Sentry id is written to the log and shown in the dialog, so a user report
                // can be matched to the recorded event.
                var e_sentry_id = Sentry.SendErrorToSentry(e, "Unexpected Exception (2) upgrade_product", SharpRaven.Data.ErrorLevel.Fatal);
                ((Logger)App.runtime.services["logger"]).log($"Unexpected Exception (2) upgrade_product [{e.Message}] [{e_sentry_id}]");
                ((Logger)App.runtime.services["logger"]).log("Stack Trace : " + e.StackTrace);

                // Builds the same dialog parameters as the failure branch; only the message
                // differs, carrying the Sentry id instead of a status.
                var exe_path = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

                Dictionary<string, object> continueParameters = new Dictionary<string, System.Object> {
                            {"uninstallPath", Path.Combine(exe_path, "uninstall.exe") }
                        };
                Dictionary<string, object> handlerParameters = new Dictionary<string, object> {
                            {"continueWindow", "upgrade_window"},
                            {"continueView", "uninstall"},
                            {"continueParameters", continueParameters }
                        };
                Dictionary<string, object> repairParameters = new Dictionary<string, System.Object> {
                            {"repairPath", Path.Combine(exe_path, "install_coordinator.exe") },
                            {"installPackagePath", install_package_path}
                        };
                Dictionary<string, object> cancelHandlerParameters = new Dictionary<string, object> {
                            {"thirdActionWindow", "upgrade_window"},
                            {"thirdActionView", "repair"},
                            {"thirdActionParameters", repairParameters }
                        };
                Dictionary<string, object> closeHandlerParameters = new Dictionary<string, object> {
                            {"cancelWindow", "exit"},
                            {"cancelView", ""},
                            {"cancelParameters", new Dictionary<string, object>() }
                        };
                drive_upgrade.ui.confirm_window.window.show_confirm_dialog(upgradeAppTitle, "/RunBoldUpgrade Not Completed/RunNormal",
                    $"An unexpected error occuring while upgrading. You can /RunItalicRepair/RunNormal, /RunItalicUninstall/RunNormal or /RunItalicCancel/RunNormal. Selecting Repair will repair any issues found with the previous install. Uninstall will remove {installerConfig.productName}. [id:{e_sentry_id}]",
                    "Uninstall", "Cancel", true, false, handlerParameters, closeHandlerParameters, null, false, "Repair", cancelHandlerParameters);
            }
        }
    }
}

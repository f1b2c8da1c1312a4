/*
 * Upgrades an installed product from a package, either fully through upgrade_product or in reduced
 * form through minor_upgrade_product. Both copy every package file to its resolved install path
 * with the same delete, move-aside and overwrite sequence. Both then build an ApplicationConfig
 * from package file paths and write the install token and daemon config. The full upgrade also
 * registers the uninstaller, refreshes passthrough, GalmeTix and INF configuration, and
 * re-registers the shell extension, filter driver and GalmeTix as a RepairStatus asks. It then
 * rebuilds shortcuts and records the package build as the installed version. Failures log and
 * return negative codes; 1 means success.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.ServiceProcess;

using Product.Package;

namespace InstallerCommon
{
    public class UpgradeProduct
    {
        /// <summary>
        /// Holds the success value. Both upgrade methods return the literal 1, which equals OK, and
        /// every failure is a negative number.
        /// </summary>
        public static class UPGRADE_RESULT
        {
            public const int OK = 1;
        }

        /// <summary>
        /// Unlike install_product_admin, this method does not clear the recorded version at the
        /// start, so a failure leaves the previous version recorded. Some codes are shared: -6
        /// means either a missing distribution folder or a syncmf.inf failure, and -18 covers shell
        /// extension registration, driver registration and a driver registrar exception. The code
        /// alone cannot tell these cases apart.
        /// </summary>
        public static int upgrade_product(
            Product.Package.ProductPackage productPackage,
            InstallerConfig installerConfig,
            RepairStatus repair_status,
            Logger _logger,
            bool msi_install_flag=false)
        {
            _logger.log("Admin Update Processing ..");

            // Checked before any file is touched, so -6 from here means nothing on disk has
            // changed.
            if(!Directory.Exists (productPackage.distributionPath))
            {
                _logger.log("The temporary update folder " + productPackage.distributionPath + " does not exist. [-6]");
                return -6;
            }

            // The outer try turns any exception a step does not handle itself into -9. Steps with
            // their own handlers return their specific codes first.
            try
            {

                // Update product files
                foreach(var c in productPackage.components)
                {
                    // Per file: delete the existing copy and pause 100 ms, or, when deletion
                    // throws, move it aside. Then create the folder if needed and copy with
                    // overwrite. The first file that cannot be copied ends the upgrade with -2,
                    // leaving files before it replaced and the rest at the old version.
                    foreach(var f in c.files)
                    {
                        try
                        {
                            try
                            {
                                // Delete the file if it exists.
                                if(System.IO.File.Exists(f.resolvedInstallPath))
                                {
                                    System.IO.File.Delete(f.resolvedInstallPath);
                                    System.Threading.Thread.Sleep(100);
                                }
                            }
                            catch(Exception x)
                            {
                                // Example: an undeletable sync.exe becomes sync.exe.<number>, with
                                // the number taken from Utils.to_epoch of the current time. If the
                                // move also fails, only a log line is written, and the overwrite
                                // copy below decides the outcome.
                                var new_filename = f.resolvedInstallPath + "." + Utils.to_epoch(DateTime.Now).ToString();
                                try
                                {
                                    // rename it
                                    System.IO.File.Move(f.resolvedInstallPath, new_filename);

                                }
                                catch(Exception y)
                                {
                                    _logger.log("Error renaming existing file [" + f.resolvedInstallPath + " -> " + new_filename + "] [" + y.Message + "]");
                                }

                                _logger.log("Renamed existing file as error deleting [" + f.resolvedInstallPath + "] [" + x.Message + "]");
                            }

                            // Ensure the directory exists for the product
                            if(!Directory.Exists(Path.GetDirectoryName(f.resolvedInstallPath)))
                                Directory.CreateDirectory(Path.GetDirectoryName(f.resolvedInstallPath));

                            // Copy the product file into place
                            System.IO.File.Copy(f.resolvedDistPath, f.resolvedInstallPath, true);
                            _logger.log("Upgraded file [" + f.resolvedInstallPath + "]");
                        }
                        catch(Exception x)
                        {
                            _logger.log("Error copying [" + f.resolvedDistPath + "] to [" + f.resolvedInstallPath + "] [" + x.Message + "]");
                            _logger.log("Terminating upgrade due to missing file [" + f.resolvedDistPath + "] [-2]");
                            return -2;
                        }
                    }
                }

                _logger.log("Application files copied into required program and system areas.");

                // Outside MSI mode the uninstaller entry is registered again with the new
                // packageBuild, and a package without Uninstaller/uninstall.exe skips it without
                // error. A failure here returns -14, whereas install_product_admin uses -3 for the
                // same step.
                if(msi_install_flag==false)
                {
                    string uninstaller_path = null;
                    try
                    {
                        uninstaller_path = productPackage.GetComponentFilePath("Uninstaller", "uninstall.exe");
                        if(uninstaller_path != null)
                        {
                            WindowsRegistry.register_uninstaller(uninstaller_path, Path.Combine(Path.GetDirectoryName(uninstaller_path), "oxygenuninstaller.ico"), productPackage.packageBuild, installerConfig, _logger);
                        }
                    }
                    catch(Exception x)
                    {
                        _logger.log("Error registering the uninstaller [" + uninstaller_path + "] [" + x.Message + "]");
                        return -14;
                    }
                    _logger.log("Uninstaller registered.");
                }
                else
                {
                    _logger.log("MSI installation.  Uninstaller is not registered.");
                }

                // Update application files
                ApplicationConfig application_config = new ApplicationConfig(
                    installerConfig,

                    // product config.json file is now in the Sync Dist dir and no longer in the 'origin' Installer directory
                    productPackage.GetComponentFilePath("Sync Dist", "config.json"),
                    productPackage.GetComponentFilePath("GalmeTix", installerConfig.galmeTixServceName),
                    productPackage.GetComponentFilePath("GalmeTix", "passthrough.json"),

                    productPackage.GetComponentFilePath(installerConfig.productId, installerConfig.syncApplicationName),
                    productPackage.GetComponentFilePath("Sync Dist", installerConfig.syncShellName),
                    productPackage.GetComponentFilePath("Sync Dist", installerConfig.gatewayShellName),
                    productPackage.GetComponentFilePath("Sync Dist", installerConfig.syncDaemonName),

                    productPackage.GetComponentFilePath(installerConfig.productId, installerConfig.syncApplicationName + ".config"),
                    productPackage.GetComponentFilePath(installerConfig.productId, "icon.exe"),
                    productPackage.GetComponentFilePath("Shell Extension", installerConfig.shellExtName + ".config"),
                    productPackage.GetComponentFilePath("GalmeTix", installerConfig.syncmfInfFileName),
                    productPackage.packageBuild.ToString()
                );

                // create the installer token so welderix knows this version is installed
                try
                {
                    // Either return value counts as success. Only an exception fails the step,
                    // with the same -15 the admin install uses.
                    if(application_config.createInstallToken())
                        _logger.log("install.token created");
                    else
                        _logger.log("install.token exists");
                }
                catch(Exception x)
                {
                    _logger.log("Error creating the install.token [" + x.Message + "]");
                    return -15;
                }

                try
                {
                    // Only for a daemon set to run as system. The token goes under
                    // installSyncDaemonDataPath/sync_daemon, and when restart_daemon comes back
                    // true, the running daemon process is stopped by its syncDaemonName.
                    if(installerConfig.installSyncDaemonAsSystem)
                    {
                        var daemon_access_token = Path.Combine(installerConfig.installSyncDaemonDataPath, "sync_daemon", "access.token");
                        var restart_daemon = false;
                        if(ApplicationConfig.createDaemonAccessToken(installerConfig.programInstallTokenPath, daemon_access_token, out restart_daemon))
                            _logger.log("Sync daemon access.token created");
                        else
                            _logger.log("Sync daemon access.token exists");

                        if(restart_daemon)
                        {
                            _logger.log("Sync daemon restart required as the access.token changed");
                            // service will be restarted after upgrade so so can just kill the process
                            Utils.stop_process(installerConfig.syncDaemonName);

                        }

                    }
                }
                catch(Exception x)
                {
                    _logger.log("Error creating the sync daemon access.token [" + x.Message + "]");
                    return -16;
                }

                try
                {
                    // The configuration writes run in the order passthrough (-31), GalmeTix dist
                    // config (-3), daemon config (-4), then syncmf.inf (-6). install_product_admin
                    // writes the INF before the daemon config and uses different codes.
                    if(application_config.updatePassthroughJson())
                        _logger.log("Passthrough.json updated with product processes.");
                    else
                    {
                        _logger.log("Passthrough.json already configured with product processes.");
                    }
                }
                catch (Exception x)
                {
                    _logger.log("Error updating the galmetix passthrough.json [" + x.Message + "]");
                    return -31;
                }

                try
                {
                    // No result is inspected. Only an exception fails this step.
                    application_config.updateInfinityDistConfigJson();
                }
                catch(Exception x)
                {
                    _logger.log("Error creating the galmetix config.json [" + x.Message + "]");
                    return -3;
                }

                try
                {
                    application_config.updateDaemonConfigJson();
                }
                catch(Exception x)
                {
                    _logger.log("Error creating the applications config.json [" + x.Message + "]");
                    return -4;
                }

                try
                {
                    application_config.updateSyncmfInf();
                }
                catch(Exception x)
                {
                    _logger.log("Error updating the syncmf.inf [" + x.Message + "]");
                    return -6;
                }

                // In MSI mode, an existing welderix_config.json is left untouched so admin settings
                // survive an upgrade. A default with updates disabled is written only when the
                // file is missing.
                if(msi_install_flag)
                {
                    try
                    {
                        var welderix_config_path = Path.Combine(installerConfig.systemPathProgram, installerConfig.productId, "welderix_config.json");
                        // File.Exists is the only test, so an existing file is kept whatever its
                        // content.
                        if(!File.Exists(welderix_config_path))
                        {
                            application_config.createWelderixConfigAdminSettingsConfig(welderix_config_path, false);
                            _logger.log("msi install.  Created default welderix_config.json file with 'applicationUpdatesEnabled': false");
                        }
                        else
                        {
                            _logger.log("msi install.  welderix_config.json file exists.  Did not update the welderix_config.json file.");
                        }
                    }
                    catch (Exception x)
                    {
                        _logger.log("Error creating the welderix_config.json [" + x.Message + "]");
                        return -7;
                    }
                }

                _logger.log("Application configurations updated.");

                // The re-registration block below runs only when repair_status.install_galmetix is
                // set. Otherwise the upgrade goes from configuration straight to shortcuts, though
                // this message is still logged.
                _logger.log("Starting GalmeTix and app services.");

                // Re-register galmetix components
                if(repair_status.install_galmetix)
                {
                    // Preform the shell extension installation
                    var shellExtScript = productPackage.GetComponentFilePath("Shell Extension", "syncshell_register.exe");
                    // Same registrar and arguments as the admin install, but a non-zero exit
                    // returns -18 here instead of -9.
                    if(shellExtScript != null)
                    {
                        var shell_extension_exit_code = Utils.start_process(shellExtScript, null, null, false, true, out var console_error);
                        if (shell_extension_exit_code != 0)
                        {
                            if (console_error != null)
                                _logger.log("Error with registering shell extension [exit_code:" + shell_extension_exit_code.ToString() + "] [" + console_error + "]");
                            else
                                _logger.log("Error with registering shell extension [exit_code:" + shell_extension_exit_code.ToString() + "]");

                            return -18;
                        }

                        _logger.log("Shell Extension registered.");
                    }

                    // unregister the driver
                    if(repair_status.syncmf_requires_unregistering)
                    {

                        // Unregistration uses syncmf_unregister.exe from the new package and is
                        // best-effort. A non-zero exit code or an exception is only logged, and
                        // registration below still runs.
                        _logger.log("Unregistering the filter driver using the installed update version.");

                        // Pull the new version of the script and install.
                        var driverUninstallScript = productPackage.GetComponentFilePath("GalmeTix", "syncmf_unregister.exe");
                        if(driverUninstallScript != null)
                        {
                            _logger.log(string.Format("Starting syncmf_unregister script [{0}]", driverUninstallScript));
                            using(Process process = new Process())
                            {
                                process.StartInfo.Verb = "runas";
                                process.StartInfo.UseShellExecute = false;
                                process.StartInfo.CreateNoWindow = true;
                                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                process.StartInfo.FileName = driverUninstallScript;
                                try
                                {
                                    process.Start();
                                    _logger.log("Waiting for syncmf_unregister script to complete");
                                    // Polls every 500 ms until the process exits. The wait has no
                                    // separate timeout.
                                    while (!process.HasExited)
                                    {
                                        Thread.Sleep(500);
                                    }

                                    if (process.ExitCode != 0)
                                    {
                                        _logger.log(string.Format("error running syncmf_unregister.exe [exitcode:{0}]", process.ExitCode.ToString()));
                                    }


                                    // Written whatever the exit code, so a failed unregister
                                    // leaves both the error line above and this line in the log.
                                    _logger.log(string.Format("syncmf_unregister completed [exitcode:{0}]", process.ExitCode.ToString()));

                                }
                                catch (Exception x)
                                {
                                    _logger.log("start syncmf_unregister Unexpected Exception : " + x.Message);
                                }
                            }
                        }
                    }


                    _logger.log("Beggining filter driver syncmf_register");
                    // Driver registration runs after any unregistration, and it runs even when
                    // unregistration failed. A non-zero exit code and an exception both return
                    // -18.
                    var driver_install_script = productPackage.GetComponentFilePath("GalmeTix", "syncmf_register.exe");
                    if(driver_install_script != null)
                    {
                        _logger.log(string.Format("Starting syncmf_register script [{0}]", driver_install_script));
                        using(Process process = new Process())
                        {
                            process.StartInfo.Verb = "runas";
                            process.StartInfo.UseShellExecute = false;
                            process.StartInfo.CreateNoWindow = true;
                            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                            process.StartInfo.FileName = driver_install_script;
                            try
                            {
                                process.Start();
                                _logger.log("Waiting for syncmf_register script to complete");
                                while (!process.HasExited)
                                {
                                    Thread.Sleep(500);
                                }

                                if (process.ExitCode != 0)
                                {
                                    _logger.log(string.Format("error installing syncmf_register.exe [exitcode:{0}]", process.ExitCode.ToString()));
                                    return -18;
                                }

                                _logger.log(string.Format("syncmf_register completed"));

                            }
                            catch (Exception x)
                            {
                                _logger.log("start syncmf_register Unexpected Exception : " + x.Message);
                                return -18;
                            }
                        }
                    }


                    _logger.log("Beggining GalmeTix installation");

                    // Perform the galmetix installation
                    var galmeTixScript = productPackage.GetComponentFilePath("GalmeTix", "RegisterInfinity.exe");
                    if(galmeTixScript != null)
                    {
                        // install_product_admin maps only exit codes 1 to 4 to failures. Here any
                        // non-zero exit from RegisterInfinity.exe fails the upgrade with -8.
                        var exit_code = Utils.start_process(galmeTixScript, null, null, true, true, out var console_error);
                        if (exit_code != 0)
                        {
                            if (console_error != null)
                                _logger.log(string.Format("Error registering ValmeLor [exit_code:{0}] [{1}] [{2}]", exit_code.ToString(), galmeTixScript, console_error));
                            else
                                _logger.log(string.Format("Error registering ValmeLor [exit_code:{0}] [{1}]", exit_code.ToString(), galmeTixScript));
                            return -8;
                        }

                        _logger.log(string.Format("ValmeLor registered [{0}]", galmeTixScript));
                    }

                    _logger.log("Completed GalmeTix components installation");
                }
            }
            catch(Exception x)
            {
                _logger.log("Error upgrading the application.");
                _logger.log(x.Message);
                return -9;
            }

            // This block sits outside the outer try, and its finally is empty. An exception while
            // deleting or creating shortcuts therefore propagates to the caller, and the install
            // version is not updated.
            try
            {
                // Delete the launch shortcut
                // Create application shortcuts
                var application_shortcut_filename = installerConfig.productName + ".lnk";
                var daemon_shortcut_filename = installerConfig.syncDaemonShortcutName + ".lnk";
                var shellext_shortcut_filename = installerConfig.shellExtShortcutName + ".lnk";

                // Old shortcuts are removed from the desktop and start menu, and from the startup
                // folder, which holds separate entries for the application, daemon and shell
                // extension. Only the application shortcut is recreated below.
                var s_desktop_path = Path.Combine(installerConfig.systemPathDesktop, application_shortcut_filename);
                var s_programs_path = Path.Combine(installerConfig.systemPathStartmenu, application_shortcut_filename);
                var s_syncagent_path1 = Path.Combine(installerConfig.systemPathStartup, application_shortcut_filename);
                var s_syncagent_path2 = Path.Combine(installerConfig.systemPathStartup, daemon_shortcut_filename);
                var s_syncagent_path3 = Path.Combine(installerConfig.systemPathStartup, shellext_shortcut_filename);
                if(System.IO.File.Exists(s_desktop_path))
                    System.IO.File.Delete(s_desktop_path);
                if(System.IO.File.Exists(s_programs_path))
                    System.IO.File.Delete(s_programs_path);
                if(System.IO.File.Exists(s_syncagent_path1))
                    System.IO.File.Delete(s_syncagent_path1);
                if(System.IO.File.Exists(s_syncagent_path2))
                    System.IO.File.Delete(s_syncagent_path2);
                if(System.IO.File.Exists(s_syncagent_path3))
                    System.IO.File.Delete(s_syncagent_path3);

                // Built the same way as application_shortcut_filename, so the recreated shortcut
                // takes the place of the one just deleted from each of the three folders.
                var app_shortcut_filename = installerConfig.productName + ".lnk";
                var app_shortcut_description = "Shortcut to " + installerConfig.shortcutName;
                var app_shortcut_path = productPackage.GetComponentFilePath("Installer", "launch.exe");
                WindowsShell.create_shortcuts(
                    app_shortcut_filename,
                    app_shortcut_description,
                    app_shortcut_path,
                    installerConfig.systemPathDesktop,
                    installerConfig.systemPathStartmenu,
                    installerConfig.systemPathStartup);
                _logger.log("shortcuts updated.");
            }
            finally
            {

            }
            _logger.log("Update : completed");

            // Written only after files, configuration, optional re-registration and shortcuts have
            // all completed, so a new version here marks a finished upgrade.
            installerConfig.installVersion.set_version(productPackage.packageBuild.ToString());
            _logger.log(string.Format("Install version set [{0}]", productPackage.packageBuild));

            return 1;

        }

        /// <summary>
        /// Reduced upgrade: copies files, writes the install token and updates the daemon config
        /// only. It does not register the uninstaller or touch passthrough, GalmeTix,
        /// syncmf.inf, services or shortcuts.
        /// </summary>
        public static int minor_upgrade_product(
            Product.Package.ProductPackage productPackage,
            InstallerConfig installerConfig,
            RepairStatus repair_status,
            Logger _logger)
        {
            _logger.log("Minor Update Processing ..");

            // Returns the same -6, -2, -15, -4 and -9 codes as upgrade_product for the matching
            // steps.
            if(!Directory.Exists(productPackage.distributionPath))
            {
                _logger.log("The temporary update folder " + productPackage.distributionPath + " does not exist. [-6]");
                return -6;
            }
            
            try
            {

                // Update product files
                foreach(var c in productPackage.components)
                {
                    // The same per-file replace sequence as upgrade_product, ending with -2 at the
                    // first file that cannot be copied.
                    foreach(var f in c.files)
                    {
                        try
                        {
                            try
                            {
                                // Delete the file if it exists.
                                if(System.IO.File.Exists(f.resolvedInstallPath))
                                {
                                    System.IO.File.Delete(f.resolvedInstallPath);
                                    System.Threading.Thread.Sleep(100);
                                }
                            }
                            catch(Exception x)
                            {
                                var new_filename = f.resolvedInstallPath + "." + Utils.to_epoch(DateTime.Now).ToString();
                                try
                                {
                                    // rename it
                                    System.IO.File.Move(f.resolvedInstallPath, new_filename);

                                }
                                catch(Exception y)
                                {
                                    _logger.log("Error renaming existing file [" + f.resolvedInstallPath + " -> " + new_filename + "] [" + y.Message + "]");
                                }

                                _logger.log("Renamed existing file as error deleting [" + f.resolvedInstallPath + "] [" + x.Message + "]");
                            }

                            // Ensure the directory exists for the product
                            if(!Directory.Exists(Path.GetDirectoryName(f.resolvedInstallPath)))
                                Directory.CreateDirectory(Path.GetDirectoryName(f.resolvedInstallPath));

                            // Copy the product file into place
                            System.IO.File.Copy(f.resolvedDistPath, f.resolvedInstallPath, true);
                            _logger.log("Upgraded file [" + f.resolvedInstallPath + "]");
                        }
                        catch(Exception x)
                        {
                            _logger.log("Error copying [" + f.resolvedDistPath + "] to [" + f.resolvedInstallPath + "] [" + x.Message + "]");
                            _logger.log("Terminating upgrade due to missing file [" + f.resolvedDistPath + "] [-2]");
                            return -2;
                        }
                    }
                }

                _logger.log("Application files copied into required program and system areas.");

                // Update application files
                ApplicationConfig application_config = new ApplicationConfig(
                    installerConfig,

                    productPackage.GetComponentFilePath("Sync Dist", "config.json"),
                    productPackage.GetComponentFilePath("GalmeTix", installerConfig.galmeTixServceName),
                    productPackage.GetComponentFilePath("GalmeTix", "passthrough.json"),

                    productPackage.GetComponentFilePath(installerConfig.productId, installerConfig.syncApplicationName),
                    productPackage.GetComponentFilePath("Sync Dist", installerConfig.syncShellName),
                    productPackage.GetComponentFilePath("Sync Dist", installerConfig.gatewayShellName),
                    productPackage.GetComponentFilePath("Sync Dist", installerConfig.syncDaemonName),

                    productPackage.GetComponentFilePath(installerConfig.productId, installerConfig.syncApplicationName + ".config"),
                    productPackage.GetComponentFilePath(installerConfig.productId, "icon.exe"),
                    productPackage.GetComponentFilePath("Shell Extension", installerConfig.shellExtName + ".config"),
                    productPackage.GetComponentFilePath("GalmeTix", installerConfig.syncmfInfFileName),
                    productPackage.packageBuild.ToString()
                );

                // create the installer token so welderix knows this version is installed
                try
                {
                    if(application_config.createInstallToken())
                        _logger.log("install.token created");
                    else
                        _logger.log("install.token exists");
                }
                catch(Exception x)
                {
                    _logger.log("Error creating the install.token [" + x.Message + "]");
                    return -15;
                }

                try
                {
                    // Only the daemon config is rewritten. Passthrough, GalmeTix config and
                    // syncmf.inf keep whatever the earlier install or upgrade wrote.
                    application_config.updateDaemonConfigJson();
                }
                catch(Exception x)
                {
                    _logger.log("Error creating the applications config.json [" + x.Message + "]");
                    return -4;
                }

                _logger.log("Application configurations updated.");

                _logger.log("Update : completed");

                // This success path does not call set_version, so the recorded install version
                // keeps its value from before the minor upgrade.
                return 1;

            }
            catch(Exception x)
            {
                _logger.log("Error upgrading the application.");
                _logger.log(x.Message);
                return -9;
            }
            finally
            {

            }

        }
    }

}

/*
 * Installs a product package from an administrative context as one linear sequence in
 * install_product_admin. Files are copied from the package's distribution folder to their resolved
 * install paths. Then, outside MSI mode, the uninstaller is registered, and tokens and JSON/INF
 * configuration are written through an ApplicationConfig built from package file paths. The shell
 * extension, filter driver and GalmeTix registration executables then run in turn. The installed
 * version kept in installerConfig is reset to "0" before any file is touched and set to the
 * package build only after every check passes. Each failing step logs and returns its own negative
 * code, and 1 means success.
 */
using System;
using System.Diagnostics;
using System.Web.Script.Serialization;
using System.IO;
using System.Threading;

namespace InstallerCommon
{
    public class InstallProduct
    {
        /// <summary>
        /// Steps run strictly in order, and the first failure returns at once, leaving earlier work
        /// such as replaced files and registry entries in place. msi_install_flag does two things:
        /// it skips uninstaller registration, and it forces a welderix_config.json with updates
        /// disabled. Some steps are skipped quietly when GetComponentFilePath returns null for
        /// their file.
        /// </summary>
        public static int install_product_admin(
            Product.Package.ProductPackage productPackage,
            InstallerConfig installerConfig,
            Logger _logger,
            bool msi_install_flag=false
            )
        {
            // success stays 0 until every check has passed and is read only at the final return.
            // Every failure path returns a literal code instead.
            int success = 0;

            // 1 - for newer updates where the installation can start with a log folder
            try
            {
                // Points this logger at <systemPathSystem>/<productId>/Installer/install.log,
                // creating the folder first. The folder is created before log_path is assigned, so
                // if creation throws, the logger keeps whatever path it already had and the error
                // is swallowed.
                var admin_install_log_file = Path.Combine(installerConfig.systemPathSystem, installerConfig.productId, "Installer", "install.log");
                System.IO.Directory.CreateDirectory(Path.GetDirectoryName(admin_install_log_file));
                _logger.log_path = admin_install_log_file;
            }
            catch
            {
                // this is only needed if the installer is used to create an uninstaller
            }

            // Records the identifiers, ports and URLs this run uses, so a log from a failed
            // install shows which settings were in effect.
            _logger.log("Admin Installing:");
            _logger.log(string.Format("[{0}]", installerConfig.productName));
            _logger.log(string.Format("[{0}]", installerConfig.productId));
            _logger.log(string.Format("[{0}]", installerConfig.programFilesX86FolderName));
            _logger.log(string.Format("[{0}]", installerConfig.productGuid));
            _logger.log(string.Format("[{0}]", installerConfig.syncmfAltitude));
            _logger.log(string.Format("app.partner.shellext.server.tcp.host.port [{0}]", installerConfig.shellExtPort));
            _logger.log(string.Format("app.partner.shell_extension.server.http.url [{0}]", installerConfig.shellExtServerUrl));
            _logger.log(string.Format("app.partner.sync.app.http.url [{0}]", installerConfig.syncAppUrl));
            _logger.log(string.Format("app.partner.daemon.sync.http.url [{0}]", installerConfig.syncDaemonUrl));
            _logger.log(string.Format("galmetix.server.url [{0}]", installerConfig.galmeTixUrl));
            _logger.log(string.Format("--msi option [{0}]", msi_install_flag));
            _logger.log("Version to Install : " + productPackage.packageBuild + "");


            // Nothing on disk or in the recorded version has changed yet, so returning here leaves
            // the machine as it was.
            if(!Directory.Exists (productPackage.distributionPath))
            {
                _logger.log("The temporary update folder " + productPackage.distributionPath + " does not exist. [-6]");
                return -1;
            }

            _logger.log("Beginning installation");

            // Set the version to 0.  Used for the admin installer.
            installerConfig.installVersion.set_version("0");
            // The real build number is written only at the very end, so any failing return from
            // here on leaves the recorded version at "0" rather than at the build being installed.
            _logger.log("Installed version cleared");


            // Install product files
            foreach(var c in productPackage.components)
            {
                // Each file is replaced in three moves: remove the old copy, make sure its folder
                // exists, then copy from resolvedDistPath with overwrite. Files are processed in
                // component and file order. The first file that cannot be copied stops the install
                // with -2, and files handled before it stay replaced.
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
                            // A file that cannot be deleted is moved aside under a name suffixed
                            // with Utils.to_epoch of the current time, e.g. app.exe becomes
                            // app.exe.<number>, so the new copy can take the original name. If the
                            // move fails as well, it is only logged, and the overwrite copy below
                            // decides whether this file fails.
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
                        _logger.log("Installed file [" + f.resolvedInstallPath + "]");
                    }
                    catch(Exception x)
                    {
                        // Any exception escaping the delete/rename handling lands here, including
                        // a missing source file, a folder that cannot be created or a copy that
                        // cannot overwrite the target. All of them end the install with -2.
                        _logger.log("Error copying [" + f.resolvedDistPath + "] to [" + f.resolvedInstallPath + "] [" + x.Message + "]");
                        _logger.log("Terminating installation due to missing file [" + f.resolvedDistPath + "] [-2]");
                        return -2;
                    }
                }
            }

            _logger.log("Application files copied into required program and system areas.");

            // in as_msi mode any msi checks to see if an uninstaller is already registered and triggers the uninstaller if so
            // this process registers the uninstaller after installation if not in_as_msi mode
            if(msi_install_flag==false)
            {
                // A package without uninstall.exe in its Uninstaller component yields a null path,
                // and registration is skipped without error. The icon passed along is expected
                // next to uninstall.exe. A throw from register_uninstaller returns -3.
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
                    return -3;
                }
                _logger.log("Uninstaller registered.");
            }
            else
            {
                _logger.log("MSI installation.  Uninstaller is not registered.");
            }

            // Arguments are positional and must follow the ApplicationConfig constructor's order.
            // Each path is looked up by component name and file name, so renaming a component or
            // file in the package changes what is passed here. The same argument list is repeated
            // in upgrade_product and minor_upgrade_product.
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
                // A true result is logged as a newly created token and false as an existing one.
                // Both count as success, and only an exception fails the step, with -15.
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
                // Handled only when the sync daemon is set to run as system.
                // createDaemonAccessToken receives the program install token path and the token
                // path under installSyncDaemonDataPath/sync_daemon. Through restart_daemon it
                // reports whether the running daemon has to be stopped so the changed token takes
                // effect.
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
                // The configuration writes below run in a fixed order through application_config:
                // passthrough.json, GalmeTix dist config, syncmf.inf, daemon config and, in MSI
                // mode, welderix_config.json. Each must succeed before the next.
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
                // In this path, config step failures map to -4, -5, -6 and -7. Both the daemon
                // config and welderix_config failures share -7.
                return -4;
            }

            try
            {

                // No result is inspected here. Only an exception fails the step.
                application_config.updateInfinityDistConfigJson();
                _logger.log("GalmeTixServer apps configured.");

            }
            catch(Exception x)
            {
                _logger.log("Error creating the galmetix config.json [" + x.Message + "]");
                return -5;
            }

            try
            {
                // In this install path syncmf.inf is written before the daemon config, the reverse
                // of the order used by upgrade_product.
                application_config.updateSyncmfInf();
                _logger.log("syncmf.inf configured.");
            }
            catch(Exception x)
            {
                _logger.log("Error updating the syncmf.inf [" + x.Message + "]");
                return -6;
            }

            try
            {
                application_config.updateDaemonConfigJson();
                _logger.log("Daemon apps configured.");
            }
            catch(Exception x)
            {
                _logger.log("Error creating the python daemon config.json [" + x.Message + "]");
                return -7;
            }

            // Unlike the upgrade, welderix_config.json is always overwritten here with updates
            // disabled.
            if(msi_install_flag)
            {
                try
                {
                    // The welderix config is written under systemPathProgram/productId rather than
                    // taken from the package. The false argument yields the
                    // 'applicationUpdatesEnabled': false setting named in the log line below.
                    var welderix_config_path = Path.Combine(installerConfig.systemPathProgram, installerConfig.productId, "welderix_config.json");
                    application_config.createWelderixConfigAdminSettingsConfig(welderix_config_path, false);
                    _logger.log("msi install.  Created default welderix_config.json file with 'applicationUpdatesEnabled': false");
                }
                catch (Exception x)
                {
                    _logger.log("Error creating the welderix_config.json [" + x.Message + "]");
                    return -7;
                }
            }

            // Registration executables run in a fixed order: shell extension, then filter driver,
            // then GalmeTix. Each one is skipped when the package does not contain its file.
            _logger.log("Starting GalmeTix and app services.");

            // Preform the shell extension installation
            _logger.log("Starting syncshell_register script");
            // A non-zero exit code from the shell extension registrar fails the install with -9.
            // The log line includes the error text when start_process captured any.
            var shellExtScript = productPackage.GetComponentFilePath("Shell Extension", "syncshell_register.exe");
            if(shellExtScript != null)
            {
                var shell_extension_exit_code = Utils.start_process(shellExtScript, null, null, false, true, out var console_error);
                if (shell_extension_exit_code != 0)
                {
                    if (console_error != null)
                        _logger.log("Error with registering shell extension [exit_code:" + shell_extension_exit_code.ToString() + "] [" + console_error + "]");
                    else
                        _logger.log("Error with registering shell extension [exit_code:" + shell_extension_exit_code.ToString() + "]");

                    return -9;
                }
                _logger.log("Completed syncshell_register script");
            }

            _logger.log("Beggining filter driver syncmf_register");
            // The driver registrar is started directly as a hidden process, not through
            // Utils.start_process, and its exit is detected by polling HasExited every 500 ms.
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
                        _logger.log("Waiting for syncmf_register script to complete (60 second timeout)");
                        while (!process.HasExited)
                        {
                            Thread.Sleep(500);
                        }

                        // A non-zero exit code returns -10. An exception from starting or polling
                        // the process returns -11.
                        if (process.ExitCode != 0)
                        {
                            _logger.log(string.Format("error installing syncmf_register.exe [exitcode:{0}]", process.ExitCode.ToString()));
                            return -10;
                        }

                        _logger.log(string.Format("syncmf_register completed"));

                    }
                    catch (Exception x)
                    {
                        _logger.log("start syncmf_register Unexpected Exception : " + x.Message);
                        return -11;
                    }
                }
            }

            _logger.log("Beggining GalmeTix installation");

            // Perform the galmetix installation
            var galmeTixScript = productPackage.GetComponentFilePath("GalmeTix", "RegisterInfinity.exe");
            if(galmeTixScript != null)
            {
                var exit_code = Utils.start_process(galmeTixScript, null, null, true, true, out var console_error);
                // Only exit codes 1 to 4 from RegisterInfinity.exe are fatal; they map to -12,
                // -17, -18 and -19. Any other non-zero code, e.g. 5, is logged, then falls through
                // to the "registered" message, and the install continues.
                if (exit_code != 0)
                {
                    if (console_error != null)
                        _logger.log(string.Format("Error registering ValmeLor [exit_code:{0}] [{1}] [{2}]", exit_code.ToString(), galmeTixScript, console_error));
                    else
                        _logger.log(string.Format("Error registering ValmeLor [exit_code:{0}] [{1}]", exit_code.ToString(), galmeTixScript));

                    // error code to fail the installation when a fatal error is encountered
                    if (exit_code == 1)
                    {
                        return -12;
                    }
                    else if (exit_code == 2)
                    {
                        return -17;
                    }
                    else if (exit_code == 3)
                    {
                        return -18;
                    }
                    else if (exit_code == 4)
                    {
                        return -19;
                    }
                }

                _logger.log(string.Format("ValmeLor registered [{0}]", galmeTixScript));
            }

            _logger.log("Completed GalmeTix components installation");

            // Create application shortcuts
            var application_shortcut_filename = installerConfig.productName + ".lnk";
            var application_shortcut_description = "Shortcut to " + installerConfig.shortcutName;
            // The same shortcut name and description are handed to create_shortcuts for the
            // desktop, start menu and startup folders. Its outcome is not checked, and an
            // exception from it is not caught in this method, so it would reach the caller with
            // the version still at "0".
            var application_shortcut_path = productPackage.GetComponentFilePath("Installer", "launch.exe");
            WindowsShell.create_shortcuts(
                application_shortcut_filename,
                application_shortcut_description,
                application_shortcut_path,
                installerConfig.systemPathDesktop,
                installerConfig.systemPathStartmenu,
                installerConfig.systemPathStartup);

            // Make sure the applications can be started
            var dotnet_installed = Utils.is_dot_net_462_installed();
            // This check comes after everything is copied and registered. So -14 means the product
            // is fully laid down while the recorded version stays "0".
            if(!dotnet_installed)
            {
                _logger.log("Required .NET version not installed.  Installation completed. Application is not starting.");
                return -14;
            }

            success = 1;

            // Set the installed version
            installerConfig.installVersion.set_version(productPackage.packageBuild.ToString());
            _logger.log(string.Format("Install version set [{0}]", productPackage.packageBuild));

            return success;

        }
    }

}

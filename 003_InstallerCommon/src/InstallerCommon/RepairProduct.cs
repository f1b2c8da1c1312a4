/*
 * Runs a repair install from an unpacked package. It copies every package file over its install
 * location, registers the uninstaller unless this is an MSI install, writes tokens and
 * configuration through ApplicationConfig, runs the bundled registration tools, then rebuilds the
 * shortcuts and records the package build as the installed version. The method returns 1 on
 * success and otherwise a negative code tied to the step that failed, stopping at the first
 * failure. InstallerConfig supplies the names and paths, and ProductPackage.GetComponentFilePath
 * locates each component's files.
 */
using System;
using System.IO;
using System.Threading;
using Product.Package;
using System.Diagnostics;


namespace InstallerCommon
{
    public class RepairProduct
    {
        /// <summary>
        /// Steps run strictly in order: files are copied before the config, token and driver files
        /// among them are edited, and the registration tools run only after their configuration is
        /// written. msi_install_flag turns uninstaller registration off and default admin-settings
        /// creation on.
        /// </summary>
        public static int repair_product(ProductPackage productPackage, InstallerConfig installerConfig, RepairStatus repair_status, Logger _logger, bool msi_install_flag = false)
        {
            _logger.log("Admin Repair Processing ..");

            // Without the unpacked distribution folder nothing can be copied, so the repair stops
            // before touching any installed file.
            if (!Directory.Exists(productPackage.distributionPath))
            {
                _logger.log("The temporary update folder " + productPackage.distributionPath + " does not exist. [-6]");
                return -6;
            }

            try
            {
                // Copies every file of every component. The first file that cannot be copied
                // aborts the whole repair with -2, and files already copied stay in place.
                foreach (PackageComponent component in productPackage.components)
                {
                    foreach (PackageFile file in component.files)
                    {
                        try
                        {
                            try
                            {
                                // The old file is deleted first, followed by a short pause; if the
                                // delete throws, the file is moved aside instead.
                                if (File.Exists(file.resolvedInstallPath))
                                {
                                    File.Delete(file.resolvedInstallPath);
                                    Thread.Sleep(100);
                                }
                            }
                            catch (Exception e)
                            {
                                // If we are unable to delete the existing file, try move it and allow the repair to continue...
                                String newFilename = file.resolvedInstallPath + "." + (Utils.to_epoch(DateTime.Now)).ToString();
                                try
                                {
                                    File.Move(file.resolvedInstallPath, newFilename);
                                }
                                catch (Exception fme)
                                {
                                    _logger.log("Error renaming existing file [" + file.resolvedInstallPath + " -> " + newFilename + "] [" + fme.Message + "]"); 
                                }

                                _logger.log("Renamed existing file as error deleting [" + file.resolvedInstallPath + "] [" + e.Message + "]");
                            }

                            // Missing parent folders are created so that a component can install
                            // into a folder that does not exist yet.
                            if (!Directory.Exists(Path.GetDirectoryName(file.resolvedInstallPath)))
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(file.resolvedInstallPath));
                            }
                            // Overwrite is true because the delete or move above may not have
                            // removed the old file.
                            File.Copy(file.resolvedDistPath, file.resolvedInstallPath, true);
                            _logger.log("Upgraded file [" + file.resolvedInstallPath + "]");
                        }
                        catch (Exception e)
                        {
                            _logger.log("Error copying [" + file.resolvedDistPath + "] to [" + file.resolvedInstallPath + "] [" + e.Message + "]");
                            _logger.log("Terminating upgrade due to missing file [" + file.resolvedDistPath + "] [-2]");
                            return -2;
                        }
                    }
                }
                _logger.log("Application files copied into required program and system areas.");

                // register the uninstaller file...
                if (!msi_install_flag)
                {
                    // standard install - need Uninstaller registered
                    String uninstallPath = null;
                    try
                    {
                        // The icon is looked up in the same folder as uninstall.exe. When the
                        // package has no such file the path is null and the registry call is
                        // skipped.
                        uninstallPath = productPackage.GetComponentFilePath("Uninstaller", "uninstall.exe");
                        if (uninstallPath != null)
                        {
                            WindowsRegistry.register_uninstaller(uninstallPath, System.IO.Path.Combine(System.IO.Path.GetDirectoryName(uninstallPath), "caltadex.ico"), productPackage.packageBuild, installerConfig, _logger);
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.log("Error registering the uninstaller [" + uninstallPath + "] [" + e.Message + "]");
                        return -14;
                    }
                    _logger.log("Uninstaller registered.");
                }
                else
                {
                    _logger.log("MSI installation.  Uninstaller is not registered.");
                }

                // Create config files...
                ApplicationConfig appConfig = new ApplicationConfig(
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
                        productPackage.packageBuild.ToString());

                try
                {
                    // A true result means a new install.token was written and false means one
                    // already existed. Only an exception counts as failure and returns -15.
                    if (appConfig.createInstallToken())
                    {
                        _logger.log("install.token created");
                    }
                    else
                    {
                        _logger.log("install.token exists");
                    }
                }
                catch (Exception e)
                {
                    _logger.log("Error creating the install.token [" + e.Message + "]");
                    return -15;
                }

                // Assigned only through the out parameter inside the system-daemon branch, which
                // is also the only place it is read.
                bool forceRestartSyncdaemon;

                try
                {
                    // Only a daemon installed as system gets an access.token, placed under
                    // installSyncDaemonDataPath\sync_daemon. createDaemonAccessToken receives
                    // programInstallTokenPath and that target path.
                    if (installerConfig.installSyncDaemonAsSystem)
                    {
                        String accessTokenFolderAndPath = Path.Combine(installerConfig.installSyncDaemonDataPath, "sync_daemon", "access.token");
                        if (ApplicationConfig.createDaemonAccessToken(installerConfig.programInstallTokenPath, accessTokenFolderAndPath, out forceRestartSyncdaemon))
                        {
                            _logger.log("Sync daemon access.token created");
                        }
                        else
                        {
                            _logger.log("Sync daemon access.token exists");
                        }

                        // if we have changed the access.token, restart the daemon...
                        if (forceRestartSyncdaemon)
                        {
                            _logger.log("Sync daemon restart required as the access.token changed");
                            Utils.stop_process(installerConfig.syncDaemonName);
                        }
                    }

                }
                catch (Exception e)
                {
                    _logger.log("Error creating the sync daemon access.token [" + e.Message + "]");
                    return -16;
                }

                try
                {
                    // A true result means process entries were added, and false means the file
                    // already held them.
                    if (appConfig.updatePassthroughJson())
                    {
                        _logger.log("Passthrough.json updated with product processes.");
                    }
                    else
                    {
                        _logger.log("Passthrough.json already configured with product processes.");
                    }
                }
                catch (Exception e)
                {
                    _logger.log("Error updating the galmetix passthrough.json [" + e.Message + "]");
                    return -31;
                }

                // Each config update has its own return code, -3, -4 and -6 in that order, and the
                // log line names the file that failed.
                try
                {
                    appConfig.updateInfinityDistConfigJson();

                }
                catch (Exception e)
                {
                    _logger.log("Error creating the galmetix config.json [" + e.Message + "]");
                    return -3;
                }

                try
                {
                    appConfig.updateDaemonConfigJson();
                }
                catch (Exception e)
                {
                    _logger.log("Error creating the applications config.json [" + e.Message + "]");
                    return -4; // unable to create applications json file
                }

                try
                {
                    appConfig.updateSyncmfInf();
                }
                catch (Exception e)
                {
                    _logger.log("Error updating the syncmf.inf [" + e.Message + "]");
                    return -6;
                }

                // For MSI installs, welderix_config.json is written with the false setting only if
                // absent, so an existing file is left unchanged across repairs.
                if (msi_install_flag)
                {
                    // msi install admin_settings options...
                    try
                    {
                        String admin_settings_json_file = Path.Combine(installerConfig.systemPathProgram, installerConfig.productId, "welderix_config.json");
                        if ( !File.Exists(admin_settings_json_file) )
                        {
                            appConfig.createWelderixConfigAdminSettingsConfig(admin_settings_json_file, false);
                            _logger.log("msi install.  Created default welderix_config.json file with 'applicationUpdatesEnabled': false");
                        }
                        else
                        {
                            _logger.log("msi install.  welderix_config.json file exists.  Did not update the welderix_config.json file.");
                        }
                   }
                    catch (Exception e)
                    {
                        _logger.log("Error creating the welderix_config.json [" + e.Message + "]");
                        return -7;

                    }
                }
                _logger.log("Application configurations updated.");


                ////////////
                // Starts //
                ////////////

                // Start Mount/driver
                _logger.log("Starting GalmeTix and app services.");

                // Each registration tool is optional: when the package has no such file, its step
                // is skipped rather than failed.
                String shellRegisterPath = productPackage.GetComponentFilePath("Shell Extension", "syncshell_register.exe");
                if (shellRegisterPath != null)
                {
                    String shellRegisterOutput;
                    // A non-zero exit code aborts with -18, and the tool's output is logged when
                    // any was captured.
                    int shellRegisterStatus = Utils.start_process(shellRegisterPath, null, null, false, true, out shellRegisterOutput);

                    if (shellRegisterStatus != 0)
                    {
                        if (shellRegisterOutput != null)
                        {
                            _logger.log("Error with registering shell extension [exit_code:" + shellRegisterStatus + "] [" + shellRegisterOutput + "]");
                        }
                        else
                        {
                            _logger.log("Error with registering shell extension [exit_code:" + shellRegisterStatus + "]");
                        }
                        return -18;
                    }
                    _logger.log("Shell Extension registered.");
                }

                _logger.log("Beggining filter driver syncmf_register");
                String syncmfRegister = productPackage.GetComponentFilePath("GalmeTix", "syncmf_register.exe");
                if (syncmfRegister != null)
                {
                    _logger.log(String.Format("Starting syncmf_register script [{0}]", syncmfRegister));

                    // Started through Process directly and disposed in the finally block, which
                    // also runs on the -18 returns.
                    Process syncmfProgram = new Process();

                    try
                    {
                        syncmfProgram.StartInfo.Verb = "runas";
                        syncmfProgram.StartInfo.UseShellExecute = false;
                        syncmfProgram.StartInfo.CreateNoWindow = true;
                        syncmfProgram.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                        syncmfProgram.StartInfo.FileName = syncmfRegister;
                        syncmfProgram.Start();


                        _logger.log("Waiting for syncmf_register script to complete");
                        // Polls every 500 ms until the process exits. ExitCode can be read only
                        // after exit; reading it earlier throws.
                        while (!syncmfProgram.HasExited)
                        {
                            Thread.Sleep(500);
                        }

                        if (syncmfProgram.ExitCode != 0)
                        {
                            _logger.log(String.Format("error installing syncmf_register.exe [exitcode:{0}]", syncmfProgram.ExitCode.ToString()));
                            return -18;
                        }

                        _logger.log(String.Format("syncmf_register completed"));
                    }
                    catch (Exception e)
                    {
                        _logger.log("start syncmf_register Unexpected Exception : " + e.Message);
                        return -18;
                    }
                    finally
                    {
                        syncmfProgram.Dispose();
                    }

                }

                // Infinity Registration and Service Startup 
                _logger.log("Beggining GalmeTix installation");
                // The last registration step: a non-zero exit code returns -8, and the output is
                // logged when present.
                String galmeTixRegister = productPackage.GetComponentFilePath("GalmeTix", "RegisterInfinity.exe");
                if (galmeTixRegister != null)
                {
                    String galmeTixRegisterOutput;
                    int galmeTixRegisterStatus = Utils.start_process(galmeTixRegister, null, null, true, true, out galmeTixRegisterOutput);
                    if (galmeTixRegisterStatus != 0)
                    {
                        if (galmeTixRegisterOutput != null)
                        {
                            _logger.log(String.Format("Error registering ValmeLor [exit_code:{0}] [{1}] [{2}]", galmeTixRegisterStatus.ToString(), galmeTixRegister, galmeTixRegisterOutput));
                        }
                        else
                        {
                            _logger.log(String.Format("Error registering ValmeLor [exit_code:{0}] [{1}]", galmeTixRegisterStatus.ToString(), galmeTixRegister));
                        }
                        return -8;
                    }
                    else
                    {
                        _logger.log(String.Format("ValmeLor registered [{0}]", galmeTixRegister));
                    }
                }

                _logger.log("Completed GalmeTix components installation");

                ////////////////
                // End Starts //
                ////////////////
            }
            catch (Exception e)
            {
                _logger.log("Error repairing the application.");
                _logger.log(e.Message);
                return -9;
            }

            // remove the existing shortcuts...
            string shortcut_name = installerConfig.productName + ".lnk";
            string sync_daemon_shortcut_name = installerConfig.syncDaemonShortcutName + ".lnk";
            string shell_ext_shortcut_name = installerConfig.shellExtShortcutName + ".lnk";

            string shortcutPath = Path.Combine(installerConfig.systemPathDesktop, shortcut_name);
            string startMenuShortcutPath = Path.Combine(installerConfig.systemPathStartmenu, shortcut_name);
            string startMenuStartupShortcutPath = Path.Combine(installerConfig.systemPathStartup, shortcut_name);
            // The daemon and shell-extension startup shortcuts are deleted here, but their names
            // are not passed to create_shortcuts below.
            string startMenuStartupSyncDaemonShortcutPath = Path.Combine(installerConfig.systemPathStartup, sync_daemon_shortcut_name);
            string startMenuStartupShellShortcutPath = Path.Combine(installerConfig.systemPathStartup, shell_ext_shortcut_name);

            if (File.Exists(shortcutPath))
            {
                File.Delete(shortcutPath);
            }
            if (File.Exists(startMenuShortcutPath))
            {
                File.Delete(startMenuShortcutPath);
            }
            if (File.Exists(startMenuStartupShortcutPath))
            {
                File.Delete(startMenuStartupShortcutPath);
            }
            if (File.Exists(startMenuStartupSyncDaemonShortcutPath))
            {
                File.Delete(startMenuStartupSyncDaemonShortcutPath);
            }
            if (File.Exists(startMenuStartupShellShortcutPath))
            {
                File.Delete(startMenuStartupShellShortcutPath);
            }

            // start the new shortcuts...
            String productName = installerConfig.productName + ".lnk";
            String productShortcutName = "Shortcut to " + installerConfig.shortcutName;
            String productLaunch = productPackage.GetComponentFilePath("Installer", "launch.exe");

            WindowsShell.create_shortcuts(productName, productShortcutName, productLaunch, installerConfig.systemPathDesktop, installerConfig.systemPathStartmenu, installerConfig.systemPathStartup);
            _logger.log("shortcuts updated.");

            _logger.log("Repair : completed");
            // Reached only after every step above finished without a failure return, so an early
            // failure leaves set_version uncalled.
            installerConfig.installVersion.set_version(productPackage.packageBuild.ToString());
            _logger.log(String.Format("Install version set [{0}]", productPackage.packageBuild));
            return 1;
        }
    }
}

/*
 * Repairs an installed product from an unpacked package in a fixed sequence of steps. It first
 * copies every component file over its install path, registers the uninstaller unless the run is
 * an MSI install, and writes tokens and configuration files through ApplicationConfig. It then
 * runs the shell extension, filter driver and service registration executables, recreates the
 * product shortcuts, and finally records the package build as the installed version. Each failing
 * step logs the problem and returns its own negative code at once, so later steps are skipped. The
 * method returns 1 only after every step has finished.
 */
using System;

using System.Diagnostics;
using System.IO;
using System.Threading;

namespace InstallerCommon
{
    /// <summary>
    /// Stateless holder for the static repair routine. All of the state it uses comes in through
    /// the package and the installer config.
    /// </summary>
    public class RepairProduct
    {
        /// <summary>
        /// Returns 1 on success. Otherwise it returns a negative code that identifies the failed
        /// step: -2 for a file copy, -14 for the uninstaller, -15 and -16 for tokens, -31, -3, -4
        /// and -6 for configuration files, -7 for the MSI settings file, -18 for the shell
        /// extension or filter driver, -8 for the service, and -9 for any other exception. Setting
        /// msi_install_flag skips uninstaller registration and adds creation of the admin settings
        /// file.
        /// </summary>
        public static int repair_product(Product.Package.ProductPackage productPackage, InstallerConfig installerConfig, RepairStatus repair_status, Logger _logger, bool msi_install_flag = false)
        {
            // Declared outside the try block so the catch can include the path in its log message.
            // The value is still null there if the lookup itself threw.
            string uninst_exe = null;

            _logger.log("Admin Repair Processing ..");

            // Checked before any file is touched, so a missing distribution folder leaves the
            // install unchanged and returns -6.
            if (!Directory.Exists(productPackage.distributionPath))
            {
                _logger.log("The temporary update folder " + productPackage.distributionPath + " does not exist. [-6]");
                return -6;
            }

            // This outer try turns any exception the inner handlers do not catch into -9. Shortcut
            // handling and version recording lie outside it.
            try
            {
                // STEP 1.  We will COPY the application files into required program files folders 
                //
                foreach (var component in productPackage.components)
                {
                    foreach (var file in component.files)
                    {
                        try
                        {
                            // first we check the install folder for the current major build 
                            if (File.Exists(file.resolvedInstallPath))
                                {
                                try
                                {
                                    File.Delete(file.resolvedInstallPath);
                                    // Short pause after deleting, before the copy to the same
                                    // path.
                                    Thread.Sleep(100);    // wait until file deleted 
                                }
                                catch (Exception e)
                                {
                                    // rename existing file 
                                    string new_path = file.resolvedInstallPath + "." + Utils.to_epoch(DateTime.Now).ToString();
                                    try
                                    {
                                        // If renaming also fails, the error is only logged.
                                        // File.Copy below then tries to overwrite the file, and if
                                        // that fails the repair ends with -2.
                                        File.Move(file.resolvedInstallPath, new_path);
                                    } catch (Exception e2)
                                    {
                                        _logger.log("Error renaming existing file [" + file.resolvedInstallPath + " -> " + new_path + "] [" + e2.Message + "]");
                                    }
                                    // Logged after the rename attempt whether or not the rename
                                    // succeeded.
                                    _logger.log("Renamed existing file as error deleting [" + file.resolvedInstallPath + "] [" + e.Message + "]");
                                }
                            }

                            // Creates the target folder when it is missing, for example for a new
                            // major build folder.
                            if (!Directory.Exists(Path.GetDirectoryName(file.resolvedInstallPath)))
                                Directory.CreateDirectory(Path.GetDirectoryName(file.resolvedInstallPath));

                            // The overwrite flag is true, so the copy also replaces a file that
                            // could be neither deleted nor renamed, as long as the file can be
                            // written.
                            File.Copy(file.resolvedDistPath, file.resolvedInstallPath, true);
                            
                            _logger.log("Upgraded file [" + file.resolvedInstallPath + "]");
                        }
                        catch (Exception e)
                        {
                            // A single failed file stops the whole repair. Files copied before it
                            // stay in place, and nothing is rolled back.
                            _logger.log("Error copying [" + file.resolvedDistPath + "] to [" + file.resolvedInstallPath + "] [" + e.Message + "]");
                            _logger.log("Terminating upgrade due to missing file [" + file.resolvedDistPath + "] [-2]");
                            return -2;
                        }
                    }
                }

                _logger.log("Application files copied into required program and system areas.");

                // 
                // Register the Uninstall shortcut in the Add/Remove programs.
                //
                if (!msi_install_flag )
                    { 
                    try
                        {
                            // Returns null when the package has no such component file. In that
                            // case registration is skipped, and the success message below is still
                            // logged.
                            uninst_exe = productPackage.GetComponentFilePath("Uninstaller", "uninstall.exe");

                            if (uninst_exe != null)
                            {
                                // The icon is expected in the same folder as uninstall.exe.
                                WindowsRegistry.register_uninstaller(
                                    uninst_exe,
                                    Path.Combine(Path.GetDirectoryName(uninst_exe), "oxygenuninstaller.ico"),
                                    productPackage.packageBuild,
                                    installerConfig,
                                    _logger);
                            }
                        }
                    catch (Exception e)
                        {
                        _logger.log("Error registering the uninstaller [" + uninst_exe + "] [" + e.Message + "]");
                        return -14;
                        }

                    _logger.log("Uninstaller registered.");
                
                    }
                else
                    {
                    _logger.log("MSI installation.  Uninstaller is not registered.");
                    }

                //
                //  Create install token and configuration files in the install folder 
                //
                var appconfig = new ApplicationConfig(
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

                try
                {
                    // Returns true when a new token was written and false when one already
                    // existed. Either result counts as success.
                    if ( appconfig.createInstallToken() )
                        _logger.log("install.token created");
                    else
                        _logger.log("install.token exists");
                }
                catch (Exception e)
                {
                    _logger.log("Error creating the install.token [" + e.Message + "]");
                    return -15;
                }

                // create the sync daemon access token when the sync daemon runs as system
                try
                {
                    // The daemon access token is written only when the sync daemon runs as the
                    // system account. In that case its data path is under the system profile.
                    if (installerConfig.installSyncDaemonAsSystem)
                    {
                        var daemonAccessTokenFile = Path.Combine(installerConfig.installSyncDaemonDataPath, "sync_daemon", "access.token");
                        bool daemonAccessTokenUpdated;

                        // The out flag reports whether the token content changed, which is
                        // separate from whether the file was created.
                        if (ApplicationConfig.createDaemonAccessToken(
                            installerConfig.programInstallTokenPath,
                            daemonAccessTokenFile,
                            out daemonAccessTokenUpdated ))
                            {
                            _logger.log("Sync daemon access.token created");
                            }
                        else
                            {
                            _logger.log("Sync daemon access.token exists");
                            }

                        // terminate the daemon running if the access token has been updated 
                        if ( daemonAccessTokenUpdated)
                            {
                            // A changed token makes the step stop the running daemon by its
                            // executable name.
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

                // update the passthru.json file with process name paths where required
                // this performs an update only to the processname string entries where the distribution substituion variables have been resolved. 
                try
                {
                    // True means process name entries were rewritten. False means they were
                    // already set, and that is not an error.
                    if ( appconfig.updatePassthroughJson() )
                        _logger.log("Passthrough.json updated with product processes.");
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

                // update the galmetix config.json file
                try
                {
                    // The config files are updated in this order: main config, daemon config, then
                    // the filter INF. A failure in any of them stops the remaining ones.
                    appconfig.updateInfinityDistConfigJson();
                }
                catch (Exception e)
                {
                    _logger.log("Error creating the galmetix config.json [" + e.Message + "]");
                    return -3;
                }


                //
                // update the sync daemon config.json with paths and names
                //
                try
                {
                    appconfig.updateDaemonConfigJson();
                }
                catch (Exception e)
                {
                    _logger.log("Error creating the applications config.json [" + e.Message + "]");
                    return -4;
                }

                // update the syncmf inf file
                try
                {
                    // This step shares the -6 return code with the missing distribution folder
                    // check.
                    appconfig.updateSyncmfInf();
                }
                catch (Exception e)
                {
                    _logger.log("Error updating the syncmf.inf [" + e.Message + "]");
                    return -6;
                }

                // Only MSI installs get the admin settings file. An existing file is never
                // overwritten, so settings an administrator has already written are kept.
                if (msi_install_flag)
                {
                    // check for existence of welderix_config.json - if doesn't exist create default config
                    try
                    {
                        //
                        // %programfiles%\productId\welderix_config.json ( create if not exists )
                        var welderixAdminSettingsJson = Path.Combine(installerConfig.systemPathProgram, installerConfig.productId, "welderix_config.json");
                        // The file sits under productId and not under programFilesX86FolderName.
                        // It is created with the flag set to false, which the log line reports as
                        // applicationUpdatesEnabled false.
                        if (!File.Exists(welderixAdminSettingsJson))
                        {
                            appconfig.createWelderixConfigAdminSettingsConfig(welderixAdminSettingsJson, false);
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
     

                // 
                // Installation process of GalmeTix services etc 
                //
                _logger.log("Starting GalmeTix and app services.");

                //
                // Install the GalmeTix shell extension dll 
                //
                var syncshell_registration_exe = productPackage.GetComponentFilePath("Shell Extension", "syncshell_register.exe");
                // The component is optional. Without it the step is skipped, and any nonzero exit
                // code from the executable returns -18.
                if (syncshell_registration_exe != null)
                {

                    string stderr;
                    int exitcode = Utils.start_process(syncshell_registration_exe, null, null, false, true, out stderr);

                    if (exitcode != 0)
                    {
                        if (stderr != null)
                            _logger.log("Error with registering shell extension [exit_code:" + exitcode.ToString() + "] [" + stderr + "]");
                        else
                            _logger.log("Error with registering shell extension [exit_code:" + exitcode.ToString() + "]");
                        return -18;
                    }
                    _logger.log("Shell Extension registered.");
                }

                //
                // Install the GalmeTix filter driver at %programfiles%\GalmeTix\
                //
                _logger.log("Beggining filter driver syncmf_register");

                //
                // Query for the syncmf_register executable
                //
                var syncmf_register = productPackage.GetComponentFilePath("GalmeTix", "syncmf_register.exe");
                // The filter driver registration runs only when the package includes
                // syncmf_register.exe. The using block disposes the Process object on every exit
                // path, including the early returns.
                if (syncmf_register != null)
                {
                    _logger.log(string.Format("Starting syncmf_register script [{0}]", syncmf_register ));

                    using (Process exeProcess = new Process())
                        {
                        try
                            {
                            exeProcess.StartInfo.Verb = "runas";
                            exeProcess.StartInfo.UseShellExecute = false;
                            exeProcess.StartInfo.CreateNoWindow = true;
                            exeProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

                            exeProcess.StartInfo.FileName = syncmf_register;
                            exeProcess.Start();

                            _logger.log("Waiting for syncmf_register script to complete");
                            // Checks every 500 ms until the script exits, so its exit code can be
                            // read afterwards.
                            while (!exeProcess.HasExited)
                                {
                                Thread.Sleep(500);      // wait 500 millisecs for the script to exit 
                                }

                            // A nonzero exit code and any exception while starting the script both
                            // return -18, the same code as a shell extension failure.
                            if (exeProcess.ExitCode != 0)
                                {
                                _logger.log(string.Format("error installing syncmf_register.exe [exitcode:{0}]", exeProcess.ExitCode.ToString()));
                                return -18;
                                }
                            _logger.log(string.Format("syncmf_register completed"));
                            }
                        catch (Exception ex)
                            {
                            _logger.log("start syncmf_register Unexpected Exception : " + ex.Message);
                            return -18;
                            }
                        }
                    }

                //
                // Install ValmeLor as local system
                //
                _logger.log("Beggining GalmeTix installation");

                //
                // Query for the ValmeLor executable 
                //
                var galmetixRegisterExe = productPackage.GetComponentFilePath("GalmeTix", "RegisterInfinity.exe");
                // Registers the service executable when it is present. A nonzero exit code returns
                // -8, and stderr is added to the log when it was captured.
                if (galmetixRegisterExe != null)
                {
                    // Install GalmeTix 
                    string stderr;
                    int exitcode = Utils.start_process(galmetixRegisterExe, null, null, true, true, out stderr);
                    if (exitcode != 0)
                    {
                        if (stderr != null)
                            _logger.log(string.Format("Error registering ValmeLor [exit_code:{0}] [{1}] [{2}]", exitcode.ToString(),
                            galmetixRegisterExe,
                                                       stderr));
                        else
                            _logger.log(string.Format("Error registering ValmeLor [exit_code:{0}] [{1}]", exitcode.ToString(),
                                              galmetixRegisterExe ));
                        return -8;
                    }
                    _logger.log(string.Format("ValmeLor registered [{0}]", galmetixRegisterExe));
                }

                _logger.log("Completed GalmeTix components installation");
                }
            catch (Exception e)
                {
                // Only the exception message is logged before returning -9. No step that already
                // ran is undone.
                _logger.log("Error repairing the application.");
                _logger.log(e.Message);

                return -9;
                }

            // update any installation or uninstallation changes to program files folders and paths
            // any messed up shortcuts pointing to the wrong place or shortcuts that havent been disabled by the Uninstaller.exe process


                    //
                    // Delete the existing <shortcut name>.lnk files 
                    //
                    var drive_shortcut = installerConfig.productName + ".lnk";  

                    // revert the shortcuts with the target file as install folder version ... which may not be the highest version 
                    var sync_shortcut = installerConfig.syncDaemonShortcutName + ".lnk"; 
                    var shext_shortcut = installerConfig.shellExtShortcutName + ".lnk";

                    // Existing shortcuts under the product name are deleted from the desktop,
                    // start menu and startup folders, along with the daemon and shell extension
                    // startup shortcuts. This removes any shortcut whose target points at an older
                    // install folder.
                    var desktop_shortcut = Path.Combine(installerConfig.systemPathDesktop, drive_shortcut);
                    var startmenu_shortcut = Path.Combine(installerConfig.systemPathStartmenu, drive_shortcut);
                    var startup_shortcut = Path.Combine(installerConfig.systemPathStartup, drive_shortcut);

                    var startup_drive_shortcut = Path.Combine(installerConfig.systemPathStartup, sync_shortcut);
                    var startup_shext_shortcut = Path.Combine(installerConfig.systemPathStartup, shext_shortcut);


                // Each delete is guarded by an existence check, so shortcuts that are already
                // missing are skipped.
                if (File.Exists(desktop_shortcut))
                    File.Delete(desktop_shortcut);
                
                if (File.Exists(startmenu_shortcut))
                    File.Delete(startmenu_shortcut);
                
                if (File.Exists(startup_shortcut))
                    File.Delete(startup_shortcut);

                if (File.Exists(startup_drive_shortcut))
                    File.Delete(startup_drive_shortcut);

                if (File.Exists(startup_shext_shortcut))
                    File.Delete(startup_shext_shortcut);

                // install the main launch shortcut
                string shortcutName = installerConfig.productName + ".lnk";

                // The description uses the shortcutName field, which is built from productId,
                // while the file name uses productName.
                string shortcutDescription = "Shortcut to " + installerConfig.shortcutName;

                // The recreated shortcuts point at the package's launch.exe, so they follow the
                // repaired build.
                var shortcutLaunchApplication = productPackage.GetComponentFilePath("Installer", "launch.exe");

                WindowsShell.create_shortcuts(
                    shortcutName,
                    shortcutDescription,
                    shortcutLaunchApplication,
                    installerConfig.systemPathDesktop,
                    installerConfig.systemPathStartmenu,
                    installerConfig.systemPathStartup);

                _logger.log("shortcuts updated.");

            _logger.log("Repair : completed");

            // set the new product version and log the outcome  
            installerConfig.installVersion.set_version(productPackage.packageBuild.ToString());
            _logger.log(string.Format("Install version set [{0}]", productPackage.packageBuild));

            // 1 signals success. Failures are the negative codes returned above.
            return 1;
        }
    }
}

/*
 * Installs an upgrade by copying every file of each package component from the distribution folder
 * over its install path. It then builds an ApplicationConfig from the package's component paths
 * and applies the configuration steps in a fixed order. When asked, it then registers the shell
 * extension, filter driver and GalmeTix service, recreates shortcuts and records the new install
 * version. minor_upgrade_product does the same file copy but then writes only the install token
 * and the daemon config.json. Both methods stop at the first failing step and return its negative
 * code, or 1 when every step succeeds.
 */
namespace InstallerCommon
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Windows;
    using System.Security.Cryptography.X509Certificates;

    using Product.Package;

    /// <summary>
    /// Holds only static methods and no state; callers pass in the package, installer settings,
    /// repair flags and logger on each call.
    /// </summary>
    public class UpgradeProduct
    {
        /// <summary>
        /// Returns 1 on success and a negative code for the step that failed; -6 is returned both
        /// for a missing distribution folder and for a failed syncmf.inf update, so the log is
        /// needed to tell them apart. msi_install_flag skips uninstaller registration and instead
        /// seeds welderix_config.json.
        /// </summary>
        public static Int32 upgrade_product(ProductPackage productPackage, InstallerConfig installerConfig, RepairStatus repair_status, InstallerCommon.Logger _logger, bool msi_install_flag = false)
        {
            _logger.log("Admin Update Processing ..");

            // This check runs before any file is touched, so a missing distribution folder leaves
            // the current installation exactly as it was.
            if (!Directory.Exists(productPackage.distributionPath))
            {
                _logger.log($"The temporary update folder {productPackage.distributionPath} does not exist. [-6]");
                return -6;
            }

            // Exceptions not handled by an inner step fall to the catch at the end of this block
            // and become -9. The shortcut and version steps after the block are outside it, so
            // their exceptions reach the caller.
            try
            {
                // file and config.json update
                foreach (PackageComponent component in productPackage.components)
                {
                    // For each file the order is delete or rename the old copy, make sure the
                    // folder exists, then copy. Files already replaced before a failing one stay
                    // replaced, because the method returns -2 without restoring them.
                    foreach (PackageFile file in component.files)
                    {
                        try
                        {
                            // A failed delete does not abort the upgrade. The catch below tries to
                            // move the locked or protected file aside, and the copy is still
                            // attempted afterwards.
                            try
                            {
                                if (File.Exists(file.resolvedInstallPath))
                                {
                                    File.Delete(file.resolvedInstallPath);
                                    // Each deleted file adds a 100 ms pause, so a package that
                                    // replaces 50 existing files spends about 5 seconds here.
                                    System.Threading.Thread.Sleep(100);
                                }
                            }
                            catch (Exception e)
                            {
                                // probably the update has failed so rename the old and continue
                                var rename_path = file.resolvedInstallPath + "." + Utils.to_epoch(DateTime.Now).ToString();
                                // A failed rename is only logged, and processing moves on to the
                                // copy. If the old file still blocks the copy, File.Copy throws
                                // and the outer catch returns -2.
                                try
                                {
                                    File.Move(file.resolvedInstallPath, rename_path);
                                }
                                catch (Exception e2)
                                {
                                    _logger.log($"Error renaming existing file [{file.resolvedInstallPath} -> {rename_path}] [{e2.Message}]");
                                }
                                // This message is written whether or not the rename above
                                // succeeded, so the preceding rename error line is what shows that
                                // the move failed.
                                _logger.log($"Renamed existing file as error deleting [{file.resolvedInstallPath}] [{e.Message}]");
                            }

                            // Directory.CreateDirectory creates every missing level of the path,
                            // so files bound for new nested folders need no separate setup.
                            if (!Directory.Exists(Path.GetDirectoryName(file.resolvedInstallPath)))
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(file.resolvedInstallPath));
                            }

                            // Overwrite is true so the copy can still replace a file that was
                            // neither deleted nor renamed. The copy throws if the source in the
                            // distribution folder is absent.
                            File.Copy(file.resolvedDistPath, file.resolvedInstallPath, true);
                            _logger.log($"Upgraded file [{file.resolvedInstallPath}]");
                        }
                        catch (Exception e)
                        {
                            // Any exception from the folder creation or the copy ends up here, not
                            // only a missing source, even though the second log line blames a
                            // missing file.
                            _logger.log($"Error copying [{file.resolvedDistPath}] to [{file.resolvedInstallPath}] [{e.Message}]");
                            _logger.log($"Terminating upgrade due to missing file [{file.resolvedDistPath}] [-2]");

                            // if we get an error copying we abandon the upgrade
                            return -2;
                        }
                    }
                }

                _logger.log($"Application files copied into required program and system areas.");

                // The uninstaller is registered only for a non-MSI install. When msi_install_flag
                // is set, the welderix_config.json step further down runs instead.
                if (!msi_install_flag)
                {

                    // register uninstaller if this is a gui install
                    string uninstaller_path = null;
                    try
                    {
                        // GetComponentFilePath can return null here, as the check below shows. In
                        // that case registration is skipped, yet the "Uninstaller registered."
                        // line is still logged.
                        uninstaller_path = productPackage.GetComponentFilePath("Uninstaller", "uninstall.exe");
                        if (uninstaller_path != null)
                        {
                            // The icon path is built from the folder holding uninstall.exe, so
                            // oxygenuninstaller.ico is expected beside it.
                            WindowsRegistry.register_uninstaller(uninstaller_path, Path.Combine(Path.GetDirectoryName(uninstaller_path), "oxygenuninstaller.ico"), productPackage.packageBuild, installerConfig, _logger);
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.log($"Error registering the uninstaller [{uninstaller_path}] [{e.Message}]");
                        return -14;
                    }
                    _logger.log($"Uninstaller registered.");
                }
                else
                {
                    _logger.log($"MSI installation.  Uninstaller is not registered.");
                }

                // create our application configurations
                // --------------------------------------------------------
                ApplicationConfig applicationConfig = new ApplicationConfig(installerConfig,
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

                // A false result means the token already exists and counts as success. Only an
                // exception from createInstallToken fails the upgrade, with -15.
                try
                {
                    if (applicationConfig.createInstallToken())
                    {
                        _logger.log($"install.token created");
                    }
                    else
                    {
                        _logger.log($"install.token exists");
                    }
                }
                catch (Exception e)
                {
                    _logger.log($"Error creating the install.token [{e.Message}]");
                    return -15;
                }

                try
                {
                    // The daemon token is handled only when the daemon is installed as system. Its
                    // path is installSyncDaemonDataPath\sync_daemon\access.token.
                    if (installerConfig.installSyncDaemonAsSystem)
                    {
                        var daemon_access_token_path = Path.Combine(installerConfig.installSyncDaemonDataPath, "sync_daemon", "access.token");
                        // The program install token path is passed in as the first argument, and
                        // this call sits after the install.token step above. The out flag reports
                        // a change separately from the bool result, which only says whether the
                        // file was created.
                        if (ApplicationConfig.createDaemonAccessToken(installerConfig.programInstallTokenPath, daemon_access_token_path, out bool daemon_access_token_changed))
                        {
                            _logger.log($"Sync daemon access.token created");
                        }
                        else
                        {
                            _logger.log($"Sync daemon access.token exists");
                        }

                        // When the token changed, the daemon is stopped by its configured process
                        // name so it no longer runs with the old token. Nothing in this method
                        // starts it again.
                        if (daemon_access_token_changed)
                        {
                            _logger.log($"Sync daemon restart required as the access.token changed");
                            Utils.stop_process(installerConfig.syncDaemonName);
                        }
                    }
                }
                catch (Exception e)
                {
                    _logger.log($"Error creating the sync daemon access.token [{e.Message}]");
                    return -16;
                }

                try
                {
                    // As with the install token, a false result means passthrough.json was already
                    // set up and is not an error; only an exception returns -31.
                    if (applicationConfig.updatePassthroughJson())
                    {
                        _logger.log($"Passthrough.json updated with product processes.");
                    }
                    else
                    {
                        _logger.log($"Passthrough.json already configured with product processes.");
                    }
                }
                catch (Exception e)
                {
                    _logger.log($"Error updating the galmetix passthrough.json [{e.Message}]");
                    return -31;
                }

                try
                {
                    // The three config writes below run in this order and each maps its exception
                    // to its own code: -3 here, -4 for the daemon config.json and -6 for
                    // syncmf.inf.
                    applicationConfig.updateInfinityDistConfigJson();
                }
                catch (Exception e)
                {
                    _logger.log($"Error creating the galmetix config.json [{e.Message}]");
                    return -3;
                }

                try
                {
                    applicationConfig.updateDaemonConfigJson();
                }
                catch (Exception e)
                {
                    _logger.log($"Error creating the applications config.json [{e.Message}]");
                    return -4;
                }


                try
                {
                    applicationConfig.updateSyncmfInf();
                }
                catch (Exception e)
                {
                    _logger.log($"Error updating the syncmf.inf [{e.Message}]");
                    return -6;
                }

                // An existing welderix_config.json is never overwritten, so admin settings survive
                // upgrades; a new one is created with application updates disabled.
                if (msi_install_flag)
                {
                    // create the welderix_config.json if it doesn't exist
                    try
                    {
                        // The file sits at systemPathProgram\productId\welderix_config.json. The
                        // false argument matches the log text, which reports
                        // applicationUpdatesEnabled set to false in the new file.
                        var welderixConfigJsonPath = Path.Combine(installerConfig.systemPathProgram, installerConfig.productId, "welderix_config.json");
                        if (!File.Exists(welderixConfigJsonPath))
                        {
                            applicationConfig.createWelderixConfigAdminSettingsConfig(welderixConfigJsonPath, false);
                            _logger.log($"msi install.  Created default welderix_config.json file with 'applicationUpdatesEnabled': false");
                        }
                        else
                        {
                            _logger.log($"msi install.  welderix_config.json file exists.  Did not update the welderix_config.json file.");
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.log($"Error creating the welderix_config.json [{e.Message}]");
                        return -7;
                    }
                }

                _logger.log($"Application configurations updated.");

                // we restart the valmelor and then our apps
                _logger.log($"Starting GalmeTix and app services.");

                // install the shell extension dll
                if (repair_status.install_galmetix)
                {
                    // The whole registration block runs only when repair_status.install_galmetix
                    // is set. Its order is shell extension, optional unregister of the old filter
                    // driver, register of the new driver, then RegisterInfinity.exe. A component
                    // path that resolves to null skips that step without error.
                    String shell_extension_registration_path = productPackage.GetComponentFilePath("Shell Extension", "syncshell_register.exe");

                    if (shell_extension_registration_path != null)
                    {
                        // Only the exit code decides success. Any non-zero code returns -18, and
                        // the captured output is added to the log when there is some.
                        int shell_ext_install_exit_code = Utils.start_process(shell_extension_registration_path, null, null, false, true, out string output);
                        if (shell_ext_install_exit_code != 0)
                        {
                            if (output != null)
                            {
                                _logger.log($"Error with registering shell extension [exit_code:{shell_ext_install_exit_code}] [{output}]");
                            }
                            else
                            {
                                _logger.log($"Error with registering shell extension [exit_code:{shell_ext_install_exit_code}]");
                            }
                            return -18;
                        }

                        _logger.log($"Shell Extension registered.");
                    }

                    // The old filter driver is removed first only when the repair status asks for
                    // it. This uses the unregister tool shipped in the new package, as the log
                    // line says.
                    if (repair_status.syncmf_requires_unregistering)
                    {
                        // unregister existing filter driver
                        {
                            _logger.log("Unregistering the filter driver using the installed update version.");
                            
                            string syncmf_unregister_script_path = null;
                            syncmf_unregister_script_path = productPackage.GetComponentFilePath("GalmeTix", "syncmf_unregister.exe");

                            if (syncmf_unregister_script_path != null)
                            {
                                try
                                {
                                    _logger.log(string.Format("Starting syncmf_unregister script [{0}]", syncmf_unregister_script_path));

                                    using (var process = new System.Diagnostics.Process())
                                    {
                                        process.StartInfo.Verb = "runas";

                                        process.StartInfo.UseShellExecute = false;
                                        process.StartInfo.CreateNoWindow = true;
                                        process.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;

                                        process.StartInfo.FileName = syncmf_unregister_script_path;

                                        process.Start();

                                        _logger.log("Waiting for syncmf_unregister script to complete");

                                        // The loop polls every 500 ms with no upper limit on
                                        // waiting, so the installer stays here until the tool
                                        // exits. ExitCode is read only after HasExited is true.
                                        while (!process.HasExited)
                                        {
                                            System.Threading.Thread.Sleep(500);
                                        }

                                        // A non-zero exit from the unregister tool is only logged,
                                        // and the upgrade goes on to register the new driver. The
                                        // "completed" line below is logged in both cases.
                                        if (process.ExitCode != 0)
                                        {
                                            _logger.log(string.Format("error running syncmf_unregister.exe [exitcode:{0}]", process.ExitCode.ToString()));
                                        }

                                        _logger.log(string.Format("syncmf_unregister completed [exitcode:{0}]", process.ExitCode.ToString()));
                                    }
                                } 
                                catch (Exception ex)
                                {
                                    // Exceptions from the unregister step are also only logged,
                                    // unlike the register step below, which fails the upgrade.
                                    _logger.log("start syncmf_unregister Unexpected Exception : " + ex.Message);
                                }
                            }
                        }
                    }

                    // register the new filter driver
                    _logger.log("Beggining filter driver syncmf_register");
                    String syncmf_register_script_path = null;
                    syncmf_register_script_path = productPackage.GetComponentFilePath("GalmeTix", "syncmf_register.exe");

                    // When syncmf_register.exe is not in the package, driver registration is
                    // skipped and the method goes straight to GalmeTix registration.
                    if (syncmf_register_script_path != null)
                    {
                        try
                        {
                            _logger.log(string.Format("Starting syncmf_register script [{0}]", syncmf_register_script_path));

                            using (var process = new System.Diagnostics.Process())
                            {
                                process.StartInfo.Verb = "runas";

                                process.StartInfo.UseShellExecute = false;
                                process.StartInfo.CreateNoWindow = true;
                                process.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;

                                process.StartInfo.FileName = syncmf_register_script_path;

                                process.Start();

                                _logger.log("Waiting for syncmf_register script to complete");

                                // This is the same unbounded 500 ms polling wait used for the
                                // unregister tool.
                                while (!process.HasExited)
                                {
                                    System.Threading.Thread.Sleep(500);
                                }

                                // A failed driver registration returns -18, the same code as a
                                // failed shell extension registration, so the log shows which of
                                // the two failed.
                                if (process.ExitCode != 0)
                                {
                                    _logger.log(string.Format("error installing syncmf_register.exe [exitcode:{0}]", process.ExitCode.ToString()));
                                    return -18;
                                }

                                _logger.log(string.Format("syncmf_register completed"));
                            }
                        } 
                        catch (Exception ex)
                        {
                            _logger.log("start syncmf_register Unexpected Exception : " + ex.Message);
                            // A start or wait exception also returns -18, unlike the unregister
                            // step, where exceptions are tolerated.
                            return -18;
                        }
                    }

                    _logger.log("Beggining GalmeTix installation");

                    String galmetix_registration_path = productPackage.GetComponentFilePath("GalmeTix", "RegisterInfinity.exe");
                    if (galmetix_registration_path != null)
                    {
                        // This call passes true as the fourth argument where the shell extension
                        // call passes false; otherwise both are handled alike, and any non-zero
                        // exit code returns -8.
                        int galmetix_install_exit_code = Utils.start_process(galmetix_registration_path, null, null, true, true, out string output);
                        if (galmetix_install_exit_code != 0)
                        {
                            if (output != null)
                            {
                                _logger.log(string.Format("Error registering ValmeLor [exit_code:{0}] [{1}] [{2}]", galmetix_install_exit_code.ToString(), galmetix_registration_path, output));
                            }
                            else
                            {
                                _logger.log(string.Format("Error registering ValmeLor [exit_code:{0}] [{1}]", galmetix_install_exit_code.ToString(), galmetix_registration_path));
                            }
                            return -8;
                        }
                        _logger.log(string.Format("ValmeLor registered [{0}]", galmetix_registration_path));
                    }

                    _logger.log("Completed GalmeTix components installation");

                }
            }
            catch (Exception e)
            {
                // Only e.Message is logged here, so the failing step is found from the last
                // success line written before this error.
                _logger.log($"Error upgrading the application.");
                _logger.log(e.Message);
                return -9;
            }

            // remove existing shortcuts in case case they refer to an unsigned file
            string name_lnk = installerConfig.productName + ".lnk";
            string name_daemon_shortcut_lnk = installerConfig.syncDaemonShortcutName + ".lnk";
            string name_shell_ext_shortcut_lnk = installerConfig.shellExtShortcutName + ".lnk";
            
            // The startup folder holds three shortcuts: the product, daemon and shell extension
            // ones. The desktop and start menu each hold only the product shortcut.
            string prog_desktop_lnk = Path.Combine(installerConfig.systemPathDesktop, name_lnk);
            string prog_startmenu_lnk = Path.Combine(installerConfig.systemPathStartmenu, name_lnk);
            string prog_startup_lnk = Path.Combine(installerConfig.systemPathStartup, name_lnk);
            string daemon_startup_lnk = Path.Combine(installerConfig.systemPathStartup, name_daemon_shortcut_lnk);
            string shell_ext_startup_lnk = Path.Combine(installerConfig.systemPathStartup, name_shell_ext_shortcut_lnk);

            // These deletions are reached only after every earlier step succeeded. A delete that
            // throws is not caught in this method and propagates to the caller instead of
            // returning a code.
            if (File.Exists(prog_desktop_lnk))
            {
                File.Delete(prog_desktop_lnk);
            }

            if (File.Exists(prog_startmenu_lnk))
            {
                File.Delete(prog_startmenu_lnk);
            }

            if (File.Exists(prog_startup_lnk))
            {
                File.Delete(prog_startup_lnk);
            }

            if (File.Exists(daemon_startup_lnk))
            {
                File.Delete(daemon_startup_lnk);
            }

            if (File.Exists(shell_ext_startup_lnk))
            {
                File.Delete(shell_ext_startup_lnk);
            }

            // Only the product-named shortcut is recreated, pointing at the package's launch.exe,
            // in the three folders passed in. The daemon and shell extension startup shortcuts
            // deleted above are not recreated here.
            string name = installerConfig.productName + ".lnk";
            string description = "Shortcut to " + installerConfig.shortcutName;
            string target = productPackage.GetComponentFilePath("Installer", "launch.exe");

            WindowsShell.create_shortcuts(name, description, target, installerConfig.systemPathDesktop, installerConfig.systemPathStartmenu, installerConfig.systemPathStartup);
            _logger.log($"shortcuts updated.");

            // Finished.  Update the install version.
            _logger.log($"Update : completed");
            // The version is recorded only on this path, after every step has succeeded. Any
            // earlier negative return leaves the recorded installVersion at its previous value.
            installerConfig.installVersion.set_version(productPackage.packageBuild.ToString());
            _logger.log($"Install version set [{productPackage.packageBuild}]");

            return 1; // success
        }

        /// <summary>
        /// Has the same distribution check and file copy loop as upgrade_product, then creates only
        /// the install token and the daemon config.json. It registers no uninstaller, driver or
        /// service, touches no shortcuts and does not set installVersion. Its return codes match
        /// the ones upgrade_product uses for the same steps.
        /// </summary>
        public static Int32 minor_upgrade_product(ProductPackage productPackage, InstallerConfig installerConfig, RepairStatus repair_status, InstallerCommon.Logger _logger)
        {
            _logger.log("Minor Update Processing ..");

            // check if the files exist
            if (!Directory.Exists(productPackage.distributionPath))
            {
                _logger.log($"The temporary update folder {productPackage.distributionPath} does not exist. [-6]");
                // As in upgrade_product, the folder check comes before any file is deleted or
                // copied.
                return -6;
            }

            try
            {
                // file update
                foreach (PackageComponent component in productPackage.components)
                {
                    // Per-file handling matches upgrade_product. A failed delete falls back to a
                    // rename, and a failed folder creation or copy returns -2, leaving files
                    // already replaced in place.
                    foreach (PackageFile file in component.files)
                    {
                        try
                        {
                            try
                            {
                                if (File.Exists(file.resolvedInstallPath))
                                {
                                    File.Delete(file.resolvedInstallPath);
                                    // This adds the same 100 ms pause after each deletion of an
                                    // existing file.
                                    System.Threading.Thread.Sleep(100);
                                }
                            }
                            catch (Exception e)
                            {
                                // probably the update has failed so rename the old and continue
                                var rename_path = file.resolvedInstallPath + "." + Utils.to_epoch(DateTime.Now).ToString();
                                try
                                {
                                    // The path gets a dot and the current Utils.to_epoch value
                                    // appended; a failed move is only logged.
                                    File.Move(file.resolvedInstallPath, rename_path);
                                }
                                catch (Exception e2)
                                {
                                    _logger.log($"Error renaming existing file [{file.resolvedInstallPath} -> {rename_path}] [{e2.Message}]");
                                }
                                _logger.log($"Renamed existing file as error deleting [{file.resolvedInstallPath}] [{e.Message}]");
                            }

                            if (!Directory.Exists(Path.GetDirectoryName(file.resolvedInstallPath)))
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(file.resolvedInstallPath));
                            }

                            // Overwrite is true, so the copy can still replace a file left in
                            // place by a failed delete and rename.
                            File.Copy(file.resolvedDistPath, file.resolvedInstallPath, true);
                            _logger.log($"Upgraded file [{file.resolvedInstallPath}]");
                        }
                        catch (Exception e)
                        {
                            _logger.log($"Error copying [{file.resolvedDistPath}] to [{file.resolvedInstallPath}] [{e.Message}]");
                            _logger.log($"Terminating upgrade due to missing file [{file.resolvedDistPath}] [-2]");

                            // if we get an error copying we abandon the upgrade
                            return -2;
                        }
                    }
                }

                _logger.log($"Application files copied into required program and system areas.");

                // create our application configuration
                // --------------------------------------------------------
                ApplicationConfig applicationConfig = new ApplicationConfig(installerConfig,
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
                    // A false result means the token already existed and is treated as success.
                    if (applicationConfig.createInstallToken())
                    {
                        _logger.log($"install.token created");
                    }
                    else
                    {
                        _logger.log($"install.token exists");
                    }
                }
                catch (Exception e)
                {
                    _logger.log($"Error creating the install.token [{e.Message}]");
                    return -15;
                }

                try
                {
                    // This is the only config file rewritten on a minor update, so
                    // passthrough.json, the GalmeTix config.json and syncmf.inf keep their current
                    // contents.
                    applicationConfig.updateDaemonConfigJson();
                }
                catch (Exception e)
                {
                    _logger.log($"Error creating the applications config.json [{e.Message}]");
                    return -4;
                }

                _logger.log($"Application configurations updated.");
                _logger.log($"Update : completed");
            }
            catch (Exception e)
            {
                _logger.log($"Error upgrading the application.");
                _logger.log(e.Message);
                // Any exception not handled by the steps above, including one from the
                // ApplicationConfig constructor, is returned as -9.
                return -9;
            }

            // Success here leaves the recorded install version unchanged, because only
            // upgrade_product sets it.
            return 1;
        }
    }
}

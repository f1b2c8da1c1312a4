/*
 * Runs the launcher flow that starts a user's sync product and keeps its per-user configuration
 * consistent. dispatch routes a view name either to check_product_installation or to starting a
 * diagnostics tool. check_product_installation works out the installed and auto-updated builds,
 * may hand off to a newer launcher, checks the install state, then calls launch_product and turns
 * its numeric result into a dialog or an exit request. launch_product classifies the user from
 * three tokens, has getUserSessionConfiguration settle registry ports and fill the shared static
 * moduleConfig URLs, then refreshes access tokens, restarts the daemon and helper apps, registers
 * the daemon, mounts the drive and versions sentinel files. module_config must fill moduleConfig
 * before launch_product runs, because it is the only place galmeTixHttpUrl is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;

using Windows = System.Windows;

using InstallerCommon;
using Infinity.Util;
using drive_installer.services;
using drive_installer.controllers;
using welderix.Util;

namespace drive_installer.handlers.view_handlers
{
    /// <summary>
    /// Holds only static members, so every call shares the single moduleConfig instance below; two
    /// launches running in one process at once would overwrite each other's URLs and daemon id.
    /// </summary>
    class launch
    {
        public static ModuleConfig moduleConfig = new ModuleConfig();

        //---------------------------------------------------------
        // dispatch to underlying method with associated parameters
        //---------------------------------------------------------
        static public void dispatch(string view_name,
                                    Dictionary<string, object> parameters)
        {
            // An unknown view name reaches Debug.Assert, which only fires in debug builds; a
            // release build falls through and returns without showing anything or requesting an
            // exit.
            switch (view_name)
            {
                case "check_product_installation":
                    // The unboxing casts need exact bool and int values under these three keys. A
                    // missing key throws KeyNotFoundException and a value of another boxed type
                    // throws InvalidCastException; neither is caught in dispatch.
                    bool autostartup = (bool)parameters["autostartup"];
                    bool handoff = (bool)parameters["handoff"];
                    int conflict_port = (int)parameters["conflictport"];
                    launch.check_product_installation(autostartup, handoff, conflict_port);
                    break;
                case "diagnostics":
                    // The diagnostics case expects a nested dictionary under continueParameters
                    // whose path entry is the full path of the diagnostics executable; a missing
                    // entry throws before anything is stopped.
                    Dictionary<string, object> cont_parameters = (Dictionary<string, object>)parameters["continueParameters"];
                    string support_diag_path = (string)cont_parameters["path"];
                    //-- wait for possible multiple instances of the diagnostic process
                    InstallerCommon.Utils.stop_process(Path.GetFileName(support_diag_path));
                    // stop_process gets only the file name taken from the path, so any running
                    // process with that name is stopped before a new one starts. A start_process
                    // result of 0 is treated as success; any other value shows an error dialog and
                    // leaves the launcher running instead of exiting.
                    int support_diag_result = InstallerCommon.Utils.start_process(support_diag_path, null, null, false, false);

                    //-- if error starting, then inform the user
                    if (support_diag_result != 0)
                    {
                        // The InstallerConfig here is built with a null install folder and is used
                        // only for productName in the title. check_product_installation passes the
                        // program files install folder instead.
                        var _installerConfig = new InstallerCommon.InstallerConfig(null);
                        string window_title = string.Format(@"{0} Launch", _installerConfig.productName);
                        drive_installer.ui.confirm_window.window.show_confirm_dialog_with_cancel(window_title, @"/RunBold" + @"Diagnostics Error" + @"/RunNormal", "The application to perform the diagnostics could not be started.");
                    }
                    else
                    {
                        // Once the diagnostics process has started, the launcher asks the
                        // lifecycle controller to exit and leaves that process running.
                        drive_installer.controllers.lifecycle.Instance.request_exit();
                    }

                    break;
                default:
                    System.Diagnostics.Debug.Assert(false);
                    break;
            }

            return;
        }


        /// <summary>
        /// Top-level launch sequence. It finds the installed and auto-updated builds, allows one
        /// launcher per user unless handoff is set, may start a newer launcher and exit, and
        /// refuses to go on when the package is not installed or needs repair. Otherwise it calls
        /// launch_product. Results 1 and 0 end in an exit request, negative results in an error
        /// dialog that can run the diagnostics tool, and the not-installed and repair cases return
        /// after their dialog.
        /// </summary>
        private static void check_product_installation(bool autostartup, bool handoff, int conflict_port)
        {
            //-- get config settings
            var _installerConfig = new InstallerCommon.InstallerConfig(Product.Package.BuildConfig.programfiles_install_folder);

            //-- product package
            //-- check autoupdate.json being removed and major build installed version
            string autoupdateJsonPath = Path.Combine(_installerConfig.userInstallPath, @"Launcher", @"autoupdate.json");
            // AutoUpdateData reads the Launcher\autoupdate.json under userInstallPath. Its
            // get_build_nbr value is compared below with the installed major build to decide
            // whether an auto update happened.
            var autoupdateConfig = new AutoUpdateData(autoupdateJsonPath);

            //-- get dialog title strings
            string window_title = string.Format(@"{0} Launch", _installerConfig.productName);

            //-- initialize basic package information and path
            //-- need user build number after configure is done.
            string systemPathProgram = _installerConfig.systemPathProgram;
            string systemPathUserLocalAppdata = _installerConfig.systemPathUserLocalAppdata;
            // This first package is built with zero builds only so that programPackagePath and
            // galmeTixFolderName exist for GetInstalledBuild. It is replaced further down once the
            // real build numbers are known.
            Product.Package.ProductPackage productPackage = new Product.Package.ProductPackage(_installerConfig.productId,
                                                                                               _installerConfig.installFolderNameGalmeTix,
                                                                                               0,
                                                                                               0,
                                                                                               0,
                                                                                               "",
                                                                                               systemPathProgram,
                                                                                               systemPathUserLocalAppdata,
                                                                                               false);

            //-- get installed major build
            int installedMajorBuild;
            // Both values are filled only through the out parameters of GetInstalledBuild; nothing
            // else assigns them.
            int installedGalmeTixMajorBuild;
            // The logger is a process-wide service looked up by name; the cast throws if that
            // entry is missing or holds another type.
            var logger = (InstallerCommon.Logger)(App.runtime.services["logger"]);

            // GetInstalledBuild searches the program package path and the service folder name and
            // returns the installed major build of the product and of the service through the two
            // out parameters.
            InstallerCommon.Utils.GetInstalledBuild(productPackage.programPackagePath,
                                                productPackage.galmeTixFolderName,
                                                logger,
                                                out installedMajorBuild,
                                                out installedGalmeTixMajorBuild);

            //-- build product config
            bool autoupdateOccured = false;
            // Example: autoupdate.json reports 1450 while the installed major build is 1400, so
            // autoupdateOccured becomes true and the rebuilt package carries both numbers. An
            // equal or lower value, such as 1400 against 1400, leaves it false and everything
            // launches from the installed build.
            int updatedPackageBuild = autoupdateConfig.get_build_nbr();
            if (updatedPackageBuild > installedMajorBuild) autoupdateOccured = true;

            // The rebuilt package carries the installed, updated and service builds plus the
            // auto-update flag. SetDistFileNames and then ConfigurePackage are called before any
            // GetComponentFilePath, notInstalled or requiresRepair use below, so component lookups
            // use these file names.
            productPackage = new Product.Package.ProductPackage(_installerConfig.productId,
                                                             _installerConfig.installFolderNameGalmeTix,
                                                             installedMajorBuild,
                                                             updatedPackageBuild,
                                                             installedGalmeTixMajorBuild,

                                                             "",
                                                             systemPathProgram,
                                                             systemPathUserLocalAppdata,
                                                             autoupdateOccured);
            productPackage.SetDistFileNames(_installerConfig.syncApplicationName,
                                    _installerConfig.galmeTixServceName,
                                    _installerConfig.syncDaemonName,
                                    _installerConfig.syncShellName,
                                    _installerConfig.gatewayShellName,
                                    _installerConfig.shellExtName,
                                    _installerConfig.syncmfInfFileName,
                                    _installerConfig.syncmfCatFileName,
                                    _installerConfig.syncmfSysFileName,
                                    _installerConfig.autoUpgraderName,
                                    _installerConfig.supportDiagnosticName);
            productPackage.ConfigurePackage();


            // _logger is the same service entry as logger above, fetched again; both refer to the
            // object whose log_path is changed below.
            var _logger = (InstallerCommon.Logger)(App.runtime.services["logger"]);
            // The finally block is empty, so this try only groups the steps; exceptions raised
            // here, including any from launch_product, are not caught in this method and travel up
            // through dispatch.
            try
            {
                //-- update launch status
                int nbrBuildLaunch = _installerConfig.installVersion.get_version();
                // nbrBuildLaunch is the installVersion build; it is passed to LaunchStatus and
                // printed next to installedPackageBuild in the repair message below.
                productPackage.LaunchStatus(nbrBuildLaunch);

                //-- open a launch log for the user
                try
                {
                    // The launch log goes to <local app data>\<productId>\Launcher\launch.log. If
                    // the folder cannot be created or log_path cannot be set, the exception is
                    // swallowed and the logger keeps writing to its earlier path.
                    string launchLogPath = Path.Combine(_installerConfig.systemPathUserLocalAppdata, _installerConfig.productId, @"Launcher", "launch.log");
                    Directory.CreateDirectory(Path.GetDirectoryName(launchLogPath));
                    _logger.log_path = launchLogPath;
                }
                catch (Exception ex1)
                {
                    //-- don't change logger file path
                }

                // The leading line break separates each launch in the shared log; userInstallPath
                // is recorded so runs for different users can be told apart.
                _logger.log(string.Format("\r\nLaunch starting [{0}]", _installerConfig.userInstallPath));

                //-- check that only one launch is running, otherwise exit
                if (!handoff)
                {
                    // get the username of the launch that we are running in
                    string username = launch.get_current_username();

                    if (username != "")
                    {
                        // A count of 1 is treated as normal, so the count is expected to include
                        // this process. More than 1 means another launcher already runs for the
                        // same user and this one exits. 0 means the lookup failed, and launching
                        // continues after a log line.
                        int nbrProcesses = drive_installer.controllers.process_checker.nbr_processes_running_as_user("launch", username, _logger);
                        if (nbrProcesses == 0)
                        {
                            // The format call has no placeholder, so the empty-string argument
                            // does not change the text.
                            _logger.log(string.Format("\r\nCould not determine the Launch.exe processes for this user. Not able to determine if multiple launch.exe are running.", ""));
                        }
                        else if (nbrProcesses > 1)
                        {
                            // The duplicate instance exits before the auto-update handoff, so only
                            // the launcher already running can start the newer one.
                            _logger.log(string.Format("\r\nLaunch for this user is already running.  Exiting this instance.", ""));
                            drive_installer.controllers.lifecycle.Instance.request_exit();
                            return;
                        }
                    }
                    else
                    {
                        // Without a user name the duplicate check is skipped, but the handoff
                        // check below still runs.
                        _logger.log("Unable to determine the current user. Not checking for multiple launch.exe running.");
                    }

                    //-- handoff to newer launch.exe software
                    if (autoupdateOccured)
                    {
                        // get installed launch.exe from latest Distribution
                        string launchInstalledPath = productPackage.GetComponentFilePath(@"Installer", "launch.exe");
                        // The newer launcher is looked up in the Installer folder of the package,
                        // which is configured with the updated build. If that file is missing,
                        // this launcher carries on with its own build.
                        if (File.Exists(launchInstalledPath))
                        {
                            //-- start handed off process
                            string args = string.Format(@"--handoff");
                            // Example: an autostart launch produces the arguments --handoff
                            // --autostartup, a manual launch only --handoff, so the child is told
                            // it was handed off and whether it is an autostart.
                            if (autostartup) args += string.Format(@" --autostartup");

                            // The path and arguments are logged before the start so a failed
                            // handoff can be traced in launch.log.
                            _logger.log(string.Format("\r\nStarting updated launch [{0}] [{1}]\r\n", launchInstalledPath, args));
                            int launchHandedOffResult;
                            string outdata;
                            // A start result of 0 counts as a successful handoff: this launcher
                            // requests exit and returns, leaving the rest of the launch to the
                            // child. Any other result is logged and launching continues here with
                            // the major installed build.
                            launchHandedOffResult = InstallerCommon.Utils.start_process(launchInstalledPath, null, args, false, false, out outdata);

                            if (launchHandedOffResult == 0)
                            {
                                //-- instructed exit
                                drive_installer.controllers.lifecycle.Instance.request_exit();
                                return;
                            }

                            // A failed handoff is not shown to the user; only these two log lines
                            // record it.
                            _logger.log(string.Format("Error starting {0}", launchInstalledPath));
                            _logger.log(string.Format("Continuing to launch with major installed launch.exe"));
                        }
                    }
                }

                //-- if case where auto updates occured, the installed build will differ
                //-- from the build used to launch the products.  Use major for system
                //-- user for applications
                if (autoupdateOccured)
                {
                    // Only logs the build split: system applications stay on the installVersion
                    // build while user applications come from updatedPackageBuild, as fed into the
                    // package above.
                    _logger.log(string.Format("Auto updates performed."));
                    _logger.log(string.Format("System applications are installed from {0} build.", _installerConfig.installVersion.get_version()));
                    _logger.log(string.Format("User applications are being launched from {0} build.", updatedPackageBuild));
                }
                else
                {
                    // Without an auto update every component is launched from the installVersion
                    // build.
                    _logger.log(string.Format("Launching all applications from {0} build.", _installerConfig.installVersion.get_version()));
                }

                //-- check our post installation state
                if (productPackage.notInstalled)
                {
                    // Both the not-installed and the repair case show a dialog and return before
                    // the request_exit at the end of this method, so the launcher does not ask to
                    // exit by itself here.
                    _logger.log(string.Format("Package has not been installed."));
                    drive_installer.ui.confirm_window.window.show_confirm_dialog_with_cancel(window_title, @"/RunBold" + "Not Installed" + @"/RunNormal", string.Format("{0} is not installed", _installerConfig.productName));
                    return;
                }
                else if (productPackage.requiresRepair)
                {
                    // The repair message shows installedPackageBuild beside nbrBuildLaunch, for
                    // example [1400:1450], so both build numbers appear in the dialog and in the
                    // log.
                    _logger.log(string.Format("Package requires repair. Program Files (X86) version:{0}  Last successful installed version:{1}", productPackage.installedPackageBuild, nbrBuildLaunch));
                    drive_installer.ui.confirm_window.window.show_confirm_dialog_with_cancel(window_title, @"/RunBold" + "Repair Required" + @"/RunNormal", string.Format("{0} did not complete the installation.  Please download the latest version and re-install. [{1}:{2}]", _installerConfig.productName, productPackage.installedPackageBuild, nbrBuildLaunch));
                    return;
                }
                else
                {
                    //-- launch the package
                    drive_installer.ui.loader.dialog_instance loading_dialog_instance = null;
                    // In autostart mode no loading dialog is shown and loading_dialog_instance
                    // stays null; every diagnostics dialog below then receives null.
                    if (!autostartup)
                    {
                        // The returned instance is passed to the diagnostics dialogs below on
                        // failure.
                        loading_dialog_instance = drive_installer.ui.confirm_window.window.show_confirm_dialog_with_cancel(window_title, string.Format(@"/RunBold" + "Launching {0} ...." + @"/RunNormal", _installerConfig.productName), "", true);
                    }

                    string context;
                    bool syncAppStarted;
                    // launch_product returns 1 on full success, 0 when an autostart finds a user
                    // who has not set up the product, and a negative code naming the failing step.
                    // context carries the exit code or exception text that the dialogs show in
                    // brackets.
                    int retVal = launch_product(productPackage, _installerConfig, autostartup, conflict_port, out context, out syncAppStarted);

                    if (retVal != 1)
                    {
                        // The diagnostics tool path is resolved once, before the message is
                        // chosen, so every error dialog can offer it; it is computed only for
                        // results other than 1.
                        string supportDiagnosticFile = productPackage.GetComponentFilePath(@"Installer", _installerConfig.supportDiagnosticName);

                        if (retVal == 0)
                        {
                            // Result 0 ends quietly with an exit request and no dialog.
                            drive_installer.controllers.lifecycle.Instance.request_exit();
                        }
                        else if ((retVal == -1) || (retVal == -2))
                        {
                            // -1 is a non-zero start result and -2 an exception while restarting
                            // or waiting for the sync daemon.
                            drive_installer.ui.confirm_window.window.show_confirm_dialog_with_diagnostics(supportDiagnosticFile, window_title, @"/RunBold" + "Launch Error" + @"/RunNormal", string.Format("Unable to start the {0} [{1}]", _installerConfig.syncDaemonName, context), false, loading_dialog_instance);
                        }
                        else if ((retVal == -3) || (retVal == -4))
                        {
                            // -3 is a non-zero shell extension start result and -4 an exception
                            // during its shutdown, start or retry loop.
                            drive_installer.ui.confirm_window.window.show_confirm_dialog_with_diagnostics(supportDiagnosticFile, window_title, @"/RunBold" + "Launch Error" + @"/RunNormal", string.Format("Unable to start the {0} [{1}]", _installerConfig.shellExtName, context), false, loading_dialog_instance);
                        }
                        else if ((retVal == -5) || (retVal == -6))
                        {
                            // -5 is a non-zero sync app start result; -6 is a start exception or a
                            // sync app still not answering after all port resets.
                            drive_installer.ui.confirm_window.window.show_confirm_dialog_with_diagnostics(supportDiagnosticFile, window_title, @"/RunBold" + "Launch Error" + @"/RunNormal", string.Format("Unable to start the {0} [{1}]", _installerConfig.syncApplicationName, context), false, loading_dialog_instance);
                        }
                        else if (retVal == -7)
                        {
                            drive_installer.ui.confirm_window.window.show_confirm_dialog_with_diagnostics(supportDiagnosticFile, window_title, @"/RunBold" + "Launch Error" + @"/RunNormal", string.Format("Unable to create the required user Windows Registy entries [{0}]", context), false, loading_dialog_instance);
                        }
                        else if (retVal == -8)
                        {
                            // -8 comes from the status check when the service pinged through
                            // galmeTixServceName is not running; launch_product stops then before
                            // any application is restarted.
                            drive_installer.ui.confirm_window.window.show_confirm_dialog_with_diagnostics(supportDiagnosticFile, window_title, @"/RunBold" + "Launch Error" + @"/RunNormal", string.Format("A required {0} service is not running. The computer may need to be restarted. [{1}]", _installerConfig.productName, context), false, loading_dialog_instance);
                        }
                        else if (retVal == -9)
                        {
                            // -9 means the sync daemon process disappeared while the launcher was
                            // waiting for its ping.
                            drive_installer.ui.confirm_window.window.show_confirm_dialog_with_diagnostics(supportDiagnosticFile, window_title, @"/RunBold" + "Launch Error" + @"/RunNormal", string.Format("A required {0} process is not running. [{1}]", _installerConfig.productName, context), false, loading_dialog_instance);
                        }
                        else if (retVal == -10)
                        {
                            drive_installer.ui.confirm_window.window.show_confirm_dialog_with_diagnostics(supportDiagnosticFile, window_title, @"/RunBold" + "Launch Error" + @"/RunNormal", string.Format("A required {0} process is not running. [{1}]", _installerConfig.productName, context), false, loading_dialog_instance);
                        }
                        else if (retVal == -11)
                        {
                            drive_installer.ui.confirm_window.window.show_confirm_dialog_with_diagnostics(supportDiagnosticFile, window_title, @"/RunBold" + "Launch Error" + @"/RunNormal", string.Format("A required {0} process is not running. [{1}]", _installerConfig.productName, context), false, loading_dialog_instance);
                        }
                        else if (retVal == -12)
                        {
                            // -12 means the sync daemon process stayed alive but never answered
                            // within its wait of about 279 seconds.
                            drive_installer.ui.confirm_window.window.show_confirm_dialog_with_diagnostics(supportDiagnosticFile, window_title, @"/RunBold" + "Launch Error" + @"/RunNormal", string.Format("A required {0} process is not responding. [{1}]", _installerConfig.productName, context), false, loading_dialog_instance);
                        }
                        else if (retVal == -14)
                        {
                            // -14 is shared by the shell extension and the sync app when the
                            // process exits before answering its ping.
                            drive_installer.ui.confirm_window.window.show_confirm_dialog_with_diagnostics(supportDiagnosticFile, window_title, @"/RunBold" + "Launch Error" + @"/RunNormal", string.Format("A required {0} process is not running. [{1}]", _installerConfig.productName, context), false, loading_dialog_instance);
                        }
                        else if (retVal == -15)
                        {
                            drive_installer.ui.confirm_window.window.show_confirm_dialog_with_diagnostics(supportDiagnosticFile, window_title, @"/RunBold" + "Launch Error" + @"/RunNormal", string.Format("A required {0} process is not responding. [{1}]", _installerConfig.productName, context), false, loading_dialog_instance);
                        }
                        else if (retVal == -16)
                        {
                            // -16 covers a failure creating any of the three access.token files:
                            // sync daemon, sync client or shell extension.
                            drive_installer.ui.confirm_window.window.show_confirm_dialog_with_diagnostics(supportDiagnosticFile, window_title, @"/RunBold" + "Launch Error" + @"/RunNormal", string.Format("Unable to configure the {0} application access tokens. [{1}]", _installerConfig.productName, context), false, loading_dialog_instance);
                        }
                        else if ((retVal == -17) || (retVal == -18))
                        {
                            // -17 is a non-zero auto updater start or an updater whose process
                            // exited while waiting; -18 is an exception or an updater still silent
                            // after its port resets.
                            drive_installer.ui.confirm_window.window.show_confirm_dialog_with_diagnostics(supportDiagnosticFile, window_title, @"/RunBold" + "Launch Error" + @"/RunNormal", string.Format("Unable to start the {0} [{1}]", _installerConfig.autoUpgraderName, context), false, loading_dialog_instance);
                        }


                        else if (retVal == -20)
                        {
                            // -20 is returned by getUserSessionConfiguration both when
                            // settings.json holds port 0 and when it disagrees with the registry
                            // port; errorContext then reads exit_code: -20 or exit_code: -28.
                            drive_installer.ui.confirm_window.window.show_confirm_dialog_with_diagnostics(supportDiagnosticFile, window_title, @"/RunBold" + "Launch Error" + @"/RunNormal", string.Format("Unable to configure the Sync Daemon port [{0}]", context), false, loading_dialog_instance);
                        }
                        else if (retVal == -21)
                        {
                            // -21 and -22 come from getUserSessionConfiguration when the sync
                            // client or shell extension port reads back as 0.
                            drive_installer.ui.confirm_window.window.show_confirm_dialog_with_diagnostics(supportDiagnosticFile, window_title, @"/RunBold" + "Launch Error" + @"/RunNormal", string.Format("Unable to configure the Sync Application port [{0}]", context), false, loading_dialog_instance);
                        }
                        else if (retVal == -22)
                        {
                            drive_installer.ui.confirm_window.window.show_confirm_dialog_with_diagnostics(supportDiagnosticFile, window_title, @"/RunBold" + "Launch Error" + @"/RunNormal", string.Format("Unable to configure the Shell Extension Application port [{0}]", context), false, loading_dialog_instance);
                        }
                        else if (retVal == -23)
                        {
                            drive_installer.ui.confirm_window.window.show_confirm_dialog_with_diagnostics(supportDiagnosticFile, window_title, @"/RunBold" + "Launch Error" + @"/RunNormal", string.Format("Unable to configure the Shell Extension DLL port [{0}]", context), false, loading_dialog_instance);
                        }

                        else if (retVal == -30)
                        {
                            // -30 means install.token is missing or empty in the program package
                            // folder, so the user cannot be classified.
                            drive_installer.ui.confirm_window.window.show_confirm_dialog_with_diagnostics(supportDiagnosticFile, window_title, @"/RunBold" + "Launch Error" + @"/RunNormal", string.Format("Missing installation file.  Repair will need to be performed [{0}]", context), false, loading_dialog_instance);
                        }
                        else if (retVal == -31)
                        {
                            // -31 wraps any exception raised while classifying the user from the
                            // tokens, including a WebException without a response that
                            // RemoveRegisteredSyncFolderFromGalmeTix rethrows during a reinstall
                            // reset.
                            drive_installer.ui.confirm_window.window.show_confirm_dialog_with_diagnostics(supportDiagnosticFile, window_title, @"/RunBold" + "Launch Error" + @"/RunNormal", string.Format("Cannot determine the user configuration.  May be issue with multi-user running on single system. [{0}]", context), false, loading_dialog_instance);
                        }
                        else if (retVal == -32)
                        {
                            // -32 means webhook registration with the sync daemon did not end with
                            // status 200; context holds that status, which is 0 when no HTTP
                            // response arrived.
                            drive_installer.ui.confirm_window.window.show_confirm_dialog_with_diagnostics(supportDiagnosticFile, window_title, @"/RunBold" + "Launch Error" + @"/RunNormal", string.Format("Unable to configure Sync [webhook-{0}]", context), false, loading_dialog_instance);
                        }

                        else
                        {
                            // Codes without a branch above, such as -24, -25 and -26 from
                            // getUserSessionConfiguration, end up with this generic message.
                            drive_installer.ui.confirm_window.window.show_confirm_dialog_with_diagnostics(supportDiagnosticFile, window_title, @"/RunBold" + "Launch Error" + @"/RunNormal", string.Format("Unable to start the required applications [{0}]", context), false, loading_dialog_instance);
                        }

                        // Every result other than 1 returns here, and result 0 has already
                        // requested exit above, so the request_exit after the try runs only after
                        // a launch that returned 1.
                        return;
                    }
                }//-- status
            }
            finally
            {
            }

            //--
            drive_installer.controllers.lifecycle.Instance.request_exit();

            return;
        }


        //--
        public static int launch_product(Product.Package.ProductPackage productPackage,
                                         InstallerCommon.InstallerConfig installerConfig,
                                         bool autostartup,
                                         int conflict_port,
                                         out string errorContext,
                                         out bool syncAppStarted)
        {
            // Return codes: 1 success, 0 for an autostart of a user not yet set up, negative
            // values for each failing step as mapped in check_product_installation. errorContext
            // starts empty and is overwritten by the step that fails.
            int retVal = 0;
            errorContext = "";
            syncAppStarted = false;
            var _logger = (InstallerCommon.Logger)(App.runtime.services["logger"]);

            // existingUser, appSettingsChanged and installTokenAppId are declared outside the
            // classification try because the launch stage after it reads all three.
            bool existingUser = false;
            bool appSettingsChanged = false;
            string installTokenAppId = null;

            try
            {
                string syncDaemonAppId = null;
                string windowsAppId = null;
                bool needUserDataReset = false;
                bool knownUser = false;
                bool versionExistingUser = false;
                bool priorUserReinstall = false;

                // install.token in the program package folder holds the id of the current
                // installation; it is compared with the registry copy and with the sync daemon's
                // access.token to classify the user.
                string installationToken = System.IO.Path.Combine(productPackage.programPackagePath, @"install.token");
                if (File.Exists(installationToken) == false)
                {
                    errorContext = string.Format("exception: install.token missing");
                    _logger.log(string.Format("install.token file does not exist. Broken installation [{0}] [{1}]", errorContext, installationToken));
                    return -30;
                }

                // get_app_config_file reads the id from the token file. A null or empty result is
                // handled the same as a missing file and returns -30.
                installTokenAppId = ApplicationConfig.get_app_config_file(installationToken);
                if (installTokenAppId == null || installTokenAppId == "")
                {
                    errorContext = string.Format("exception: install.token empty");
                    // The log text says the file does not exist even for an empty file;
                    // errorContext tells the two cases apart.
                    _logger.log(string.Format("install.token file does not exist. Broken installation [{0}] [{1}]", errorContext, installationToken));
                    return -30;
                }

                // The last write time is used only in the tokens line logged below.
                DateTime installTokenDatetime = System.IO.File.GetLastWriteTime(installationToken);

                // stale data test for install.token semaphore file
                var winregInstallTokenAppId = WindowsRegistry.update_registry.windows_registry_read(RegistryHive.CurrentUser,
                                                                                                    installerConfig.registryInstallerApplicationKey,
                                                                                                    @"install.token",
                                                                                                    _logger);

                // The registry value comes back as an object; only a non-null value with non-empty
                // text sets windowsAppId, so an empty string is handled like an absent value.
                if (winregInstallTokenAppId != null && winregInstallTokenAppId.ToString() != "")
                {
                    windowsAppId = winregInstallTokenAppId.ToString();
                    // From here on, windowsAppId non-null means the user was set up before by some
                    // installation, whether or not it is this one.
                    _logger.log(string.Format("Windows Registry User Install Token exists."));
                }
                else
                {
                    _logger.log(string.Format("Windows Registry User Install Token not set."));
                }

                // stale data test for the sync_daemon access.token semaphore file
                string syncDaemonAccessTokenPath = System.IO.Path.Combine(installerConfig.installSyncDaemonDataPath, "sync_daemon", "access.token");
                // syncDaemonAppId stays null when the daemon data folder holds no access.token for
                // this user.
                if (System.IO.File.Exists(syncDaemonAccessTokenPath))
                {
                    syncDaemonAppId = ApplicationConfig.get_app_config_file(syncDaemonAccessTokenPath);
                    // The id read here is compared by string equality with the install token and
                    // registry ids below.
                    _logger.log("User sync daemon access.token exists.");
                }
                else
                {
                    _logger.log("User sync daemon access.token does not exist.");
                }

                // One log line records all three ids and the install time, so the classification
                // chosen next can be checked against them later.
                string tokens = string.Format(@"install tokens: [install date: {0}] [install.token: {1}] [windows reg: {2}] [daemon token: {3}]", installTokenDatetime, installTokenAppId, windowsAppId, syncDaemonAppId);
                _logger.log(tokens);

                if (windowsAppId == null)
                {
                    // new installations
                    if (syncDaemonAppId == null)
                    {
                        // needUserDataReset here only selects the new-user branch below;
                        // getUserSessionConfiguration keeps its own flag of the same name.
                        needUserDataReset = true;
                        _logger.log(@"Launching for new user.");
                    }
                    // prior user reinstall after uninstall
                    else if (syncDaemonAppId == installTokenAppId)
                    {
                        // The daemon already holds the current install id, so only the registry
                        // copy is missing and will be written.
                        versionExistingUser = true;
                        _logger.log(@"Launching for existing user that will be versioned to new Windows Registry Installer Token.");
                    }
                    // prior user prior path to current install 2.12 ==> 2.13 or 3.x
                    else if (installerConfig.productIdInstalledMajorBuildPath != null && installerConfig.productIdInstalledMajorBuildPath.StartsWith(installerConfig.systemPathProgram))
                    {
                        // Only a previous major-build path under systemPathProgram reaches here;
                        // the folder above it is expected to hold the previous install.token.
                        // Example: C:\P\1400\app gives C:\P\1400\install.token.
                        string installTokenFileUpgradePath = System.IO.Path.Combine(Path.GetDirectoryName(installerConfig.productIdInstalledMajorBuildPath), "install.token");
                        if (System.IO.File.Exists(installTokenFileUpgradePath))
                        {
                            var priorInstallTokenAppId = ApplicationConfig.get_app_config_file(installTokenFileUpgradePath);
                            if (priorInstallTokenAppId != null)
                            {
                                // A match means the daemon was set up by that previous
                                // installation, so the user keeps their data and only the registry
                                // token moves to the new id.
                                if (syncDaemonAppId == priorInstallTokenAppId)
                                {
                                    versionExistingUser = true;
                                    // These log lines mark the upgrade path from a previous
                                    // product-id folder, which otherwise produces the same VERSION
                                    // EXISTING USER outcome as above.
                                    _logger.log(string.Format("Existing user has prior installation using the ProductID folder: [{0}]", installerConfig.productIdInstalledMajorBuildPath));
                                    _logger.log(string.Format("Existing user sync daemon access token and the install token from the prior install folder match."));
                                    _logger.log(string.Format("access tokens for all applications will be set to the new install token."));
                                    _logger.log(@"Launching for existing user that will be versioned to new Windows Registry Installer Token.");
                                }
                            }
                        }

                        {
                            // Marks the reinstall case when the prior install.token file is absent
                            // or its id does not match the sync daemon access token.
                            if (!versionExistingUser)
                            {
                                priorUserReinstall = true;
                                _logger.log(string.Format("** Existing user has prior installation using the ProductID folder: [{0}]", installerConfig.productIdInstalledMajorBuildPath));
                                _logger.log(string.Format("** Existing user sync daemon access token and the install token from the prior install folder DO NOT match."));
                                _logger.log(@"Launching for reinstalling user after uninstall and new installation. Sync daemon access.token != install.token.");
                            }

                        }

                    }
                    // user sync daemon exists, but its access.token doesn't match the install.token
                    else
                    {
                        priorUserReinstall = true;
                        _logger.log(@"Launching for reinstalling user after uninstall and new installation. Sync daemon access.token != install.token.");
                    }
                }
                else // check for existing user
                {
                    // prior user and Windows registry version is current
                    if (windowsAppId == installTokenAppId)
                    {
                        // The registry agrees with the current install, so the daemon token alone
                        // decides between fresh setup, known user and reinstall.
                        if (syncDaemonAppId == null)
                        {
                            needUserDataReset = true;
                            // Registry says set up, but the daemon has no token yet, so the user
                            // goes through the new-user path, which also rewrites the registry
                            // value.
                            _logger.log(@"Launching for new user. Valid Windows Registry with Sync Daemon not configured.");
                        }
                        else if (syncDaemonAppId == installTokenAppId)
                        {
                            // All three ids agree; nothing is rewritten and the launch goes
                            // straight to ports and applications.
                            knownUser = true;
                            _logger.log(@"Launching for existing user. Windows Registry == install.token AND sync daemon access.token == install.token");
                        }
                        else // cases where user deletes and then installs
                        {
                            // The daemon still holds an id from an earlier installation while the
                            // registry already has the new one, so the daemon's data is reset.
                            priorUserReinstall = true;
                            _logger.log(@"Launching for reinstalling user after uninstall and new installation. Sync daemon access.token != install.token.");
                        }

                    }
                    // prior user with Windows registry mismatch.  Cases are:
                    else
                    {
                        // A registry id that differs from install.token keeps the user's data: the
                        // user is treated as known, and appSettingsChanged later re-registers the
                        // daemon and rewrites the registry token after success.
                        knownUser = true;
                        appSettingsChanged = true;

                        // case: new install and prior sync user
                        if (syncDaemonAppId == windowsAppId)
                        {
                            // The daemon and registry agree with each other but not with the new
                            // install, which the log calls a new install over an existing user.
                            _logger.log(@"New install identified with existing users. Launching as existing user. Windows Registry != install.token && Sync daemon access.token == Windows Registry.");
                        }
                        // everything else
                        else
                        {
                            // This case is launched the same way as the one above; only the log
                            // text differs.
                            _logger.log(@"Unknown installation change. Launching as existing user. Windows Registry != install.token && Sync daemon access.token != Windows Registry.");
                        }
                    }
                }

                //-- daemon startup with user value reset
                if (needUserDataReset)
                {
                    // The classification above always sets exactly one of the four flags, so
                    // exactly one of these branches runs and sets existingUser.
                    _logger.log(@"NEW USER");
                    existingUser = false;

                    // Writing install.token to the registry marks this user as set up for this
                    // installation, so the next launch sees W == I.
                    WindowsRegistry.update_registry.windows_registry_update(RegistryHive.CurrentUser,
                                                                         installerConfig.registryInstallerApplicationKey,
                                                                         @"install.token",
                                                                         installTokenAppId,
                                                                         _logger);
                    // A new user gets only this registry write; folders and ports are created
                    // later in the launch stage.
                    _logger.log(@"New user has their Windows Registry install.token set.");
                }
                else if (knownUser)
                {
                    _logger.log(@"EXISTING USER");
                    existingUser = true;
                }
                else if (versionExistingUser)
                {
                    _logger.log(@"VERSION EXISTING USER");
                    // Versioning keeps the daemon's data and ports and only rewrites the registry
                    // token.
                    existingUser = true;

                    WindowsRegistry.update_registry.windows_registry_update(RegistryHive.CurrentUser,
                                                                         installerConfig.registryInstallerApplicationKey,
                                                                         @"install.token",
                                                                         installTokenAppId,
                                                                         _logger);
                    // After this write the next launch classifies the user as known, provided the
                    // daemon token still matches.
                    _logger.log(@"Versioned existing user to Windows Registry install.token.");

                }
                else if (priorUserReinstall) // user uninstalled and then reinstalled with sync daemon access.token
                {
                    _logger.log(@"PRIOR USER REINSTALL");
                    // A reinstalling user loses the previous daemon and sync folder registrations,
                    // settings.json, the Sync Dist data and the app registry subtree before the
                    // new token is written.
                    existingUser = false;

                    //-- remove any associated registered daemons and folders with ValmeLor
                    int syncdaemonid;
                    // The previous daemon ID from the registry is needed to address the old
                    // registration; a read failure or a value of 0 skips both removals.
                    bool gotSyncDaemonId = WindowsRegistry.update_registry.windows_registry_read_int(RegistryHive.CurrentUser,
                                                                                                     installerConfig.registrySyncDaemonApplicationKey,
                                                                                                     @"ID",
                                                                                                     _logger,
                                                                                                     out syncdaemonid);

                    if (gotSyncDaemonId == true)
                    {
                        if (syncdaemonid != 0)
                        {
                            // The old ID is logged before removal so the log shows which
                            // registration was targeted.
                            _logger.log(string.Format("Prior User Sync Daemon ID [{0}]", syncdaemonid));

                            //-- remove sync folder if exists
                            string syncProductRegistryKey = string.Format(@"{0}\{1}", installerConfig.registryAppGuidKey, installerConfig.productGatewayGuid);
                            // The sync folder path comes from SyncFolderAccessLocalPath under the
                            // product gateway GUID key; null or empty skips the folder removal.
                            string syncFolder = getVeldalinSyncFolder(syncProductRegistryKey, _logger);
                            if (syncFolder != null && syncFolder != "")
                            {
                                // The folder is removed from the service before the daemon itself,
                                // using the same name welderix_sync_daemon and the old ID.
                                _logger.log(string.Format("Prior User Sync Mount [{0}]", syncFolder));
                                // RemoveRegisteredSyncFolderFromGalmeTix rethrows a WebException
                                // that has no response; it leaves this method through the outer
                                // catch and ends classification with -31.
                                if (RemoveRegisteredSyncFolderFromGalmeTix(moduleConfig.galmeTixHttpUrl, @"welderix_sync_daemon", syncdaemonid.ToString(), syncFolder))
                                    _logger.log(string.Format("ValmeLor removed associated sync folder [{0}]", syncFolder));
                                else
                                    _logger.log(string.Format("ValmeLor did not remove associated sync folder [{0}]", syncFolder));
                            }
                            else
                            {
                                // Without a registered folder only the daemon registration is
                                // removed.
                                _logger.log(string.Format("Prior User Sync Folder not registered in Windows Registry"));
                            }

                            //-- remove sync daemon if exists
                            if (RemoveRegisteredDaemonGalmeTix(moduleConfig.galmeTixHttpUrl, @"welderix_sync_daemon", syncdaemonid.ToString()))
                                _logger.log(string.Format("ValmeLor removed associated sync daemon [{0}]", syncdaemonid));
                            else
                                _logger.log(string.Format("ValmeLor did not remove associated sync daemon [{0}]", syncdaemonid));
                        }
                        else
                        {
                            // An ID of 0 is handled as no valid registration, so neither removal
                            // call is made.
                            _logger.log(string.Format("Prior User Sync Daemon ID not valid in Windows Registry"));
                        }
                    }
                    else
                    {
                        // A missing ID value also skips the service calls, but the local reset
                        // below still runs.
                        _logger.log(string.Format("Prior User Sync Daemon ID not registered in Windows Registry"));
                    }

                    //-- reset sync dist path settings.json (if folder contents are reinstalled they are automatically setup)
                    string settingsPath = System.IO.Path.Combine(installerConfig.userInstallPath, "setting.json");
                    // settings.json and Sync Dist sit directly under userInstallPath; removing
                    // settings.json makes getUserSessionConfiguration find no config and reset
                    // every port.
                    string syncDistDataPath = System.IO.Path.Combine(installerConfig.userInstallPath, "Sync Dist");
                    try
                    {
                        // The daemon is stopped first because its data folder is deleted below.
                        InstallerCommon.Utils.stop_process(installerConfig.syncDaemonName);
                        // Ten seconds pass between stopping the daemon and deleting its files. If
                        // a delete still throws, the catch below skips every remaining step,
                        // including the registry token write, so the next launch classifies the
                        // user again.
                        System.Threading.Thread.Sleep(10000);

                        // Deleting settings.json is what forces new ports; the same name is read
                        // again in getUserSessionConfiguration.
                        if (System.IO.File.Exists(settingsPath))
                        {
                            System.IO.File.Delete(settingsPath);
                            _logger.log(string.Format("User's setting.json configuration deleted [{0}].", settingsPath));
                        }

                        // The recursive delete removes the whole Sync Dist tree, including the
                        // daemon data and its dlcache.
                        if (System.IO.Directory.Exists(syncDistDataPath))
                        {
                            System.IO.Directory.Delete(syncDistDataPath, true);
                            _logger.log(string.Format("User's Synd Daemon data deleted [{0}].", syncDistDataPath));
                        }

                        // this will allow ValmeLor to reset to default state to latest token.
                        // this occurs when the user uninstalls and then reinstalls.
                        remove_user_registry_keys(installerConfig);
                        _logger.log(@"Prior multi-user has their app data reset.");

                        WindowsRegistry.update_registry.windows_registry_update(RegistryHive.CurrentUser,
                                                                     installerConfig.registryInstallerApplicationKey,
                                                                     @"install.token",
                                                                     installTokenAppId,
                                                                     _logger);
                        _logger.log(@"Prior multi-user has their Windows Registry install.token set.");
                    }
                    catch (Exception ex)
                    {
                        //-- ignored
                    }

                }
            }
            catch (Exception ex)
            {
                errorContext = string.Format("exception:{0}", ex.Message);
                _logger.log(string.Format("Error determing the user installation configuration.", errorContext));
                // -31 is returned straight away; none of the launch stage below runs.
                retVal = -31;

                return retVal;
            }

            //-- setup user port settings and write to settings.json
            // First do the Windows Registry configs because these need to be applied to the sync_dist_ctrl.json
            // for other application consumption.
            bool appConfigsUpdated = false;

            //-- users that are not installed should not be configuring
            if (!existingUser && autostartup)
            {
                // Autostart never sets up a user who has not been set up: it returns 0, which the
                // caller turns into a silent exit. Known and versioned users continue; new and
                // reinstalled users continue only on a manual launch.
                _logger.log(string.Format("User has not installed {0}", installerConfig.productName));
                _logger.log(string.Format("Autostart mode is running."));
                _logger.log(string.Format("Not launching applications for user."));

                // retVal is still 0 here, because nothing in the classification block assigns it
                // except the -31 catch, which has already returned.
                return retVal;
            }

            //-- ensure installation folders exist
            if (!existingUser)
            {
                // A manual launch for a new or reinstalled user goes on to create folders, ports
                // and tokens.
                _logger.log(string.Format("User has not installed {0}", installerConfig.productName));
                _logger.log(string.Format("Launcher has been manually launched. Configuring for user."));
                try
                {
                    // Creates the daemon data folder and the access folder under local app data;
                    // any failure is ignored here.
                    Directory.CreateDirectory(installerConfig.installSyncDaemonDataPath);

                    string accessTokenPath = System.IO.Path.Combine(installerConfig.systemPathUserLocalAppdata,
                                                    installerConfig.productId,
                                                    @"GalmeTix",
                                                    @"access");
                    // The access folder path is <local app data>\<productId>\GalmeTix\access.
                    Directory.CreateDirectory(accessTokenPath);


                    // This line is reached only when both folders were created; a failure skips it
                    // without a log entry.
                    _logger.log(string.Format("Created install folders [{0}]", installerConfig.installSyncDaemonDataPath));
                }
                catch
                {

                }
            }


            // This call must come before any ping or shutdown below: it fills syncDaemonHttpUrl,
            // shellExtServerHttpUrl, syncAppHttpUrl, autoUpdateServerHttpUrl, syncDaemonId and
            // galmeTixExistingSyncDaemonHttpUrl in moduleConfig. appConfigsUpdated reports that a
            // port or id was newly written, which forces a daemon restart below.
            int configStatus = getUserSessionConfiguration(installerConfig, out appConfigsUpdated, out errorContext);
            // Any non-zero status is one of the negative codes from getUserSessionConfiguration
            // and is passed straight back to the caller.
            if (configStatus != 0)
            {
                //-- aborted
                return configStatus;
            }


            //-- launch the applications
            try
            {
                //-- refresh sync_daemon access.token
                try
                {
                    // When the daemon runs as system, this per-user daemon token is not created.
                    if (!installerConfig.installSyncDaemonAsSystem)
                    {
                        //-- first create the access token  for the sync daemon
                        string syncDaemonAccessTokenPath = System.IO.Path.Combine(installerConfig.installSyncDaemonDataPath, "sync_daemon", "access.token");

                        bool access_token_useridchanged;
                        // createDaemonAccessToken writes the token at the target path from
                        // programInstallTokenPath. Its result says whether it created the file and
                        // its out flag whether the user id changed; only a changed id stops the
                        // running daemon here.
                        if (ApplicationConfig.createDaemonAccessToken(installerConfig.programInstallTokenPath, syncDaemonAccessTokenPath, out access_token_useridchanged))
                            _logger.log("Sync daemon access.token created");
                        else
                            _logger.log("Sync daemon access.token exists");

                        if (access_token_useridchanged)
                        {
                            _logger.log("Sync daemon restart required as the access.token changed");
                            InstallerCommon.Utils.stop_process(installerConfig.syncDaemonName);
                        }
                    }

                }
                catch (Exception ex1)
                {
                    // Any exception while creating the daemon token returns -16 before the client
                    // and shell extension tokens are touched.
                    errorContext = string.Format("exception:{0}", ex1.Message);
                    _logger.log(string.Format("Error creating the sync daemon access.token [{0}]", errorContext));
                    retVal = -16;

                    return retVal;
                }

                //-- refresh sync client access.token
                try
                {
                    string syncClientAccessTokenPath = System.IO.Path.Combine(installerConfig.userInstallPath, installerConfig.productId, "access.token");
                    bool access_token_useridchanged;
                    // Unlike the daemon, the sync client and the shell extension are stopped
                    // whenever their token is newly created, not only when the user id changed.
                    if (ApplicationConfig.createDaemonAccessToken(installerConfig.programInstallTokenPath, syncClientAccessTokenPath, out access_token_useridchanged))
                    {
                        _logger.log(string.Format("{0} access.token created", installerConfig.syncApplicationName));

                        _logger.log(string.Format("{0} app restart required as the access.token changed", installerConfig.syncApplicationName));
                        // The stop here means the later restart section finds no running sync app
                        // and starts a new one.
                        InstallerCommon.Utils.stop_process(installerConfig.syncApplicationName);
                    }
                    else
                        _logger.log(string.Format("{0} access.token exists", installerConfig.syncApplicationName));

                }
                catch (Exception ex1)
                {
                    // Each token gets its own try, so the log names which component's token
                    // failed, while all three return the same -16.
                    errorContext = string.Format("exception:{0}", ex1.Message);
                    _logger.log(string.Format("Error creating the {0} access.token [{1}]", installerConfig.syncApplicationName, errorContext));
                    retVal = -16;

                    return retVal;
                }

                //-- refresh shell extension access.token
                try
                {
                    string shellExtensionAccessTokenPath = System.IO.Path.Combine(installerConfig.userInstallPath, "Shell Extension", "access.token");
                    bool access_token_useridchanged;
                    if (ApplicationConfig.createDaemonAccessToken(installerConfig.programInstallTokenPath, shellExtensionAccessTokenPath, out access_token_useridchanged))
                    {
                        _logger.log(string.Format("{0} access.token created", installerConfig.shellExtName));

                        _logger.log(string.Format("{0} app restart required as the access.token changed", installerConfig.shellExtName));
                        // The shell extension is stopped by name; the later restart section checks
                        // is_user_process_running again before starting it.
                        InstallerCommon.Utils.stop_process(installerConfig.shellExtName);
                    }

                    else
                        _logger.log(string.Format("{0} access.token exists", installerConfig.shellExtName));
                }
                catch (Exception ex1)
                {
                    // errorContext holds the exception message that the -16 dialog shows in
                    // brackets.
                    errorContext = string.Format("exception:{0}", ex1.Message);
                    _logger.log(string.Format("Error creating the {0} access.token [{1}]", installerConfig.shellExtName, errorContext));

                    retVal = -16;

                    return retVal;
                }

                // activity status
                _logger.log(string.Format("Launcher is starting {0} applications.", installerConfig.productName));

                // check status of services and processes
                InstallerCommon.RepairStatus rstatus = new InstallerCommon.RepairStatus();
                // RepairStatus collects the state of each component before anything starts; only
                // galmetix_service_running and sync_daemon_operational are read by the decisions
                // below, the other fields go only to the log.
                rstatus.installed_version = productPackage.installedPackageBuild;
                _logger.log(@"Current Version Installed : " + productPackage.installedPackageBuild ?? "");

                // installedGalmeTixBuild is the service build found earlier by GetInstalledBuild.
                rstatus.installed_galmetix_version = productPackage.installedGalmeTixBuild;
                _logger.log(@"Current GalmeTix Version Installed : " + productPackage.installedGalmeTixBuild ?? "");

                // ping info service
                rstatus.galmetix_service_running = InstallerCommon.Utils.ping_service(Path.GetFileNameWithoutExtension(installerConfig.galmeTixServceName));
                // The service is checked by its name with the file extension removed from
                // galmeTixServceName.
                if (rstatus.galmetix_service_running) _logger.log("ValmeLor is running");
                else _logger.log("ValmeLor is not running");

                // ping sync daemon
                rstatus.sync_daemon_running = InstallerCommon.Utils.is_python_package_running(installerConfig.syncDaemonName);
                // A running daemon process is also pinged at syncDaemonHttpUrl; operational means
                // it answers HTTP, not just that the process exists.
                if (rstatus.sync_daemon_running)
                {
                    _logger.log(installerConfig.syncDaemonName + " sync daemon process is running");

                    // This ping uses the URL set by getUserSessionConfiguration, so a daemon still
                    // listening on an old port counts as not operational and is restarted.
                    rstatus.sync_daemon_operational = InstallerCommon.Utils.PingDaemon(moduleConfig.syncDaemonHttpUrl);
                    if (rstatus.sync_daemon_operational) _logger.log(installerConfig.syncDaemonName + " sync daemon process is operational responding to requests");
                    else _logger.log(installerConfig.syncDaemonName + " sync daemon process is not operational does not respond to requests");
                }
                else
                {
                    _logger.log(installerConfig.syncDaemonName + " sync daemon process is not running");
                }

                // check sync app
                string welderixApplicationPath = productPackage.GetComponentFilePath(installerConfig.productId, installerConfig.syncApplicationName);

                rstatus.sync_app_exists = System.IO.File.Exists(welderixApplicationPath);
                // The presence checks only log; a missing executable does not stop the launch here
                // and shows up later as a start failure.
                if (rstatus.sync_app_exists) _logger.log(string.Format("{0} app is present", welderixApplicationPath));
                else _logger.log(string.Format("Launch fault [{0}] app is not found", welderixApplicationPath));

                // check if running
                if (InstallerCommon.Utils.is_running(installerConfig.syncApplicationName))
                {
                    _logger.log(string.Format("{0} app is running.", installerConfig.syncApplicationName));
                    // For the sync app, running is recorded only if it also answers at
                    // syncAppHttpUrl.
                    rstatus.sync_app_running = InstallerCommon.Utils.PingDaemon(moduleConfig.syncAppHttpUrl);
                    if (rstatus.sync_app_running) _logger.log(string.Format("{0} app is operational.", installerConfig.syncApplicationName));
                    else _logger.log(string.Format("{0} app is not operational.", installerConfig.syncApplicationName));
                }
                else
                {
                    // A sync app that is not running is simply started in the restart section
                    // below.
                    _logger.log(string.Format("{0} app is not running", installerConfig.syncApplicationName));
                }


                // check shell extension
                string shellExtApplicationPath = productPackage.GetComponentFilePath(@"Shell Extension", installerConfig.shellExtName);

                // The shell extension executable is looked up in the Shell Extension folder of the
                // package.
                rstatus.shell_extension_app_exists = System.IO.File.Exists(shellExtApplicationPath);
                if (rstatus.shell_extension_app_exists) _logger.log(string.Format("{0} app is present", shellExtApplicationPath));
                else _logger.log(string.Format("Launch fault [{0}] app is not found", shellExtApplicationPath));

                // check if running
                rstatus.shell_extension_app_running = false;
                if (InstallerCommon.Utils.is_user_process_running(installerConfig.shellExtName))
                {
                    _logger.log(string.Format("{0} app is running.", installerConfig.shellExtName));
                    // The ping goes to shellExtServerHttpUrl, set from the registry PORT in
                    // getUserSessionConfiguration.
                    rstatus.shell_extension_app_running = InstallerCommon.Utils.PingDaemon(moduleConfig.shellExtServerHttpUrl);
                    if (rstatus.shell_extension_app_running) _logger.log(string.Format("{0} app is operational.", installerConfig.shellExtName));
                    else _logger.log(string.Format("{0} app is not operational.", installerConfig.shellExtName));
                }
                else
                {
                    _logger.log(string.Format("{0} app is not running", installerConfig.shellExtName));
                }

                // check auto updater
                string autoupdateApplicationPath = productPackage.GetComponentFilePath(@"Installer", installerConfig.autoUpgraderName);
                // The auto updater executable is looked up in the Installer folder of the package.
                rstatus.autoupdate_app_exists = System.IO.File.Exists(autoupdateApplicationPath);
                if (rstatus.autoupdate_app_exists) _logger.log(string.Format("{0} app is present", autoupdateApplicationPath));
                else _logger.log(string.Format("Launch fault [{0}] app is not found", autoupdateApplicationPath));

                // check if running
                rstatus.autoupdate_app_running = false;
                // is_user_process_running is used here and in every restart section below, while
                // the sync app check above uses is_running.
                if (InstallerCommon.Utils.is_user_process_running(installerConfig.autoUpgraderName))
                {
                    // The updater counts as running only if it answers at autoUpdateServerHttpUrl.
                    rstatus.autoupdate_app_running = InstallerCommon.Utils.PingDaemon(moduleConfig.autoUpdateServerHttpUrl);
                    if (rstatus.autoupdate_app_running) _logger.log(string.Format("{0} app is operational.", installerConfig.autoUpgraderName));
                    else _logger.log(string.Format("{0} app is not operational.", installerConfig.autoUpgraderName));
                }
                else
                {
                    _logger.log(string.Format("{0} app is not running", installerConfig.autoUpgraderName));
                }

                //-- check that the leasing service is working.
                if (rstatus.galmetix_service_running == false)
                {
                    // Without the service the launch stops with -8, before any application is
                    // restarted or started.
                    errorContext = string.Format("exit_code: -8");
                    _logger.log(string.Format("Launch Fault : ValmeLor Not running. Stopping launch. {0}", errorContext));
                    retVal = -8;
                    // No application has been stopped for restart yet, apart from any stopped
                    // above for a changed access token.
                    return retVal;
                }


                //-- this is the startup process for the drive product
                string distributedComponentPath = productPackage.GetComponentFilePath(@"Sync Dist", installerConfig.syncDaemonName);
                try
                {
                    // restart the sync daemon when the configuration changed or it is not responding
                    if (appConfigsUpdated || (rstatus.sync_daemon_operational == false))
                    {
                        // The daemon restarts when any port or id was newly written or when it did
                        // not answer its ping; stop_process first ends any old instance.
                        InstallerCommon.Utils.stop_process(installerConfig.syncDaemonName);

                        //-- refresh clean environment after daemon has been stopped
                        string sync_dist_data_dir = string.Format(@"{0}", installerConfig.installSyncDaemonDataPath);
                        // SYNC_DIST_DATA_DIR and the temp variables are set only for this launcher
                        // process. Child processes started with the default environment inherit
                        // them, which is how the daemon gets its data and temp folders. The values
                        // are read back for the log and for the cleanup below.
                        System.Environment.SetEnvironmentVariable("SYNC_DIST_DATA_DIR", sync_dist_data_dir, EnvironmentVariableTarget.Process);
                        // The value read back is the one written in the line above; it is used
                        // only in the launch log entry.
                        string sync_dist_data_dir_check = System.Environment.GetEnvironmentVariable("SYNC_DIST_DATA_DIR");

                        //-- point the process temp folders to the user install folder
                        string temp_dir = string.Format(@"{0}\Temp", installerConfig.userInstallPath);
                        // Example: userInstallPath C:\U\App gives tmp and Temp of C:\U\App\Temp,
                        // so each user's daemon gets its own temp folder.
                        System.Environment.SetEnvironmentVariable("tmp", temp_dir, EnvironmentVariableTarget.Process);
                        System.Environment.SetEnvironmentVariable("Temp", temp_dir, EnvironmentVariableTarget.Process);
                        // Temp_dir_check, not the local temp_dir, is the value used for cleanup
                        // and recreation below; both hold the same path.
                        string tmp_dir_check = System.Environment.GetEnvironmentVariable("tmp");
                        string Temp_dir_check = System.Environment.GetEnvironmentVariable("Temp");

                        // Clean up Python temp directory and any leftover bytecode files
                        try
                        {
                            // First clean up any existing temp directories
                            if (Directory.Exists(Temp_dir_check))
                            {
                                // Each file and subfolder is deleted separately so one locked
                                // entry only logs a warning; the folder itself is then removed and
                                // recreated further down.
                                _logger.log(string.Format("Cleaning up existing Python temp directory: {0}", Temp_dir_check));
                                var tempDirInfo = new DirectoryInfo(Temp_dir_check);
                                
                                // Remove all files
                                foreach (var file in tempDirInfo.GetFiles())
                                {
                                    // A file still held open by another process throws here and
                                    // stays in place; the loop moves on to the next file.
                                    try 
                                    {
                                        file.Delete();
                                    }
                                    catch (Exception fex)
                                    {
                                        _logger.log(string.Format("Warning: Could not delete file {0}: {1}", file.FullName, fex.Message));
                                    }
                                }
                                
                                // Remove all subdirectories
                                foreach (var subDir in tempDirInfo.GetDirectories())
                                {
                                    try
                                    {
                                        subDir.Delete(true);
                                    }
                                    catch (Exception dex)
                                    {
                                        _logger.log(string.Format("Warning: Could not delete directory {0}: {1}", subDir.FullName, dex.Message));
                                    }
                                }
                                
                                // Try to delete the directory itself
                                try
                                {
                                    // Directory.Delete without recursion fails if anything could
                                    // not be removed above; that is only logged.
                                    Directory.Delete(Temp_dir_check);
                                }
                                catch (Exception ex)
                                {
                                    _logger.log(string.Format("Warning: Could not delete main temp directory: {0}", ex.Message));
                                }
                            }
                            
                            // Clean up the sync daemon's dlcache directory
                            string syncDaemonCachePath = System.IO.Path.Combine(installerConfig.userInstallPath, "Sync Dist", "sync_daemon", "dlcache");
                            // dlcache sits under userInstallPath\Sync Dist\sync_daemon and is
                            // emptied but kept; it is cleared only on this restart path.
                            if (Directory.Exists(syncDaemonCachePath))
                            {
                                _logger.log(string.Format("Cleaning up sync daemon dlcache directory: {0}", syncDaemonCachePath));
                                // The cache is cleared with the same per-entry deletes as Temp, so
                                // one locked item does not stop the rest.
                                var cacheDirInfo = new DirectoryInfo(syncDaemonCachePath);
                                
                                // Remove all files in cache
                                foreach (var file in cacheDirInfo.GetFiles())
                                {
                                    try 
                                    {
                                        file.Delete();
                                    }
                                    catch (Exception fex)
                                    {
                                        _logger.log(string.Format("Warning: Could not delete file {0}: {1}", file.FullName, fex.Message));
                                    }
                                }
                                
                                // Remove all subdirectories in cache
                                foreach (var subDir in cacheDirInfo.GetDirectories())
                                {
                                    try
                                    {
                                        subDir.Delete(true);
                                    }
                                    catch (Exception dex)
                                    {
                                        _logger.log(string.Format("Warning: Could not delete directory {0}: {1}", subDir.FullName, dex.Message));
                                    }
                                }
                                
                                // The dlcache folder itself is kept; only its contents are
                                // removed.
                                _logger.log(string.Format("Finished cleaning dlcache directory"));
                            }
                            else
                            {
                                // A missing dlcache is normal before the daemon's first run.
                                _logger.log(string.Format("dlcache directory does not exist yet: {0}", syncDaemonCachePath));
                            }
                        }
                        catch (Exception ex)
                        {
                            // Errors outside the per-entry handlers, such as listing a folder, end
                            // the cleanup at that point but not the launch.
                            _logger.log(string.Format("Warning: Error while cleaning directories: {0}", ex.Message));
                            // Continue anyway, this is just cleanup
                        }

                        // Always ensure the temp directory exists
                        if (!Directory.Exists(Temp_dir_check))
                        {
                            // Recreating Temp guarantees the folder the daemon was pointed at
                            // exists; if this throws, the outer catch returns -2.
                            Directory.CreateDirectory(Temp_dir_check);
                            _logger.log(string.Format("Created new Python temp directory: {0}", Temp_dir_check));
                        }

                        // sync_dist working folder must be set
                        string sync_dist_wd = Path.GetDirectoryName(distributedComponentPath);

                        // start process
                        _logger.log(string.Format("Launching sync daemon [{0}] SYNC_DIST_DATA_DIR is set [{1}]",
                                   distributedComponentPath, sync_dist_data_dir_check));
                        string syncAppStartOutputData;
                        // The daemon starts with its own folder as working directory; a non-zero
                        // start result returns -1 before any wait.
                        int syncAppResult = InstallerCommon.Utils.start_process(distributedComponentPath, sync_dist_wd, null, false, false, out syncAppStartOutputData);

                        // Only a start result of 0 goes on to the ping wait; the output captured
                        // from the start is not used here.
                        if (syncAppResult != 0)
                        {
                            errorContext = string.Format("exit_code:{0}", syncAppResult);
                            _logger.log(string.Format("Error starting {0} {1}", distributedComponentPath, errorContext));
                            // errorContext holds exit_code with the start result, shown in
                            // brackets in the -1 dialog.
                            retVal = -1;

                            return retVal;
                        }

                        // wait for the daemon to start up and monitor retry loop condition
                        _logger.log(string.Format("Sync daemon started.  Waiting for operational response."));
                        // Wait budget: (60000 × 4) + 40000 = 280000 ms in 1000 ms steps gives
                        // count 280; the pre-decrement in the loop allows 279 sleeps, about 4
                        // minutes 39 seconds.
                        int retries = (60000 * 4) + 40000;
                        int wait = 1000;
                        int count = retries / wait;
                        bool exit_timeout = false;
                        bool is_operational = false;

                        while (!is_operational &&
                              (!exit_timeout) &&
                              (--count > 0))
                        {
                            System.Threading.Thread.Sleep(wait);

                            // A successful ping ends the wait. Otherwise a process that is no
                            // longer running sets exit_timeout and also ends it. If the count runs
                            // down first, both flags stay false.
                            if (InstallerCommon.Utils.PingDaemon(moduleConfig.syncDaemonHttpUrl))
                                is_operational = true;
                            else if (!InstallerCommon.Utils.is_user_process_running(installerConfig.syncDaemonName))
                                exit_timeout = true;
                        }

                        //--continue cases
                        if (is_operational)
                        {
                            // Only this branch continues to the shell extension stage; both
                            // failure outcomes below return.
                            _logger.log(installerConfig.syncDaemonName + " sync daemon process is operational.");
                        }
                        else
                        {
                            //-- exit because sync daemon is not running
                            if (exit_timeout)
                            {
                                // A process that is gone gives -9; one still alive but silent
                                // after the whole budget gives -12.
                                errorContext = string.Format("exit_code: -9");
                                _logger.log(string.Format("Launch Fault : {0} is not running after restaring. {1}", installerConfig.syncDaemonName, errorContext));
                                retVal = -9;
                                return retVal;
                            }
                            else
                            {
                                errorContext = string.Format("exit_code: -12");
                                _logger.log(string.Format("Launch Fault : {0} has timed-out responding after restaring. {1}", installerConfig.syncDaemonName, errorContext));
                                retVal = -12;
                                return retVal;
                            }
                        }
                    }
                    else
                        _logger.log(installerConfig.syncDaemonName + " is operational. Not re-started.");
                }

                catch (Exception ex1)
                {
                    // Exceptions anywhere in the restart, in cleanup outside its own handlers, or
                    // during the wait return -2.
                    errorContext = string.Format("exception:{0}", ex1.Message);
                    _logger.log(string.Format("Error starting {0} {1}", distributedComponentPath, errorContext));
                    retVal = -2;

                    return retVal;
                }


                // start the Shell Extension utility app
                distributedComponentPath = productPackage.GetComponentFilePath(@"Shell Extension", installerConfig.shellExtName);
                try
                {
                    //-- refresh the shell extension app if it is running
                    if (InstallerCommon.Utils.is_user_process_running(installerConfig.shellExtName))
                    {
                        // A running shell extension is first asked over HTTP to shut down and
                        // given 2 seconds, then killed if still present, so the new start does not
                        // compete with the old instance.
                        if (InstallerCommon.Utils.ShutdownApplication(moduleConfig.shellExtServerHttpUrl))
                        {
                            _logger.log(string.Format("Shutdown request sent and received for {0}.", distributedComponentPath));
                            // The 2 second pause is taken only after an accepted shutdown request;
                            // a refused request goes straight to the kill check.
                            System.Threading.Thread.Sleep(2000);
                        }
                        else
                        {
                            _logger.log(string.Format("Shutdown request not received by {0}.", distributedComponentPath));
                        }

                        // ensure killed process
                        if (InstallerCommon.Utils.is_user_process_running(installerConfig.shellExtName))
                        {
                            // The kill is followed by another 2 second pause before the start.
                            _logger.log(string.Format("Forcibly killing the application: {0}.", installerConfig.shellExtName));
                            InstallerCommon.Utils.stop_process(installerConfig.shellExtName);
                            System.Threading.Thread.Sleep(2000);
                        }
                    }


                    //-- cli flag
                    if (conflict_port > 0) setToTestShellExtensionHttpPort(installerConfig, conflict_port);


                    // just because the registry server port is set, doesn't
                    // mean that the application or admin configured the launcher to
                    // to match.  Query the http port and re-configure as necesary
                    bool retry = true;
                    // retry_cntr = 2 with the post-decrement test below allows three port resets
                    // (at 2, 1 and 0), so the app is started at most four times before the silent
                    // case is accepted.
                    int retry_cntr = 2;
                    while (retry == true)
                    {
                        // retry is cleared at the top of each pass and set again only by a
                        // successful port reset, so the loop ends after any other outcome.
                        retry = false;

                        //-- refresh the shell extension app parameter
                        string args = string.Format(@"--userpath ""{0}""", installerConfig.userInstallPath);

                        //-- start the app
                        string shellExtensionStartOutputData;
                        // Example: userInstallPath C:\U\App gives --userpath "C:\U\App", quoted so
                        // a path with spaces stays one argument.
                        int welderix_result = InstallerCommon.Utils.start_process(distributedComponentPath, null, args, false, false, out shellExtensionStartOutputData);
                        // A non-zero start result returns -3 at once, with no port reset or retry.
                        if (welderix_result != 0)
                        {
                            errorContext = string.Format("exit_code:{0}", welderix_result);
                            _logger.log(string.Format("Error starting {0} {1}", distributedComponentPath, errorContext));
                            retVal = -3;

                            return retVal;
                        }

                        // wait for the daemon to start up and monitor retry loop condition
                        _logger.log(string.Format("{0} started.  Waiting for operational response.", distributedComponentPath));
                        // A count of 4 with pre-decrement gives three 250 ms sleeps, so each start
                        // gets about 750 ms to answer before it is treated as not responding.
                        int count_retries = 4;
                        int wait = 250;
                        bool exit_timeout = false;
                        bool is_operational = false;
                        while (!is_operational &&
                              (!exit_timeout) &&
                              (--count_retries > 0))
                        {
                            System.Threading.Thread.Sleep(wait);

                            // The ping uses shellExtServerHttpUrl, which
                            // resetShellExtensionHttpPort changes on each retry.
                            if (InstallerCommon.Utils.PingDaemon(moduleConfig.shellExtServerHttpUrl))
                                is_operational = true;
                            else if (!InstallerCommon.Utils.is_user_process_running(installerConfig.shellExtName))
                                exit_timeout = true;
                        }

                        //--continue cases
                        if (is_operational)
                        {
                            // An answering shell extension ends the retry loop because retry is
                            // still false.
                            _logger.log(string.Format("{0} process is operational.", installerConfig.shellExtName));
                        }
                        else
                        {
                            //-- indicate that the action couldn't be re-started
                            if (exit_timeout)
                            {
                                // A process that exits before answering returns -14 with no retry;
                                // only a silent but running process gets a new port.
                                errorContext = string.Format("exit_code: -14");
                                _logger.log(string.Format("Launch Fault : {0} is not running after restaring. {1}", installerConfig.shellExtName, errorContext));
                                retVal = -14;
                                return retVal;
                            }
                            else
                            {
                                //-- this retry is because the prior instance of the app isn't forcibly terminating fast enough to rebind the fixed port
                                if (retry_cntr-- >= 0)
                                {
                                    // The app is stopped, 2 seconds pass, then
                                    // resetShellExtensionHttpPort picks a new random port and
                                    // points shellExtServerHttpUrl at it before the loop starts
                                    // the app again.
                                    _logger.log(string.Format("Shell extension is not responding.  Proceeding to reset the port."));
                                    InstallerCommon.Utils.stop_process(installerConfig.shellExtName);
                                    System.Threading.Thread.Sleep(2000);

                                    //-- reset the sync dist http ports
                                    if (resetShellExtensionHttpPort(installerConfig))
                                    {
                                        // resetShellExtensionHttpPort returns true in every case,
                                        // so each of the three allowed resets leads to another
                                        // start.
                                        retry = true;
                                        _logger.log(string.Format("Shell extension port reset.  Retrying launch."));
                                    }
                                }
                                else
                                {
                                    // Once the resets are used up, the shell extension failure is
                                    // only logged; the launch goes on and retVal is unchanged.
                                    _logger.log(string.Format("Launch Fault : {0} http port is not responding. Not considered a fatal error to launching the application. {1}", installerConfig.shellExtName, errorContext));
                                }
                            }
                        }
                    } //--re-try loop
                }

                catch (Exception ex1)
                {
                    // -4 covers exceptions in the shutdown, kill, start or wait steps of the shell
                    // extension.
                    errorContext = string.Format("exception:{0}", ex1.Message);
                    _logger.log(string.Format("Error starting {0} {1}", distributedComponentPath, errorContext));
                    retVal = -4;

                    return retVal;
                }


                // start sync app
                distributedComponentPath = productPackage.GetComponentFilePath(installerConfig.productId, installerConfig.syncApplicationName);
                try
                {

                    //-- refresh the sync app if it is running
                    if (InstallerCommon.Utils.is_user_process_running(installerConfig.syncApplicationName))
                    {
                        if (InstallerCommon.Utils.ShutdownApplication(moduleConfig.syncAppHttpUrl))
                        {
                            _logger.log(string.Format("Shutdown request sent and received for {0}.", distributedComponentPath));
                            // Same shutdown, pause and kill sequence as the shell extension, aimed
                            // at syncAppHttpUrl.
                            System.Threading.Thread.Sleep(2000);
                        }
                        else
                        {
                            _logger.log(string.Format("Shutdown request not received by {0}.", distributedComponentPath));
                        }

                        // ensure killed process
                        if (InstallerCommon.Utils.is_user_process_running(installerConfig.syncApplicationName))
                        {
                            _logger.log(string.Format("Forcibly killing the application: {0}.", installerConfig.syncApplicationName));
                            InstallerCommon.Utils.stop_process(installerConfig.syncApplicationName);
                            // After a forced kill, the 2 second pause comes before the start and
                            // port checks below.
                            System.Threading.Thread.Sleep(2000);
                        }
                    }

                    //-- cli flag
                    if (conflict_port > 0) setToTestSyncApplicationHttpPort(installerConfig, conflict_port);

                    // just because the registry server port is set, doesn't
                    // mean that the application or admin configured the launcher to
                    // to match.  Query the http port and re-configure as necesary
                    bool retry = true;
                    int retry_cntr = 2;
                    while (retry == true)
                    {
                        // The retry loop works the same way as the shell extension's: up to four
                        // starts with three port resets in between.
                        retry = false;

                        //-- refresh the sync app parameter
                        string args = "";
                        // Autostart adds showhidden to the startup arguments and a manual launch
                        // leaves it out; example: startup showhidden --userpath "C:\U\App".
                        if (autostartup)
                            args = string.Format(@"startup showhidden --userpath ""{0}""", installerConfig.userInstallPath);
                        else
                            args = string.Format(@"startup --userpath ""{0}""", installerConfig.userInstallPath);

                        //-- start the app
                        int welderix_result = InstallerCommon.Utils.start_process(distributedComponentPath, null, args, false, false);
                        // A non-zero start result returns -5 at once, before any ping.
                        if (welderix_result != 0)
                        {
                            errorContext = string.Format("exit_code:{0}", welderix_result);
                            _logger.log(string.Format("Error starting {0} {1}", distributedComponentPath, errorContext));
                            retVal = -5;

                            return retVal;
                        }

                        // wait for the daemon to start up and monitor retry loop condition
                        _logger.log(string.Format("{0} started.  Waiting for operational response.", distributedComponentPath));
                        // Same budget as the shell extension: three 250 ms waits, about 750 ms per
                        // start.
                        int count_retries = 4;
                        int wait = 250;
                        bool exit_timeout = false;
                        bool is_operational = false;
                        while (!is_operational &&
                              (!exit_timeout) &&
                              (--count_retries > 0))
                        {
                            System.Threading.Thread.Sleep(wait);

                            // The ping uses syncAppHttpUrl, which resetSyncApplicationHttpPort
                            // changes before each retry.
                            if (InstallerCommon.Utils.PingDaemon(moduleConfig.syncAppHttpUrl))
                                is_operational = true;
                            else if (!InstallerCommon.Utils.is_user_process_running(installerConfig.syncApplicationName))
                                exit_timeout = true;
                        }

                        //--continue cases
                        if (is_operational)
                        {
                            _logger.log(string.Format("{0} process is operational.", installerConfig.syncApplicationName));
                        }
                        else
                        {
                            //-- indicate that the action couldn't be re-started
                            if (exit_timeout)
                            {
                                // A sync app that exits before answering returns -14, the same
                                // code as the shell extension, so the dialog cannot tell the two
                                // apart.
                                errorContext = string.Format("exit_code: -14");
                                _logger.log(string.Format("Launch Fault : {0} is not running after restaring. {1}", installerConfig.syncApplicationName, errorContext));
                                retVal = -14;
                                return retVal;
                            }
                            else
                            {
                                //-- this retry is because the prior instance of the app isn't forcibly terminating fast enough to rebind the fixed port
                                if (retry_cntr-- >= 0)
                                {
                                    // The same stop, 2 second pause and port reset as the shell
                                    // extension, using the sync client registry key.
                                    _logger.log(string.Format("Sync application is not responding.  Proceeding to reset the port."));
                                    InstallerCommon.Utils.stop_process(installerConfig.syncApplicationName);
                                    System.Threading.Thread.Sleep(2000);

                                    //-- reset the sync dist http ports
                                    if (resetSyncApplicationHttpPort(installerConfig))
                                    {
                                        // resetSyncApplicationHttpPort always returns true, so the
                                        // loop restarts the app with the new URL.
                                        retry = true;
                                        _logger.log(string.Format("Sync application port reset.  Retrying launch."));
                                    }
                                }
                                else
                                {
                                    // Unlike the shell extension, a sync app still silent after
                                    // three port resets ends the launch with -6.
                                    _logger.log(string.Format("Launch Fault : {0} http port is not responding. Fatal error to launching the application. {1}", installerConfig.syncApplicationName, errorContext));

                                    retVal = -6;
                                    return retVal;
                                }
                            }
                        }
                    } //--re-try loop

                }

                catch (Exception ex1)
                {
                    // Exceptions in any sync app step also return -6, the same code as exhausted
                    // retries.
                    errorContext = string.Format("exception:{0}", ex1.Message);
                    _logger.log(string.Format("Error starting {0} {1}", distributedComponentPath, errorContext));
                    retVal = -6;

                    return retVal;
                }


                //-- start update server
                distributedComponentPath = productPackage.GetComponentFilePath(@"Installer", installerConfig.autoUpgraderName);
                try
                {

                    //-- refresh the update server app if it is running
                    if (InstallerCommon.Utils.is_user_process_running(installerConfig.autoUpgraderName))
                    {
                        if (InstallerCommon.Utils.ShutdownApplication(moduleConfig.autoUpdateServerHttpUrl))
                        {
                            _logger.log(string.Format("Shutdown request sent and received for {0}.", distributedComponentPath));
                            System.Threading.Thread.Sleep(2000);
                        }
                        else
                        {
                            _logger.log(string.Format("Shutdown request not received by {0}.", distributedComponentPath));
                        }

                        // ensure killed process
                        if (InstallerCommon.Utils.is_user_process_running(installerConfig.autoUpgraderName))
                        {
                            _logger.log(string.Format("Forcibly killing the application: {0}.", installerConfig.autoUpgraderName));
                            // The auto updater follows the same shutdown, kill, start and reset
                            // pattern, started with --background; its failures end the launch as
                            // -17 or -18.
                            InstallerCommon.Utils.stop_process(installerConfig.autoUpgraderName);
                            System.Threading.Thread.Sleep(2000);
                        }
                    }


                    //-- cli flag
                    if (conflict_port > 0) setToTestDradeVexHttpPort(installerConfig, conflict_port);


                    // just because the update server registry server port is set, doesn't
                    // mean that the application or admin configured the launcher to
                    // to match.  Query the http port and re-configure as necesary
                    bool retry = true;
                    int retry_cntr = 2;
                    while (retry == true)
                    {
                        // Up to four starts here as well, with resetDradeVexHttpPort choosing a
                        // new port between them.
                        retry = false;

                        //-- update server parameter
                        string args = string.Format(@"--background");

                        //-- start the app
                        int welderix_result = InstallerCommon.Utils.start_process(distributedComponentPath, null, args, false, false);
                        // A non-zero start result returns -17, the same code as an updater process
                        // that exits while waiting.
                        if (welderix_result != 0)
                        {
                            errorContext = string.Format("exit_code:{0}", welderix_result);
                            _logger.log(string.Format("Error starting {0} {1}", distributedComponentPath, errorContext));
                            retVal = -17;

                            return retVal;
                        }

                        // wait for the daemon to start up and monitor retry loop condition
                        _logger.log(string.Format("{0} started.  Waiting for operational response.", distributedComponentPath));
                        // Three 250 ms waits per start, about 750 ms in total.
                        int count_retries = 4;
                        int wait = 250;
                        bool exit_timeout = false;
                        bool is_operational = false;
                        while (!is_operational &&
                              (!exit_timeout) &&
                              (--count_retries > 0))
                        {
                            System.Threading.Thread.Sleep(wait);

                            if (InstallerCommon.Utils.PingDaemon(moduleConfig.autoUpdateServerHttpUrl))
                                is_operational = true;
                            else if (!InstallerCommon.Utils.is_user_process_running(installerConfig.autoUpgraderName))
                                exit_timeout = true;
                        }

                        //--continue cases
                        if (is_operational)
                        {
                            _logger.log(string.Format("{0} process is operational.", installerConfig.autoUpgraderName));
                        }
                        else
                        {
                            //-- indicate that the action couldn't be re-started
                            if (exit_timeout)
                            {
                                errorContext = string.Format("exit_code: -17");
                                _logger.log(string.Format("Launch Fault : {0} is not running after restaring. {1}", installerConfig.autoUpgraderName, errorContext));
                                retVal = -17;
                                return retVal;
                            }
                            else
                            {
                                //-- this retry is because the prior instance of the app isn't forcibly terminating fast enough to rebind the fixed port
                                if (retry_cntr-- >= 0)
                                {
                                    // The stop, 2 second pause and port reset use the auto update
                                    // registry key.
                                    _logger.log(string.Format("Update application is not responding.  Proceeding to reset the port."));
                                    InstallerCommon.Utils.stop_process(installerConfig.autoUpgraderName);
                                    System.Threading.Thread.Sleep(2000);

                                    //-- reset the sync dist http ports
                                    if (resetDradeVexHttpPort(installerConfig))
                                    {
                                        // resetDradeVexHttpPort always returns true, so the loop
                                        // tries again with the new autoUpdateServerHttpUrl.
                                        retry = true;
                                        _logger.log(string.Format("Update application port reset.  Retrying launch."));
                                    }
                                }
                                else
                                {
                                    _logger.log(string.Format("Launch Fault : {0} http port is not responding. Fatal error to launching the application. {1}", installerConfig.autoUpgraderName, errorContext));

                                    retVal = -18;
                                    return retVal;
                                }
                            }
                        }
                    } //--re-try loop


                }

                catch (Exception ex1)
                {
                    // -18 covers exceptions in the updater stage and an updater still silent after
                    // its resets.
                    errorContext = string.Format("exception:{0}", ex1.Message);
                    _logger.log(string.Format("Error starting {0} {1}", distributedComponentPath, errorContext));
                    retVal = -18;

                    return retVal;
                }

                //-- establish GalmeTix link, only sync_daemon needs to be added
                string sync_access_token_path = System.IO.Path.Combine(installerConfig.installSyncDaemonDataPath,
                                                          "sync_daemon", "access.token");
                // Only users whose registry id differs from install.token register the daemon
                // again; the registry token is rewritten only when registration succeeds, so a
                // failure repeats this branch on the next launch.
                if (appSettingsChanged)
                {
                    // The daemon is registered under the name welderix_sync_daemon with
                    // moduleConfig.syncDaemonId, passing galmeTixExistingSyncDaemonHttpUrl, the
                    // address chosen in getUserSessionConfiguration, as its URL argument.
                    bool reg_success = addDaemonRegistrationToGalmeTix(moduleConfig.galmeTixHttpUrl, moduleConfig.galmeTixExistingSyncDaemonHttpUrl, @"welderix_sync_daemon", moduleConfig.syncDaemonId.ToString(), sync_access_token_path);
                    if (reg_success)
                    {
                        // After this write the registry matches install.token, so the next launch
                        // no longer sets appSettingsChanged.
                        WindowsRegistry.update_registry.windows_registry_update(RegistryHive.CurrentUser,
                                                                     installerConfig.registryInstallerApplicationKey,
                                                                     @"install.token",
                                                                     installTokenAppId,
                                                                     _logger);
                        _logger.log(@"New multi-tenamt has their Windows Registry install.token reset.");

                    }
                }
                else
                {
                    //-- update the existing registration with the current daemon url
                    var ret_value = UpdateRegisteredDaemonGalmeTix(moduleConfig.galmeTixHttpUrl, moduleConfig.galmeTixExistingSyncDaemonHttpUrl, moduleConfig.syncDaemonHttpUrl, @"welderix_sync_daemon", moduleConfig.syncDaemonId.ToString(), sync_access_token_path);
                    // UpdateRegisteredDaemonGalmeTix returns null after any exception, which
                    // triggers one more identical attempt; a second null is accepted and the
                    // launch continues.
                    if (ret_value == null)
                    {
                        // retry the update once
                        ret_value = UpdateRegisteredDaemonGalmeTix(moduleConfig.galmeTixHttpUrl, moduleConfig.galmeTixExistingSyncDaemonHttpUrl, moduleConfig.syncDaemonHttpUrl, @"welderix_sync_daemon", moduleConfig.syncDaemonId.ToString(), sync_access_token_path);
                    }
                }

                //-- register sync_daemon file events
                if (!installerConfig.installSyncDaemonAsSystem)
                {
                    int httpStatus;
                    // Only httpStatus decides here: it is preset to 200 and changes only on a
                    // WebException, so a failure without a response gives 0 and returns -32 like
                    // an HTTP error.
                    bool success = RegisterSyncFolderChangeWebhooks(sync_access_token_path, moduleConfig.syncDaemonId.ToString(), out httpStatus);
                    if (httpStatus == 200)
                    {
                        // The boolean result, whether any webhook had to be created, does not
                        // affect the outcome.
                        _logger.log("Updated registered daemons with ValmeLor.");
                        _logger.log("Updated registered webhooks with sync daemon.");

                    }
                    else
                    {
                        // errorContext carries the numeric status, or 0 for no response, into the
                        // -32 dialog.
                        errorContext = string.Format("exception: {0}", httpStatus);
                        _logger.log(string.Format("Unable to registger webhooks with the sync daemon [{0}]", errorContext));

                        // Returning here skips the drive mount and the sentinel versioning.
                        retVal = -32;
                        return retVal;
                    }
                }


                //-- mount the sync folder
                string syncProductRegistryKey = string.Format(@"{0}\{1}", installerConfig.registryAppGuidKey, installerConfig.productGatewayGuid);
                // mountVirtualDrive returns nothing; the launch continues whatever it finds.
                mountVirtualDrive(syncProductRegistryKey, _logger);

                //-- run once versioning code for the sentinel file
                int status = versionSentinelFile(productPackage, installerConfig, out errorContext);
                // versionSentinelFile returns 0 on every return path, so this check passes unless
                // it throws, and an exception there propagates out of launch_product.
                if (status != 0) return status;

                // successful
                retVal = 1;
                _logger.log(@"App startup complete.");
            }

            finally
            {
            }

            // successful
            return retVal;
        }


        //-- assumptions windowsRegKey, windowsLetter
        private static void mountVirtualDrive(string windowsProductRegistryKey, Logger _logger)
        {
            // Reads the drive letter, mount value and sync folder under the given product key;
            // letter and mount must both exist, and the text None in either means the drive was
            // removed.
            var windowsLetter = getVeldalinVirtualDrive(windowsProductRegistryKey, _logger);
            var mountFolder = getVeldalinVirtualDriveMount(windowsProductRegistryKey, _logger);
            var syncFolder = getVeldalinSyncFolder(windowsProductRegistryKey, _logger);

            // A null letter or mount means the drive was never registered, which only logs.
            if (windowsLetter != null && mountFolder != null)
            {
                // None is compared exactly and case-sensitively.
                if (windowsLetter != "None" && mountFolder != "None")
                {
                    // check if the drive is already mounted.
                    var volumes = DevicePathMapper.GetVolumes();
                    bool found = false;
                    string devicePath = "";
                    // A volume counts as mounted only if its letter matches and it reports a
                    // non-empty device path, so a letter with no device path is mounted again.
                    foreach (DevicePathMapper.VolumeInfo item in volumes)
                    {
                        if (windowsLetter == item.driveLetter && item.devicePath != null && item.devicePath != "")
                        {
                            found = true;
                            devicePath = item.devicePath;
                            break;
                        }
                    }

                    // An already mounted drive is left as it is; its device path is logged.
                    if (found)
                    {
                        _logger.log(string.Format("Virtual drive already mounted [{0}] [{1}]", windowsLetter, devicePath));
                    }
                    else
                    {
                        // DevicePathMapper.MountVirtualDrive receives the sync folder path as the
                        // target for the drive letter.
                        var result = DevicePathMapper.MountVirtualDrive(windowsLetter, syncFolder);
                        _logger.log(string.Format("Virtual drive mounted [{0}] [{1}]", windowsLetter, mountFolder));
                    }
                }
                else
                {
                    // None in the registry means the drive was removed, so nothing is mounted.
                    _logger.log(string.Format("Virtual drive has been removed. No virtual drive to mount."));
                }
            }
            else
            {
                // Without registry values no mount is attempted.
                _logger.log(string.Format("Virtual drive is not registered. No virtual drive to mount."));
            }
        }
        //-- get setting.json configuration information for the user install directory
        private static int getUserSessionConfiguration(InstallerCommon.InstallerConfig installerConfig,
                                                        out bool appConfigsUpdated,
                                                        out string errorContext)
        {
            // Settles the daemon id and the four per-user ports in HKCU, keeps settings.json in
            // step with the daemon port, and publishes the resulting URLs in moduleConfig. It
            // returns 0 on success, or a negative code at the first value that reads back as 0;
            // appConfigsUpdated is true when anything was newly written.
            errorContext = "";
            appConfigsUpdated = false;
            var _logger = (InstallerCommon.Logger)(App.runtime.services["logger"]);

            // needUserDataReset is set when settings.json or the registry daemon port is missing,
            // or when the two disagree; it forces new random ports for the shell extension, sync
            // client and update server.
            bool needUserDataReset = false;

            // get http ports
            int syncAppPort = 0;
            // All port locals start at 0 so a port that is never read or written fails its zero
            // check below.
            int syncDaemonPort = 0;
            int shellExtPort = 0;
            int shellDllPort = 0;
            int updateSyncPort = 0;
            int appPartnerDaemonPort = 0;

            //-- user settings configuration
            string settingsPath = System.IO.Path.Combine(installerConfig.userInstallPath, "setting.json");
            // A null result from getSyndDaemonUserSessionConfig forces a full port reset and a new
            // settings.json.
            var currentConfig = InstallerCommon.ApplicationConfig.getSyndDaemonUserSessionConfig(settingsPath);
            if (currentConfig != null)
            {
                // Convert.ToInt32 throws on a missing key or a non-numeric value; neither this
                // method nor launch_product catches it at this call.
                appPartnerDaemonPort = System.Convert.ToInt32(currentConfig["sync_dist.deploy.server.port"]);
                _logger.log(string.Format(@"Current settings.json daemon port [{0}]", appPartnerDaemonPort));
            }
            else
            {
                needUserDataReset = true;
                // A missing settings.json leaves appPartnerDaemonPort at 0, which affects the
                // choice of the existing daemon URL below.
                _logger.log(string.Format(@"settings.json daemon port not set."));
            }

            //-- user windows registry normalization tested with current to avoid data inconsistency issues
            int priorSyncDaemonPort = 0;
            // The registry daemon port is read only to compare and to pick the old daemon URL; the
            // PORT used from here on is read again further down.
            if (WindowsRegistry.update_registry.windows_registry_read_int(RegistryHive.CurrentUser,
                                                                     installerConfig.registrySyncDaemonApplicationKey,
                                                                     @"PORT",
                                                                     _logger, out priorSyncDaemonPort))
            {
                _logger.log(string.Format(@"Current Windows Registry daemon port [{0}]", priorSyncDaemonPort));
            }
            else
            {
                needUserDataReset = true;
                _logger.log(string.Format(@"Windows Registry daemon port not set."));
            }

            // determine the url of the previously registered sync daemon
            if (appPartnerDaemonPort == 0 && priorSyncDaemonPort == 0)
                moduleConfig.galmeTixExistingSyncDaemonHttpUrl = Product.Package.BuildConfig.app_partner_daemon_sync_http_url;
            else if (priorSyncDaemonPort == 0)
                moduleConfig.galmeTixExistingSyncDaemonHttpUrl = string.Format("http://127.0.0.1:{0}", appPartnerDaemonPort);
            else
                moduleConfig.galmeTixExistingSyncDaemonHttpUrl = string.Format("http://127.0.0.1:{0}", priorSyncDaemonPort);

            if (!needUserDataReset)
            {
                //-- different because of prior Windows Registry settings
                if ((appPartnerDaemonPort != priorSyncDaemonPort))
                {
                    // Example: settings.json 41000 and registry 42000 force a reset; settings.json
                    // is rewritten with the registry's 42000 and the other three ports get new
                    // random values.
                    needUserDataReset = true;
                }
            }

            //-- reset user configuration if either missing
            if (needUserDataReset)
            {
                _logger.log(string.Format("Resetting all application ports."));
            }

            // galmeTixUrl is also split below to get the service port for the sync client key.
            _logger.log(string.Format("ValmeLor url [{0}]", installerConfig.galmeTixUrl));

            //-- Each install has a unique ID, always need one in windows registry
            int priorSyncDaemonId = 0;
            // The daemon ID is created once per user: a random value is written and then read
            // back, and the value read back, not the generated one, is used and checked below.
            if (!WindowsRegistry.update_registry.windows_registry_read_int(RegistryHive.CurrentUser,
                                                                     installerConfig.registrySyncDaemonApplicationKey,
                                                                     @"ID",
                                                                     _logger, out priorSyncDaemonId))
            {
                appConfigsUpdated = true;
                // get_random_int supplies the ID; the value only has to be non-zero, since 0 is
                // rejected just below.
                int syncDaemonIdentifier = InstallerCommon.Utils.get_random_int();
                WindowsRegistry.update_registry.windows_registry_update_int(RegistryHive.CurrentUser,
                                                                         installerConfig.registrySyncDaemonApplicationKey,
                                                                         @"ID",
                                                                         syncDaemonIdentifier,
                                                                         _logger);
                // Reading back confirms the write; if the read fails, priorSyncDaemonId holds
                // whatever the read returned and is checked against 0 next.
                WindowsRegistry.update_registry.windows_registry_read_int(RegistryHive.CurrentUser,
                                                          installerConfig.registrySyncDaemonApplicationKey,
                                                          @"ID",
                                                          _logger, out priorSyncDaemonId);
                _logger.log(string.Format("Sync Daemon ID set [{0}]", priorSyncDaemonId));
            }

            // An ID of 0 is reported to Sentry and returns -25, which the caller shows with its
            // generic message.
            if (priorSyncDaemonId == 0)
            {
                errorContext = string.Format("exit_code: -25");
                string msg = string.Format("Assert Launch Fault : Cannot configure the sync daemon id. Stopping launch. [{0}] [{1}] [{2}]", installerConfig.userInstallPath, installerConfig.registrySyncDaemonApplicationKey, errorContext);
                _logger.log(msg);
                System.Exception ex = new System.Exception(msg);
                // Each assert-style failure in this method is both logged and sent with
                // SendErrorToSentry before returning.
                Sentry.SendErrorToSentry(ex, "launch_product", "unable to configure sync daemon id");

                return -25;
            }
            // syncDaemonId is published for the webhook URLs and daemon registrations later in
            // launch_product.
            moduleConfig.syncDaemonId = priorSyncDaemonId;
            _logger.log(string.Format("Sync Daemon ID Windows Registry [{0}]", moduleConfig.syncDaemonId));


            //-- Each install has a unique daemon configuration, always need one in Windows Registry.
            if (!WindowsRegistry.update_registry.windows_registry_read_int(RegistryHive.CurrentUser,
                                                                   installerConfig.registrySyncDaemonApplicationKey,
                                                                   @"PORT",
                                                                   _logger, out syncDaemonPort))
            {
                // A missing registry daemon port marks the configuration as updated, which forces
                // the daemon to restart.
                appConfigsUpdated = true;

                // if there is a configured port in settings, use that one
                int random_port = InstallerCommon.Utils.get_random_port();
                // An existing settings.json port wins over a fresh random one, so the registry
                // takes the port the daemon was already configured with.
                if (appPartnerDaemonPort != 0)
                    random_port = appPartnerDaemonPort;

                // The port is written and then read back, so syncDaemonPort reflects what the
                // registry actually holds.
                WindowsRegistry.update_registry.windows_registry_update_int(RegistryHive.CurrentUser,
                                                                       installerConfig.registrySyncDaemonApplicationKey,
                                                                       @"PORT",
                                                                       random_port,
                                                                       _logger);

                // A read that yields 0 is caught just below with -26.
                WindowsRegistry.update_registry.windows_registry_read_int(RegistryHive.CurrentUser,
                                                      installerConfig.registrySyncDaemonApplicationKey,
                                                      @"PORT",
                                                      _logger, out syncDaemonPort);
                _logger.log(string.Format("Sync Daemon PORT Windows Registry [{0}]", syncDaemonPort));
            }

            if (syncDaemonPort == 0)
            {
                errorContext = string.Format("exit_code: -26");
                string msg = string.Format("Assert Launch Fault : Cannot configure the sync daemon port. Stopping launch. [{0}] [{1}] [{2}]", installerConfig.userInstallPath, installerConfig.registrySyncDaemonApplicationKey, errorContext);
                _logger.log(msg);
                System.Exception ex = new System.Exception(msg);
                Sentry.SendErrorToSentry(ex, "launch_product", "unable to configure sync daemon port");

                return -26;
            }

            //-- push good configuration state into settings.json as required for distribution consumption.
            if (needUserDataReset || currentConfig == null)
            {
                // settings.json is rebuilt from the registry daemon port and the daemon data path,
                // so the registry is the source of that port.
                appConfigsUpdated = true;

                //-- create new user settings
                InstallerCommon.ApplicationConfig.createSyndDaemonUserSessionConfig(settingsPath, syncDaemonPort, installerConfig.installSyncDaemonDataPath);
                // After rewriting, the port is taken from the settings file just written, so later
                // checks compare against what the daemon will read.
                currentConfig = InstallerCommon.ApplicationConfig.getSyndDaemonUserSessionConfig(settingsPath);

                //-- normalize port settings
                syncDaemonPort = System.Convert.ToInt32(currentConfig["sync_dist.deploy.server.port"]);
                _logger.log(string.Format(@"Sync daemon port settings.json [{0}]", syncDaemonPort));
            }
            // test_port is read from currentConfig in every case; 0 returns -20, and a value
            // different from syncDaemonPort also returns -20 with errorContext set to exit_code:
            // -28 to tell the two apart.
            int test_port = System.Convert.ToInt32(currentConfig["sync_dist.deploy.server.port"]);

            // Zero here means settings.json holds no usable daemon port even after any rewrite.
            if (test_port == 0)
            {
                errorContext = string.Format("exit_code: -20");
                string msg = string.Format("Assert Launch Fault : Cannot configure the sync daemon port. Stopping launch. [{0}] [{1}]", installerConfig.userInstallPath, errorContext);
                _logger.log(msg);
                System.Exception ex = new System.Exception(msg);
                Sentry.SendErrorToSentry(ex, "launch_product", "unable to configure sync daemon port");

                return -20;
            }
            // Example: registry 42000 and settings 41000 with no reset flag cannot reach here,
            // because the mismatch already forced a rewrite; a rewrite that did not take gives
            // this error.
            if (test_port != syncDaemonPort)
            {
                errorContext = string.Format("exit_code: -28");
                string msg = string.Format("Assert Launch Fault : Cannot configure the sync daemon port. Stopping launch. [{0}] [{1}]", installerConfig.userInstallPath, errorContext);
                _logger.log(msg);
                System.Exception ex = new System.Exception(msg);
                Sentry.SendErrorToSentry(ex, "launch_product", "unable to configure sync daemon port");

                return -20;
            }

            //-- create common launcher control data.
            moduleConfig.syncDaemonHttpUrl = string.Format("http://127.0.0.1:{0}", syncDaemonPort);
            _logger.log(string.Format("Sync daemon url [{0}]", moduleConfig.syncDaemonHttpUrl));


            //--Shell Extension Http port
            if (needUserDataReset || !WindowsRegistry.update_registry.windows_registry_read_int(RegistryHive.CurrentUser,
                                                                            installerConfig.registryShellExtensionApplicationKey,
                                                                            @"PORT",
                                                                            _logger, out shellExtPort))
            {
                appConfigsUpdated = true;
                // On a reset or a missing PORT, the shell extension gets random server and DLL
                // ports plus a copy of the daemon port under SYNCDAEMON.PORT; only the server PORT
                // is checked for 0 below.
                WindowsRegistry.update_registry.windows_registry_update_int(RegistryHive.CurrentUser,
                                                                       installerConfig.registryShellExtensionApplicationKey,
                                                                       @"PORT",
                                                                       InstallerCommon.Utils.get_random_port(),
                                                                       _logger);

                // DLL.PORT is read back only for the log line; no code here uses shellDllPort
                // otherwise.
                WindowsRegistry.update_registry.windows_registry_update_int(RegistryHive.CurrentUser,
                                                                       installerConfig.registryShellExtensionApplicationKey,
                                                                       @"DLL.PORT",
                                                                       InstallerCommon.Utils.get_random_port(),
                                                                       _logger);

                // The daemon port copy keeps the shell extension key in step with the port just
                // settled above.
                WindowsRegistry.update_registry.windows_registry_update_int(RegistryHive.CurrentUser,
                                                                           installerConfig.registryShellExtensionApplicationKey,
                                                                           @"SYNCDAEMON.PORT",
                                                                           syncDaemonPort,
                                                                           _logger);


                // shellExtPort is read back after the writes, so the URL below uses the stored
                // value.
                WindowsRegistry.update_registry.windows_registry_read_int(RegistryHive.CurrentUser,
                                          installerConfig.registryShellExtensionApplicationKey,
                                          @"PORT",
                                          _logger, out shellExtPort);

                // shellDllPort is read back for the log line that follows.
                WindowsRegistry.update_registry.windows_registry_read_int(RegistryHive.CurrentUser,
                                          installerConfig.registryShellExtensionApplicationKey,
                                          @"DLL.PORT",
                                          _logger, out shellDllPort);


                _logger.log(string.Format("Shell extension server port set [{0}]", shellExtPort));
                _logger.log(string.Format("Shell extension dll port set [{0}]", shellDllPort));

            }

            if (shellExtPort == 0)
            {
                errorContext = string.Format("exit_code: -22");
                string msg = string.Format("Assert Launch Fault : Cannot configure the shell extension server port. Stopping launch. [{0}] [{1}] [{2}]", installerConfig.userInstallPath, installerConfig.registrySyncClientApplicationKey, errorContext);
                _logger.log(msg);
                System.Exception ex = new System.Exception(msg);
                Sentry.SendErrorToSentry(ex, "launch_product", "unable to configure shell extension app port");

                return -22;
            }
            // When no reset happened, shellExtPort is the value read in the condition above.
            moduleConfig.shellExtServerHttpUrl = string.Format("http://127.0.0.1:{0}", shellExtPort);
            _logger.log(string.Format("Shell extension application url [{0}]", moduleConfig.shellExtServerHttpUrl));


            //-- Sync Client Http port
            if (needUserDataReset || !WindowsRegistry.update_registry.windows_registry_read_int(RegistryHive.CurrentUser,
                                                                                    installerConfig.registrySyncClientApplicationKey,
                                                                                    @"PORT",
                                                                                    _logger, out syncAppPort))
            {
                appConfigsUpdated = true;
                WindowsRegistry.update_registry.windows_registry_update_int(RegistryHive.CurrentUser,
                                                                       installerConfig.registrySyncClientApplicationKey,
                                                                       @"PORT",
                                                                       InstallerCommon.Utils.get_random_port(),
                                                                       _logger);

                // The sync client key gets its own random port plus copies of the daemon, shell
                // extension and service ports, so these copies must change whenever those ports
                // change; resetShellExtensionHttpPort does this for the shell extension port.
                WindowsRegistry.update_registry.windows_registry_update_int(RegistryHive.CurrentUser,
                                                                       installerConfig.registrySyncClientApplicationKey,
                                                                       @"SYNCDAEMON.PORT",
                                                                       syncDaemonPort,
                                                                       _logger);

                // shellExtPort is the value settled just above, so the copy matches the shell
                // extension's own key.
                WindowsRegistry.update_registry.windows_registry_update_int(RegistryHive.CurrentUser,
                                                                       installerConfig.registrySyncClientApplicationKey,
                                                                       @"SHELLEXTENSION.PORT",
                                                                       shellExtPort,
                                                                       _logger);

                int galmeTixPort = System.Convert.ToInt32(installerConfig.galmeTixUrl.Split(':')[2]);
                WindowsRegistry.update_registry.windows_registry_update_int(RegistryHive.CurrentUser,
                                                                           installerConfig.registrySyncClientApplicationKey,
                                                                           @"INFINITYSERVICE.PORT",
                                                                           galmeTixPort,
                                                                           _logger);

                // syncAppPort is read back after the writes; 0 returns -21 below.
                WindowsRegistry.update_registry.windows_registry_read_int(RegistryHive.CurrentUser,
                                          installerConfig.registrySyncClientApplicationKey,
                                          @"PORT",
                                          _logger, out syncAppPort);

                _logger.log(string.Format("Sync client application port set [{0}]", syncAppPort));


            }


            if (syncAppPort == 0)
            {
                errorContext = string.Format("exit_code: -21");
                string msg = string.Format("Assert Launch Fault : Cannot configure the sync client port. Stopping launch. [{0}] [{1}] [{2}]", installerConfig.userInstallPath, installerConfig.registrySyncClientApplicationKey, errorContext);
                _logger.log(msg);
                System.Exception ex = new System.Exception(msg);
                Sentry.SendErrorToSentry(ex, "launch_product", "unable to configure sync client port");

                return -21;
            }
            // When no reset happened, syncAppPort is the value read in the condition above.
            moduleConfig.syncAppHttpUrl = string.Format("http://127.0.0.1:{0}", syncAppPort);
            _logger.log(string.Format("Sync client application url [{0}]", moduleConfig.syncAppHttpUrl));


            //-- Update server Http port
            if (needUserDataReset || !WindowsRegistry.update_registry.windows_registry_read_int(RegistryHive.CurrentUser,
                                                                                    installerConfig.registryAutoUpdateApplicationKey,
                                                                                    @"PORT",
                                                                                    _logger, out updateSyncPort))
            {
                appConfigsUpdated = true;
                // The update server gets only a random PORT; no copies of it are written to other
                // keys here.
                WindowsRegistry.update_registry.windows_registry_update_int(RegistryHive.CurrentUser,
                                                                       installerConfig.registryAutoUpdateApplicationKey,
                                                                       @"PORT",
                                                                       InstallerCommon.Utils.get_random_port(),
                                                                       _logger);

                // updateSyncPort is read back; 0 returns -24 below.
                WindowsRegistry.update_registry.windows_registry_read_int(RegistryHive.CurrentUser,
                                          installerConfig.registryAutoUpdateApplicationKey,
                                          @"PORT",
                                          _logger, out updateSyncPort);

                _logger.log(string.Format("Auto Update server port set [{0}]", updateSyncPort));


            }


            if (updateSyncPort == 0)
            {
                errorContext = string.Format("exit_code: -24");
                string msg = string.Format("Assert Launch Fault : Cannot configure the auto update server port. Stopping launch. [{0}] [{1}] [{2}]", installerConfig.userInstallPath, installerConfig.registrySyncClientApplicationKey, errorContext);
                _logger.log(msg);
                System.Exception ex = new System.Exception(msg);
                Sentry.SendErrorToSentry(ex, "launch_product", "unable to configure auto update server port");

                return -24;
            }
            moduleConfig.autoUpdateServerHttpUrl = string.Format("http://127.0.0.1:{0}", updateSyncPort);
            _logger.log(string.Format("Auto Update server url [{0}]", moduleConfig.autoUpdateServerHttpUrl));

            return 0;
        }


        //--
        private static bool resetShellExtensionHttpPort(InstallerCommon.InstallerConfig installerConfig)
        {
            var _logger = (InstallerCommon.Logger)(App.runtime.services["logger"]);

            int shellExtPort = 0;
            _logger.log(string.Format("Resetting the shell extension port."));

            // Picks a new random shell extension port and writes it to the registry PORT value.
            WindowsRegistry.update_registry.windows_registry_update_int(RegistryHive.CurrentUser,
                                                       installerConfig.registryShellExtensionApplicationKey,
                                                       @"PORT",
                                                       InstallerCommon.Utils.get_random_port(),
                                                       _logger);

            // The port is read back so the URL and the copy below use the stored value.
            WindowsRegistry.update_registry.windows_registry_read_int(RegistryHive.CurrentUser,
                                      installerConfig.registryShellExtensionApplicationKey,
                                      @"PORT",
                                      _logger, out shellExtPort);

            // The sync client's SHELLEXTENSION.PORT copy is updated so it matches the new port.
            WindowsRegistry.update_registry.windows_registry_update_int(RegistryHive.CurrentUser,
                                                                   installerConfig.registrySyncClientApplicationKey,
                                                                   @"SHELLEXTENSION.PORT",
                                                                   shellExtPort,
                                                                   _logger);

            // Pointing shellExtServerHttpUrl at the new port makes the next ping in
            // launch_product, and the webhook URL built later, use it.
            moduleConfig.shellExtServerHttpUrl = string.Format("http://127.0.0.1:{0}", shellExtPort);
            _logger.log(string.Format("Shell extension application url [{0}]", moduleConfig.shellExtServerHttpUrl));

            // The result is true without checking the writes, so the caller's retry always goes
            // ahead.
            return true;
        }


        //--
        private static bool resetSyncApplicationHttpPort(InstallerCommon.InstallerConfig installerConfig)
        {
            var _logger = (InstallerCommon.Logger)(App.runtime.services["logger"]);

            int syncClientPort = 0;
            _logger.log(string.Format("Resetting the sync application port."));

            // Same pattern for the sync client PORT: random value, read back, then syncAppHttpUrl
            // is retargeted.
            WindowsRegistry.update_registry.windows_registry_update_int(RegistryHive.CurrentUser,
                                                       installerConfig.registrySyncClientApplicationKey,
                                                       @"PORT",
                                                       InstallerCommon.Utils.get_random_port(),
                                                       _logger);

            // Only the sync client's own PORT changes; the copies it holds of other ports stay as
            // they are.
            WindowsRegistry.update_registry.windows_registry_read_int(RegistryHive.CurrentUser,
                                      installerConfig.registrySyncClientApplicationKey,
                                      @"PORT",
                                      _logger, out syncClientPort);


            // The new URL is used by the next ping in the sync app retry loop.
            moduleConfig.syncAppHttpUrl = string.Format("http://127.0.0.1:{0}", syncClientPort);
            _logger.log(string.Format("Sync client application url [{0}]", moduleConfig.syncAppHttpUrl));

            return true;
        }

        //--
        private static bool resetDradeVexHttpPort(InstallerCommon.InstallerConfig installerConfig)
        {
            var _logger = (InstallerCommon.Logger)(App.runtime.services["logger"]);

            int updateSyncPort = 0;
            _logger.log(string.Format("Resetting the welderix update application port."));

            WindowsRegistry.update_registry.windows_registry_update_int(RegistryHive.CurrentUser,
                                                       installerConfig.registryAutoUpdateApplicationKey,
                                                       @"PORT",
                                                       InstallerCommon.Utils.get_random_port(),
                                                       _logger);

            // The read-back value, not the random one, goes into autoUpdateServerHttpUrl.
            WindowsRegistry.update_registry.windows_registry_read_int(RegistryHive.CurrentUser,
                                      installerConfig.registryAutoUpdateApplicationKey,
                                      @"PORT",
                                      _logger, out updateSyncPort);


            // The next ping in the updater retry loop uses this URL.
            moduleConfig.autoUpdateServerHttpUrl = string.Format("http://127.0.0.1:{0}", updateSyncPort);
            _logger.log(string.Format("Auto Update server url [{0}]", moduleConfig.autoUpdateServerHttpUrl));
            return true;
        }

        //-- cli cases to create port conflict tests
        private static bool setToTestShellExtensionHttpPort(InstallerCommon.InstallerConfig installerConfig, int port)
        {
            var _logger = (InstallerCommon.Logger)(App.runtime.services["logger"]);

            _logger.log(string.Format("Test setting the shell extension port: {0}", port));

            // Writes the given conflict port into the registry PORT value without touching
            // moduleConfig, so the pings in launch_product still target the URL from
            // getUserSessionConfiguration.
            WindowsRegistry.update_registry.windows_registry_update_int(RegistryHive.CurrentUser,
                                                       installerConfig.registryShellExtensionApplicationKey,
                                                       @"PORT",
                                                       port,
                                                       _logger);


            return true;
        }


        //--
        private static bool setToTestSyncApplicationHttpPort(InstallerCommon.InstallerConfig installerConfig, int port)
        {
            var _logger = (InstallerCommon.Logger)(App.runtime.services["logger"]);

            _logger.log(string.Format("Test setting the sync application port: {0}", port));

            // Same as the shell extension test: only the registry value changes, syncAppHttpUrl
            // keeps its earlier port.
            WindowsRegistry.update_registry.windows_registry_update_int(RegistryHive.CurrentUser,
                                                       installerConfig.registrySyncClientApplicationKey,
                                                       @"PORT",
                                                       port,
                                                       _logger);

            return true;
        }


        //--
        private static bool setToTestDradeVexHttpPort(InstallerCommon.InstallerConfig installerConfig, int port)
        {
            var _logger = (InstallerCommon.Logger)(App.runtime.services["logger"]);

            _logger.log(string.Format("Test setting the welderix update application port: {0}", port));

            // Only the auto update registry PORT changes; autoUpdateServerHttpUrl is left as it
            // was.
            WindowsRegistry.update_registry.windows_registry_update_int(RegistryHive.CurrentUser,
                                                       installerConfig.registryAutoUpdateApplicationKey,
                                                       @"PORT",
                                                       port,
                                                       _logger);

            return true;
        }

        // one time update of the sentinel files in the user's sync folders
        public static int versionSentinelFile(Product.Package.ProductPackage productPackage,
                                              InstallerCommon.InstallerConfig installerConfig,
                                              out string errorContext)
        {
            errorContext = "";
            bool sentinelUpdateOncePerWindowsPerformed = false;
            var _logger = (InstallerCommon.Logger)(App.runtime.services["logger"]);

            // check initalization flag
            var ret = WindowsRegistry.update_registry.windows_registry_read(RegistryHive.CurrentUser,
                                                                          installerConfig.registryVersioningControlKey,
                                                                          @"SENTINELFILE",
                                                                          _logger);
            // Runs once per Windows user: the SENTINELFILE value must read exactly True to skip,
            // and it is written only after a pass with no exceptions, so failures are retried on
            // every launch. Every return gives 0.
            if (ret != null)
            {
                //-- update string to bool
                var strval = ret.ToString();
                // Any other text, such as False or true in lower case, counts as not yet done.
                sentinelUpdateOncePerWindowsPerformed = (strval == "True");
            }

            // A previous successful run skips the daemon query and all file work.
            if (sentinelUpdateOncePerWindowsPerformed)
            {
                _logger.log(string.Format("Sentinel File Versioning: Not required, previously performed."));
                return 0;
            }

            //-- create sync mounts list from sync_daemon
            InstallerCommon.WindowsRegistry.MountsList syncMountList = null;
            try
            {
                var active_syncFolders = Lanvanix.Util.SyncFolder.GetSyncFolders(moduleConfig.syncDaemonHttpUrl);
                if (active_syncFolders == null)
                {
                    _logger.log(string.Format("Sentinel File Versioning: GetSyncFolders not allowed."));
                }
                else
                {
                    // The list is built only from the daemon's answer, so a null answer leaves
                    // syncMountList null for the registry fallback.
                    syncMountList = new InstallerCommon.WindowsRegistry.MountsList();
                    foreach (Dictionary<string, object> item in active_syncFolders)
                    {
                        // Each daemon entry must have sync.folder.local.path and
                        // sync.folder.remote.path; a missing key throws into the general catch
                        // below.
                        syncMountList.syncMountList.Add(new InstallerCommon.WindowsRegistry.MountItem(item["sync.folder.local.path"].ToString(), item["sync.folder.remote.path"].ToString()));
                    }
                }
            }
            catch (System.Net.WebException ex)
            {
                // A WebException without a response means no connection; with a response the
                // daemon answered with an error. Either way syncMountList stays null and the
                // registry fallback runs.
                if (ex.Response == null)
                {
                    _logger.log(string.Format("Sentinel File Versioning: cannot connect to the sync daemon to get the sync folders."));
                }
                else
                {
                    _logger.log(string.Format("Sentinel File Versioning: error getting the sync folders [{0}].",
                        ex.Message));
                }
            }
            catch (Exception ex)
            {
                // Other exceptions are reported to Sentry and also fall back to the registry list.
                Sentry.SendErrorToSentry(ex, "launch.exe: versionSentinelFile", SharpRaven.Data.ErrorLevel.Error, "", "", "Unexpected exception");
            }

            //-- if case where the sync daemon is not reachable or is failing with an invalid response code
            //   then get the sync folders from the windows registry.
            if (syncMountList == null)
            {
                // read syncMount list from shell extension common
                var syncMountListObject = InstallerCommon.WindowsRegistry.update_registry.windows_registry_read(RegistryHive.CurrentUser,
                                                                         installerConfig.registryAppGuidKey,
                                                                         @"SHELLEXTSYNCFOLDERS",
                                                                         _logger);
                // With no registry list either, there are no sync folders to version and the
                // method returns 0 without setting the flag.
                if (syncMountListObject == null)
                {
                    _logger.log(string.Format("Sentinel File Versioning: Not Performed. No sync mounts exist for the user."));
                    //-- no existing files to update.
                    return 0;
                }

                string jsonString = syncMountListObject.ToString();
                if (jsonString != null)
                {
                    var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                    serializer.MaxJsonLength = Int32.MaxValue;
                    // The registry holds the list as JSON with localPath and remotePath per item;
                    // MaxJsonLength is raised to Int32.MaxValue so the serializer's default length
                    // limit does not reject a long list.
                    var tempSyncMountList = serializer.Deserialize<InstallerCommon.WindowsRegistry.MountsList>(jsonString);
                    syncMountList = new InstallerCommon.WindowsRegistry.MountsList();
                    // Items are rebuilt from localPath and remotePath, the same MountItem shape
                    // the daemon path produces.
                    foreach (Dictionary<string, object> item in tempSyncMountList.syncMountList)
                    {
                        syncMountList.syncMountList.Add(new InstallerCommon.WindowsRegistry.MountItem(item["localPath"].ToString(), item["remotePath"].ToString()));
                    }

                    _logger.log(string.Format("Sentinel File Versioning: Retrieved sync mounts from Windows Registry."));
                }
            }

            // lastException and singleExceptionCounter are filled by version_sentinel_file so
            // several per-item failures are reported as one summary.
            System.Exception lastException = null;
            int singleExceptionCounter = 0;
            bool exceptionsDetected = true;
            try
            {
                exceptionsDetected = InstallerCommon.VersionProduct.version_sentinel_file(syncMountList, _logger, out lastException, out singleExceptionCounter);
            }
            catch (System.Exception ex)
            {
                // Unexpected general exception
                string eventId = Sentry.SendErrorToSentry(ex, "Unexpected Exception version_sentinel_file", ex.Message);
                // The Sentry event id is logged so the log entry can be matched with the report.
                _logger.log(string.Format("Unexcpected Exception version_sentinel_file [{0}] [sentry-id: {1}]", ex.Message, eventId));
            }

            if (lastException != null)
            {
                string strMessage = string.Format("Sentinel File Versioning Exceptions: [count: {0}] [{1}]", singleExceptionCounter, lastException.Message);
                // lastException carries the last of singleExceptionCounter per-item failures and
                // is reported once as a summary.
                string eventId = Sentry.SendErrorToSentry(lastException, "version_sentinel_file", strMessage);
                _logger.log(string.Format("{0} [sentry-id: {1}]", strMessage, eventId));
            }

            // set initalization flag
            if (!exceptionsDetected)
            {
                // The flag is set only when version_sentinel_file reports no exceptions;
                // exceptionsDetected starts true, so a thrown exception also leaves it unset.
                InstallerCommon.WindowsRegistry.update_registry.windows_registry_update(RegistryHive.CurrentUser,
                                                           installerConfig.registryVersioningControlKey,
                                                           @"SENTINELFILE",
                                                           @"True",
                                                           _logger);

                _logger.log(string.Format("Sentinel File Versioning: Versioning completed and Windows Registry updated."));
            }
            else
            {
                // Without the flag the whole versioning runs again on the next launch.
                _logger.log(string.Format("Sentinel File Versioning not completed. Windows Registry not udpated."));
            }

            return 0;
        }

        //--
        public static string getVeldalinSyncFolder(string windowsProductRegistryKey, Logger _logger)
        {
            // The as-cast returns null for a missing value or a value that is not a string, which
            // callers treat as not registered.
            string configSyncFolder = InstallerCommon.WindowsRegistry.update_registry.windows_registry_read(
                RegistryHive.CurrentUser,
                windowsProductRegistryKey,
                @"SyncFolderAccessLocalPath",
                _logger) as string;

            return configSyncFolder;
        }


        //--
        public static string getVeldalinVirtualDrive(string windowsProductRegistryKey, Logger _logger)
        {
            // VirtualDrive is read the same way; mountVirtualDrive compares it with each volume's
            // driveLetter.
            string configWindowsDriveLetter = InstallerCommon.WindowsRegistry.update_registry.windows_registry_read(
                RegistryHive.CurrentUser,
                windowsProductRegistryKey,
                @"VirtualDrive",
                _logger) as string;

            return configWindowsDriveLetter;
        }


        //--
        public static string getVeldalinVirtualDriveMount(string windowsProductRegistryKey, Logger _logger)
        {
            // VirtualDriveMount must also be present for mountVirtualDrive to try a mount.
            string configWindowsMountFolder = InstallerCommon.WindowsRegistry.update_registry.windows_registry_read(
                RegistryHive.CurrentUser,
                windowsProductRegistryKey,
                @"VirtualDriveMount",
                _logger) as string;

            return configWindowsMountFolder;
        }


        public static string get_current_username()
        {
            try
            {
                System.Security.Principal.WindowsIdentity user = System.Security.Principal.WindowsIdentity.GetCurrent();
                return user.Name;
            }
            catch (Exception ex)
            {
                // An empty name makes check_product_installation skip the duplicate-instance
                // check.
                return "";
            }
        }


        //-- register the daemon with the ValmeLor
        public static bool addDaemonRegistrationToGalmeTix(string infinityHttpUrl, string daemonUrl, string daemonName,
            string daemonId, string daemonAccessTokenPath)
        {
            try
            {
                // A null result from RegisterDaemon counts as failure; every exception also ends
                // in false, so the caller only decides whether to rewrite the registry token.
                var returnDict = Infinity.Util.Daemon.RegisterDaemon(infinityHttpUrl, daemonName, daemonId, daemonUrl, daemonAccessTokenPath);

                // A null result is logged but not reported to Sentry.
                if (returnDict == null)
                {
                    ((InstallerCommon.Logger)(App.runtime.services["logger"])).log("Unable to register daemon with GalmeTix");
                    return false;
                }

                ((InstallerCommon.Logger)(App.runtime.services["logger"])).log("Registered [" + daemonName + "] [" + daemonId + "] with the ValmeLor.");
                return true;
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                ((InstallerCommon.Logger)(App.runtime.services["logger"])).log("Registering with GalmeTix unable to connect : " + ex.Message);
                // A socket-level failure means the service could not be reached.
                return false;
            }
            catch (System.Net.WebException ex)
            {
                // A WebException with a response is an HTTP error from the service, one without a
                // response a connection failure; both only log and return false.
                var response = ex.Response;
                if (response != null)
                {
                    var httpResponse = (System.Net.HttpWebResponse)response;
                    var statusCode = (int)httpResponse.StatusCode;

                    var httpExceptionMessage = ex.Message; // e.g. The remote server returned an error: (500) Internal Server Error.

                    ((InstallerCommon.Logger)(App.runtime.services["logger"])).log("Registering with GalmeTix web exception : " + ex.Message);
                }
                else
                {
                    ((InstallerCommon.Logger)(App.runtime.services["logger"])).log("Registering with GalmeTix unable to connect : " + ex.Message);
                }
                return false;
            }
            catch (Exception ex)
            {
                ((InstallerCommon.Logger)(App.runtime.services["logger"])).log("Registering with GalmeTix Unexpected Error : " + ex.Message);
                ((InstallerCommon.Logger)(App.runtime.services["logger"])).log("Stack Trace : " + ex.StackTrace);
                // Only unexpected exceptions are sent to Sentry, together with the stack trace
                // written to the log.
                Sentry.SendErrorToSentry(ex, "Registering with GalmeTix unexpected exception", SharpRaven.Data.ErrorLevel.Error);
                return false;
            }

        }
        //-- update the daemon registration with the ValmeLor
        public static System.Collections.Generic.Dictionary<string, object> UpdateRegisteredDaemonGalmeTix(string infinityHttpUrl,
            string deprecatedDaemonUrl, string updatedDaemonUrl, string updatedDaemonName, string updatedDaemonId,
            string updateDaemonAccessTokenPath)
        {
            try
            {
                // Returns whatever UpdateDaemon returns; an exception becomes null, which
                // launch_product treats as a reason to try once more.
                var returnDict = Infinity.Util.Daemon.UpdateDaemon(infinityHttpUrl, deprecatedDaemonUrl, updatedDaemonUrl,
                                    updatedDaemonName, updatedDaemonId, updateDaemonAccessTokenPath);

                return returnDict;
            }
            catch (Exception ex)
            {
                // The exception is logged and sent to Sentry before null is returned.
                string strMessage = string.Format("Unexpected exception UpdateRegisteredDaemonGalmeTix [{0}]", ex.Message);
                ((InstallerCommon.Logger)(App.runtime.services["logger"])).log(strMessage);

                Sentry.SendErrorToSentry(ex, "launch_product", strMessage);
                return null;
            }
        }
        /// <summary>
        /// Makes sure the sync daemon at syncDaemonHttpUrl calls four subscriber URLs on sync
        /// folder add and remove events: two on the service at galmeTixHttpUrl and two on the shell
        /// extension server. It lists the existing webhooks per event and registers only the
        /// subscribers not already present, so repeated launches do not duplicate them.
        /// </summary>
        public static bool RegisterSyncFolderChangeWebhooks(string syncDaemonAccessTokenPath, string syncDaemonId, out int httpStatus)
        {
            // httpStatus starts at 200 and is changed only by a WebException, so other exception
            // types escape to launch_product.
            httpStatus = 200;
            var configDict = new System.Collections.Generic.Dictionary<string, object>();
            configDict.Add("daemon.sync.access.token.path", syncDaemonAccessTokenPath);

            // The daemon access token path is handed to AccessToken.update_config before any
            // webhook call is made.
            Lanvanix.Util.AccessToken.update_config(configDict);

            // add webhook:   http://127.0.0.1:20500/v2/sync_folder_add?name=welderix_sync_daemon&id=123456
            var daemonAddWebhook = moduleConfig.galmeTixHttpUrl + @"/v2/sync_folder_add?name=welderix_sync_daemon&id=" + syncDaemonId;
            // Subscriber matching below is an exact string comparison, so any change to the base
            // URL or daemon id registers new webhooks.
            var daemonRemoveWebhook = moduleConfig.galmeTixHttpUrl + @"/v2/sync_folder_remove?name=welderix_sync_daemon&id=" + syncDaemonId;

            // The shell extension subscribers use shellExtServerHttpUrl as it is now, including a
            // port chosen by resetShellExtensionHttpPort during this launch.
            var shellExtdaemonAddWebhook = moduleConfig.shellExtServerHttpUrl + @"/v2/sync_folder_add?name=welderix_sync_daemon&id=" + syncDaemonId;
            var shellExtdaemonRemoveWebhook = moduleConfig.shellExtServerHttpUrl + @"/v2/sync_folder_remove?name=welderix_sync_daemon&id=" + syncDaemonId;


            // All four flags start true and are cleared only when a listed webhook matches
            // exactly.
            bool need_create_events_add = true;
            bool need_create_events_remove = true;
            bool need_create_shell_extension_events_add = true;
            bool need_create_shell_extension_events_remove = true;

            try
            {
                //-- check what webhooks exist with events
                var listEventCreateWebhooks = Lanvanix.Util.SyncWebhook.ListWebhooks(moduleConfig.syncDaemonHttpUrl, "sync.folder.event.add");
                // A null list leaves both flags for that event true, so every webhook for the
                // event is registered.
                if (listEventCreateWebhooks != null)
                {
                    foreach (Dictionary<string, object> webhook in listEventCreateWebhooks)
                    {
                        if ((string)webhook["sync.webhook.subscriber.url"] == daemonAddWebhook) need_create_events_add = false;
                        else if ((string)webhook["sync.webhook.subscriber.url"] == shellExtdaemonAddWebhook) need_create_shell_extension_events_add = false;
                    }
                }

                // Remove events are listed separately from add events, and each needs its own
                // match.
                var listEventRemoveWebhooks = Lanvanix.Util.SyncWebhook.ListWebhooks(moduleConfig.syncDaemonHttpUrl, "sync.folder.event.remove");
                if (listEventRemoveWebhooks != null)
                {
                    foreach (Dictionary<string, object> webhook in listEventRemoveWebhooks)
                    {
                        if ((string)webhook["sync.webhook.subscriber.url"] == daemonRemoveWebhook) need_create_events_remove = false;
                        else if ((string)webhook["sync.webhook.subscriber.url"] == shellExtdaemonRemoveWebhook) need_create_shell_extension_events_remove = false;
                    }
                }

                // Create sync folder change event messages
                if (need_create_events_add)
                {
                    // The returned dictionaries are not inspected; a failed registration surfaces
                    // only as a WebException.
                    Dictionary<string, object> webhookAdd = Lanvanix.Util.SyncWebhook.RegisterWebhook(moduleConfig.syncDaemonHttpUrl, "sync.folder.event.add", daemonAddWebhook);
                }
                if (need_create_events_remove)
                {
                    Dictionary<string, object> webhookRemove = Lanvanix.Util.SyncWebhook.RegisterWebhook(moduleConfig.syncDaemonHttpUrl, "sync.folder.event.remove", daemonRemoveWebhook);
                }
                // The shell extension subscribers are registered on the same daemon events as the
                // service subscribers.
                if (need_create_shell_extension_events_add)
                {
                    Dictionary<string, object> webhookAdd = Lanvanix.Util.SyncWebhook.RegisterWebhook(moduleConfig.syncDaemonHttpUrl, "sync.folder.event.add", shellExtdaemonAddWebhook);
                }
                if (need_create_shell_extension_events_remove)
                {
                    Dictionary<string, object> webhookRemove = Lanvanix.Util.SyncWebhook.RegisterWebhook(moduleConfig.syncDaemonHttpUrl, "sync.folder.event.remove", shellExtdaemonRemoveWebhook);
                }
            }
            catch (System.Net.WebException ex)
            {
                if (ex.Response == null)
                {
                    // No response gives status 0; an HTTP error gives its numeric code. Webhooks
                    // registered before the failure stay registered.
                    httpStatus = 0;
                }
                else
                {
                    // HTTP error status
                    httpStatus = (int)((System.Net.HttpWebResponse)ex.Response).StatusCode;
                }
            }


            // The result is true when at least one webhook was missing at listing time, even if
            // registering it failed.
            return (need_create_events_add || need_create_events_remove || need_create_shell_extension_events_add || need_create_shell_extension_events_remove);
        }
        //--
        // http://127.0.0.1:20500/v2/dataset_remove?name=welderix_sync_daemon&id=123456
        //--
        public static bool RemoveRegisteredDaemonGalmeTix(string infinityHttpUrl, string deprecatedDaemonName, string deprecatedDaemonId)
        {
            try
            {
                // Exceptions are logged, reported to Sentry and turned into false; the caller only
                // logs the outcome.
                bool retVal = Infinity.Util.Daemon.UnregisterDaemon(infinityHttpUrl, deprecatedDaemonName, deprecatedDaemonId);
                return retVal;
            }
            catch (Exception ex)
            {
                // Every failure, HTTP or otherwise, is handled the same way here.
                string strMessage = string.Format("Unexpected exception RemoveRegisteredDaemonGalmeTix [{0}]", ex.Message);
                ((InstallerCommon.Logger)(App.runtime.services["logger"])).log(strMessage);

                Sentry.SendErrorToSentry(ex, "launch_product", strMessage);
                return false;
            }

        }
        //--
        // remove the sync folder registered for the daemon with the ValmeLor
        //--
        public static bool RemoveRegisteredSyncFolderFromGalmeTix(string infinityHttpUrl, string deprecatedDaemonName, string deprecatedDaemonId, string deprecatedSyncFolder)
        {
            try
            {
                bool retVal = Infinity.Util.Daemon.RemoveSyncFolder(infinityHttpUrl, deprecatedDaemonName, deprecatedDaemonId, deprecatedSyncFolder);
                return retVal;
            }
            catch (System.Net.WebException ex)
            {
                if (ex.Response != null)
                {
                    // HTTP error status
                    int retCode = (int)((System.Net.HttpWebResponse)ex.Response).StatusCode;
                    // A 400 response is logged as a sync folder not registered with the service.
                    if (retCode == 400)
                    {
                        string strMessage = string.Format("Sync folder not registered with GalmeTix [400]");
                        ((InstallerCommon.Logger)(App.runtime.services["logger"])).log(strMessage);
                    }
                }
                else
                {
                    // A WebException without a response leaves this method; the catch (Exception)
                    // below belongs to the same try and does not see it, so launch_product's outer
                    // catch turns it into -31.
                    throw ex; // rethrow
                }
            }
            catch (Exception ex)
            {
                // Non-web exceptions are logged, reported to Sentry and end in false.
                string strMessage = string.Format("Unexpected exception RemoveRegisteredSyncFolderFromGalmeTix [{0}]", ex.Message);
                ((InstallerCommon.Logger)(App.runtime.services["logger"])).log(strMessage);

                Sentry.SendErrorToSentry(ex, "launch_product", strMessage);

            }

            // Every handled failure, including HTTP errors other than 400, reaches this false.
            return false;
        }

        //-- user setting wipe
        private static bool remove_user_registry_keys(InstallerCommon.InstallerConfig installerConfig)
        {
            bool retVal = false;
            Microsoft.Win32.RegistryKey registryKey = null;
            try
            {
                try
                {
                    // remove wow64 and hard coded token key
                    var bases = new List<RegistryView>();
                    // Deletes the app GUID subtree under HKCU\SOFTWARE in both the 64-bit and the
                    // 32-bit registry view.
                    bases.Add(RegistryView.Registry64);
                    bases.Add(RegistryView.Registry32);

                    foreach (var hive in bases)
                    {
                        try
                        {
                            // Each view gets its own try, so a missing subtree in one view does
                            // not stop the other.
                            RegistryKey key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, hive);
                            registryKey = key.OpenSubKey(@"SOFTWARE", true);
                            // DeleteSubKeyTree throws when the subtree does not exist; that
                            // exception is ignored per view.
                            registryKey.DeleteSubKeyTree(installerConfig.registryAppGuidSubKey);
                        }
                        catch (Exception ex)
                        {
                            //-- ignored
                        }
                    } // foreach
                }
                catch (System.Exception ex)
                {

                }
            }
            finally
            {
                if (registryKey != null) registryKey.Dispose();
            }

            return retVal;
        }

        //-- launcher module configuration
        public class ModuleConfig
        {
            public string autoUpdateServerHttpUrl = null;
            public string galmeTixHttpUrl = null;
            public string shellExtServerHttpUrl = null;
            public string syncAppHttpUrl = null;
            public string syncDaemonHttpUrl = null;
            public string galmeTixExistingSyncDaemonHttpUrl = null;
            public int syncDaemonId = 0;
        }
        public static void module_config(Dictionary<string, string> config)
        {
            // Must run before launch_product: this is the only place galmeTixHttpUrl is set.
            // Missing keys throw KeyNotFoundException. The three partner URLs set here are
            // replaced by getUserSessionConfiguration.
            moduleConfig.shellExtServerHttpUrl = config[@"app.partner.shell_extension.server.http.url"];
            moduleConfig.syncAppHttpUrl = config[@"app.partner.sync.app.http.url"];
            moduleConfig.syncDaemonHttpUrl = config[@"app.partner.daemon.sync.http.url"];
            moduleConfig.galmeTixHttpUrl = config[@"galmetix.server.url"];

            //-- not installer configurables
            moduleConfig.autoUpdateServerHttpUrl = null;
            // The daemon id and the two derived fields are cleared here and filled again by
            // getUserSessionConfiguration during launch_product.
            moduleConfig.syncDaemonId = 0;
            moduleConfig.galmeTixExistingSyncDaemonHttpUrl = null;
        }
    }
}

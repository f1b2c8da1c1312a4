/*
 * Checks for, downloads and installs product updates. get_status describes the local installation
 * through a ProductPackage, fetches the update manifest from the controller and sorts the gap
 * between the installed build and the manifest's build thresholds into flags kept on a static
 * cached manifest. download_update fetches the payload on a background thread while the caller
 * waits, and for a major upgrade records the build as pending install in Launcher/autoupdate.json;
 * install_major_update then hands that payload to install_coordinator.exe. update performs an
 * in-place minor upgrade: it reads the live component ports, runs the upgrade, waits for sync
 * activity and stops the user applications, relaunches them from the new build and asks this
 * process to exit. The cached manifest, module configuration and download state are shared static
 * state, so get_status must have succeeded before downloading or installing.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using System.Security.Principal;
using System.Net;

using welderix.Util;

using Lanvanix.Util;

using InstallerCommon;
using Logger = InstallerCommon.Logger;

using dradevex.controllers;

namespace dradevex.handlers
{
    /// <summary>
    /// Static handler layer over dradevex.controllers.Update; every member is static, so the cached
    /// manifest, module configuration and download state below are process-wide and shared by all
    /// callers.
    /// </summary>
    public static class Update
    {
        /// <summary>
        /// Reports download progress by passing straight through to the controller; this class
        /// keeps no progress counter of its own.
        /// </summary>
        public static int get_progress()
        {
            return dradevex.controllers.Update.get_progress();
        }

        /// <summary>
        /// Snapshot handed back by get_status for the UX; a new instance is built on every call
        /// from the cached manifest flags, so changing it does not affect later calls.
        /// </summary>
        public class UpdateState
        {
            /// <summary>
            /// get_status picks exactly one value, testing major (pending install or pending
            /// download) first, then minor optional, then minor required, and falls back to
            /// NoUpgrade when no flag is set.
            /// </summary>
            public enum UpdateInstallState
            {
                NoUpgrade = 0,
                MajorUpgrade = 1,
                MinorOptionalUpgrade = 2,
                MinorRequiredUpgrade = 3,
            }

            /// <summary>
            /// Copied from the manifest's updateBuildLatest whether or not an upgrade is needed.
            /// </summary>
            public int updateBuildLatest;
            //
            // true: when download is pending and will transition back to false once complete
            //
            public bool downloadPending;
            //
            // disable upgrade button when app done upgrading
            //
            public UpdateInstallState updateInstallState;
        }

        /// <summary>
        /// Held by get_status while it rebuilds installation and manifest state, and by
        /// download_update for its whole run including the wait for its worker, so a status refresh
        /// requested during a download blocks until that download ends.
        /// </summary>
        static object _statuslock = new object();

        /// <summary>
        /// Download status shared between the thread calling download_update and the background
        /// worker it starts; the worker writes the error fields and clears _downloadInProgress in
        /// its finally block, and the caller reads the error fields only after that flag goes
        /// false.
        /// </summary>
        class DownloadState
        {
            /// <summary>
            /// Guards the check-and-set of _downloadInProgress and the reset of the error fields in
            /// download_update.
            /// </summary>
            public object _downloadlock = new object();
            //
            // if this is true, there is a download already in motion
            // so don't restart another download task
            //
            public volatile Boolean _downloadInProgress = false;
            /// <summary>
            /// updateException marks a DownloadPayloadException and leads to an UpdateException on
            /// the caller; unexpectedException marks any other failure and leads to a plain
            /// Exception carrying the formatted message.
            /// </summary>
            public bool unexpectedException = false;
            public string unexpectedExceptionMessage = null;
            public bool updateException = false;
            public string updateExceptionMessage = null;
        }
        /// <summary>
        /// Single instance reused across downloads; download_update resets its error fields before
        /// each new worker starts.
        /// </summary>
        private static DownloadState _downloadState = new DownloadState();

        /// <summary>
        /// Null until a get_status call gets a manifest; get_status then sets its upgrade flags and
        /// payload_download_path, and download_update, install_major_update and update read those
        /// values without fetching again.
        /// </summary>
        static dradevex.controllers.Update.UpdateManifest currentUpdateManifest = null;

        // Product.Package 
        // Intallation Utils
        public class ModuleConfig
        {
            //
            // application install configuration
            //
            public InstallerConfig installerConfig;

            //
            // Product.Package instance
            //
            public Product.Package.ProductPackage productPackage;

        }
        /// <summary>
        /// Replaced wholesale by get_status and by update; the helper methods below read
        /// installerConfig and productPackage from here, so they see whichever of the two ran last.
        /// </summary>
        private static ModuleConfig moduleConfig = new ModuleConfig();

        /// <summary>
        /// Raised for failures the UX is expected to show: manifest or payload download errors and
        /// failed upgrade checks.
        /// </summary>
        public class UpdateException : Exception
        {
            public UpdateException(string message)
                : base(message)
            {
            }
        }

        /// <summary>
        /// Raised by launch_user_applications when a relaunched component fails to start or
        /// respond; update catches it to stop the applications and clear the pending install number
        /// before rethrowing.
        /// </summary>
        public class RestartException : Exception
        {
            public RestartException(string message)
                : base(message)
            {
            }
        }

        //
        // get_status
        //
        // 
        // Gets the update status which is then used in the UX
        //
        // Throws UpdateException on errors (manifest pull error)
        //
        // returns UpdateState
        //
        //	int updateBuildLatest;
        //	bool downloadPending; - true: when download is pending
        //	UpdateInstallState updateInstallState; - disable upgrade button when app done upgrading
        //
        public static UpdateState get_status(bool updateManifest)
        {
            UpdateState updateState;

            // Rebuilds everything when no manifest is cached yet or the caller asks for a refresh;
            // otherwise the flags classified on an earlier call are reused and only the returned
            // UpdateState is rebuilt.
            if (currentUpdateManifest == null || updateManifest)
            {
                lock (_statuslock)
                {
                    // build information on this installation
                    //
                    moduleConfig.installerConfig = new InstallerConfig(Product.Package.BuildConfig.programfiles_install_folder);
                    // This first package is built with zero build numbers and no payload path. It
                    // exists only to resolve programPackagePath and galmeTixFolderName for
                    // GetInstalledBuild below. It is replaced once the real installed builds are
                    // known.
                    moduleConfig.productPackage = new Product.Package.ProductPackage(
                        moduleConfig.installerConfig.productId, moduleConfig.installerConfig.installFolderNameGalmeTix,
                        0, 0, 0, "",
                        moduleConfig.installerConfig.systemPathProgram,
                        moduleConfig.installerConfig.systemPathUserLocalAppdata,
                        false);

                    Int32 installedPackageBuild, installedGalmeTixBuild;
                    // Fills the installed package and GalmeTix build numbers, using the paths
                    // resolved by the placeholder package above.
                    Utils.GetInstalledBuild(
                        moduleConfig.productPackage.programPackagePath,
                        moduleConfig.productPackage.galmeTixFolderName,
                        App.runtime.services["logger"] as Logger,
                        out installedPackageBuild,
                        out installedGalmeTixBuild);

                    //
                    // check autoupdate.json and see what we installed previously
                    //
                    bool requiresRepair = false;
                    // autoupdate.json under the user install path holds the build the launcher
                    // last recorded and any major build downloaded but not yet installed.
                    String autoupgradeFilePath = Path.Combine(moduleConfig.installerConfig.userInstallPath, "Launcher", "autoupdate.json");
                    AutoUpdateData autoupdateState = new AutoUpdateData(autoupgradeFilePath);
                    var lastBuildNbr = autoupdateState.get_build_nbr();
                    // A pending install number equal to the manifest's latest build is what later
                    // marks a major upgrade as already downloaded.
                    var pendingInstallBuildNbr = autoupdateState.get_pending_install_build_nbr();
                    //
                    // we installed a package without updating "Launcher/autoupdate.json" for some reason
                    //
                    if (lastBuildNbr > installedPackageBuild)
                    {
                        // The file claims a newer build than the one found on disk, for example
                        // 520 recorded against 510 installed, so the second package is built with
                        // requiresRepair set.
                        requiresRepair = true;
                    }
                    //
                    // Product.Package instance, used to checking installation result
                    //
                    moduleConfig.productPackage = new Product.Package.ProductPackage(
                        moduleConfig.installerConfig.productId, moduleConfig.installerConfig.installFolderNameGalmeTix,
                        installedPackageBuild, lastBuildNbr, installedGalmeTixBuild, "",
                        moduleConfig.installerConfig.systemPathProgram,
                        moduleConfig.installerConfig.systemPathUserLocalAppdata,
                        requiresRepair);

                    // Supplies the component file names from the installer configuration; update
                    // makes the same call in the same position, just before InstallStatus.
                    moduleConfig.productPackage.SetDistFileNames(
                        moduleConfig.installerConfig.syncApplicationName,
                        moduleConfig.installerConfig.galmeTixServceName,
                        moduleConfig.installerConfig.syncDaemonName,
                        moduleConfig.installerConfig.syncShellName,
                        moduleConfig.installerConfig.gatewayShellName,
                        moduleConfig.installerConfig.shellExtName,
                        moduleConfig.installerConfig.syncmfInfFileName,
                        moduleConfig.installerConfig.syncmfCatFileName,
                        moduleConfig.installerConfig.syncmfSysFileName,
                        moduleConfig.installerConfig.autoUpgraderName,
						moduleConfig.installerConfig.supportDiagnosticName
					);

                    // set the local installed status information
                    //
                    moduleConfig.productPackage.InstallStatus( moduleConfig.installerConfig );

                    try
                    {
                        dradevex.controllers.Update.UpdateManifest manifest;
                        dradevex.controllers.Update.get_manifest(out manifest);
                        // Assigned only after get_manifest returns, so a failed fetch leaves any
                        // previously cached manifest in place.
                        currentUpdateManifest = manifest;
                    }
                    catch (dradevex.controllers.Update.DownloadManifestException e)
                    {
                        (App.runtime.services["logger"] as Logger).log(string.Format("Unable to get manifest [{0}] [{1}]", e.Message, e.errorCode));
                        // The controller's error code goes only to the log; the UpdateException
                        // the caller sees carries just the message.
                        throw new UpdateException(e.Message);
                    }
                    catch (Exception e)
                    {
                        // Any other exception is logged with a stack trace and reported to Sentry
                        // under the tag get_status-1, then rethrown as UpdateException, so callers
                        // of get_status only need to catch UpdateException.
                        _handle_unexpected_error(e, "get_status-1");
                        throw new UpdateException(e.Message);
                    }

                    // The effective installed build is the larger of packageBuild and
                    // packageAutoUpdateBuild; for example 500 and 510 give 510.
                    var installedBuildNbr = moduleConfig.productPackage.packageBuild;
                    if (moduleConfig.productPackage.packageAutoUpdateBuild > installedBuildNbr)
                    {
                        installedBuildNbr = moduleConfig.productPackage.packageAutoUpdateBuild;
                    }
                    (App.runtime.services["logger"] as Logger).log(
                        String.Format("Get Status: Installed Build [{0}]  Upgrade Manifest [{1}]  Pending Install Build [{2}]",
                        installedBuildNbr, currentUpdateManifest.updateBuildLatest, pendingInstallBuildNbr));
                    //
                    // check update requirement
                    //
                    if (installedBuildNbr >= currentUpdateManifest.updateBuildLatest)
                    {
                        (App.runtime.services["logger"] as Logger).log(String.Format("No upgrade required."));
                        (App.runtime.services["logger"] as Logger).log(String.Format("\n"));
                        // noUpgradePending is not read by the mapping below; NoUpgrade results
                        // there because none of the four pending flags is set.
                        currentUpdateManifest.noUpgradePending = true;
                    }
                    else
                    {
                        // The branches are tested in order and only the first match sets a flag.
                        // Example with installed 510, latest 520, updateBuildMinMajor 505,
                        // updateBuildMinMinor 515 and no pending install: 510 is not below 505 but
                        // is below 515, so a minor required upgrade is flagged.
                        if (pendingInstallBuildNbr == currentUpdateManifest.updateBuildLatest)
                        {
                            (App.runtime.services["logger"] as Logger).log(String.Format("Major upgrade required. Package already downloaded."));
                            // A major build already downloaded counts as pending install whatever
                            // the thresholds say, and downloadPending comes back false for it.
                            currentUpdateManifest.majorUpgradePendingInstall = true;
                        }
                        else if (installedBuildNbr < currentUpdateManifest.updateBuildMinMajor)
                        {
                            (App.runtime.services["logger"] as Logger).log(String.Format("Major upgrade required."));
                            currentUpdateManifest.majorUpgradePendingDownload = true;
                        }
                        else if (installedBuildNbr < currentUpdateManifest.updateBuildMinMinor)
                        {
                            (App.runtime.services["logger"] as Logger).log(String.Format("Minor required upgrade."));
                            currentUpdateManifest.minorRequiredUpgradePendingDownload = true;
                        }
                        else
                        {
                            (App.runtime.services["logger"] as Logger).log(String.Format("Minor optional upgrade."));
                            // Builds at or above updateBuildMinMinor but below the latest are
                            // optional; downloadPending stays false for them.
                            currentUpdateManifest.minorOptionalUpgradePendingDownload = true;
                        }
                    }

                    // The payload folder is keyed by the latest build number, e.g.
                    // userInstallPath\Build\520\Payload; download_update writes there and
                    // install_major_update and update read from it.
                    currentUpdateManifest.payload_download_path = Path.Combine(
                        moduleConfig.installerConfig.userInstallPath, "Build",
                        currentUpdateManifest.updateBuildLatest.ToString(),
                        "Payload"
                        );
                }
            }

            // Runs on every call, including the cached path, so the returned state reflects the
            // manifest's current flags.
            updateState = new UpdateState();
            updateState.updateBuildLatest = currentUpdateManifest.updateBuildLatest;
            // Only a major download or a minor required download is reported as pending; a minor
            // optional upgrade and an already downloaded major leave downloadPending false.
            if (currentUpdateManifest.majorUpgradePendingDownload || currentUpdateManifest.minorRequiredUpgradePendingDownload)
            {
                updateState.downloadPending = true;
            }
            else
            {
                updateState.downloadPending = false;
            }
            //
            // can we enable the UPGRADE button
            //
            if (currentUpdateManifest.majorUpgradePendingInstall || currentUpdateManifest.majorUpgradePendingDownload)
                updateState.updateInstallState = UpdateState.UpdateInstallState.MajorUpgrade;
            else if (currentUpdateManifest.minorOptionalUpgradePendingDownload)
                updateState.updateInstallState = UpdateState.UpdateInstallState.MinorOptionalUpgrade;
            else if (currentUpdateManifest.minorRequiredUpgradePendingDownload)
                updateState.updateInstallState = UpdateState.UpdateInstallState.MinorRequiredUpgrade;
            else
                updateState.updateInstallState = UpdateState.UpdateInstallState.NoUpgrade;

            return updateState;
        }

        //
        // download_update
        //
        public static void download_update()
        {
            // Debug.Assert fires only in debug builds; get_status must have cached a manifest
            // first, since the worker reads its payload path, bundle URL and hash.
            System.Diagnostics.Debug.Assert(currentUpdateManifest != null); // no manifest ??

            // Locks are taken status first, then download; the status lock stays held through the
            // wait below and the closing get_status call.
            lock (_statuslock)
            {
                lock (_downloadState._downloadlock)
                {
                    if (_downloadState._downloadInProgress == false)
                    {
                        // The flag is set and the previous run's error fields cleared before the
                        // thread exists, so the wait loop below neither sees stale results nor
                        // ends before the worker has started.
                        _downloadState._downloadInProgress = true;
                        _downloadState.updateException = false;
                        _downloadState.unexpectedException = false;
                        _downloadState.unexpectedExceptionMessage = "";
                        _downloadState.updateExceptionMessage = "";

                        // The worker passes the payload path, bundle URL and bundle hash to the
                        // controller's download and turns every outcome into fields on
                        // _downloadState.
                        ThreadStart threadDelegate = new ThreadStart(delegate ()
                        {
                            try
                            {
                                dradevex.controllers.Update.download(
                                    //
                                    // path to write payload to
                                    //
                                    currentUpdateManifest.payload_download_path,
                                    currentUpdateManifest.updateBundleUrl,
                                    currentUpdateManifest.updateBundleHash
                                );
                            }
                            catch (dradevex.controllers.Update.DownloadPayloadException e)
                            {
                                (App.runtime.services["logger"] as Logger).log(String.Format("Unable to download upgrade [{0}] [{1}]", e.Message, e.errorCode));
                                // Expected download failures are recorded rather than thrown,
                                // because an exception on this worker thread would never reach the
                                // thread waiting in download_update.
                                _downloadState.updateException = true;
                                _downloadState.updateExceptionMessage = e.Message;
                            }
                            catch (Exception e)
                            {
                                // Any other failure is logged and reported to Sentry, then
                                // recorded as unexpectedException with a formatted message.
                                _handle_unexpected_error(e, "get_status-2");
                                _downloadState.unexpectedException = true;
                                _downloadState.unexpectedExceptionMessage = String.Format("download_update() Unexpected Error [{0}]", e.Message);
                            }
                            finally
                            {
                                // Cleared in finally so the wait loop ends on success and on every
                                // failure path.
                                _downloadState._downloadInProgress = false;
                            }
                        });

                        Thread threadWorker = new Thread(threadDelegate);
                        // A background thread does not keep the process alive if the application
                        // exits mid-download.
                        threadWorker.IsBackground = true;
                        threadWorker.Start();

                    }
                }

                // Polls the volatile flag every 100 ms with no time limit, so this call lasts as
                // long as the controller's download does.
                while (_downloadState._downloadInProgress)
                {
                    Thread.Sleep(100);
                }

                // Recorded errors are rethrown on the calling thread, the download error taking
                // precedence over the unexpected one.
                if (_downloadState.updateException)
                {
                    throw new UpdateException(_downloadState.updateExceptionMessage);
                }
                if (_downloadState.unexpectedException)
                {
                    throw new Exception(_downloadState.unexpectedExceptionMessage);
                }

                //
                // on successful major update download complete 
                // set the pending update nbr to this build
                // it will be install went we exit
                //
                UpdateState state = get_status(false);
                // get_status(false) reuses the cached manifest without refetching; for a major
                // upgrade the build is then stored as pending install, so the next full get_status
                // reports it as already downloaded instead of pending download.
                if (state.updateInstallState == UpdateState.UpdateInstallState.MajorUpgrade)
                    prepare_major_update(currentUpdateManifest.updateBuildLatest);
            }
        }

        //
        // install_major_update
        //
        public static void install_major_update()
        {
            System.Diagnostics.Debug.Assert(currentUpdateManifest != null);

            // The coordinator is expected inside the downloaded payload folder and receives
            // upgrade.exe, the quoted payload path and --forcemajor as its arguments.
            var install_coordinator_path = Path.Combine(currentUpdateManifest.payload_download_path, "install_coordinator.exe");
            var cmd_line = String.Format("{0} \"{1}\" {2}", "upgrade.exe", currentUpdateManifest.payload_download_path, "--forcemajor");

            // start_process returns as soon as the process starts, so this method neither waits
            // for the install nor learns its result.
            start_process(install_coordinator_path, cmd_line);
            //
            // reset the pending install to force consequent reboots to read manifest
            //
            var autoupgradeFilePath = Path.Combine(moduleConfig.installerConfig.userInstallPath, "Launcher", "autoupdate.json");
            AutoUpdateData autoupdateState = new AutoUpdateData(autoupgradeFilePath);
            // With the pending number at 0 a later get_status no longer matches it against the
            // latest build and classifies by the manifest thresholds again.
            autoupdateState.set_pending_install_build_nbr("0");
        }

        //
        // indentify build nbr of pending major update
        //
        public static void prepare_major_update(int major_build_nbr)
        {
            // Reads moduleConfig.installerConfig, so get_status or update must have populated it
            // first.
            var autoupgradeFilePath = Path.Combine(moduleConfig.installerConfig.userInstallPath, "Launcher", "autoupdate.json");
            AutoUpdateData autoupdateState = new AutoUpdateData(autoupgradeFilePath);
            // Stored as text; this is the number get_status compares with the manifest's latest
            // build.
            autoupdateState.set_pending_install_build_nbr(major_build_nbr.ToString());
        }

        //
        // restart
        //
        public static void restart()
        {
            // Delegates the system restart to the lifecycle singleton.
            lifecycle.Instance.system_restart();
        }


        //
        // update
        //
        public static void update()
        {
            // In-place minor upgrade from the downloaded payload: the package is rebuilt from that
            // payload, the upgrade is refused when InstallStatus marks the product not installed,
            // older or needing repair, and work proceeds only when canUpgrade is set. When none of
            // those four flags is set the method returns without doing anything.
            System.Diagnostics.Debug.Assert(currentUpdateManifest != null);

            // A fresh InstallerConfig replaces the one built by get_status, so the port fields set
            // by getUserSessionPorts below land on this new instance.
            moduleConfig.installerConfig = new InstallerConfig(Product.Package.BuildConfig.programfiles_install_folder);

            //
            // we do not need to pass in build numbers in the package
            //
            Int32 buildnum;
            // Build numbers are read from the payload itself rather than the manifest; the
            // infinity subfolder supplies the number passed where get_status passes the installed
            // GalmeTix build.
            Utils.get_distribution_buildnum(currentUpdateManifest.payload_download_path, App.runtime.services["logger"] as Logger, out buildnum);

            Int32 idrivebuildnum;
            Utils.get_distribution_buildnum(Path.Combine(currentUpdateManifest.payload_download_path, "infinity"), App.runtime.services["logger"] as Logger, out idrivebuildnum);

            // Unlike in get_status, this package points at the payload download path, and the
            // latest manifest build fills the slot that get_status fills from autoupdate.json.
            moduleConfig.productPackage = new Product.Package.ProductPackage(
                moduleConfig.installerConfig.productId, moduleConfig.installerConfig.installFolderNameGalmeTix,
                buildnum, currentUpdateManifest.updateBuildLatest, idrivebuildnum,
                currentUpdateManifest.payload_download_path,
                moduleConfig.installerConfig.systemPathProgram,
                moduleConfig.installerConfig.systemPathUserLocalAppdata,
                true
                );

            moduleConfig.productPackage.SetDistFileNames(
                moduleConfig.installerConfig.syncApplicationName,
                moduleConfig.installerConfig.galmeTixServceName,
                moduleConfig.installerConfig.syncDaemonName,
                moduleConfig.installerConfig.syncShellName,
                moduleConfig.installerConfig.gatewayShellName,
                moduleConfig.installerConfig.shellExtName,
                moduleConfig.installerConfig.syncmfInfFileName,
                moduleConfig.installerConfig.syncmfCatFileName,
                moduleConfig.installerConfig.syncmfSysFileName,
                moduleConfig.installerConfig.autoUpgraderName,
                moduleConfig.installerConfig.supportDiagnosticName
            );

            // set the local installed status information
            //
            moduleConfig.productPackage.InstallStatus(moduleConfig.installerConfig);

            // These refusals happen before ConfigurePackage or any process is touched, and each is
            // logged and thrown as UpdateException with a short reason.
            if (moduleConfig.productPackage.notInstalled)
            {
                (App.runtime.services["logger"] as Logger).log(String.Format("Unable to upgrade. Product not installed."));
                throw new UpdateException("Unable to upgrade. Product not installed.");
            }

            if (moduleConfig.productPackage.olderVersion)
            {
                (App.runtime.services["logger"] as Logger).log(String.Format("Unable to upgrade. Product is older version."));
                throw new UpdateException("Unable to upgrade. Product older version.");
            }

            if (moduleConfig.productPackage.requiresRepair)
            {
                (App.runtime.services["logger"] as Logger).log(String.Format("Unable to upgrade. Product is same version. Perform Repair"));
                throw new UpdateException("Unable to upgrade. Product is same version. Perform repair.");
            }

            // The steps inside must keep their order: read the live ports, run the upgrade, stop
            // the user applications, relaunch them from the new build, then record the new build
            // number.
            if (moduleConfig.productPackage.canUpgrade)
            {
                // prepare a product package substitute to minimize upgrade time
                //
                moduleConfig.productPackage.ConfigurePackage();

                //
                // on minor upgrade we can simply get the port configuration from the installed backup
                // 
                string errorContext;
                // Ports must be read before anything is stopped, because stop_user_applications
                // polls syncDaemonUrl and launch_user_applications pings syncDaemonUrl and
                // shellExtServerUrl, all of which this call fills in.
                if ( !getUserSessionPorts(moduleConfig.installerConfig, out errorContext) )
                {
                    (App.runtime.services["logger"] as Logger).log(String.Format("Unable to get user session ports.  Update stopping. [{0}]", errorContext));
                    throw new UpdateException(String.Format("Unable to upgrade. Unable to get user session ports. [{0}]", errorContext));
                }

                //
                // configure for minor upgrade
                //
                (App.runtime.services["logger"] as Logger).log("Minor Upgrade:");
                (App.runtime.services["logger"] as Logger).log(String.Format("[{0}]", moduleConfig.installerConfig.productName));
                (App.runtime.services["logger"] as Logger).log(String.Format("[{0}]", moduleConfig.installerConfig.productId));
                (App.runtime.services["logger"] as Logger).log(String.Format("[{0}]", moduleConfig.installerConfig.productGuid));
                (App.runtime.services["logger"] as Logger).log(String.Format("[{0}]", moduleConfig.installerConfig.syncmfAltitude));
                //
                // shell extension PORT not used for sync service status anymore
                //
                (App.runtime.services["logger"] as Logger).log(String.Format("app.partner.shellext.server.tcp.host.port [{0}]", moduleConfig.installerConfig.shellExtPort));
                (App.runtime.services["logger"] as Logger).log(String.Format("app.partner.shell_extension.server.http.url [{0}]", moduleConfig.installerConfig.shellExtServerUrl));
                (App.runtime.services["logger"] as Logger).log(String.Format("app.partner.sync.app.http.url [{0}]", moduleConfig.installerConfig.syncAppUrl));
                (App.runtime.services["logger"] as Logger).log(String.Format("app.partner.daemon.sync.http.url [{0}]", moduleConfig.installerConfig.syncDaemonUrl));
                (App.runtime.services["logger"] as Logger).log(String.Format("app.partner.auto_update.http.url [{0}]", moduleConfig.installerConfig.autoUpdateAppUrl));
                (App.runtime.services["logger"] as Logger).log(String.Format("galmetix.server.url [{0}]", moduleConfig.installerConfig.galmeTixUrl));

                ///
                //  Diagnostic data collection
                ///
                (App.runtime.services["logger"] as Logger).log("Beginning update diagnostics");
                // Collects the versions and running state of each component; it is passed to
                // minor_upgrade_product, and sync_app_running later decides whether the sync
                // client is relaunched.
                RepairStatus repair_status = new RepairStatus();
                repair_status.installed_version = moduleConfig.productPackage.installedPackageBuild;
                (App.runtime.services["logger"] as Logger).log("Current Version Installed : " + moduleConfig.productPackage.installedPackageBuild);
                (App.runtime.services["logger"] as Logger).log("Upgrade Version to Install : " + moduleConfig.productPackage.packageBuild);

                repair_status.upgrade_galmetix_version = moduleConfig.productPackage.packageGalmeTixBuild;
                repair_status.installed_galmetix_version = moduleConfig.productPackage.installedGalmeTixBuild;
                (App.runtime.services["logger"] as Logger).log("Current GalmeTix Version Installed : " + moduleConfig.productPackage.installedGalmeTixBuild);
                (App.runtime.services["logger"] as Logger).log("Upgrade GalmeTix Version to Install : " + moduleConfig.productPackage.packageGalmeTixBuild);

                // The GalmeTix service is pinged by its file name without the extension.
                repair_status.galmetix_service_running = Utils.ping_service(Path.GetFileNameWithoutExtension(moduleConfig.installerConfig.galmeTixServceName));
                if (repair_status.galmetix_service_running) (App.runtime.services["logger"] as Logger).log("ValmeLor is running");
                else (App.runtime.services["logger"] as Logger).log("Update fault : ValmeLor is not running");
                
                // The sync daemon is checked as a Python package process, the sync client as an
                // ordinary process.
                repair_status.sync_daemon_running = Utils.is_python_package_running(moduleConfig.installerConfig.syncDaemonName);
                if (repair_status.sync_daemon_running) (App.runtime.services["logger"] as Logger).log(moduleConfig.installerConfig.syncDaemonName + " sync daemon process is running");
                else (App.runtime.services["logger"] as Logger).log("Update fault : " + moduleConfig.installerConfig.syncDaemonName + " sync daemon process is not running");

                repair_status.sync_app_running = Utils.is_running(moduleConfig.installerConfig.syncApplicationName);
                if (repair_status.sync_app_running) (App.runtime.services["logger"] as Logger).log(String.Format("{0} app is running.", moduleConfig.installerConfig.syncApplicationName));
                else (App.runtime.services["logger"] as Logger).log(String.Format("{0} app is not running", moduleConfig.installerConfig.syncApplicationName));

                ///
                //  Begin update process
                ///
                (App.runtime.services["logger"] as Logger).log("Update in process");

                // Only a return value of 1 counts as success; any other value, including 0, aborts
                // with UpdateException before any application is stopped.
                Int32 error_code = UpgradeProduct.minor_upgrade_product(moduleConfig.productPackage, moduleConfig.installerConfig, repair_status, App.runtime.services["logger"] as Logger);
                //
                // if error return error to render phase
                //
                if (error_code != 1)
                {
                    (App.runtime.services["logger"] as Logger).log(String.Format("Unable to install upgrade [{0}]", error_code));
                    throw new UpdateException(String.Format("Unable to install upgrade [{0}]", error_code));
                }

                // Applications are stopped only after the upgrade has succeeded, and the sync
                // daemon first gets the chance to finish pending transfers.
                stop_user_applications();

                //
                // restart previously stopped components
                //
                try
                {
                    // On success this ends by calling quit(), which asks the lifecycle to exit;
                    // the build number below is written only once that call returns.
                    launch_user_applications(repair_status.sync_app_running);
                    //
                    // when we return we are ready to save our new state information for the launcher
                    //
                    var autoupgradeFilePath = Path.Combine(moduleConfig.installerConfig.userInstallPath, "Launcher", "autoupdate.json");
                    AutoUpdateData autoupdateState = new AutoUpdateData(autoupgradeFilePath);
                    autoupdateState.set_build_nbr(currentUpdateManifest.updateBuildLatest.ToString());
                    (App.runtime.services["logger"] as Logger).log(String.Format("Launcher autoupdate.json build number set [{0}]", currentUpdateManifest.updateBuildLatest));
                }
                catch (RestartException)
                {
                    //
                    // when we cannot restart the user apps 
                    // cleat the pending update flag so that we do not cause a restart loop
                    // meaning if the new build has execption on reboot we are left in a non-working state
                    // unit we manage to successfully read the +new update manifest+  
                    // and (a) download the new update or 
                    //     (b) perform an inplace update
                    //
                    stop_user_applications();

                    var autoupgradeFilePath = Path.Combine(moduleConfig.installerConfig.userInstallPath, "Launcher", "autoupdate.json");
                    AutoUpdateData autoupdateState = new AutoUpdateData(autoupgradeFilePath);
                    autoupdateState.set_pending_install_build_nbr("0");
                    (App.runtime.services["logger"] as Logger).log(String.Format("Cleared the launcher autoupdate.json pending update number due to restart error with the new build."));

                    // The original RestartException is rethrown unchanged, so the caller still
                    // sees which component failed to come back.
                    throw;
                }
            }
        }

        //
        // using the existing installed configuration's install root
        // get connection ports currently in use on the machine
        // this data will be used to restart the welderix services and user applications
        //
        private static bool getUserSessionPorts( InstallerConfig installerConfig, out string errorContext )
        {
			// Reads the ports of the running components and writes their loopback URLs into
			// installerConfig, returning false with errorContext set at the first missing value.
			// Fields written before a failure stay set on the config.
			errorContext = "";
            //
            // get the ports for the launched program
            //
            Logger logger = App.runtime.services["logger"] as Logger;

            //
            // make sure we get the sync daemon data location 
            // from the setting.json file where the sync daemon is launched from
            //
            string syncDaemonSettingJsonPath = Path.Combine(installerConfig.userInstallPath, "setting.json");
            // A null result means the daemon's setting.json could not be loaded, which stops the
            // minor update.
            var keyValueSettings = ApplicationConfig.getSyndDaemonUserSessionConfig(syncDaemonSettingJsonPath);
            if (keyValueSettings == null)
            {
				errorContext = string.Format("Assert Update Fault : sync daemon setting.json does not exist. Stopping minor update. [{0}]", installerConfig.userInstallPath);
				return false;
            }
            installerConfig.syncDaemonUrl = String.Format("http://127.0.0.1:{0}", Convert.ToInt32(keyValueSettings["sync_dist.deploy.server.port"]));

            //
            // check to see if the shellext exists in Windows Registry
            //
			int shellExtServerPort;
			// Every registry read uses the current user's hive, so the ports are those of the user
			// session running this updater.
			if (!InstallerCommon.WindowsRegistry.update_registry.windows_registry_read_int(
				/* userHive = */Microsoft.Win32.RegistryHive.CurrentUser,
				registry_subpath: installerConfig.registryShellExtensionApplicationKey, registry_value_name: "PORT",
				logger: logger, out shellExtServerPort))
			{
				errorContext = string.Format("Assert Update Fault : Windows Registry shell extension PORT does not exist. Stopping minor update. [{0}]", installerConfig.userInstallPath);
				return false;
			}

			int shellExtPort;
			if (!InstallerCommon.WindowsRegistry.update_registry.windows_registry_read_int(
				/* userHive = */Microsoft.Win32.RegistryHive.CurrentUser,
				registry_subpath: installerConfig.registryShellExtensionApplicationKey, registry_value_name: "DLL.PORT",
				logger: logger, out shellExtPort))
			{
				errorContext = string.Format("Assert Update Fault : Windows Registry shell extension DLL.PORT does not exist. Stopping minor update. [{0}]", installerConfig.userInstallPath);

				return false;
			}

			// Two shell extension values are kept apart: DLL.PORT is stored as the numeric
			// shellExtPort, while PORT builds shellExtServerUrl, the address
			// launch_user_applications pings.
			installerConfig.shellExtPort = shellExtPort;
			installerConfig.shellExtServerUrl = string.Format("http://127.0.0.1:{0}", shellExtServerPort);


			//
			// check to see if the sync client exists in Windows Registry
			//
			int appServerPort;
			if (!InstallerCommon.WindowsRegistry.update_registry.windows_registry_read_int(
				/* userHive = */Microsoft.Win32.RegistryHive.CurrentUser,
				registry_subpath: installerConfig.registrySyncClientApplicationKey, registry_value_name: "PORT",
				logger: logger, out appServerPort))
			{
				errorContext = string.Format("Assert Update Fault : Windows Registry sync client PORT does not exist. Stopping minor update. [{0}]", installerConfig.userInstallPath);

				return false;
			}
			// The sync client's PORT becomes syncAppUrl, which is logged by update.
			installerConfig.syncAppUrl = string.Format("http://127.0.0.1:{0}", appServerPort);


			//
			// check to see if the autoupdate client port exists in Windows Registry
			//
			if (!InstallerCommon.WindowsRegistry.update_registry.windows_registry_read_int(
				/* userHive = */Microsoft.Win32.RegistryHive.CurrentUser,
				registry_subpath: installerConfig.registryAutoUpdateApplicationKey, registry_value_name: "PORT",
				logger: logger, out int autoUpdatePort))
			{
				errorContext = string.Format("Assert Update Fault : Windows Registry auto update client PORT does not exist. Stopping minor update. [{0}]", installerConfig.userInstallPath);

				return false;
			}

			// A stored port of 0 passes the registry read but is rejected; unlike the earlier
			// failures this one is also logged here and sent to Sentry, with errorContext set to
			// exit_code: -24.
			if (autoUpdatePort == 0 )
            {
				errorContext = string.Format("exit_code: -24");
				string eMessage = string.Format("Assert Launch Fault : Cannot configure the auto update server port. Stopping launch. [{0}] [{1}] [{2}]", installerConfig.userInstallPath, installerConfig.registrySyncClientApplicationKey, errorContext);
				logger.log(eMessage);

				Exception syncClientException = new Exception(eMessage);
				welderix.Util.Sentry.SendErrorToSentry(syncClientException, "launch_product", "unable to configure auto update server port");
				return false;
			}

			installerConfig.autoUpdateAppUrl = String.Format("http://127.0.0.1:{0}", autoUpdatePort);
			return true;
		}

        //
        // stop applications for program 
        // when install coordinator has been called
        //
        private static void stop_user_applications()
        {
            (App.runtime.services["logger"] as Logger).log(String.Format("Waiting for sync daemon to complete uploads and downloads .."));

            //
            // Update the access token
            //
            Dictionary<String, Object> daemonTokenParams = new Dictionary<String, Object>();
            //
            // walk up the install_root
            // construct the user install_root
            // append the token path
            //
            var daemonTokenPath = Path.Combine(moduleConfig.installerConfig.userInstallPath, "Sync Dist", "sync_daemon", "access.token");
            // Hands the daemon access token path under Sync Dist to AccessToken.update_config,
            // waits for the daemon's pending transfers, then stops the sync daemon, the sync
            // client and the shell extension in that order.
            daemonTokenParams.Add("daemon.sync.access.token.path", daemonTokenPath);
            AccessToken.update_config(daemonTokenParams);

            Boolean syncDaemonError = false;
            // num becomes 1 only when the daemon reports nothing remaining; syncDaemonError
            // becomes true on a null report or any exception. There is no time limit: while the
            // remaining count stays above zero the loop keeps polling every 250 ms.
            int num = 0;
            while (
                syncDaemonError != true
              &&
                num != 1
            )
            // Keep looping till either sync daemon doesnt have permission, or all uploads and downloads are complete.
            {
                try
                {
                    Dictionary<String, Object> syncProgressReport = SyncProgress.GetSyncProgress(moduleConfig.installerConfig.syncDaemonUrl);
                    // Convert.ToInt16 turns the remaining count into a short; a count above 32767
                    // throws OverflowException, which the general catch records as a daemon error.
                    if(syncProgressReport == null){
                        //  Error retrieving progress data.
                        syncDaemonError = true;
                    }
                    else if(Convert.ToInt16(syncProgressReport["sync.progress.remaining.count"]) > 0){
                        //  Not yet finished so wait and retry again.
                        Thread.Sleep(250);
                    }
                    else {
                        //  finished so no error.
                        num = 1;
                    }
                }   //  catch socket errors.
                catch (System.Net.Sockets.SocketException se)
                {
                    (App.runtime.services["logger"] as Logger).log(String.Format("sync daemon network error: [{0}]", se.Message));
                    syncDaemonError = true;
                }   //  catch webexceptions errors from the retrieval of sync progress.
                catch (WebException webException)
                {
                    // An HTTP error response has its status code logged, a failure with no
                    // response is logged as a network error; either way polling stops.
                    if (webException.Response != null)
                    {
                        var webExceptionStatusCode = (int)((HttpWebResponse)webException.Response).StatusCode;
                        var webExceptionMessage = webException.Message;
                        (App.runtime.services["logger"] as Logger).log(String.Format("sync daemon progress error: [{0}] [{1}]", webExceptionStatusCode, webException.Message));
                    }
                    else
                    {
                        (App.runtime.services["logger"] as Logger).log(String.Format("sync daemon network error: [{0}]", webException.Message));
                    }
                    syncDaemonError = true;
                }
                catch (Exception e)
                {
                    (App.runtime.services["logger"] as Logger).log(String.Format("sync daemon error: [{0}]", e.Message));
                    syncDaemonError = true;
                }
            }
            // Both outcomes continue to the shutdown below; a progress error only changes the log
            // message.
            if (num == 1)
            {
                (App.runtime.services["logger"] as Logger).log(String.Format("sync daemon progress for all files is completed."));
            }
            else if (syncDaemonError == true)
            {
                (App.runtime.services["logger"] as Logger).log(String.Format("sync daemon had an error checking for file progress. Continuing on to shutdown applications."));
            }
            //
            // we want the daemon to exit first because application stop request terminates
            // the python daemon via a sys.exit call - non-zero exit code gets in eventlog
            //
            Utils.stop_process(moduleConfig.installerConfig.syncDaemonName);
            (App.runtime.services["logger"] as Logger).log(String.Format("Stopped {0}", moduleConfig.installerConfig.syncDaemonName));
            //
            // clean sync client application exit
            //
            Utils.stop_process(moduleConfig.installerConfig.syncApplicationName);
            (App.runtime.services["logger"] as Logger).log(String.Format("Stopped {0}", moduleConfig.installerConfig.syncApplicationName));
            //
            // take down the welderix icon overlay shell extension
            // so we dont leave a dangling registry port reference
            //
            Utils.stop_process(moduleConfig.installerConfig.shellExtName);
            (App.runtime.services["logger"] as Logger).log(String.Format("Stopped {0}", moduleConfig.installerConfig.shellExtName));
            //
            // we leave os the valmelor cause its dependent on new binaries
            //
        }


        //
        // start applications that were stopped during upgrade
        // at this point we have our new installer configuration information
        //
        private static void launch_user_applications(Boolean restartSyncApp)
        {
            //
            // restart sync daemon
            //
            string filepath = moduleConfig.productPackage.GetComponentFilePath("Sync Dist", moduleConfig.installerConfig.syncDaemonName);
            // Relaunches components from the new build in a fixed order: sync daemon, shell
            // extension, the sync client when it was running before, then a background copy of
            // this updater, and finally requests exit. Every failure surfaces as RestartException
            // so update can handle them alike.
            try
            {
                //
                // we need to set SYNC_DIST_DATA_DIR to ensure
                // that sync deamon and sync client have same path for
                // setting.json
                //
                var syncDistDataDir = String.Format("{0}", moduleConfig.installerConfig.installSyncDaemonDataPath);
                // Set at process level before the daemon starts, so the daemon launched from here
                // inherits it along with the rest of this process's environment.
                Environment.SetEnvironmentVariable("SYNC_DIST_DATA_DIR", syncDistDataDir, EnvironmentVariableTarget.Process);
                // Read back only for the launch log line.
                var testSyncDistDataDir = Environment.GetEnvironmentVariable("SYNC_DIST_DATA_DIR");

                // The daemon is started with its own folder as working directory.
                var td = Path.GetDirectoryName(filepath);
                (App.runtime.services["logger"] as Logger).log(String.Format("Launching sync daemon [{0}] SYNC_DIST_DATA_DIR is set [{1}]", filepath, testSyncDistDataDir));
                string startOutput;
                Int32 retcode = Utils.start_process(filepath, td, null, false, false, out startOutput);
                // A nonzero code from start_process counts as a failed launch.
                if (retcode != 0)
                {
                    //
                    // if we cannot restart a running component 
                    // then the user has lost all of the data structures and thread locks
                    // for detecting daemon not running, unknown ui state
                    //
                    String restartError = String.Format("Error starting {0} exit_code: {1}", filepath, retcode);
                    (App.runtime.services["logger"] as Logger).log(restartError);
                    throw new RestartException(restartError);
                }

                // One last check to make sure everything went well, 
                //	1. sync daemon is operational
                //  2. sync daemon may exited before timeout (indicating installer failure to generate daemon setting (e.g. python not installed))
                //
                (App.runtime.services["logger"] as Logger).log(String.Format("Sync daemon started.  Waiting for operational response."));
                //
                // 120 second timeout to deal with a machine that has a python install and is 
                // running the daemon for example.
                // 
                int timeout = 120000;
                // With 120000 ms at 1000 ms per check maxChecks starts at 120; the pre-decrement
                // in the loop test allows at most 119 sleeps, about 119 seconds.
                int timesToCheck = 1000;    // milliseconds elapse in each loop
                int maxChecks = timeout / timesToCheck;
                bool exited = false;
                bool isOperational = false;

                // Each pass sleeps first, then pings syncDaemonUrl; if the ping fails and the
                // process is gone the daemon counts as exited, otherwise waiting goes on.
                while (isOperational == false && exited == false && --maxChecks > 0)
                {
                    Thread.Sleep(timesToCheck);
                    if (Utils.PingDaemon(moduleConfig.installerConfig.syncDaemonUrl))
                        isOperational = true;
                    else if (!Utils.is_running(moduleConfig.installerConfig.syncDaemonName))
                        exited = true;
                }

                if (isOperational)
                {
                    (App.runtime.services["logger"] as Logger).log(moduleConfig.installerConfig.syncDaemonName + " sync daemon process is operational.");
                }
                else
                {
                    // exited separates a daemon that quit from one still running but unresponsive
                    // at the deadline; both throw RestartException, only the message differs.
                    if (exited)
                    {
                        var exitedText = String.Format("Launch Fault : {0} is not running after restaring.", moduleConfig.installerConfig.syncDaemonName);
                        (App.runtime.services["logger"] as Logger).log(exitedText);
                        throw new RestartException(exitedText);
                    }
                    else
                    {
                        var failedText = String.Format("Launch Fault : {0} has timed-out responding after restaring.", moduleConfig.installerConfig.syncDaemonName);
                        (App.runtime.services["logger"] as Logger).log(failedText);
                        throw new RestartException(failedText);
                    }
                }
            }
            catch (RestartException)
            {
                // RestartException passes through unchanged so the general catch below does not
                // wrap it a second time.
                throw;
            }
            catch (Exception e)
            {
                (App.runtime.services["logger"] as Logger).log(string.Format("Error starting {0} exception: {1}", filepath, e.Message));
                // Any other error is logged, reported to Sentry under its own tag and converted to
                // RestartException.
                _handle_unexpected_error(e, "sync-daemon-restart-1");
                throw new RestartException(e.Message);
            }

            //
            // get the welderix icon shell extension server running again
            //
            filepath = moduleConfig.productPackage.GetComponentFilePath("Shell Extension", moduleConfig.installerConfig.shellExtName);
            try
            {
                // The shell extension is told the user install path on its command line.
                string cmdline = String.Format("--userpath \"{0}\"", moduleConfig.installerConfig.userInstallPath);

                string startOutput;
                Int32 retcode = Utils.start_process(filepath, null, cmdline, false, false, out startOutput);
                if (retcode != 0)
                {
                    //
                    // if we cannot restart a running component 
                    // then the user has lost all of the data structures and thread locks
                    // for detecting daemon not running, unknown ui state
                    //
                    String restartError = String.Format("Error starting {0} exit_code: {1}", filepath, retcode);
                    (App.runtime.services["logger"] as Logger).log(restartError);
                    throw new RestartException(restartError);
                }

                //
                // One last check to make sure everything went well, 
                //
                // 1.) shell extension
                //
                (App.runtime.services["logger"] as Logger).log(String.Format("{0} started.  Waiting for operational response.", filepath));

                //
                // 60 second timeout to determine if we have a squatter or not
                //
                int timeout = 60000;
                // 60000 ms at 250 ms per check gives maxChecks 240, so at most 239 pings, about
                // 59.75 seconds.
                int timesToCheck = 250;   // milliseconds elapse in each loop to see if the daemon is there
                int maxChecks = timeout / timesToCheck;
                bool exited = false;
                bool isOperational = false;

                while (isOperational == false && exited == false && --maxChecks > 0)
                {
                    Thread.Sleep(timesToCheck);
                    // Readiness is judged by pinging shellExtServerUrl, which getUserSessionPorts
                    // built from the registry PORT value.
                    if (Utils.PingDaemon(moduleConfig.installerConfig.shellExtServerUrl))
                        isOperational = true;
                    else if (!Utils.is_running(moduleConfig.installerConfig.shellExtName))
                        exited = true;
                }

                if (isOperational)
                {
                    (App.runtime.services["logger"] as Logger).log(String.Format("{0} process is operational.", moduleConfig.installerConfig.shellExtName));
                }
                else
                {
                    if (exited)
                    {
                        var exitedText = String.Format("Launch Fault : {0} is not running after restaring.", moduleConfig.installerConfig.shellExtName);
                        (App.runtime.services["logger"] as Logger).log(exitedText);
                        throw new RestartException(exitedText);
                    }
                    else
                    {
                        var failedText = String.Format("Launch Fault : {0} has timed-out responding after restaring.", moduleConfig.installerConfig.shellExtName);
                        (App.runtime.services["logger"] as Logger).log(failedText);
                        throw new RestartException(failedText);
                    }
                }
            }
            catch (RestartException)
            {
                throw;
            }
            catch (Exception e)
            {
                (App.runtime.services["logger"] as Logger).log(String.Format("Error starting {0} {1}", filepath, e.Message));
                _handle_unexpected_error(e, "shell-extension-restart-1");
                throw new RestartException(e.Message);
            }

            //
            // we only need to start sync application executable if it was running when we stopped all of the applications
            //
            if (restartSyncApp)
            {
                //
                // restart sync client
                //
                filepath = moduleConfig.productPackage.GetComponentFilePath(moduleConfig.installerConfig.productId, moduleConfig.installerConfig.syncApplicationName);
                // The sync client gets the startup subcommand and the user path, and unlike the
                // daemon and shell extension its start is not followed by a readiness check.
                try
                {
                    string cmdline = String.Format("startup --userpath \"{0}\"", moduleConfig.installerConfig.userInstallPath);

                    string startOutput;
                    Int32 retcode = Utils.start_process(filepath, null, cmdline, false, false, out startOutput);
                    if (retcode != 0)
                    {
                        //
                        // if we cannot restart a running component 
                        // then the user has lost all of the data structures and thread locks
                        // for detecting daemon not running, unknown ui state
                        //
                        String restartError = String.Format("Error starting {0} exit_code: {1}", filepath, retcode);
                        (App.runtime.services["logger"] as Logger).log(restartError);
                        throw new RestartException(restartError);
                    }

                    (App.runtime.services["logger"] as Logger).log(String.Format("{0} started.", filepath));
                }
                catch (RestartException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    (App.runtime.services["logger"] as Logger).log(String.Format("Error starting {0}", filepath));
                    _handle_unexpected_error(e, "sync-client-restart-1");
                    throw new RestartException(e.Message);
                }
            }
            else
            {
                (App.runtime.services["logger"] as Logger).log(String.Format("{0} was not running when update performed.  Not starting the process.", moduleConfig.installerConfig.syncApplicationName));
            }

            //
            // restart this updater
            //
            filepath = moduleConfig.productPackage.GetComponentFilePath("Installer", moduleConfig.installerConfig.autoUpgraderName);
            try
            {
                // The new updater is started with --background and, like the sync client, is not
                // checked for readiness.
                string cmdline = String.Format("--background");

                string startOutput;
                Int32 retcode = Utils.start_process(filepath, null, cmdline, false, false, out startOutput);
                if (retcode != 0)
                {
                    //
                    // if we cannot restart a running component 
                    // then the user has lost all of the data structures and thread locks
                    // for detecting daemon not running, unknown ui state
                    //
                    String restartError = String.Format("Error starting {0} exit_code: {1}", filepath, retcode);
                    (App.runtime.services["logger"] as Logger).log(restartError);
                    throw new RestartException(restartError);
                }

                (App.runtime.services["logger"] as Logger).log(String.Format("{0} started.", filepath));
            }
            catch (RestartException)
            {
                throw;
            }
            catch (Exception e)
            {
                (App.runtime.services["logger"] as Logger).log(String.Format("Error starting {0}", filepath));
                _handle_unexpected_error(e, "auto-update-restart-1");
                throw new RestartException(e.Message);
            }

            //
            // the newly started updater takes over, so this process exits
            //
            (App.runtime.services["logger"] as Logger).log(String.Format("Stopping this auto update process {0}", moduleConfig.installerConfig.autoUpgraderName));
            // Exit is requested only after every launch above has succeeded; any RestartException
            // skips it.
            quit();
        }

        //
        // start_launcher
        //      Starts the launcher of the installed major build.
        //
        public static bool start_launcher()
        {
            // Builds its own InstallerConfig and starts Installer\launch.exe under
            // installedMajorBuildPath, returning true only when start_process reports 0; it does
            // not depend on get_status having run.
            InstallerConfig installerConfig = new InstallerConfig(Product.Package.BuildConfig.programfiles_install_folder);

            string launch_path = System.IO.Path.Combine(
                installerConfig.installedMajorBuildPath, "Installer", "launch.exe");

            string cmdline = null;

            string startOutput;
            Int32 retcode = Utils.start_process(launch_path, null, cmdline, false, false, out startOutput);
            if (retcode != 0)
            {
                return false;
            }

            return true;
        }

        //
        // exit with code
        //
        public static void quit()
        {
            // Exit goes through the lifecycle singleton rather than ending the process directly.
            lifecycle.Instance.request_exit();
        }

        //
        // ---
        //

        private static void _handle_unexpected_error(Exception e, string error_code)
        {
            (App.runtime.services["logger"] as Logger).log(String.Format("Unexpected Error dradevex::handler [{0}] [{1}]", e.Message, error_code));
            (App.runtime.services["logger"] as Logger).log("Stack Trace : " + e.StackTrace);
            // Logs the message, tag and stack trace, then reports the exception to Sentry with the
            // same text; callers pass a short tag such as sync-daemon-restart-1 to tell the
            // failure sites apart.
            Sentry.SendErrorToSentry(e, String.Format("Unexpected Error dradevex::handler [{0}] [{1}]", e.Message, error_code));
        }

        /// <summary>
        /// Starts a hidden process without a shell and returns at once; disposing the Process
        /// object releases only its handle and does not stop the child.
        /// </summary>
        private static void start_process(string process_path, string args)
        {
            Process initializing = new Process();
            initializing.StartInfo.FileName = process_path;
            initializing.StartInfo.Arguments = args;

            // dont show
            //
            initializing.StartInfo.UseShellExecute = false;
            initializing.StartInfo.CreateNoWindow = true;
            initializing.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

            initializing.Start();
            initializing.Dispose();
        }

        //
        // standard hook for log, crash and sentry configuration
        //
        public static void update_config(Dictionary<string, object> config)
        {
        }
    }
}

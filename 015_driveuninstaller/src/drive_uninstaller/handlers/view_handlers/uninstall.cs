/*
 * Runs the product uninstall end to end from a view name handed to dispatch. uninstall_product
 * shows a progress dialog, then in a fixed order stops running components, deletes shortcuts,
 * clears shell-extension, cloud-provider and gateway registrations, runs the installed unregister
 * tools, deletes registry keys and finally removes files, queuing anything it cannot delete for
 * removal on reboot. Most stages catch and log their own failures so later stages still run. The
 * logger service from App.runtime is used throughout and is stopped before the closing dialog.
 */
using drive_uninstaller.controllers;
using InstallerCommon;
using drive_uninstaller.services;
using drive_uninstaller.ui;
using drive_uninstaller.ui.confirm_window;
using Microsoft.Win32;
using Product.Package;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.UI;
using System.Windows;
using System.Windows.Controls;

namespace drive_uninstaller.handlers.view_handlers
{
    /// <summary>
    /// Static handler with no state of its own; every value it needs comes from a fresh
    /// InstallerConfig and ProductPackage built inside uninstall_product.
    /// </summary>
    class uninstall
    {
        /// <summary>
        /// Routes a view name to its action; parameters is not read by either case. "uninstall"
        /// runs the whole removal on the calling thread, and "reboot" asks Windows to restart and
        /// then requests the app to exit.
        /// </summary>
        public static void dispatch(string view_name, Dictionary<string, object> parameters)
        {
            switch (view_name)
            {
                case "uninstall":
                    uninstall_product();
                    break;
                case "reboot":
                    // ShutDown /r requests a restart; Process.Start returns without waiting, so
                    // request_exit runs right away while the restart proceeds.
                    Process.Start("ShutDown", "/r");
                    lifecycle.Instance.request_exit();
                    break;
                default:
                    // Debug.Assert only fires in Debug builds; in a Release build an unknown view
                    // name does nothing.
                    Debug.Assert(false);
                    break;
            }
        }

        /// <summary>
        /// Performs the removal steps in sequence and ends by showing the done dialog. Processes
        /// are stopped before their shortcuts, registrations and files are touched, and the
        /// unregister tools are run before remove_product_files deletes the package folders, so
        /// reordering these steps changes what can still be found and removed.
        /// </summary>
        private static void uninstall_product()
        {
            // Configuration is read relative to the Program Files install folder set at build
            // time; most names, paths and registry keys used below come from it.
            InstallerConfig config = new InstallerConfig(Product.Package.BuildConfig.programfiles_install_folder);

            ProductPackage pi;
            pi = new Product.Package.ProductPackage(
                      config.productId
                    , config.installFolderNameGalmeTix
                    , 0
                    , 0
                    , 0
                    , ""
                    , config.systemPathProgram
                    , config.systemPathUserLocalAppdata
                    , false
                );

            pi.SetDistFileNames
                (
                      config.syncApplicationName
                    , config.galmeTixServceName
                    , config.syncDaemonName
                    , config.syncShellName
                    , config.gatewayShellName
                    , config.shellExtName
                    , config.syncmfInfFileName
                    , config.syncmfCatFileName
                    , config.syncmfSysFileName
                    , config.autoUpgraderName
                    , config.supportDiagnosticName
                );

            // Both calls run before pi's installed builds, programPackagePath and packageId are
            // read further down.
            pi.UninstallStatus();
            pi.ConfigurePackage();

            // Shown first as an in-window progress notice; the /RunBold and /RunNormal tokens are
            // the same markup the done dialog uses for its bold line.
            window.show_confirm_dialog_with_cancel("Uninstall",
                String.Format("/RunBoldRemoving {0} ..../RunNormal", config.productName), "", true, inner_window: true);

            ((Logger)App.runtime.services["logger"]).log("Uninstall " + config.productName + " beginning");
            ((Logger)App.runtime.services["logger"]).log("Current Version Installed : " + pi.installedPackageBuild);
            ((Logger)App.runtime.services["logger"]).log("Current GalmeTix Version Installed : " + pi.installedGalmeTixBuild);

            // One try covers all nine calls, so an exception escaping any of them skips the ones
            // after it; stop_process swallows errors from Kill and WaitForExit itself, so what
            // reaches this catch comes from its name check or process enumeration.
            try
            {
                stop_process(config.syncApplicationName);
                stop_process(config.syncDaemonName);
                stop_process(config.syncShellName);
                stop_process(config.gatewayShellName);
                stop_process(config.shellExtName);
                stop_process(config.autoUpgraderName);
                // These are matched as exact process names, so only processes whose name is
                // exactly install, repair or upgrade are stopped.
                stop_process("install");
                stop_process("repair");
                stop_process("upgrade");

                ((Logger)App.runtime.services["logger"]).log("Applications stopped.");
            }
            catch (Exception e)
            {
                ((Logger)App.runtime.services["logger"]).log("Unable to close the welderix applications.");
                ((Logger)App.runtime.services["logger"]).log(e.ToString());
            }

            // 
            //  remove shortcut
            //
            try
            {
                // Each shortcut is the configured name plus .lnk, looked for on the desktop, in
                // the Start menu and in the startup folder; missing files are skipped by the
                // File.Exists checks. An exception is logged and the uninstall carries on, but the
                // deletions after the failing one in this block are skipped.
                string urlShortcut = config.productName + ".lnk";
                string syncToolShortcut = config.syncDaemonShortcutName + ".lnk";
                string extensionShortcut = config.shellExtShortcutName + ".lnk";
                string desktopEntry = System.IO.Path.Combine(config.systemPathDesktop, urlShortcut);
                string startmenuEntry = System.IO.Path.Combine(config.systemPathStartmenu, urlShortcut);
                string startupEntry = System.IO.Path.Combine(config.systemPathStartup, urlShortcut);
                string startupSyncDaemonEntry = System.IO.Path.Combine(config.systemPathStartup, syncToolShortcut);
                string startupShellExtEntry = System.IO.Path.Combine(config.systemPathStartup, extensionShortcut);

                if (File.Exists(desktopEntry))
                    File.Delete(desktopEntry);

                if (File.Exists(startmenuEntry))
                    File.Delete(startmenuEntry);

                if (File.Exists(startupEntry))
                    File.Delete(startupEntry);

                if (File.Exists(startupSyncDaemonEntry))
                    File.Delete(startupSyncDaemonEntry);

                if (File.Exists(startupShellExtEntry))
                    File.Delete(startupShellExtEntry);

                ((Logger)App.runtime.services["logger"]).log("Shortcuts deleted.");
            }
            catch (Exception e)
            {
                ((Logger)App.runtime.services["logger"]).log("Unable to delete shortcuts in registry, exiting the uninstallation" + e.Message);
            }
            ////
            ////  sync mount
            ////
            shell_extension_server.remove_sync_mount(RegistryHive.CurrentUser, config.registryAppKey, config.registrySyncFolderKey, config.shellExtPort);
            ////
            ////  clfsfilter unregister
            ////
            ////  File explorer
            ////     Drive Cloud State Icon
            ////     Drive Shortcut
            ////
            windows_support.remove_cloud_storage_provider(
                config.cloudStorageProvider_StorageProviderId,
                config.cloudStorageProvider_AccountId,
                config.cloudStorageProvider_CLSID);

            ////
            ////  remove_gateway_protocol
            ////
            windows_support.update_registry.windows_registry_remove(RegistryHive.CurrentUser, config.registryAppGuidKey, config.productGatewayGuid);

            ((Logger)App.runtime.services["logger"]).log(string.Format("Beginning UnregisterInfinity"));

            // A null path is treated as the executable not being found. start_process waits for
            // the exit code and returns 1 if the launch itself throws, so a failed launch is
            // logged as exit code 1.
            string unregister_local_path = pi.GetInstalledComponentFilePath("GalmeTix", "UnregisterInfinity.exe");
            if (unregister_local_path != null)
            {
                int exit_code = start_process(unregister_local_path, true);

                if (exit_code != 0)
                    ((Logger)App.runtime.services["logger"]).log(String.Format("UnregisterInfinity did not succeed [exit_code:{0}] [{1}]", exit_code.ToString(), unregister_local_path));
                else
                    ((Logger)App.runtime.services["logger"]).log(String.Format("UnregisterInfinity completed [{0}]", unregister_local_path));
            }
            else
            {
                ((Logger)App.runtime.services["logger"]).log("UnregisterInfinity failed. The UnregisterInfinity.exe is not found.");
            }

            ////
            /// sycmf_unregister
            ////
            ///
            ((Logger)App.runtime.services["logger"]).log("Beggining filter driver syncmf_unregister");

            string syncmf_unregister_local_path = pi.GetInstalledComponentFilePath("GalmeTix", "syncmf_unregister.exe");
            if (syncmf_unregister_local_path != null)
            {
                ((Logger)App.runtime.services["logger"]).log(String.Format("Starting syncmf_unregister script [{0}]",  syncmf_unregister_local_path));
                // Unlike the other tools, this one is launched inline; HasExited is polled every
                // 500 ms with no timeout, so the uninstall blocks for as long as the tool runs.
                using (Process process = new Process())
                {
                    try
                    {
                        process.StartInfo.Verb = "runas";
                        process.StartInfo.UseShellExecute = false;
                        process.StartInfo.CreateNoWindow = true;
                        process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

                        // These later assignments are the ones in effect, so this tool gets a
                        // normal, visible window while tools started through start_process stay
                        // hidden.
                        process.StartInfo.CreateNoWindow = false;
                        process.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                        process.StartInfo.FileName = syncmf_unregister_local_path;
                        process.Start();
                        ((Logger)App.runtime.services["logger"]).log("Waiting for syncmf_unregister script to complete");
                        while (!process.HasExited)
                        {
                            Thread.Sleep(500);
                        }
                        // ExitCode is read only after HasExited is true; a nonzero code is logged
                        // and the uninstall continues.
                        if (process.ExitCode != 0)
                        {
                            ((Logger)App.runtime.services["logger"]).log(String.Format("error running syncmf_unregister.exe [exitcode:{0}]", process.ExitCode.ToString()));
                        }
                        else 
                        { 
                            ((Logger)App.runtime.services["logger"]).log(String.Format("syncmf_unregister completed [exitcode:{0}]", process.ExitCode.ToString()));
                        }
                    }
                    catch (Exception e)
                    {
                        ((Logger)App.runtime.services["logger"]).log("start syncmf_unregister Unexpected Exception : " + e.Message);
                    }
                }
            }

            ////
            /// syncshell_unregister
            ////
            ///
            ((Logger)App.runtime.services["logger"]).log(String.Format("Beginning syncshell_unregister"));
            // Unlike the two tools above, this path is also checked with File.Exists; if it is
            // null or the file is missing, nothing is run and nothing is logged.
            string syncshell_unregister_local_path = pi.GetInstalledComponentFilePath("Shell Extension", "syncshell_unregister.exe");
            if (syncshell_unregister_local_path != null)
            {
                if (File.Exists(syncshell_unregister_local_path))
                {
                    int exit_code = start_process(syncshell_unregister_local_path, true);
                    if (exit_code != 0)
                        ((Logger)App.runtime.services["logger"]).log("syncshell_unregister [" + syncshell_unregister_local_path + "] did not succeed : exit_code: " + exit_code.ToString());
                    else
                        ((Logger)App.runtime.services["logger"]).log("syncshell_unregister [" + syncshell_unregister_local_path + "] successfully executed.");
                }
            }

            // The Add/Remove Programs entry named after the product is removed first, then the
            // app, provider and CLSID keys.
            remove_uninstaller_keys(config);

            remove_registrykeys(config);

            ////
            ////  product files
            ////
            string syncRoot = System.IO.Path.Combine(config.systemPathUserProfile, config.pathSyncMountLocalFolder);
            // A .canopy file in the user profile can override the sync root: its whole text is
            // taken as a path and used only if a directory by that exact name exists. For example,
            // a file containing D:\Sync with that folder present makes syncRoot D:\Sync; otherwise
            // it stays the profile folder plus pathSyncMountLocalFolder.
            string pathCanopy = System.IO.Path.Combine(config.systemPathUserProfile, ".canopy");
            if (System.IO.File.Exists(pathCanopy))
            {
                string sData = null;
                using (var fStream = new System.IO.FileStream(pathCanopy, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                {
                    using (System.IO.StreamReader sr = new System.IO.StreamReader(fStream, System.Text.Encoding.UTF8))
                    {
                        sData = sr.ReadToEnd();
                    }
                }

                if (sData != null)
                {
                    if (System.IO.Directory.Exists(sData))
                    {
                        syncRoot = sData;
                    }
                }
            }


            // Four roots are removed: the program package folder, the package folder under the
            // user's local AppData, the package folder under the system path, and the sync root
            // chosen above.
            List<string> lInstallationPaths = new List<string>();
            lInstallationPaths.Add(pi.programPackagePath);
            lInstallationPaths.Add(System.IO.Path.Combine(config.systemPathUserLocalAppdata, pi.packageId));
            lInstallationPaths.Add(System.IO.Path.Combine(config.systemPathSystem, pi.packageId));
            lInstallationPaths.Add(syncRoot);


            bool bSuccess = remove_product_files(lInstallationPaths);

            ((Logger)App.runtime.services["logger"]).log("Installation files and user local data files removed.");

            ((Logger)App.runtime.services["logger"]).stop_logging();

            //
            // Done Dialog
            //

            Dictionary<string, object> continue_parameters = new Dictionary<string, object>();
            // The continue and cancel parameters tell the done dialog where each button leads:
            // Restart goes to view reboot in uninstall_window, matching the reboot case of
            // dispatch, and Close goes to the window named exit with no view.
            Dictionary<string, object> cancel_parameters = new Dictionary<string, object>();
            Dictionary<string, Object> parameters = new Dictionary<string, Object>();

            continue_parameters.Add("continueWindow", "uninstall_window");
            continue_parameters.Add("continueView", "reboot");
            continue_parameters.Add("continueParameters", parameters);

            cancel_parameters.Add("cancelWindow", "exit");
            cancel_parameters.Add("cancelView", "");
            cancel_parameters.Add("cancelParameters", new Dictionary<string, object>());

            string bodyMain = "/RunBold" + config.productName + " has been removed/RunNormal";
            string bodySub = "You will need to restart this computer to complete the uninstall.";


            // Logging was stopped just above, so the button the user chooses here is not recorded
            // in the log file.
            window.show_confirm_dialog(
                "Uninstall",
                bodyMain,
                bodySub,
                button1content: "Restart",
                button2content: "Close",
                inner_window: true,
                hide_button2: false,
                continueParameters: continue_parameters,

                cancelParameters: cancel_parameters,
                title_imagepath: null,
                cancel: true
                );
        }//uninstall

        /// <summary>
        /// Deletes the app's key tree under SOFTWARE in both HKLM and HKCU, then, in HKCU, the
        /// cloud provider's Uninstall entry and its CLSID under Classes, under the Desktop
        /// namespace and under HideDesktopIcons\NewStartPanel. The whole sequence runs once for the
        /// 64-bit and once for the 32-bit registry view. Exceptions are logged and never rethrown.
        /// </summary>
        private static void remove_registrykeys(InstallerConfig installerConfig)
        {
            var sid = WindowsIdentity.GetCurrent().User;
            string accountId = installerConfig.cloudStorageProvider_AccountId;
            string storageProviderId = installerConfig.cloudStorageProvider_StorageProviderId + "!" + sid + "!" + accountId;

            RegistryKey openedKey = null;
            RegistryKey hklm = null;
            try
            {
                // On a 32-bit system the Registry64 view falls back to the 32-bit view, so both
                // passes then reach the same keys and the second pass finds them already gone.
                List<RegistryView> registryViews = new List<RegistryView>()
                {
                    RegistryView.Registry64 ,
                    RegistryView.Registry32 ,
                };

                foreach (RegistryView regView in registryViews)
                {
                    // DeleteSubKeyTree throws when the subkey is missing, and opening
                    // HKLM\SOFTWARE for writing needs elevation; either failure lands in this
                    // catch, and a failure on the HKLM delete skips the HKCU delete in the same
                    // pass.
                    try
                    {
                        RegistryKey localMachine32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, regView);

                        openedKey = localMachine32.OpenSubKey("SOFTWARE", true);
                        openedKey.DeleteSubKeyTree(installerConfig.registryAppGuidSubKey);

                        RegistryKey currentUser32 = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, regView);
                        openedKey = currentUser32.OpenSubKey("SOFTWARE", true);
                        openedKey.DeleteSubKeyTree(installerConfig.registryAppGuidSubKey);

                    }
                    catch (Exception e)
                    {
                        ((Logger)App.runtime.services["logger"]).log("remove_registrykeys Unexpected exception : " + e.Message);
                    }

                    RegistryKey CurrentUser = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, regView);
                    //
                    // Add/Remove Programs
                    //
                    {
                        openedKey = CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\", true);
                        if (openedKey != null)
                        {
                            // Each HKCU deletion first opens the subkey to confirm it exists,
                            // because DeleteSubKeyTree would throw on a missing key and end both
                            // passes in the outer catch.
                            if (openedKey.OpenSubKey(installerConfig.cloudStorageProvider_StorageProviderId, true) != null)
                                openedKey.DeleteSubKeyTree(installerConfig.cloudStorageProvider_StorageProviderId);
                        }
                    }

                    {
                        //
                        // Generated CLSID
                        //

                        openedKey = CurrentUser.OpenSubKey("SOFTWARE\\Classes\\CLSID\\", true);
                        if (openedKey != null)
                        {
                            if (openedKey.OpenSubKey(installerConfig.cloudStorageProvider_CLSID, true) != null)
                            {
                                openedKey.DeleteSubKeyTree(installerConfig.cloudStorageProvider_CLSID);
                            }
                        }
                    }

                    {
                        //
                        // Remove from File Explorer in Namespace
                        //
                        openedKey = CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Desktop\\NameSpace\\", true);
                        if (openedKey != null)
                        {
                            if (openedKey.OpenSubKey(installerConfig.cloudStorageProvider_CLSID, true) != null)
                            {
                                openedKey.DeleteSubKeyTree(installerConfig.cloudStorageProvider_CLSID);
                            }
                        }
                    }

                    {
                        //
                        // clsfilter HideDesktopIcons - NewStartPanel
                        //
                        openedKey = CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\NewStartPanel", true);
                        if (openedKey != null)
                        {
                            if (openedKey.OpenSubKey(installerConfig.cloudStorageProvider_CLSID, true) != null)
                            {
                                openedKey.DeleteSubKeyTree(installerConfig.cloudStorageProvider_CLSID);
                            }
                        }
                    }

                }//foreach

            }
            catch (Exception e)
            {
                ((Logger)App.runtime.services["logger"]).log("remove_registrykeys Unexpected exception : " + e.Message);
            }
            finally
            {
                if (hklm != null)
                    hklm.Dispose();

                if (openedKey != null)
                    openedKey.Dispose();
            }
        }//remove_registrykeys
        /// <summary>
        /// Removes the Add/Remove Programs entry named after the product under HKCU, checking both
        /// registry views; the existence check keeps a missing entry from throwing. Any exception
        /// ends the loop and is logged.
        /// </summary>
        private static void remove_uninstaller_keys(InstallerConfig installerConfig)
        {
            RegistryKey openedKey = null;
            try
            {

                List<RegistryView> registryViews  = new List<RegistryView>(){
                                        RegistryView.Registry64 ,
                                        RegistryView.Registry32 ,
                                    };

                foreach(RegistryView regView in registryViews)
                {
                    RegistryKey CurrentUser = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, regView);
                    //
                    // Add/Remove Programs
                    //
                    openedKey = CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\", true);
                    if (openedKey != null)
                    {
                        if (openedKey.OpenSubKey(installerConfig.productName, true) != null)
                        {
                            openedKey.DeleteSubKeyTree(installerConfig.productName);
                        }
                    }
                }//foreach
            }
            catch (Exception e)
            {
                ((Logger)App.runtime.services["logger"]).log("remove_registrykeys Unexpected exception : " + e.Message);
            }
            finally
            {
                if (openedKey != null)
                    openedKey.Dispose();
            }
        }//remove_uninstaller_keys
       

        /// <summary>
        /// Kills every running process whose name matches and returns how many exited within the
        /// timeout; process_name must not be null. A trailing .exe is dropped first because
        /// Process.ProcessName carries no extension, so sync.exe and sync match the same processes.
        /// </summary>
        public static int stop_process(string process_name)
        {
            int number_killed = 0;
            if (process_name.EndsWith(".exe"))
                process_name = Path.GetFileNameWithoutExtension(process_name);
            // Seconds to wait per process; 15 becomes 15000 ms for WaitForExit, so three matching
            // processes can take up to 45 seconds.
            int timeout = 15;
            List<Process> processes = new List<Process>();
            Process[] processlist = Process.GetProcesses();
            foreach (Process process in processlist)
            {
                // Plain == is case-sensitive, so a name that differs only in letter case is not
                // matched.
                if (process.ProcessName == process_name)
                {
                    processes.Add(process);
                }
            }
            if (processes.Count > 0)
            {
                foreach (Process process in processes)
                {
                    try
                    {
                        // Failures from Kill or WaitForExit, such as access denied or the process
                        // having already exited, are swallowed, and that process is simply not
                        // counted.
                        process.Kill();
                        bool result = process.WaitForExit(timeout * 1000);
                        if (result)
                            number_killed++;
                    }
                    catch { }
                }
            }

            return number_killed;
        }
        /// <summary>
        /// Launches an executable hidden, optionally waits for it, and returns its exit code.
        /// Without waiting it returns 0 at once, so 0 then only means the start succeeded. Any
        /// exception, such as a missing file, is logged and returned as 1, which a caller cannot
        /// tell apart from a tool that itself exited with 1.
        /// </summary>
        static int start_process(string process_path, bool wait_for_completion)
        {
            try
            {
                Process process = new Process();

                process.StartInfo.Verb = "runas";
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

                process.StartInfo.FileName = process_path;
                process.Start();
                if (wait_for_completion)
                {
                    process.WaitForExit();
                    var exitCode = process.ExitCode;
                    process.Dispose();
                    return exitCode;
                }
                return 0;
            }
            catch (Exception e)
            {
                ((Logger)App.runtime.services["logger"]).log("start_process Unexpected Exception (a) : " + e.Message);
                return 1;
            }
        }


        /// <summary>
        /// Removes each root in rounds: direct deletion of files and subfolders, then renaming
        /// whatever is left and queuing it for deletion on reboot, then deleting or queuing the
        /// root itself. Every error is caught, so one locked file does not stop the rest. Returns
        /// true only if none of the roots exists when it finishes; a root that is only queued for
        /// reboot deletion still counts as present.
        /// </summary>
        public static bool remove_product_files(List<string> installation_paths)
        {
            foreach (string installation_path in installation_paths)
            {
                // get_children fills folderFiles, mapping each folder it lists to that folder's
                // files.
                Dictionary<string, List<FolderProcessing.ChildFile>> folderFiles = new Dictionary<string, List<FolderProcessing.ChildFile>>();
                FolderProcessing folder = new FolderProcessing(installation_path);
                folder.get_children(true, folderFiles);
                foreach (string folderName in folderFiles.Keys)
                {

                    List<FolderProcessing.ChildFile> files = (List<FolderProcessing.ChildFile>)folderFiles[folderName];
                    foreach (FolderProcessing.ChildFile childFile in files)
                    {
                        try
                        {
                            // Files that are locked or protected stay in place and are handled by
                            // the reboot round below.
                            File.Delete(childFile.file_path);
                        }
                        catch
                        {
                        }
                    }
                }

                List<string> folders = new List<string>();

                foreach (string folderName in folderFiles.Keys)
                    folders.Add(folderName);

                // Folders are deleted from the last listed to the first, and the loop stops before
                // index 0, so the first listed folder is left to the later rounds.
                for (int i = folders.Count - 1; i > 0; i--)
                {
                    try
                    {
                        Directory.Delete(folders[i], true);
                    }
                    catch
                    {
                    }
                }

                //
                // MarkFileDelete
                //
                folderFiles = new Dictionary<string, List<FolderProcessing.ChildFile>>();
                // The tree is listed again so that only what survived the direct deletion is
                // renamed and queued.
                folder = new FolderProcessing(installation_path);
                folder.get_children(true, folderFiles);
                foreach (string folderName in folderFiles.Keys)
                {
                    List<FolderProcessing.ChildFile> files = (List<FolderProcessing.ChildFile>)folderFiles[folderName];
                    foreach (FolderProcessing.ChildFile childFile in files)
                    {
                        // Each leftover file is renamed with the to_epoch value of the current
                        // time as a suffix, e.g. app.dll becomes app.dll.<epoch>, which frees the
                        // original name; the renamed path is then queued for deletion at reboot.
                        string epoch = windows_support.to_epoch(DateTime.Now).ToString();
                        string efile = childFile.file_path;
                        string efilerenamed = childFile.file_path + "." + epoch;

                        try
                        {
                            File.Move(efile, efilerenamed);
                        }
                        catch (Exception e)
                        {
                            ((Logger)App.runtime.services["logger"]).log("Rename exception : " + e.Message);
                        }
                        try
                        {
                            // Both Win32Exception and any other error are logged, and the loop
                            // moves on to the next file.
                            FileUtil.DeleteFileOnReboot(efilerenamed);
                        }
                        catch (System.ComponentModel.Win32Exception e)
                        {
                            ((Logger)App.runtime.services["logger"]).log("DeleteFileOnReboot Win32Exception exception : " + e.Message);
                        }
                        catch (Exception e)
                        {
                            ((Logger)App.runtime.services["logger"]).log("DeleteFileOnReboot exception : " + e.Message);
                        }
                    }
                }

                folders = new List<string>();
                foreach (string folderName in folderFiles.Keys)
                    folders.Add(folderName);

                // Remaining folders are queued for reboot deletion in the same last-to-first
                // order, again stopping before index 0.
                for (int i = folders.Count - 1; i > 0; i--)
                {
                    try
                    {
                        FileUtil.DeleteFileOnReboot(folders[i]);
                    }
                    catch (System.ComponentModel.Win32Exception e)
                    {
                        ((Logger)App.runtime.services["logger"]).log("DeleteFileOnReboot Win32Exception exception : " + e.Message);
                    }
                    catch (Exception e)
                    {
                        ((Logger)App.runtime.services["logger"]).log("DeleteFileOnReboot exception : " + e.Message);
                    }
                }

                // If the recursive delete succeeds, the root is still queued for reboot deletion;
                // if it throws, only the queuing is attempted, with its errors logged.
                try
                {
                    Directory.Delete(installation_path, true);
                    FileUtil.DeleteFileOnReboot(installation_path);
                }
                catch
                {
                    try
                    {
                        FileUtil.DeleteFileOnReboot(installation_path);
                    }
                    catch (System.ComponentModel.Win32Exception e)
                    {
                        ((Logger)App.runtime.services["logger"]).log("DeleteFileOnReboot Win32Exception exception : " + e.Message);
                    }
                    catch (Exception e)
                    {
                        ((Logger)App.runtime.services["logger"]).log("DeleteFileOnReboot exception : " + e.Message);
                    }
                }

            }//each

            // Any root directory still present makes the result false.
            foreach (string installation_path in installation_paths)
            {
                if (Directory.Exists(installation_path))
                    return false;
            }

            return true;

        }//remove_product_files

        public static void get_blocking_apps()
        {


        }//get_blocking_apps

    }//class
}

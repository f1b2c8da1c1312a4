/*
 * Runs the sign-in, reauthorization and sign-out flows for one storage provider of a sync app,
 * turning dialog button events into calls on a local sync daemon. dispatch is the entry point:
 * every prompt it builds names an event matching one of its case labels, so each click re-enters
 * dispatch and advances one step. Sign-in runs canopyOauthStart, then registerStorage or
 * reauthorizeStorage, ending in setupSyncFolder; sign-out runs verify_deauthorize, then
 * deauthorize_mount, falling back to remove_sync_mount. All methods share the static moduleConfig,
 * so module_static_config and module_provider_config must run before any flow.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using InstallerCommon;
using Microsoft.Win32;
using velravio.util;
using welderix.Util;
using Lanvanix.Util;
using teams.controllers;
using confirm_window = teams.ui.confirm_window;
using teams.services;
using teams.ui;
using teams.workers;
using velravio;

namespace teams.handlers.view_handlers
{
    /// <summary>
    /// Holds no instance state. Every method reads the one static moduleConfig, so the most recent
    /// module_provider_config call decides which gateway URL and retry event all later steps in a
    /// flow use.
    /// </summary>
    class canopyMount
    {
        /// <summary>
        /// Created when the type initializes. Every string stays null, and the stop flag stays
        /// false, until the config methods and prompt builders fill them in.
        /// </summary>
        public static ModuleConfig moduleConfig = new ModuleConfig();

        /// <summary>
        /// Mutable settings shared by all flows. The static* fields come from module_static_config,
        /// the provider* fields from module_provider_config and the ui* fields from the two open
        /// prompts. The remaining fields are set during one step and read by a later one.
        /// </summary>
        public class ModuleConfig
        {
            public string staticProductName;
            public string staticProductId;            
            /// <summary>
            /// Base URL passed to every SyncFolder, SyncGateway, SyncPending and SyncExclusion
            /// call, so the daemon address is fixed for all flows once module_static_config has
            /// run.
            /// </summary>
            public string staticSyncDaemonUrl;
            /// <summary>
            /// Always "/" after module_static_config. It is sent as the remote path whenever a
            /// gateway is registered or reauthorized, and it appears in the success log lines.
            /// </summary>
            public string staticGatewayRemotePath;
            /// <summary>
            /// Remote base path passed to CreateSyncFolder when setupSyncFolder registers the local
            /// folder with the daemon.
            /// </summary>
            public string staticSyncFolderRemoteBase;
            /// <summary>
            /// The provider id, clsid, account and icon pass through to
            /// register_cloud_storage_provider during setup. The account and clsid are also used to
            /// remove the provider on sign-out.
            /// </summary>
            public string staticCloudStorageProviderId;
            public string staticCloudStorageProviderClsid;
            public string staticCloudStorageProviderAccount;
            public string staticCloudStorageProviderIcon;
            public string staticProductGuid;
            public string staticGatewayGuid;
            public string staticWindowsRegistryAppKey;
            /// <summary>
            /// Built as the app key followed by the product GUID. On sign-out, deauthorize_mount
            /// removes the gateway GUID value under this root from the current-user hive.
            /// </summary>
            public string staticWindowsGatewayRegistryKeyRoot;
            public string staticWindowsGatewayRegistryKey;
            /// <summary>
            /// Copied into providerGatewayUrl by both open prompts. If it is still null at that
            /// point, the StartsWith check in module_provider_config throws.
            /// </summary>
            public string staticCanopyGatewayUrl;
            /// <summary>
            /// Gateway address that canopyOauthStart queries for the auth method, and that every
            /// register and reauthorize call sends to the daemon.
            /// </summary>
            public string providerGatewayUrl;
            /// <summary>
            /// Passed to remove_cloud_storage_provider on sign-out. Both open prompts set it to the
            /// same lowercase name.
            /// </summary>
            public string providerBaseFolderName;
            public string providerStorageFolderName;
            /// <summary>
            /// Event fired by every Retry button in registerStorage and reauthorizeStorage. A retry
            /// therefore reopens whichever prompt, sign-in or reauthorize, started the current
            /// flow.
            /// </summary>
            public string providerRetryEvent;
            public string providerAuthType;
            /// <summary>
            /// OAuth state value returned by the gateway auth call. canopyOauthStart copies it into
            /// the credentials sent with the register or reauthorize request.
            /// </summary>
            public string dynamicAuthorizationStateCode;
            /// <summary>
            /// Set by deauthorize_mount to the folder it could not remove. The delete_sync_folder
            /// event reads it when the user presses Try Again.
            /// </summary>
            public string syncFolderToDelete;
            /// <summary>
            /// The title, proper name and icon are set by openCanopySignin or
            /// openCanopyReauthorize. Every prompt and confirm window in the later steps reads
            /// them.
            /// </summary>
            public string uiTitle;
            public string uiProviderProperName;
            public string uiIcon;
            /// <summary>
            /// Volatile because RegisterGateway and ReauthorizeGateway read it in their loop on a
            /// worker thread. Both reset it to false on entry, so a true value set before a call
            /// has no effect on that call.
            /// </summary>
            public volatile bool registerGatewayStopRequest;

        }

        /// <summary>
        /// Maps one event name to one flow step and returns once that step has updated, closed or
        /// opened a dialog. An unknown name trips Debug.Assert, which acts only in debug builds; in
        /// release builds it falls through and nothing happens.
        /// </summary>
        public static void dispatch(string view_name, Dictionary<string, object> parameters)
        {
           switch (view_name)
            {

                // First step of sign-out. It opens a confirmation dialog whose Deauthorize button
                // sends remove_storage back through the storage_mount handler, and whose Cancel
                // button only dismisses the dialog.
                case "confirm_remove_storage":
                {
                    // We haven't started yet. Re-use the authorize window since it is a good fit.
                    ArrayList selectedItems = new ArrayList();
                    Dictionary<string, object> prompt = new Dictionary<string, object>();
                    string subject = $"Deauthorize Your Account";              
                    string body = $"Signing out removes your Canopy account from this sync app. Sync will stop working, and the local copy of all of your Canopy files will be deleted. Make sure any local changes have finished uploading to Canopy before proceeding. You should only deauthorize if you no longer wish to work with your Canopy files on this device.";

                    prompt.Add("view", "deauthorize");
                    prompt.Add("title", $"{moduleConfig.staticProductName} - Deauthorize Storage");

                    prompt.Add("subject", subject);
                    prompt.Add("body", body);

                    prompt.Add("buttonOneText", "Deauthorize");
                    prompt.Add("buttonOneHandler", "storage_mount");
                    // remove_storage is a case label of this same method, so pressing Deauthorize
                    // continues the flow below.
                    prompt.Add("buttonOneEvent", "remove_storage");
                    prompt.Add("buttonTwoText", "Cancel");
                    prompt.Add("buttonTwoHandler", "");
                    prompt.Add("buttonTwoEvent", "cancel_dialog");

                    prompt.Add("selectedItems", selectedItems);

                    // Opens a new link_storage window rather than updating one. Later steps find
                    // it again with get_dialog_id("link_storage", "deauthorize").
                    loader.Instance.open("link_storage", prompt);
                    break;
                }

                // Reached from the Try Again button shown after deauthorize_mount reports failure
                // reason 1. It works on moduleConfig.syncFolderToDelete, which that method set to
                // the folder it could not remove; before any such failure the field is null.
                case "delete_sync_folder":
                {
                    int dialog_id;
                    // Finds the deauthorize window where the failure prompt is showing; all
                    // updates below go to that id.
                    loader.Instance.get_dialog_id("link_storage", "deauthorize", out dialog_id);
                
                    Dictionary<string, object> prompt_1 = new Dictionary<string, object>();

                    // We haven't started yet. Re-use the authorize window since it is a good fit.
                    prompt_1.Add("view", "deauthorize");
                    // Sets busy and clears errorMessage together, so a message left from the
                    // previous attempt disappears during the retry.
                    prompt_1.Add("busy", true);
                    prompt_1.Add("errorMessage", "");

                    loader.Instance.update(dialog_id, prompt_1);
                    // Waits 250 ms after the busy update before the blocking removal, which runs
                    // on this same thread.
                    Thread.Sleep(250);

                    // remove_sync_mount returns true only when the folder no longer exists. Files
                    // it could not delete are renamed and scheduled for deletion at reboot, and in
                    // that case it still returns false.
                    bool success = remove_sync_mount(moduleConfig.syncFolderToDelete);
                    if (success)
                    {
                        ((logger)App.runtime.services["logger"]).log($"Removed SyncFolder [{moduleConfig.syncFolderToDelete}]");
                    }
                    else
                    {
                        ((logger)App.runtime.services["logger"]).log($"SyncFolder [{moduleConfig.syncFolderToDelete}] files were not completely removed.");

                        // A fresh prompt replaces the busy one; busy false hands the window back
                        // to the user for a choice.
                        prompt_1 = new Dictionary<string, object>();

                        string subject = $"Cannot delete sync folder";
                        string body = $"We are unable to remove the local sync folder as part of the deauthorization process. Please close any open files and applications and try again. " +
                                      "Alternatively, use the checkbox if you want to delete this folder by yourself manually. Your sync folder is here: " +
                                      $"{moduleConfig.syncFolderToDelete}";

                        prompt_1.Add("view", "deauthorize");
                        prompt_1.Add("busy", false);
                        prompt_1.Add("subject", subject);
                        prompt_1.Add("body", body);

                        prompt_1.Add("buttonOneText", "Try Again");
                        prompt_1.Add("buttonOneHandler", "");
                        // Try Again fires this same event, so the user can loop here until the
                        // folder is gone or they choose Skip.
                        prompt_1.Add("buttonOneEvent", "delete_sync_folder");
                        prompt_1.Add("buttonTwoText", "Skip");
                        prompt_1.Add("buttonTwoHandler", "");
                        prompt_1.Add("buttonTwoEvent", "cancel_dialog");

                        prompt_1.Add("checkboxOneSubject", "I'll delete the folder myself.");
                        // Adds the manual-delete checkbox with checkboxOneControlsContinueButton
                        // set. The same pair appears in every folder-removal failure prompt in
                        // this class.
                        prompt_1.Add("checkboxOneControlsContinueButton", true);

                        loader.Instance.update(dialog_id, prompt_1);

                        // Leaves the window open on failure; only a successful removal reaches the
                        // close below.
                        break;
                    }

                    // Success closes the deauthorize window. The rest of sign-out was already done
                    // by deauthorize_mount before this retry.
                    loader.Instance.close_no_exit(dialog_id);
                    break;
                }

                case "open_canopy_signin":
                {                  
                    openCanopySignin();
                    break;
                }

                case "open_canopy_reauthorize":
                    openCanopyReauthorize();
                    break;

                case "remove_storage":
                {                    
                    // The break statements inside this try still run the finally. The sync monitor
                    // is therefore restarted after every outcome: success, each failure prompt,
                    // and any exception thrown by the steps.
                    try
                    {
                       
                        ((sync_monitor)App.runtime.workers["sync.monitor"]).stop();
                       
                        // Monitoring is stopped before any daemon call, and the activity view is
                        // reset with empty text.
                        sync_monitor.displayNoActivityView("", "");

                        int dialog_id;
                        loader.Instance.get_dialog_id("link_storage", "deauthorize", out dialog_id);

                        Dictionary<string, object> prompt_1 = new Dictionary<string, object>();

                        // We haven't started yet. Re-use the authorize window since it is a good fit.
                        string subject = $"Deauthorize Your Account";
                        string body = $"Signing out of your Canopy account on this sync app.";

                        prompt_1.Add("view", "deauthorize");
                        prompt_1.Add("title", $"{moduleConfig.staticProductName} - Deauthorize Storage");
                        prompt_1.Add("subject", subject);
                        prompt_1.Add("body", body);

                        prompt_1.Add("buttonOneText", "Deauthorize");
                        prompt_1.Add("buttonOneHandler", "storage_mount");
                        prompt_1.Add("buttonOneEvent", "remove_storage");
                        prompt_1.Add("buttonTwoText", "Cancel");
                        prompt_1.Add("buttonTwoHandler", "");
                        prompt_1.Add("buttonTwoEvent", "cancel_dialog");

                        // The window is reset to its initial deauthorize text first.
                        // verify_deauthorize then switches the same window to busy before its
                        // checks.
                        loader.Instance.update(dialog_id, prompt_1);

                        int failure_reason;
                        // failure_reason is 0 on success. Otherwise it is 1 for no gateway, 2 for
                        // pending uploads, 3 when the daemon is unreachable and 4 for an
                        // unexpected error. A later check inside verify_deauthorize can overwrite
                        // an earlier code.
                        bool isVerfied = verify_deauthorize(out failure_reason);

                        if (!isVerfied)
                        {
                            // No gateway: only an error message is shown and button one's fields
                            // are set to the text "null", so this prompt offers no retry.
                            if (failure_reason == 1)
                            {
                                prompt_1 = new Dictionary<string, object>();

                                string errorMessage = $"Cannot deauthorize the gateway. It has not been authorized.";
                                prompt_1.Add("view", "deauthorize");
                                prompt_1.Add("busy", false);
                                prompt_1.Add("errorMessage", errorMessage);
                                prompt_1.Add("body", "null");
                                prompt_1.Add("buttonOneText", "null");
                                prompt_1.Add("buttonOneHandler", "null");
                                prompt_1.Add("buttonOneEvent", "null");

                                loader.Instance.update(dialog_id, prompt_1);
                            }
                            else if (failure_reason == 2)
                            {
                                prompt_1 = new Dictionary<string, object>();
                                string subject_1 = $"Changes not uploaded yet";
                                string body_1 = $"You still have files with changes that have not uploaded to Canopy. Proceeding with deauthorization may result in loss of these changes.";
                                prompt_1.Add("view", "deauthorize");
                                prompt_1.Add("busy", false);
                                prompt_1.Add("subject", subject_1);
                                prompt_1.Add("body", body_1);
                                prompt_1.Add("buttonOneText", "Cancel");
                                prompt_1.Add("buttonOneHandler", "");
                                prompt_1.Add("buttonOneEvent", "cancel_dialog");
                                prompt_1.Add("buttonTwoText", "Proceed");
                                prompt_1.Add("buttonTwoHandler", "storage_mount");
                                prompt_1.Add("buttonTwoEvent", "user_force_deathorize_storage");

                                loader.Instance.update(dialog_id, prompt_1);
                            }
                            else if (failure_reason == 3)
                            {
                                prompt_1 = new Dictionary<string, object>();

                                string body_1 = $"Unable to deauthorize the Canopy account.";
                                prompt_1.Add("view", "deauthorize");
                                prompt_1.Add("busy", false);
                                prompt_1.Add("body", body_1);
                                prompt_1.Add("errorMessage", "Cannot connect to the welderix sync daemon.");
                                prompt_1.Add("buttonOneText", "Retry");
                                prompt_1.Add("buttonOneHandler", "storage_mount");
                                prompt_1.Add("buttonOneEvent", "remove_storage");

                                loader.Instance.update(dialog_id, prompt_1);
                            }
                            else if (failure_reason == 4)
                            {
                                prompt_1 = new Dictionary<string, object>();

                                string body_1 = $"Unable to deauthorize the Canopy account.";
                                prompt_1.Add("view", "deauthorize");
                                prompt_1.Add("busy", false);
                                prompt_1.Add("body", body_1);
                                prompt_1.Add("errorMessage", $"An unexpected error occurred. [cm_dauth-x1]");
                                prompt_1.Add("buttonOneText", "null");
                                prompt_1.Add("buttonOneHandler", "null");
                                prompt_1.Add("buttonOneEvent", "null");

                                loader.Instance.update(dialog_id, prompt_1);
                            }
                            // Any failed verification ends here without changing anything in the
                            // daemon; the finally still restarts the monitor.
                            break;
                        }

                        string failureContext;

                        // failure_reason is reused for the deauthorize outcome. It is 1 when the
                        // local folder was not removed, 3 when the daemon is unreachable, 4 for
                        // unexpected errors (failureContext then holds a bracketed code) and 5
                        // when the daemon stays busy after retries.
                        bool success = deauthorize_mount(out failure_reason, out failureContext);

                        if (!success)
                        {
                            // By this point the gateways, provider registration and registry value
                            // are already removed; only local files remain. failureContext holds
                            // the folder path.
                            if (failure_reason == 1)
                            {
                                prompt_1 = new Dictionary<string, object>();

                                string subject_1 = $"Cannot delete sync folder";
                                string body_1 = $"We are unable to remove the local sync folder as part of the deauthorization process. Please close any open files and applications and try again. " +
                                                  "Alternatively, use the checkbox if you want to delete this folder by yourself manually. Your sync folder is here: " +
                                                  $"{failureContext}";

                                prompt_1.Add("view", "deauthorize");
                                prompt_1.Add("busy", false);
                                prompt_1.Add("subject", subject_1);
                                prompt_1.Add("body", body_1);

                                prompt_1.Add("buttonOneText", "Try Again");
                                prompt_1.Add("buttonOneHandler", "");
                                // Try Again goes to delete_sync_folder, which retries only the
                                // file removal using syncFolderToDelete, not the whole sign-out.
                                prompt_1.Add("buttonOneEvent", "delete_sync_folder");
                                prompt_1.Add("buttonTwoText", "Skip");
                                prompt_1.Add("buttonTwoHandler", "");
                                prompt_1.Add("buttonTwoEvent", "cancel_dialog");

                                prompt_1.Add("checkboxOneSubject", "I'll delete the folder myself.");
                                prompt_1.Add("checkboxOneControlsContinueButton", true);

                                loader.Instance.update(dialog_id, prompt_1);
                            }
                            else if (failure_reason == 3)
                            {
                                prompt_1 = new Dictionary<string, object>();

                                string body_1 = $"Unable to deauthorize the Canopy account.";
                                prompt_1.Add("view", "deauthorize");
                                prompt_1.Add("busy", false);
                                prompt_1.Add("body", body_1);
                                prompt_1.Add("errorMessage", $"Cannot connect to the welderix sync daemon.");
                                prompt_1.Add("buttonOneText", "Retry");
                                prompt_1.Add("buttonOneHandler", "storage_mount");
                                prompt_1.Add("buttonOneEvent", "remove_storage");

                                loader.Instance.update(dialog_id, prompt_1);
                            }
                            else if (failure_reason == 4)
                            {
                                prompt_1 = new Dictionary<string, object>();

                                string body_1 = $"Unable to deauthorize the Canopy account.";
                                prompt_1.Add("view", "deauthorize");
                                prompt_1.Add("busy", false);
                                prompt_1.Add("body", body_1);
                                // failureContext supplies the detail, for example
                                // "[cm-deauthorize_mount-getsf-500]" when listing the sync folders
                                // returned HTTP 500.
                                prompt_1.Add("errorMessage", $"An unexpected error occurred. {failureContext}");
                                prompt_1.Add("buttonOneText", "null");
                                prompt_1.Add("buttonOneHandler", "null");
                                prompt_1.Add("buttonOneEvent", "null");

                                loader.Instance.update(dialog_id, prompt_1);
                            }
                            else if (failure_reason == 5)
                            {
                                prompt_1 = new Dictionary<string, object>();

                                string body_1 = $"Unable to deauthorize the Canopy account.";
                                prompt_1.Add("view", "deauthorize");
                                prompt_1.Add("busy", false);
                                prompt_1.Add("body", body_1);
                                prompt_1.Add("errorMessage", $"Sync is busy processing. The Canopy account cannot be deauthorized at this time.");
                                prompt_1.Add("buttonOneText", "Retry");
                                prompt_1.Add("buttonOneHandler", "storage_mount");
                                prompt_1.Add("buttonOneEvent", "remove_storage");

                                loader.Instance.update(dialog_id, prompt_1);
                            }
                            break;
                        }
                        // Only a full success closes the window; each failure branch above breaks
                        // out and leaves its prompt showing.
                        loader.Instance.close_no_exit(dialog_id);

                    }
                    finally
                    {
                        ((sync_monitor)App.runtime.workers["sync.monitor"]).start_sync_monitor();
                    }
                    break;
                }

                // Same sequence as remove_storage without verify_deauthorize, so pending uploads
                // and a missing gateway are not checked. Its prompts match remove_storage's
                // deauthorize prompts; deauthorize_mount never sets reason 2.
                case "user_force_deathorize_storage":
                {

                        try
                        {
                            ((sync_monitor)App.runtime.workers["sync.monitor"]).stop();

                            sync_monitor.displayNoActivityView("", "");

                            int dialog_id;
                            loader.Instance.get_dialog_id("link_storage", "deauthorize", out dialog_id);

                            Dictionary<string, object> prompt_1 = new Dictionary<string, object>();

                            // We haven't started yet. Re-use the authorize window since it is a good fit.
                            string subject = $"Deauthorize Your Account";
                            string body = $"Signing out of your Canopy account on this sync app.";

                            prompt_1.Add("view", "deauthorize");
                            prompt_1.Add("title", $"{moduleConfig.staticProductName} - Deauthorize Storage");
                            prompt_1.Add("subject", subject);
                            prompt_1.Add("body", body);

                            prompt_1.Add("buttonOneText", "Deauthorize");
                            prompt_1.Add("buttonOneHandler", "storage_mount");
                            prompt_1.Add("buttonOneEvent", "remove_storage");
                            prompt_1.Add("buttonTwoText", "Cancel");
                            prompt_1.Add("buttonTwoHandler", "");
                            prompt_1.Add("buttonTwoEvent", "cancel_dialog");

                            // Resets the window that showed the pending-upload warning back to the
                            // initial deauthorize text before deauthorize_mount marks it busy.
                            loader.Instance.update(dialog_id, prompt_1);

                            string failureContext;

                            int failure_reason;
                            bool success = deauthorize_mount(out failure_reason, out failureContext);

                            if (!success)
                            {
                                if (failure_reason == 1)
                                {
                                    prompt_1 = new Dictionary<string, object>();

                                    string subject_1 = $"Cannot delete sync folder";
                                    string body_1 = $"We are unable to remove the local sync folder as part of the deauthorization process. Please close any open files and applications and try again. " +
                                                      "Alternatively, use the checkbox if you want to delete this folder by yourself manually. Your sync folder is here: " +
                                                      $"{failureContext}";

                                    prompt_1.Add("view", "deauthorize");
                                    prompt_1.Add("busy", false);
                                    prompt_1.Add("subject", subject_1);
                                    prompt_1.Add("body", body_1);

                                    prompt_1.Add("buttonOneText", "Try Again");
                                    prompt_1.Add("buttonOneHandler", "");
                                    prompt_1.Add("buttonOneEvent", "delete_sync_folder");
                                    prompt_1.Add("buttonTwoText", "Skip");
                                    prompt_1.Add("buttonTwoHandler", "");
                                    prompt_1.Add("buttonTwoEvent", "cancel_dialog");

                                    prompt_1.Add("checkboxOneSubject", "I'll delete the folder myself.");
                                    prompt_1.Add("checkboxOneControlsContinueButton", true);

                                    loader.Instance.update(dialog_id, prompt_1);
                                }
                                else if (failure_reason == 3)
                                {
                                    prompt_1 = new Dictionary<string, object>();

                                    string body_1 = $"Unable to deauthorize the Canopy account.";
                                    prompt_1.Add("view", "deauthorize");
                                    prompt_1.Add("busy", false);
                                    prompt_1.Add("body", body_1);
                                    prompt_1.Add("errorMessage", $"Cannot connect to the welderix sync daemon.");
                                    prompt_1.Add("buttonOneText", "Retry");
                                    prompt_1.Add("buttonOneHandler", "storage_mount");
                                    // Retry fires remove_storage, not this event, so a retry after
                                    // a forced sign-out goes through the pending-upload check
                                    // again.
                                    prompt_1.Add("buttonOneEvent", "remove_storage");

                                    loader.Instance.update(dialog_id, prompt_1);
                                }
                                else if (failure_reason == 4)
                                {
                                    prompt_1 = new Dictionary<string, object>();

                                    string body_1 = $"Unable to deauthorize the Canopy account.";
                                    prompt_1.Add("view", "deauthorize");
                                    prompt_1.Add("busy", false);
                                    prompt_1.Add("body", body_1);
                                    prompt_1.Add("errorMessage", $"An unexpected error occured. {failureContext}");
                                    prompt_1.Add("buttonOneText", "null");
                                    prompt_1.Add("buttonOneHandler", "null");
                                    prompt_1.Add("buttonOneEvent", "null");

                                    loader.Instance.update(dialog_id, prompt_1);
                                }
                                else if (failure_reason == 5)
                                {
                                    prompt_1 = new Dictionary<string, object>();

                                    string body_1 = $"Unable to deauthorize the Canopy account.";
                                    prompt_1.Add("view", "deauthorize");
                                    prompt_1.Add("busy", false);
                                    prompt_1.Add("body", body_1);
                                    prompt_1.Add("errorMessage", $"Sync is busy processing. The Canopy account cannot be deauthorized at this time.");
                                    prompt_1.Add("buttonOneText", "Retry");
                                    prompt_1.Add("buttonOneHandler", "storage_mount");
                                    prompt_1.Add("buttonOneEvent", "remove_storage");

                                    loader.Instance.update(dialog_id, prompt_1);
                                }
                                break;
                            }
                            // Reached only when deauthorize_mount returned true; every failure
                            // above has already broken out with its own prompt showing.
                            loader.Instance.close_no_exit(dialog_id);

                        }
                        finally
                        {
                            ((sync_monitor)App.runtime.workers["sync.monitor"]).start_sync_monitor();
                        }

                       
                    break;
                }

                // The sign-in and reauthorize buttons both end up in canopyOauthStart. Its flag
                // chooses registerStorage (false) or reauthorizeStorage (true) once the browser
                // has been opened.
                case "start_canopy_authorization":
                {                   
                    canopyOauthStart(false);
                    break;
                }

                case "start_canopy_reauthorization":
                {                    
                    canopyOauthStart(true);
                    break;
                }

                // Any event name not listed above lands here.
                default:
                    Debug.Assert(false);
                    break;
            }
        }

        /// <summary>
        /// Sets the provider settings and shows the sign-in prompt whose button fires
        /// start_canopy_authorization.
        /// </summary>
        public static void openCanopySignin()
        {

            int dialog_id;
            loader.Instance.get_dialog_id("link_storage", "authorize", out dialog_id);
            // An authorize window left over from an earlier attempt is closed and its id reset to
            // 0. The end of this method then opens a new window instead of updating the old one.
            if (dialog_id > 0)
            {
                loader.Instance.close_no_exit(dialog_id);
                dialog_id = 0;
            }

            string providerStorageFolderName = "Canopy";

            // Sets the gateway URL, auth type, base folder name and the retry event
            // "open_canopy_signin". Every Retry button in registerStorage therefore comes back to
            // this prompt.
            module_provider_config(moduleConfig.staticCanopyGatewayUrl, "oauth", "canopy", providerStorageFolderName, "open_canopy_signin");

            // The ui fields are read later by canopyOauthStart, registerStorage and the error
            // windows, so they must be set before the Sign In button fires.
            moduleConfig.uiTitle = $"{moduleConfig.staticProductName} - Authorize Canopy";
            moduleConfig.uiProviderProperName = "Canopy";
            moduleConfig.uiIcon = "/resources/canopy-logo-1.png";
           
            Dictionary<string, object> prompt = new Dictionary<string, object>();

            string subject = $"{moduleConfig.uiProviderProperName} Sign-in";
            string body = $"You will be redirected to the {moduleConfig.uiProviderProperName} sign-in page. After authorization is completed, your sync folder will be set up and ready to access.";

            prompt.Add("view", "authorize");
            prompt.Add("title", moduleConfig.uiTitle);
            prompt.Add("iconPath", moduleConfig.uiIcon);
            prompt.Add("subject", subject);
            prompt.Add("body", body);
            prompt.Add("errorMessage", "");
            prompt.Add("buttonOneText", "Sign In");
            prompt.Add("buttonOneHandler", "storage_mount");
            prompt.Add("buttonOneEvent", "start_canopy_authorization");
            prompt.Add("buttonTwoText", "Cancel");
            prompt.Add("buttonTwoHandler", "");
            prompt.Add("buttonTwoEvent", "cancel_dialog");

            // After the close above, this normally opens a new link_storage window.
            if (dialog_id != 0)
                loader.Instance.update(dialog_id, prompt);
            else
                loader.Instance.open("link_storage", prompt);
        }
        /// <summary>
        /// Shows the reauthorize prompt after bringing the main window forward. Unlike
        /// openCanopySignin, it keeps an open authorize window and updates it.
        /// </summary>
        public static void openCanopyReauthorize()
        {
            int parentWindowDialog;
            loader.Instance.get_dialog_id("main_window", "main_view", out parentWindowDialog);
            if (parentWindowDialog != 0)
            {
                // Raised only when get_dialog_id found the main window, that is, returned a
                // non-zero id.
                loader.Instance.show(parentWindowDialog);
            }

            int dialog_id;
            loader.Instance.get_dialog_id("link_storage", "authorize", out dialog_id);

            string providerStorageFolderName = "Canopy";

            // Same provider settings as sign-in except the retry event "open_canopy_reauthorize",
            // so retries from reauthorizeStorage return to this prompt.
            module_provider_config(moduleConfig.staticCanopyGatewayUrl, "oauth", "canopy", providerStorageFolderName, "open_canopy_reauthorize");

            moduleConfig.uiTitle = $"{moduleConfig.staticProductName} - Reauthorize Canopy";
            moduleConfig.uiProviderProperName = "Canopy";
            moduleConfig.uiIcon = "/resources/canopy-logo-1.png";

            Dictionary<string, object> prompt = new Dictionary<string, object>();

            string subject = $"{moduleConfig.uiProviderProperName} Reauthorize";
            string body = $"You will be redirected to the {moduleConfig.uiProviderProperName} sign-in page. After authorization is completed, your sync folder will be ready to access again.";

            prompt.Add("view", "authorize");
            prompt.Add("title", moduleConfig.uiTitle);
            prompt.Add("iconPath", moduleConfig.uiIcon);
            prompt.Add("subject", subject);
            prompt.Add("body", body);
            prompt.Add("errorMessage", "");
            prompt.Add("buttonOneText", "Reauthorize");
            prompt.Add("buttonOneHandler", "storage_mount");
            // start_canopy_reauthorization reaches canopyOauthStart(true) through dispatch.
            prompt.Add("buttonOneEvent", "start_canopy_reauthorization");
            prompt.Add("buttonTwoText", "Cancel");
            prompt.Add("buttonTwoHandler", "");
            prompt.Add("buttonTwoEvent", "cancel_dialog");

            if (dialog_id != 0)
                loader.Instance.update(dialog_id, prompt);
            else
                loader.Instance.open("link_storage", prompt);
        }

        /// <summary>
        /// Starts the browser-based authorization, then blocks this thread in registerStorage or
        /// reauthorizeStorage until registration finishes or fails. The same authorize window is
        /// updated throughout, and exceptions escaping either helper land in the catches at the
        /// end.
        /// </summary>
        public static void canopyOauthStart(bool reauthorize)
        {
         
            int dialog_id;
            // Both callers leave an authorize window open before this runs; its id is used for
            // every update here and passed on to the helpers.
            loader.Instance.get_dialog_id("link_storage", "authorize", out dialog_id);

            Dictionary<string, object> prompt = new Dictionary<string, object>();

            prompt.Add("view", "authorize");
            prompt.Add("busy", true);
            prompt.Add("errorMessage", "");
            // Busy with an empty errorMessage clears any message from a previous attempt before
            // the gateway request.
            loader.Instance.update(dialog_id, prompt);
            Thread.Sleep(250);       

            try
            {
              
                // The result is read under gateway.auth.method, gateway.auth.oauth.state and
                // gateway.auth.oauth.url. A missing key throws KeyNotFoundException, which the
                // generic catch reports as an unexpected exception.
                Dictionary<string, object> config = SyncGateway.GetSyncGatewayAuthMethod(moduleConfig.providerGatewayUrl);

                // Any auth method other than "oauth" is treated as an unexpected error. It is sent
                // to Sentry, the authorize window closes and a separate confirm window shows the
                // code.
                if ((string)config["gateway.auth.method"] != "oauth")
                {
                    string error_code = "[sm-auth-x]";
                    string message = $"{moduleConfig.uiProviderProperName} return incorrect authorization {(string)config["gateway.auth.method"]}. Expecting oauth [{error_code}].";
                    Exception exception = new Exception(message);
                    Sentry.SendErrorToSentry(exception, method_name: "storage_mount", reason: SharpRaven.Data.ErrorLevel.Error, message_prefix: "storage_mount");

                    loader.Instance.close_no_exit(dialog_id);
                    confirm_window.window.show_confirm_dialog_with_cancel(moduleConfig.uiTitle, "Sorry. There was an unexpected error. " + error_code, "", false, null, "Close", true, false);
                    return;
                }
                // Stored on moduleConfig before the browser opens, so the state the user approves
                // and the state later sent to the daemon are the same value.
                moduleConfig.dynamicAuthorizationStateCode = (string)config["gateway.auth.oauth.state"];

                prompt = new Dictionary<string, object>();

                string subject = $"{moduleConfig.uiProviderProperName} Sign In Processing";
                string body = $"A browser window has been opened to the {moduleConfig.uiProviderProperName} sign-in page. Please complete the required authorization steps. " +
                              $"If you are unable to complete authorization, click on 'Cancel' below.";

                prompt.Add("view", "authorize");
                prompt.Add("busy", true);
                prompt.Add("subject", subject);
                prompt.Add("body", body);
                // Only a Cancel button remains while the browser sign-in is pending; it fires
                // cancel_dialog.
                prompt.Add("buttonOneText", "Cancel");
                prompt.Add("buttonOneHandler", "null");
                prompt.Add("buttonOneEvent", "cancel_dialog");
                prompt.Add("buttonTwoText", "null");
                prompt.Add("buttonTwoHandler", "");
                prompt.Add("buttonTwoEvent", "null");

                loader.Instance.update(dialog_id, prompt);

                // The sign-in URL is started through Process.Start, and the call returns without
                // waiting for the user to finish in the browser.
                Process.Start((string)config["gateway.auth.oauth.url"]);

                // Add the CSRF Auth Token to the gateway storage for registation verification
                Dictionary<string, object> keyvalues = new Dictionary<string, object>();
                // The state value travels in the credentials dictionary; both helpers pass it
                // unchanged to the daemon's register or reauthorize call.
                keyvalues.Add("gateway.auth.oauth.state", moduleConfig.dynamicAuthorizationStateCode);

                string registerType = "oauth";



                // Both helpers run on this thread and block until their polling ends, so the
                // catches below also cover exceptions escaping from them.
                if(reauthorize == false)
                {
                    registerStorage(registerType, keyvalues, dialog_id);
                }
                else
                {
                    reauthorizeStorage(registerType, keyvalues, dialog_id);
                }
             
        }
            catch (WebException)
            {
                // This catch covers connection failures from the auth-method request. It also
                // covers WebExceptions rethrown by registerStorage when the daemon gives no HTTP
                // reply during gateway reauthorization.
                prompt = new Dictionary<string, object>();
                prompt.Add("view", "authorize");
                prompt.Add("busy", false);
                prompt.Add("errorMessage", "Cannot connect to the Canopy gateway. Please check your Internet connection.");
                loader.Instance.update(dialog_id, prompt);
            }
            catch (Exception exception)
            {
                // Other failures go to Sentry and leave the authorize window open with an error
                // message rather than closing it.
                Sentry.SendErrorToSentry(exception, method_name: "storage_mount", reason: SharpRaven.Data.ErrorLevel.Error, message_prefix: "velravio.exe");

                prompt = new Dictionary<string, object>();
                prompt.Add("view", "authorize");
                prompt.Add("busy", false);
                prompt.Add("errorMessage", "Unexpected exception occurred. Please try again.");
                loader.Instance.update(dialog_id, prompt);
          
            }       

        }

        /// <summary>
        /// Runs the first sign-in after the browser has opened. Steps: register with GalmeTix;
        /// refuse if a sync folder already exists; reauthorize an existing gateway, or replace it
        /// if that fails; register a new gateway if needed; create the sync folder; on failure,
        /// delete all gateways again. Every early return leaves the dialog in an error or retry
        /// state, and the retry buttons use providerRetryEvent, which module_provider_config set.
        /// </summary>
        public static void registerStorage(string registerType, Dictionary<string, object> gatewayCredentials, int dialog_id)
        {
            // When initializeGalmeTix returns false it has already closed the window and shown an
            // error, so nothing is left to update here.
            if (!initializeGalmeTix(dialog_id))
                return;

            try
            {

                // A null list means the daemon refused the request. Throwing sends it to the
                // generic catch below, which shows "[sm-sd10-x]".
                ArrayList localSyncFolders = SyncFolder.GetSyncFolders(moduleConfig.staticSyncDaemonUrl);
                if (localSyncFolders == null)
                {
                    throw new Exception("GetSyncFolders not allowed");
                }
                // Any existing sync folder blocks sign-in. Only a Close button is offered, so the
                // user must sign out first.
                if (localSyncFolders.Count > 0)
                {
                    Dictionary<string, object> display = new Dictionary<string, object>();

                    string errorMessage = $"A sync folder already exists for {moduleConfig.uiProviderProperName}.";
                    string subject = $"{moduleConfig.uiProviderProperName} Error";

                    display.Add("view", "authorize");
                    display.Add("busy", false);
                    display.Add("errorMessage", errorMessage);
                    display.Add("subject", subject);
                    display.Add("body", "null");
                    display.Add("buttonOneText", "null");
                    display.Add("buttonOneHandler", "null");
                    display.Add("buttonOneEvent", "null");
                    display.Add("buttonTwoText", "Close");
                    display.Add("buttonTwoHandler", "");
                    display.Add("buttonTwoEvent", "cancel_dialog");

                    loader.Instance.update(dialog_id, display);
                    return;
                }
            }
            catch (WebException exception)
            {
                // A WebException with no Response means there was no HTTP reply, and it is shown
                // as the daemon not running. Retry fires moduleConfig.providerRetryEvent.
                if (exception.Response == null)
                {
                    Dictionary<string, object> display = new Dictionary<string, object>();

                    string errorMessage = $"Cannot connect to {moduleConfig.uiProviderProperName} Sync Daemon. Please verify the daemon is running.";
                    string subject = $"{moduleConfig.uiProviderProperName} Error";
                    display.Add("view", "authorize");
                    display.Add("busy", false);
                    display.Add("errorMessage", errorMessage);
                    display.Add("subject", subject);
                    display.Add("body", "null");
                    display.Add("buttonOneText", "Retry");
                    display.Add("buttonOneHandler", "storage_mount");
                    display.Add("buttonOneEvent", moduleConfig.providerRetryEvent);
                    display.Add("buttonTwoText", "Exit");
                    display.Add("buttonTwoHandler", "exit");
                    display.Add("buttonTwoEvent", "NOP");

                    loader.Instance.update(dialog_id, display);
                    return;
                }

                Dictionary<string, object> display_1 = new Dictionary<string, object>();

                // With a reply, its status goes into the message, for example "[503]" for HTTP
                // 503.
                string errorMessage_1 = $"Cannot authorize the {moduleConfig.uiProviderProperName} gateway [{(int)((HttpWebResponse)exception.Response).StatusCode}].";
                string subject_1 = $"{moduleConfig.uiProviderProperName} Error";

                display_1.Add("view", "authorize");
                display_1.Add("busy", false);
                display_1.Add("errorMessage", errorMessage_1);
                display_1.Add("subject", subject_1);
                display_1.Add("body", "null");
                display_1.Add("buttonOneText", "Retry");
                display_1.Add("buttonOneHandler", "storage_mount");
                display_1.Add("buttonOneEvent", moduleConfig.providerRetryEvent);
                display_1.Add("buttonTwoText", "Exit");
                display_1.Add("buttonTwoHandler", "exit");
                display_1.Add("buttonTwoEvent", "NOP");

                loader.Instance.update(dialog_id, display_1);
                return;
            }
            catch (Exception exception)
            {
                // This error path closes the authorize window and shows a separate confirm window
                // instead.
                string error_code = "[sm-sd10-x]";
                Sentry.SendErrorToSentry(exception, method_name: "registerStorage", reason: SharpRaven.Data.ErrorLevel.Error, message_prefix: "", message_postfix: "Unexpected exception " + error_code);
                loader.Instance.close_no_exit(dialog_id);
                confirm_window.window.show_confirm_dialog_with_cancel(moduleConfig.uiTitle, "Sorry. There was an unexpected error. " + error_code, "", false, null, "Close", true, false);
                return;
            }

            // The defaults assume no gateway exists; they flip only when the daemon lists at least
            // one.
            bool gatewayCreationRequired = true;
            bool updateRequired = false;

            try
            {
                // Any failure while listing gateways is swallowed, so a daemon error here leads to
                // creating a new gateway.
                var gateways = SyncGateway.GetSyncGateways(moduleConfig.staticSyncDaemonUrl);
                if (gateways != null && gateways.Count > 0)
                {
                    updateRequired = true;
                    gatewayCreationRequired = false;
                }
            }
            catch (Exception) { }

            if (updateRequired == true)
            {
                bool unable_to_connect = false;

                try
                {
                    // An existing entry was found automatically reauthorize with the new token
                    Dictionary<string, object> storage = SyncGateway.ReauthorizeGateway(moduleConfig.staticSyncDaemonUrl, moduleConfig.staticGatewayRemotePath, moduleConfig.providerGatewayUrl, gatewayCredentials);
                    if (storage == null)
                    {
                        unable_to_connect = true;
                    }

                    ((logger)App.runtime.services["logger"]).log($"Gateway reauthorized [{moduleConfig.staticGatewayRemotePath}]");
                }
                catch (WebException exception)
                {
                    // With no HTTP reply the exception is rethrown out of registerStorage to
                    // canopyOauthStart's WebException catch. An HTTP error reply only marks the
                    // attempt failed.
                    if (exception.Response == null)
                        throw exception;
                    unable_to_connect = true;
                }
                catch (Exception exception)
                {
                    string error_code = "[cm_dauth-x2]";
                    Sentry.SendErrorToSentry(exception, method_name: "registerStorage", reason: SharpRaven.Data.ErrorLevel.Error, message_prefix: "storage_mount", message_postfix: "Unexpected exception " + error_code);
                    unable_to_connect = true;
                }

                // A failed reauthorization deletes every listed gateway and falls through to
                // creating a fresh one, so the user is not shown that failure.
                if (unable_to_connect == true)
                {

                    gatewayCreationRequired = true;
                    try
                    {
                        // Reauthorization with the Gateway failed.  Most likely the token is no longer valid. Clean up
                        var gateways = SyncGateway.GetSyncGateways(moduleConfig.staticSyncDaemonUrl);

                        // A null list or a failed delete is swallowed by the empty catch, and
                        // gateway creation proceeds anyway.
                        foreach (Dictionary<string, object> entry in gateways)
                        {
                            bool deleted = SyncGateway.DeleteGateway(moduleConfig.staticSyncDaemonUrl, entry["sync.gateway.mount.path"].ToString());
                        }
                    }
                    catch (Exception) { }
                }
            }

            if (gatewayCreationRequired == true)
            {
                int http_status = 0;
                Dictionary<string, object> storage = null;
                bool timed_out = false;
                bool unable_to_connect = false;
                bool valid_registration = false;

                // Register Gateway in new thread to not block IO (when canceled, it will block in a later registration attempt).
                Thread register_thread = new Thread(() =>
                {
                    try
                    {
                        valid_registration = RegisterGateway(gatewayCredentials, out http_status, out storage, out timed_out, out unable_to_connect);
                    }
                    catch (Exception exception)
                    {
                        string error_code = $"[pm-rs1-x]";
                        string message = $"Unexpected /sync/v2/sync_gateway response {error_code}";

                        string severId = Sentry.SendErrorToSentry(exception, method_name: "RegisterGateway", reason: SharpRaven.Data.ErrorLevel.Error, message_prefix: "", message_postfix: message);

                        ((logger)App.runtime.services["logger"]).log($"{message} [{severId}]");

                        loader.Instance.close_no_exit(dialog_id);

                        message = $"Sorry. There was an unexpected error. {error_code} [{severId}]";

                        confirm_window.window.show_confirm_dialog_with_cancel(moduleConfig.uiTitle, "Sorry. There was an unexpected error. " + error_code, "", false, null, "Close", true, false);
                    }
                });

                // The attempt runs on a new thread, but Join blocks this thread until it ends, and
                // the captured locals carry the results back. An exception inside the thread is
                // reported there, closes the window and leaves valid_registration false.
                register_thread.Start();
                register_thread.Join();

                // Failure causes are checked in a fixed order: no connection, time-out, null
                // storage, then the last HTTP status. The first match picks the prompt.
                if (valid_registration == false)
                {
                    if (unable_to_connect == true)
                    {
                        Dictionary<string, object> display = new Dictionary<string, object>();

                        string errorMessage = $"Could not connect to the sync process.";
                        string subject = $"{moduleConfig.uiProviderProperName} Error";

                        display.Add("view", "authorize");
                        display.Add("busy", false);
                        display.Add("errorMessage", errorMessage);
                        display.Add("subject", subject);
                        display.Add("body", "null");
                        display.Add("buttonOneText", "Retry");
                        display.Add("buttonOneHandler", "storage_mount");
                        display.Add("buttonOneEvent", moduleConfig.providerRetryEvent);
                        display.Add("buttonTwoText", "Exit");
                        display.Add("buttonTwoHandler", "exit");
                        display.Add("buttonTwoEvent", "NOP");

                        loader.Instance.update(dialog_id, display);
                        return;
                    }

                    // timed_out is set after 60 failed retries, about one minute of attempts one
                    // second apart.
                    if (timed_out == true)
                    {
                        Dictionary<string, object> display = new Dictionary<string, object>();

                        string errorMessage = $"Timed out waiting to authorize your {moduleConfig.uiProviderProperName} account. Please try again.";
                        string subject = $"{moduleConfig.uiProviderProperName} Error";

                        display.Add("view", "authorize");
                        display.Add("busy", false);
                        display.Add("errorMessage", errorMessage);
                        display.Add("subject", subject);
                        display.Add("body", "null");
                        display.Add("buttonOneText", "Retry");
                        display.Add("buttonOneHandler", "storage_mount");
                        display.Add("buttonOneEvent", moduleConfig.providerRetryEvent);
                        display.Add("buttonTwoText", "Exit");
                        display.Add("buttonTwoHandler", "exit");
                        display.Add("buttonTwoEvent", "NOP");

                        loader.Instance.update(dialog_id, display);
                        return;
                    }

                    // A null storage result with no other cause offers only Close, with no retry.
                    if (storage == null)
                    {
                        Dictionary<string, object> display = new Dictionary<string, object>();

                        string errorMessage = $"Cannot authorize the {moduleConfig.uiProviderProperName} gateway.";
                        string subject = $"{moduleConfig.uiProviderProperName} Error";

                        display.Add("view", "authorize");
                        display.Add("busy", false);
                        display.Add("errorMessage", errorMessage);
                        display.Add("subject", subject);
                        display.Add("body", "null");
                        display.Add("buttonOneText", "null");
                        display.Add("buttonOneHandler", "null");
                        display.Add("buttonOneEvent", "null");
                        display.Add("buttonTwoText", "Close");
                        display.Add("buttonTwoHandler", "");
                        display.Add("buttonTwoEvent", "cancel_dialog");

                        loader.Instance.update(dialog_id, display);
                        return;
                    }

                    // These status prompts keep Retry and show the exact status in brackets.
                    if (http_status == 400)
                    {
                        Dictionary<string, object> display = new Dictionary<string, object>();

                        string errorMessage = $"Cannot authorize the {moduleConfig.uiProviderProperName} gateway [400].";
                        string subject = $"{moduleConfig.uiProviderProperName} Error";

                        display.Add("view", "authorize");
                        display.Add("busy", false);
                        display.Add("errorMessage", errorMessage);
                        display.Add("subject", subject);
                        display.Add("body", "null");
                        display.Add("buttonOneText", "Retry");
                        display.Add("buttonOneHandler", "storage_mount");
                        display.Add("buttonOneEvent", moduleConfig.providerRetryEvent);
                        display.Add("buttonTwoText", "Exit");
                        display.Add("buttonTwoHandler", "exit");
                        display.Add("buttonTwoEvent", "NOP");

                        loader.Instance.update(dialog_id, display);
                        return;
                    }
                    if (http_status == 502)
                    {
                        Dictionary<string, object> display = new Dictionary<string, object>();

                        string errorMessage = $"Unable to authorize your {moduleConfig.uiProviderProperName} account. Please try again. [502]";
                        string subject = $"{moduleConfig.uiProviderProperName} Error";
                        display.Add("view", "authorize");
                        display.Add("busy", false);
                        display.Add("errorMessage", errorMessage);
                        display.Add("subject", subject);
                        display.Add("body", "null");
                        display.Add("buttonOneText", "Retry");
                        display.Add("buttonOneHandler", "storage_mount");
                        display.Add("buttonOneEvent", moduleConfig.providerRetryEvent);
                        display.Add("buttonTwoText", "Exit");
                        display.Add("buttonTwoHandler", "exit");
                        display.Add("buttonTwoEvent", "NOP");

                        loader.Instance.update(dialog_id, display);
                        return;
                    }
                    if (http_status == 504)
                    {
                        Dictionary<string, object> display = new Dictionary<string, object>();

                        string errorMessage = $"Unable to reach {moduleConfig.uiProviderProperName} [504].";
                        string subject = $"{moduleConfig.uiProviderProperName} Error";
                        display.Add("view", "authorize");
                        display.Add("busy", false);
                        display.Add("errorMessage", errorMessage);
                        display.Add("subject", subject);
                        display.Add("body", "null");
                        display.Add("buttonOneText", "Retry");
                        display.Add("buttonOneHandler", "storage_mount");
                        display.Add("buttonOneEvent", moduleConfig.providerRetryEvent);
                        display.Add("buttonTwoText", "Exit");
                        display.Add("buttonTwoHandler", "exit");
                        display.Add("buttonTwoEvent", "NOP");

                        loader.Instance.update(dialog_id, display);
                        return;
                    }

                    // Any other status is put into the code, for example "[pm-rs2-0]" when no
                    // status was recorded. The window closes and a confirm window shows the code.
                    string error_code = $"[pm-rs2-{http_status}]";
                    string message = $"Unexpected /sync/v2/sync_gateway response {error_code}";

                    Exception exception = new Exception(message);
                    string severId = Sentry.SendErrorToSentry(exception, method_name: "register_gateway", reason: SharpRaven.Data.ErrorLevel.Error, message_prefix: "", message_postfix: "Unexpected exception " + error_code);

                    ((logger)App.runtime.services["logger"]).log($"{message} [{severId}]");

                    loader.Instance.close_no_exit(dialog_id);

                    message = $"Sorry. There was an unexpected error. {error_code} [{severId}]";

                    confirm_window.window.show_confirm_dialog_with_cancel(moduleConfig.uiTitle, "Sorry. There was an unexpected error. " + error_code, "", false, null, "Close", true, false);

                    return;
                }
            }

            // Reached once a gateway exists, either newly registered or reauthorized. The window
            // goes busy with no buttons while setupSyncFolder runs, which includes a 4 s wait
            // after Explorer restarts.
            Dictionary<string, object> prompt = new Dictionary<string, object>();

            string subject_2 = $"{moduleConfig.uiProviderProperName} Sign-in Finishing Up";
            string body_1 = $"The {moduleConfig.uiProviderProperName} sync folder is being created.";

            prompt.Add("view", "authorize");
            prompt.Add("busy", true);
            prompt.Add("subject", subject_2);
            prompt.Add("body", body_1);

            prompt.Add("buttonOneText", "null");
            prompt.Add("buttonOneHandler", "null");
            prompt.Add("buttonOneEvent", "null");
            prompt.Add("buttonTwoText", "null");
            prompt.Add("buttonTwoHandler", "null");
            prompt.Add("buttonTwoEvent", "null");

            loader.Instance.update(dialog_id, prompt);

            bool success = false;

            try
            {
                string updatedLocalGatewayPath;

                // The provider id from config fills setupSyncFolder's cloudStorageProviderName
                // parameter. updatedLocalGatewayPath is set only once the local folder exists on
                // disk.
                success = setupSyncFolder(moduleConfig.staticSyncDaemonUrl, moduleConfig.staticSyncFolderRemoteBase, moduleConfig.staticCloudStorageProviderId, moduleConfig.staticCloudStorageProviderAccount, moduleConfig.staticCloudStorageProviderIcon, moduleConfig.staticCloudStorageProviderClsid, out updatedLocalGatewayPath);

                // false here follows setupSyncFolder's own logging or error window. This prompt
                // adds a Retry that fires providerRetryEvent.
                if (!success)
                {
                    Dictionary<string, object> display = new Dictionary<string, object>();
                    string errorMessage = $"Unable to configure the {moduleConfig.uiProviderProperName} sync folder [403].";
                    string subject = $"{moduleConfig.uiProviderProperName} Error";

                    display.Add("view", "authorize");
                    display.Add("busy", false);
                    display.Add("errorMessage", errorMessage);
                    display.Add("subject", subject);
                    display.Add("body", "null");
                    display.Add("buttonOneText", "Retry");
                    display.Add("buttonOneHandler", "storage_mount");
                    display.Add("buttonOneEvent", moduleConfig.providerRetryEvent);
                    display.Add("buttonTwoText", "Exit");
                    display.Add("buttonTwoHandler", "exit");
                    display.Add("buttonTwoEvent", "NOP");

                    loader.Instance.update(dialog_id, display);
                }
                else
                {
                        // Success records the signed-in flag, the "Active" state and the folder
                        // path, then switches the menu from Sign in to Sign out and Reauthorize.
                        canopyState.setCanopySignin(true);
                        canopyState.setCanopyState("Active");
                        canopyState.setCanopySyncFolder(updatedLocalGatewayPath);

                        menu.setOpenSyncFolder(true);
                        menu.setAppSigninVisibility(false);
                        menu.setAppSignoutVisibility(true);

                        menu.setAppReauthorizeVisibility(true);

                    // The authorize window is closed before the main window is raised and the sync
                    // folder is opened.
                    loader.Instance.close_no_exit(dialog_id);

                        int main_dialog_id;

                        // Reraise the main sync window.
                        if (loader.Instance.get_dialog_id("main_window", "main_view", out main_dialog_id))
                            loader.Instance.show(main_dialog_id);

                        // openSyncFolder shows its own error window if the folder cannot be
                        // opened; sign-in is already recorded by then.
                        openSyncFolder();

                        ((logger)App.runtime.services["logger"]).log("Sign-in completed [" + moduleConfig.staticGatewayRemotePath + "]");                      
                   
                }
            }
            catch (Exception exception)
            {
                string error_code = "[cm-sd2-x]";
                Sentry.SendErrorToSentry(exception, method_name: "storage_mount", reason: SharpRaven.Data.ErrorLevel.Error, message_prefix: "velravio.exe", message_postfix: "Unexpected exception " + error_code);
                loader.Instance.close_no_exit(dialog_id);
                confirm_window.window.show_confirm_dialog_with_cancel(moduleConfig.uiTitle, "Sorry. There was an unexpected error. " + error_code, "", false, null, "Close", true, false);

                success = false;
            }



            // Any folder-setup failure, whether reported or thrown, removes every gateway. The
            // next attempt therefore registers from scratch rather than finding a gateway left
            // behind.
            if (!success)
            {
                try
                {

                    var gateways = SyncGateway.GetSyncGateways(moduleConfig.staticSyncDaemonUrl);

                    // If GetSyncGateways returns null, this loop throws, and the catch below logs
                    // it as a delete failure.
                    foreach (Dictionary<string, object> entry in gateways)
                    {
                        bool success_1 = SyncGateway.DeleteGateway(moduleConfig.staticSyncDaemonUrl, entry["sync.gateway.mount.path"].ToString());
                    }

                    ((logger)App.runtime.services["logger"]).log("Cannot create sync folder. Removed Gateway.");

                }
                catch (Exception exception)
                {
                    string error_code = "[cm-remove-gateway-x]";
                    Sentry.SendErrorToSentry(exception, method_name: "canopy_mount::DeleteGateway", reason: SharpRaven.Data.ErrorLevel.Error, message_prefix: "", message_postfix: "Unexpected exception " + error_code);

                    ((logger)App.runtime.services["logger"]).log($"Cannot delete gateway [{error_code}] [{exception.Message}]");

                    // Returning here ends the method exactly as falling through would; nothing
                    // follows this block.
                    return;
                }
            }
        }

        /// <summary>
        /// Sends the new OAuth credentials to the existing gateway through the polling
        /// ReauthorizeGateway helper. It then waits for the daemon to report the provider
        /// authorized before reopening the folder and retrying failed transfers. Failures show the
        /// same prompts as registerStorage, plus a 403 case.
        /// </summary>
        public static void reauthorizeStorage(string registerType, Dictionary<string, object> gatewayCredentials, int dialog_id)
        {

            int http_status = 0;
            Dictionary<string, object> storage = null;
            bool timed_out = false;
            bool unable_to_connect = false;
            bool valid_registration = false;

            // Register Gateway in new thread to not block IO (when canceled, it will block in a later registration attempt).
            Thread register_thread = new Thread(() =>
            {
                try
                {
                    valid_registration = ReauthorizeGateway(gatewayCredentials, out http_status, out storage, out timed_out, out unable_to_connect);
                }
                catch (Exception exception)
                {
                    string error_code = $"[pm-ra1-x]";
                    string message = $"Unexpected /sync/v2/sync_gateway response {error_code}";

                    string severId = Sentry.SendErrorToSentry(exception, method_name: "ReauthorizeGateway", reason: SharpRaven.Data.ErrorLevel.Error, message_prefix: "", message_postfix: message);

                    ((logger)App.runtime.services["logger"]).log($"{message} [{severId}]");

                    loader.Instance.close_no_exit(dialog_id);

                    message = $"Sorry. There was an unexpected error. {error_code} [{severId}]";

                    confirm_window.window.show_confirm_dialog_with_cancel(moduleConfig.uiTitle, "Sorry. There was an unexpected error. " + error_code, "", false, null, "Close", true, false);
                }
            });

            // As in registerStorage, the thread is joined at once, so this method blocks until the
            // attempts end.
            register_thread.Start();
            register_thread.Join();

            // Same cause order as registerStorage: connection, time-out, null storage, then the
            // last HTTP status.
            if (valid_registration == false)
            {
                if (unable_to_connect == true)
                {
                    Dictionary<string, object> display = new Dictionary<string, object>();

                    string errorMessage = $"Could not connect to the sync process.";
                    string subject = $"{moduleConfig.uiProviderProperName} Error";

                    display.Add("view", "authorize");
                    display.Add("busy", false);
                    display.Add("errorMessage", errorMessage);
                    display.Add("subject", subject);
                    display.Add("body", "null");
                    display.Add("buttonOneText", "Retry");
                    display.Add("buttonOneHandler", "storage_mount");
                    display.Add("buttonOneEvent", moduleConfig.providerRetryEvent);
                    display.Add("buttonTwoText", "Exit");
                    display.Add("buttonTwoHandler", "exit");
                    display.Add("buttonTwoEvent", "NOP");

                    loader.Instance.update(dialog_id, display);
                    return;
                }

                if (timed_out == true)
                {
                    Dictionary<string, object> display = new Dictionary<string, object>();

                    string errorMessage = $"Timed out waiting to reauthorize your {moduleConfig.uiProviderProperName} account. Please try again.";
                    string subject = $"{moduleConfig.uiProviderProperName} Error";

                    display.Add("view", "authorize");
                    display.Add("busy", false);
                    display.Add("errorMessage", errorMessage);
                    display.Add("subject", subject);
                    display.Add("body", "null");
                    display.Add("buttonOneText", "Retry");
                    display.Add("buttonOneHandler", "storage_mount");
                    display.Add("buttonOneEvent", moduleConfig.providerRetryEvent);
                    display.Add("buttonTwoText", "Exit");
                    display.Add("buttonTwoHandler", "exit");
                    display.Add("buttonTwoEvent", "NOP");

                    loader.Instance.update(dialog_id, display);
                    return;
                }

                if (storage == null)
                {
                    Dictionary<string, object> display = new Dictionary<string, object>();

                    string errorMessage = $"Cannot reauthorize the {moduleConfig.uiProviderProperName} gateway.";
                    string subject = $"{moduleConfig.uiProviderProperName} Error";

                    display.Add("view", "authorize");
                    display.Add("busy", false);
                    display.Add("errorMessage", errorMessage);
                    display.Add("subject", subject);
                    display.Add("body", "null");
                    display.Add("buttonOneText", "null");
                    display.Add("buttonOneHandler", "null");
                    display.Add("buttonOneEvent", "null");
                    display.Add("buttonTwoText", "Close");
                    display.Add("buttonTwoHandler", "");
                    display.Add("buttonTwoEvent", "cancel_dialog");

                    loader.Instance.update(dialog_id, display);
                    return;
                }

                if (http_status == 400)
                {
                    Dictionary<string, object> display = new Dictionary<string, object>();

                    string errorMessage = $"Cannot reauthorize the {moduleConfig.uiProviderProperName} gateway [400].";
                    string subject = $"{moduleConfig.uiProviderProperName} Error";

                    display.Add("view", "authorize");
                    display.Add("busy", false);
                    display.Add("errorMessage", errorMessage);
                    display.Add("subject", subject);
                    display.Add("body", "null");
                    display.Add("buttonOneText", "Retry");
                    display.Add("buttonOneHandler", "storage_mount");
                    display.Add("buttonOneEvent", moduleConfig.providerRetryEvent);
                    display.Add("buttonTwoText", "Exit");
                    display.Add("buttonTwoHandler", "exit");
                    display.Add("buttonTwoEvent", "NOP");

                    loader.Instance.update(dialog_id, display);
                    return;
                }
                // Only reauthorization handles 403; the message reports that a different account
                // was authorized than the gateway holds.
                if (http_status == 403)
                {
                    Dictionary<string, object> display = new Dictionary<string, object>();

                    string errorMessage = $"The account reauthorized does not match the current account. Please reauthorize with the correct account [403].";
                    string subject = $"{moduleConfig.uiProviderProperName} Error";

                    display.Add("view", "authorize");
                    display.Add("busy", false);
                    display.Add("errorMessage", errorMessage);
                    display.Add("subject", subject);
                    display.Add("body", "null");
                    display.Add("buttonOneText", "Retry");
                    display.Add("buttonOneHandler", "storage_mount");
                    display.Add("buttonOneEvent", moduleConfig.providerRetryEvent);
                    display.Add("buttonTwoText", "Exit");
                    display.Add("buttonTwoHandler", "exit");
                    display.Add("buttonTwoEvent", "NOP");

                    loader.Instance.update(dialog_id, display);
                    return;
                }
                if (http_status == 502)
                {
                    Dictionary<string, object> display = new Dictionary<string, object>();

                    string errorMessage = $"Unable to reauthorize your {moduleConfig.uiProviderProperName} account. Please try again. [502]";
                    string subject = $"{moduleConfig.uiProviderProperName} Error";

                    display.Add("view", "authorize");
                    display.Add("busy", false);
                    display.Add("errorMessage", errorMessage);
                    display.Add("subject", subject);
                    display.Add("body", "null");
                    display.Add("buttonOneText", "Retry");
                    display.Add("buttonOneHandler", "storage_mount");
                    display.Add("buttonOneEvent", moduleConfig.providerRetryEvent);
                    display.Add("buttonTwoText", "Exit");
                    display.Add("buttonTwoHandler", "exit");
                    display.Add("buttonTwoEvent", "NOP");

                    loader.Instance.update(dialog_id, display);
                    return;
                }
                if (http_status == 504)
                {
                    Dictionary<string, object> display = new Dictionary<string, object>();

                    string errorMessage = $"Unable to reach {moduleConfig.uiProviderProperName} [504].";
                    string subject = $"{moduleConfig.uiProviderProperName} Error";

                    display.Add("view", "authorize");
                    display.Add("busy", false);
                    display.Add("errorMessage", errorMessage);
                    display.Add("subject", subject);
                    display.Add("body", "null");
                    display.Add("buttonOneText", "Retry");
                    display.Add("buttonOneHandler", "storage_mount");
                    display.Add("buttonOneEvent", moduleConfig.providerRetryEvent);
                    display.Add("buttonTwoText", "Exit");
                    display.Add("buttonTwoHandler", "exit");
                    display.Add("buttonTwoEvent", "NOP");

                    loader.Instance.update(dialog_id, display);
                    return;
                }

                // For example, a recorded status of 0 yields "[cm-ra2-0]".
                string error_code = $"[cm-ra2-{http_status}]";
                string message_1 = $"Unexpected /sync/v2/sync_gateway response {error_code}";

                Exception exception = new Exception(message_1);
                string severId = Sentry.SendErrorToSentry(exception, method_name: "ReauthorizeGateway", reason: SharpRaven.Data.ErrorLevel.Error, message_prefix: "", message_postfix: "Unexpected exception " + error_code);

                ((logger)App.runtime.services["logger"]).log($"{message_1} [{severId}]");

                loader.Instance.close_no_exit(dialog_id);

                message_1 = $"Sorry. There was an unexpected error. {error_code} [{severId}]";

                confirm_window.window.show_confirm_dialog_with_cancel(moduleConfig.uiTitle, "Sorry. There was an unexpected error. " + error_code, "", false, null, "Close", true, false);

                return;
            }
            else
            {
               
                // The daemon call has succeeded; the code below polls until the daemon reports the
                // provider as authorized.
                try
                {

                    bool check_success = false;
                    int retryCount = 30;
                    int sleepTime = 1000;
                    ArrayList authorizationErrors = null;

                    // Waits 5 s before the first check. With 30 checks one second apart, the worst
                    // case is about 34 s plus call time.
                    Thread.Sleep(5000);

                    while (retryCount > 0 && !check_success)
                    {

                        // An empty list means authorized. A null result throws on Count and is
                        // handled by the catch below, which returns with the window still open.
                        authorizationErrors = sync_monitor.check_authorized_provider();
                        if (authorizationErrors.Count == 0)
                        {

                            check_success = true;
                            ((logger)App.runtime.services["logger"]).log($"After reauthorization check_authorized() returned authorized.");
                            break;
                        }
                        // The sleep is skipped after the last check, so 30 checks take 29 sleeps.
                        retryCount -= 1;
                        if (retryCount > 0)
                        {
                            Thread.Sleep(sleepTime);
                        }
                    }

                    // unexpected response problem
                    if (check_success == false)
                    {
                        // Only the first reported error is used; its mount path and local path
                        // identify the gateway.
                        var resp = authorizationErrors[0] as Dictionary<string, object>;

                        Dictionary<string, string> parameters = new Dictionary<string, string>();

                        string gateway_path_name = resp["sync.gateway.mount.path"] as string;

                        parameters.Add("gatewayPathName", gateway_path_name);

                        gateway_path_name = gateway_path_name.Replace("/", "\\");

                        // Forward slashes become backslashes before joining. For example, local
                        // path "C:\Sync" and mount path "/Team/Docs" give "C:\Sync\Team\Docs".
                        string _LocalGatewayPath = (resp["sync.folder.local.path"] as string) + gateway_path_name;

                        parameters.Add("localSyncFolder", _LocalGatewayPath);

                        string pn = (string)resp["sync.gateway.mount.path"];
                        // The segment after the leading slash is the gateway name, "Team" for
                        // "/Team/Docs". A path with no slash makes this index throw
                        // IndexOutOfRangeException.
                        string gatewayName = pn.Split('/')[1];

                        loader.Instance.close_no_exit(dialog_id);

                        // The window closes and sync_monitor's reauthorize prompt is shown in its
                        // place.
                        sync_monitor.displayCanopyReauthorize();

                        ((logger)App.runtime.services["logger"]).log($"After authorizing the check_authorized() returned 403. The user is not authorized with {gatewayName}.");

                        return;
                    }
                }
                catch (Exception e)
                {
                    ((logger)App.runtime.services["logger"]).log($"after reathorization check_authorization : {e.Message}");
                    ((logger)App.runtime.services["logger"]).log($"Stack Trace : {e.StackTrace}");
                    // An exception from the checks is logged and reported, and the method returns
                    // without closing the window.
                    Sentry.SendErrorToSentry(e, "after reauthorization check_authorization unexpected exception", SharpRaven.Data.ErrorLevel.Error);
                    return;
                }

                // Clearing sync_monitor.monitorPauseRequest lets monitoring resume after a
                // successful reauthorization.
                sync_monitor.monitorPauseRequest = false;

                ((logger)App.runtime.services["logger"]).log("Gateway reauthorized [" + moduleConfig.staticGatewayRemotePath + "]");

                // The folder is opened before the authorize window closes.
                openSyncFolder();
                

                loader.Instance.close_no_exit(dialog_id);

                // sleep 5
                System.Threading.Thread.Sleep(5000);

                // retry all failed.
                ((logger)App.runtime.services["logger"]).log("Retrying all failures");
                // After a further 5 s pause, failed transfers are retried through
                // monitor.retry_all_failures(false).
                monitor.retry_all_failures(false);
            }

        }

        /// <summary>
        /// Checks whether sign-out can proceed and reports a blocking reason through failureReason;
        /// the result is true exactly when that reason is 0. It first marks the deauthorize window
        /// busy.
        /// </summary>
        public static bool verify_deauthorize(out int failureReason)
        {
            failureReason = 0;

            int dialog_id;
            loader.Instance.get_dialog_id("link_storage", "deauthorize", out dialog_id);

            Dictionary<string, object> prompt = new Dictionary<string, object>();

            // We haven't started yet. Re-use the authorize window since it is a good fit.
            prompt.Add("view", "deauthorize");
            prompt.Add("busy", true);
            prompt.Add("errorMessage", "");

            loader.Instance.update(dialog_id, prompt);
            Thread.Sleep(250);

            try
            {
                { // Simply verify a gateway exists.
                    // Only the existence of a gateway is checked; its contents are not examined.
                    var gateways = SyncGateway.GetSyncGateways(moduleConfig.staticSyncDaemonUrl);
                    if (gateways == null || gateways.Count == 0)
                    {
                        failureReason = 1;
                    }
                }
            }
            catch (WebException)
            {
                // Any WebException, with or without a reply, counts as reason 3.
                failureReason = 3;
            }
            catch (Exception exception)
            {
                // Reported to Sentry with the same code that the dispatch prompt shows.
                failureReason = 4;
                string error_code = "[cm_dauth-x1]";
                Sentry.SendErrorToSentry(exception, method_name: "storage_mount", reason: SharpRaven.Data.ErrorLevel.Error, message_prefix: "storage_mount", message_postfix: "Unexpected exception " + error_code);
            }

            // Go through all the folders and check if there are changes not uploaded.
            ArrayList pendingUploads = new ArrayList();
            { // Verify there are no files that have not uploaded.
                ArrayList pendings = null;

                // Only WebException is caught here. Any other exception from GetSyncPending leaves
                // this method and reaches the try/finally in dispatch.
                try
                { 
                    pendings = SyncPending.GetSyncPending(moduleConfig.staticSyncDaemonUrl);
                }
                catch (WebException)
                {
                    failureReason = 3;
                }

                // A null or empty pending list counts as no pending uploads.
                if (pendings != null && pendings.Count > 0)
                {
                    foreach (Dictionary<string, object> pending in pendings)
                    {
                        string sync_pending_category;
                        windows_support.get_string_value(pending, "sync.pending.category", out sync_pending_category);

                        string sync_pending_action;
                        windows_support.get_string_value(pending, "sync.pending.action", out sync_pending_action);

                        // An entry blocks sign-out only when its category is dirty, failed or
                        // transfer and its action is push. For example, a failed pull does not
                        // block.
                        if ((sync_pending_category == "dirty" || sync_pending_category == "failed" || sync_pending_category == "transfer") && (sync_pending_action == "push"))
                            pendingUploads.Add(pending);
                    }
                }
            }

            if (pendingUploads.Count > 0)
            {
                // Set last, so pending uploads override a 1, 3 or 4 from the earlier checks. For
                // example, a failed gateway listing (3) followed by two pending pushes reports 2.
                failureReason = 2;
            }

            return failureReason == 0;
        }

        /// <summary>
        /// Calls SyncGateway.RegisterGateway repeatedly until a call returns a storage result, the
        /// daemon cannot be reached, the retries run out or registerGatewayStopRequest becomes
        /// true. It returns true only for a non-null result, which is recorded as status 200.
        /// </summary>
        public static bool RegisterGateway(Dictionary<string,object> gatewayCredentials, out int http_status, out Dictionary<string,object> storage, out bool timed_out, out bool unable_to_connect)
        {
            storage = null;
            http_status = 0;
            timed_out = false;
            unable_to_connect = false;

            // Reset on entry, so only a stop request made while the loop is running ends it.
            moduleConfig.registerGatewayStopRequest = false;

            // After 60 failed attempts, each followed by a one-second sleep, the 61st failure sets
            // timed_out instead of sleeping. That makes up to 61 attempts over about a minute.
            int retryCount = 60; // wait 1 minute.
            int sleepTime = 1000; // retry after a second.
            while ((moduleConfig.registerGatewayStopRequest == false) && (http_status != 200) && (timed_out == false) && (unable_to_connect == false))
            {
                try
                {
                    storage = SyncGateway.RegisterGateway(moduleConfig.staticSyncDaemonUrl, moduleConfig.staticGatewayRemotePath, moduleConfig.providerGatewayUrl, gatewayCredentials);
                    // A null result leaves http_status unchanged, so the loop retries it like an
                    // HTTP error.
                    if (storage != null)
                        http_status = 200;
                }
                catch (WebException e)
                {
                    // No HTTP reply ends the loop at once without retrying. An HTTP error status
                    // is recorded and retried, so a persistent 400 ends as a time-out with
                    // http_status left at 400.
                    if (e.Response == null)
                    {
                        unable_to_connect = true;
                    }
                    else
                    {
                        http_status = (int)((HttpWebResponse)e.Response).StatusCode;
                    }
                }

                // Both a null result and an HTTP error reach this retry step. Exceptions other
                // than WebException are not caught here and leave the method.
                if ((http_status != 200) && (unable_to_connect == false))
                {
                    if (retryCount > 0)
                    {
                        retryCount -= 1;
                        Thread.Sleep(sleepTime);
                    }
                    else
                    {
                        timed_out = true;
                    }
                }
            }

            // A stop request, a time-out or a lost connection returns false, with the out flags
            // telling which one occurred.
            return http_status == 200;
        }

        /// <summary>
        /// Same loop, limits and out parameters as RegisterGateway, but each attempt calls
        /// SyncGateway.ReauthorizeGateway. The two helpers share registerGatewayStopRequest.
        /// </summary>
        public static bool ReauthorizeGateway(Dictionary<string, object> gatewayCredentials, out int http_status, out Dictionary<string, object> storage, out bool timed_out, out bool unable_to_connect)
        {
            storage = null;
            http_status = 0;
            timed_out = false;
            unable_to_connect = false;

            moduleConfig.registerGatewayStopRequest = false;

            int retryCount = 60; // wait 1 minute.
            int sleepTime = 1000; // retry after a second.
            while ((moduleConfig.registerGatewayStopRequest == false) && (http_status != 200) && (timed_out == false) && (unable_to_connect == false))
            {
                try
                {
                    storage = SyncGateway.ReauthorizeGateway(moduleConfig.staticSyncDaemonUrl, moduleConfig.staticGatewayRemotePath, moduleConfig.providerGatewayUrl, gatewayCredentials);
                    if (storage != null)
                        http_status = 200;
                }
                catch (WebException e)
                {
                    if (e.Response == null)
                    {
                        unable_to_connect = true;
                    }
                    else
                    {
                        // The last HTTP error status is left for reauthorizeStorage to read after
                        // the loop, for example 403.
                        http_status = (int)((HttpWebResponse)e.Response).StatusCode;
                    }
                }

                if ((http_status != 200) && (unable_to_connect == false))
                {
                    if (retryCount > 0)
                    {
                        retryCount -= 1;
                        Thread.Sleep(sleepTime);
                    }
                    else
                    {
                        timed_out = true;
                    }
                }
            }

            return http_status == 200;
        }

        /// <summary>
        /// Performs sign-out in order: list sync folders, delete them in the daemon, delete every
        /// gateway, reset state and menu, unregister the cloud provider, restart Explorer, remove
        /// the registry value, then delete local folders. It stops at the first failure with a
        /// reason and context; reason 1 comes only after all other steps are done.
        /// </summary>
        public static bool deauthorize_mount(out int failureReason, out string failureContext)
        {
            failureReason = 0;
            failureContext = null;

            int dialog_id;
            loader.Instance.get_dialog_id("link_storage", "deauthorize", out dialog_id);

            Dictionary<string, object> prompt = new Dictionary<string, object>();

            // We haven't started yet. Re-use the authorize window since it is a good fit.
            prompt.Add("view", "deauthorize");
            prompt.Add("busy", true);
            prompt.Add("errorMessage", "");

            // Sets busy with a blank error message, then pauses 250 ms before the blocking calls.
            loader.Instance.update(dialog_id, prompt);
            Thread.Sleep(250);
       

            ArrayList syncFolders = null;
            try
            {
                syncFolders = SyncFolder.GetSyncFolders(moduleConfig.staticSyncDaemonUrl);

                // A null result from the daemon means refused. The code "[cm-dauth-sf-notallowed]"
                // is both shown to the user and sent to Sentry.
                if (syncFolders == null)
                {
                    failureReason = 4;
                    Exception e1 = new Exception("GetSyncFolders not allowed");
                    failureContext = "[cm-dauth-sf-notallowed]";
                    Sentry.SendErrorToSentry(e1, method_name: "storage_mount::deauthorize_mount", reason: SharpRaven.Data.ErrorLevel.Error, message_prefix: "", message_postfix: "Unexpected exception " + failureContext);
                    return false;
                }
            }
            catch (WebException exception)
            {
                if (exception.Response == null)
                {
                    failureReason = 3;
                    return false;
                }

                // An HTTP error reply puts its status into the context, for example
                // "[cm-deauthorize_mount-getsf-404]".
                failureContext = $"[cm-deauthorize_mount-getsf-{(int)((HttpWebResponse)exception.Response).StatusCode}]";
                failureReason = 4;
                return false;

            }
            catch (Exception exception)
            {
                // For other exceptions, the exception's own message goes into the context shown to
                // the user.
                failureContext = $"[cm-deauthorize_mount-getsf-{exception.Message}]";
                failureReason = 4;
                Sentry.SendErrorToSentry(exception, "canopy_mount", SharpRaven.Data.ErrorLevel.Error, "deauthorize_mount", "", "Unexpected exception " + failureContext);
                return false;
            }

            // Up to three passes over the folder deletes. success becomes true after the first
            // delete in a pass, and a 503 retries the whole pass at once without waiting. An empty
            // folder list never sets success, so the loop runs three empty passes and then
            // continues.
            int retryCount = 3;
            bool success = false;
            while (success==false && retryCount > 0)
            {
                retryCount -= 1;
             try
            {
                foreach (Dictionary<string, object> entry in syncFolders)
                {
                    // Each delete uses the folder's local and remote paths from the daemon
                    // listing. Exceptions other than WebException are not caught here and leave
                    // the method.
                    SyncFolder.DeleteFolder(moduleConfig.staticSyncDaemonUrl, entry["sync.folder.local.path"].ToString(), entry["sync.folder.remote.path"].ToString());
                    success = true;
                }
                }
            catch (WebException exception)
            {
                if (exception.Response == null)
                {
                    failureReason = 3;
                    return false;
                }                

                int http_status = (int)((HttpWebResponse)exception.Response).StatusCode;
                if (http_status == 503) // Service Unavailable. Usually because the service is busy doing the same operations.
                {
                    // With three 503 replies in a row, the first two leave retryCount at 2 and 1
                    // and loop again; the third leaves 0 and returns reason 5.
                    if (retryCount == 0)
                    {
                        failureContext = $"[cm-deauthorize_mount-deletesf-{(int)((HttpWebResponse)exception.Response).StatusCode}]";
                        failureReason = 5;
                        return false;
                    }
                }
                else
                {
                    // Any other HTTP status stops at once with reason 4.
                    failureContext = $"[cm-deauthorize_mount-deletesf-{(int)((HttpWebResponse)exception.Response).StatusCode}]";
                    failureReason = 4;
                    return false;
                }
            }
            }

            try
            {
                var gateways = SyncGateway.GetSyncGateways(moduleConfig.staticSyncDaemonUrl);
                // Every gateway the daemon lists is deleted. A null list throws and reaches the
                // generic catch below with a "dg" context code.
                foreach (Dictionary<string, object> entry in gateways)
                {
                    bool success_1 = SyncGateway.DeleteGateway(moduleConfig.staticSyncDaemonUrl, entry["sync.gateway.mount.path"].ToString());
                }

                // State and menu are reset before the local folders are deleted, so a later folder
                // failure still leaves the app shown as signed out.
                canopyState.setCanopySignin(false);
                canopyState.setCanopyState("Default");
                canopyState.setCanopySyncFolder("");

                menu.setOpenSyncFolder(false);
                menu.setAppSigninVisibility(true);
                menu.setAppSignoutVisibility(false);

                menu.setAppReauthorizeVisibility(false);               

                // The cloud storage provider is unregistered and Explorer restarted. Then the
                // current-user registry value named by the gateway GUID is removed from under the
                // product root.
                windows_support.remove_cloud_storage_provider(moduleConfig.providerBaseFolderName, moduleConfig.staticCloudStorageProviderAccount, moduleConfig.staticCloudStorageProviderClsid);
                Utils.restart_explorer();

                windows_support.update_registry.windows_registry_remove(RegistryHive.CurrentUser, moduleConfig.staticWindowsGatewayRegistryKeyRoot, moduleConfig.staticGatewayGuid);

                ((logger)App.runtime.services["logger"]).log($"Deauthorized Gateway completed.");

                // Local folders are removed last, and the first folder that still exists stops the
                // loop.
                foreach (Dictionary<string, object> entry in syncFolders)
                {
                    Boolean removing_mount_success = remove_sync_mount(entry["sync.folder.local.path"].ToString());
                    if (removing_mount_success)
                    {
                        ((logger)App.runtime.services["logger"]).log($"Removed SyncFolder [{entry["sync.folder.local.path"]}]");
                    }
                    else
                    {
                        ((logger)App.runtime.services["logger"]).log($"SyncFolder [{entry["sync.folder.local.path"]}] files were not completely removed.");
                        failureReason = 1;
                        failureContext = $"{entry["sync.folder.local.path"]}";
                        // Saved so that delete_sync_folder can retry removing this folder without
                        // repeating the rest of sign-out.
                        moduleConfig.syncFolderToDelete = entry["sync.folder.local.path"].ToString();
                        return false;
                    }
                }

                return true;
            }
            catch (WebException exception)
            {
                // WebExceptions here come from listing or deleting gateways, so the context code
                // uses "dg".
                if (exception.Response == null)
                {
                    failureReason = 3;
                    return false;
                }
                failureContext = $"[cm-deauthorize_mount-dg-{(int)((HttpWebResponse)exception.Response).StatusCode}]";
                failureReason = 4;
                return false;

            }
            catch (Exception exception)
            {
                // The context ends with " 2", for example "[cm-deauthorize_mount-dg-Access denied
                // 2]".
                failureContext = $"[cm-deauthorize_mount-dg-{exception.Message} 2]";             
                failureReason = 4;
                Sentry.SendErrorToSentry(exception, "canopy_mount", SharpRaven.Data.ErrorLevel.Error, "deauthorize_mount", "", "Unexpected exception " + failureContext);
                return false;
            }
        }

        /// <summary>
        /// Registers the daemon with GalmeTix before any gateway work. On failure it closes
        /// the dialog, shows an error and returns false, and registerStorage stops there. The error
        /// code reflects the single catch that ran: "[cm-id-connect]", "[cm-id-" plus the HTTP
        /// status, for example "[cm-id-401]", or "[cm-id-x]".
        /// </summary>
        public static bool initializeGalmeTix(int dialogId)
        {
            bool unable_to_progress = false;
            bool websocket_protocol_unauthorized = false;
            bool unexpected_error = false;
            int websocket_protocol_status = 0;

            try
            {
                // A SocketException, or a WebException without a reply, counts as unable to
                // connect; a WebException with a reply records its status.
                GalmeTix.RegisterDaemonGalmeTix();
            }
            catch (SocketException exception)
            {
                ((logger)App.runtime.services["logger"]).log("Registering with GalmeTix unable to connect : " + exception.Message);
                unable_to_progress = true;
            }
            catch (WebException exception)
            {
                if (exception.Response != null)
                {
                    // The reply's status becomes the numeric part of the error code shown to the
                    // user.
                    websocket_protocol_status = (int)((HttpWebResponse)exception.Response).StatusCode;
                    var temp = exception.Message;
                    websocket_protocol_unauthorized = true;
                    ((logger)App.runtime.services["logger"]).log("Registering with GalmeTix web exception : " + exception.Message);
                }
                else
                {
                    ((logger)App.runtime.services["logger"]).log("Registering with GalmeTix unable to connect : " + exception.Message);
                    unable_to_progress = true;
                }
            }
            catch (Exception exception)
            {
                // Only unexpected exceptions are sent to Sentry; the two connection cases are only
                // logged.
                unexpected_error = true;
                ((logger)App.runtime.services["logger"]).log("Registering with GalmeTix Unexpected Error : " + exception.Message);
                ((logger)App.runtime.services["logger"]).log("Stack Trace : " + exception.StackTrace);
                Sentry.SendErrorToSentry(exception, "Registering with GalmeTix unexpected exception", SharpRaven.Data.ErrorLevel.Error);
            }

            if (unable_to_progress || websocket_protocol_unauthorized || unexpected_error)
            {
                loader.Instance.close_no_exit(dialogId);
                string error_code = "[cm-id-";
                if (unable_to_progress)
                    error_code += "connect]";
                if (websocket_protocol_unauthorized)
                    error_code += websocket_protocol_status.ToString() + "]";
                if (unexpected_error)
                    error_code += "x]";
                confirm_window.window.show_confirm_dialog_with_cancel(moduleConfig.uiTitle, "Sorry. There was an unexpected error. " + error_code, "", false, null, "Close", true, false);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Creates the local sync folder and wires it up. Exclusions and change webhooks come
        /// first, then the folder on disk, the daemon's sync folder, a refresh, the cloud storage
        /// provider registration and an Explorer restart. It returns false after a disk or daemon
        /// failure; exceptions from the exclusion and webhook steps go to the caller.
        /// </summary>
        public static bool setupSyncFolder(string syncDaemonUrl, string syncFolderRemoteBase, string cloudStorageProviderName, string cloudStorageProviderAccount, string cloudStorageProviderIcon, string cloudStorageProviderClsid, out string updatedLocalGatewayPath)
        {
            updatedLocalGatewayPath = null;

            // RegisterSyncExclusions throws when the daemon refuses the listing, which ends setup
            // before any folder is touched.
            RegisterSyncExclusions();

            sync_daemon.RegisterSyncFolderChangeWebhooks();

            // The local path is the one configured for the app. The remote base, provider id,
            // account, icon and clsid come from the parameters.
            string dir = welderix_config.getConfiguredSyncFolder();
            string updatedSyncFolderPath = dir;

            if (Directory.Exists(updatedSyncFolderPath))
            {

                var dirs = Directory.GetDirectories(updatedSyncFolderPath);
                var files = Directory.GetFiles(updatedSyncFolderPath);
                // A folder that exists but is empty is reused. One with any files or subfolders is
                // renamed aside so the new sync folder starts empty.
                if (dirs.Length > 0 || files.Length > 0)
                {

                    try
                    {

                        // The old folder keeps its contents under a suffixed name. For example,
                        // "C:\Sync" becomes "C:\Sync-12345", where 12345 is the value from
                        // to_epoch.
                        var move_dir = $"{updatedSyncFolderPath}-{windows_support.to_epoch(System.DateTime.Now).ToString()}";
                        Directory.Move(updatedSyncFolderPath, move_dir);


                    }
                    catch (Exception exception)
                    {
                        var message = $"Cannot move existing folder specified in config file [{updatedSyncFolderPath}]. Unexpected exception [{exception.Message}]";

                        ((logger)App.runtime.services["logger"]).log(message);
                        ((logger)App.runtime.services["logger"]).log("Stack Trace : " + exception.StackTrace);
                        Sentry.SendErrorToSentry(exception, message, SharpRaven.Data.ErrorLevel.Error);

                        // Cannot change the name. Ask the user to contact the Windows admin
                        var prompt = $"Sorry. The sync folder cannot be created. The folder specified in the config file exists and cannot be moved to allow a new folder to be created. [{updatedSyncFolderPath}]\r\n\r\nPlease contact your Windows admin to resolve.";

                        // Both disk failures show their own confirm window with an Exit button and
                        // return false; registerStorage then also shows its "[403]" prompt.
                        confirm_window.window.show_confirm_dialog_with_cancel(moduleConfig.staticProductName, prompt, "", false, null, "Exit", true, true);
                        return false;
                    }
                }

            }

            try
            {
                // CreateDirectory does nothing when the folder already exists, so the empty-folder
                // case passes straight through.
                Directory.CreateDirectory(updatedSyncFolderPath);
            }
            catch (Exception exception)
            {
                var message = $"Cannot create location specified in config file [{updatedSyncFolderPath}]. Unexpected exception [{exception.Message}]";

                ((logger)App.runtime.services["logger"]).log(message);
                ((logger)App.runtime.services["logger"]).log("Stack Trace : " + exception.StackTrace);
                Sentry.SendErrorToSentry(exception, message, SharpRaven.Data.ErrorLevel.Error);

                // Cannot change the name. Ask the user to move the config file
                var prompt = $"Sorry. The sync folder cannot be created. The folder specified in the config file cannot be created. [{updatedSyncFolderPath}]\r\n\r\nPlease contact your Windows admin to resolve.";

                confirm_window.window.show_confirm_dialog_with_cancel(moduleConfig.staticProductName, prompt, "", false, null, "Exit", true, true);
                return false;
            }

            // Set only once the folder exists, so callers see null after either disk failure.
            updatedLocalGatewayPath = updatedSyncFolderPath;

            string reason;
            string status;

         
            Dictionary<string, object> localSyncFolder = SyncFolder.CreateSyncFolder(syncDaemonUrl, updatedSyncFolderPath, syncFolderRemoteBase, false, true, true, 0, 15, out reason, out status);            
            // A null result is the daemon's refusal. The reason and status from the call are
            // logged and sent to Sentry, and no user window is shown here.
            if (localSyncFolder == null)
            {
                string prompt1 = $"/sync/v2/sync_folder return null [Xreason: {reason}] [Xstatus: {status}] ";
                ((logger)App.runtime.services["logger"]).log(prompt1);

                Exception e1 = new Exception("ALERT: /sync/v2/sync_folder return 403");
                Sentry.SendErrorToSentry(e1, prompt1, SharpRaven.Data.ErrorLevel.Error);
                return false;
            }

            ((logger)App.runtime.services["logger"]).log("New Sync Folder configured at : " + updatedSyncFolderPath);

            try
            {
                // A refresh failure is logged and reported but does not stop setup.
                SyncSpaceRefresh.SpaceRefresh(syncDaemonUrl, updatedSyncFolderPath, false);
            }
            catch (Exception exception)
            {
                string prompt1 = $"Unexpected exception refreshing the sync folder. [setupSyncFolder] [{exception.Message}] ";
                ((logger)App.runtime.services["logger"]).log(prompt1);
                Sentry.SendErrorToSentry(exception, prompt1, SharpRaven.Data.ErrorLevel.Error);
            }

            // The discarded out value is the registration's extra result. Registration goes ahead
            // even if the refresh failed.
            windows_support.register_cloud_storage_provider(cloudStorageProviderName, updatedSyncFolderPath, cloudStorageProviderAccount, cloudStorageProviderIcon, cloudStorageProviderClsid, true, out _);

            ((logger)App.runtime.services["logger"]).log("Registered Cloud Storage Provider for " + updatedSyncFolderPath);

            // Explorer is restarted after the provider is registered, just as deauthorize_mount
            // restarts it after unregistering.
            Utils.restart_explorer();

            // wait some time for file explorer to restart
            System.Threading.Thread.Sleep(4000);

            return true;
        }

        /// <summary>
        /// Makes sure six wildcard patterns are registered with the daemon as exclusions. Only
        /// patterns not already listed are registered, so repeated sign-ins add no duplicates.
        /// </summary>
        public static void RegisterSyncExclusions()
        {
            // Define global exclusions for the sync process (do not sync vs do not create file/folder)
            string gfExcludeNewFolderPattern = $"*\\New folder*";
            bool RegisterGfExcludeNewFolderPattern = true;

            string gfSkipTildaFiles = $"*\\~*";
            bool RegisterSkipTildaFiles = true;
            string gfSkipWordDocs = $"*\\*.~*";
            bool RegisterSkipWordDocs = true;

            string gfSkipDsStore = $"*\\.DS_Store";
            bool RegisterSkipDsStore = true;

            string gfSkipThumbs = $"*\\Thumbs.db*";
            bool RegisterSkipThumb = true;

            string gfSkipLockFiles = $"*\\*.lock"; // MS Project writes load.lock and save.lock which conflict with all save overwrite.
            bool RegisterSkipLockFiles = true;

            // A null result means the daemon refused the listing. The exception goes up through
            // setupSyncFolder to registerStorage's generic catch.
            ArrayList exclusions = SyncExclusion.ListExclusions(moduleConfig.staticSyncDaemonUrl);
            if (exclusions == null)
            {
                throw new Exception("ASSERT ListExlusions() return null (403)");
            }

            // Matching is an exact, case-sensitive comparison on sync.exclusion.local.path, so a
            // pattern stored with other case is registered again. The else-if chain lets each
            // entry clear at most one flag.
            foreach (Dictionary<string, object> exclusion in exclusions)
            {
                if ((string)exclusion["sync.exclusion.local.path"] == gfSkipDsStore)
                {
                    RegisterSkipDsStore = false;
                }
                else if ((string)exclusion["sync.exclusion.local.path"] == gfSkipLockFiles)
                {
                    RegisterSkipLockFiles = false;
                }
                else if ((string)exclusion["sync.exclusion.local.path"] == gfExcludeNewFolderPattern)
                {
                    RegisterGfExcludeNewFolderPattern = false;
                }
                else if ((string)exclusion["sync.exclusion.local.path"] == gfSkipTildaFiles)
                {
                    RegisterSkipTildaFiles = false;
                }
                else if ((string)exclusion["sync.exclusion.local.path"] == gfSkipWordDocs)
                {
                    RegisterSkipWordDocs = false;
                }
                else if ((string)exclusion["sync.exclusion.local.path"] == gfSkipThumbs)
                {
                    RegisterSkipThumb = false;
                }
            }

            // The patterns are registered in a different order than they are declared, but each
            // pattern at most once per call.
            if (RegisterSkipDsStore == true)
            {
                SyncExclusion.RegisterExclusion(moduleConfig.staticSyncDaemonUrl, gfSkipDsStore);
                ((logger)App.runtime.services["logger"]).log("Registered [" + gfSkipDsStore + "] exclusion with Sync Daemon.");
            }

            if (RegisterSkipLockFiles == true)
            {
                SyncExclusion.RegisterExclusion(moduleConfig.staticSyncDaemonUrl, gfSkipLockFiles);
                ((logger)App.runtime.services["logger"]).log("Registered [" + gfSkipLockFiles + "] exclusion with Sync Daemon.");
            }

            if (RegisterGfExcludeNewFolderPattern == true)
            {
                SyncExclusion.RegisterExclusion(moduleConfig.staticSyncDaemonUrl, gfExcludeNewFolderPattern);
                ((logger)App.runtime.services["logger"]).log("Registered [" + gfExcludeNewFolderPattern + "] exclusion with Sync Daemon.");
            }

            if (RegisterSkipTildaFiles == true)
            {
                SyncExclusion.RegisterExclusion(moduleConfig.staticSyncDaemonUrl, gfSkipTildaFiles);
                ((logger)App.runtime.services["logger"]).log("Registered [" + gfSkipTildaFiles + "] exclusion with Sync Daemon.");
            }

            if (RegisterSkipWordDocs == true)
            {
                SyncExclusion.RegisterExclusion(moduleConfig.staticSyncDaemonUrl, gfSkipWordDocs);
                ((logger)App.runtime.services["logger"]).log("Registered [" + gfSkipWordDocs + "] exclusion with Sync Daemon.");
            }

            if (RegisterSkipThumb == true)
            {
                SyncExclusion.RegisterExclusion(moduleConfig.staticSyncDaemonUrl, gfSkipThumbs);
                ((logger)App.runtime.services["logger"]).log("Registered [" + gfSkipThumbs + "] exclusion with Sync Daemon.");
            }

            ((logger)App.runtime.services["logger"]).log("Verified sync daemon exclusions.");
        }

        /// <summary>
        /// Opens the first sync folder the daemon lists. Failures are logged and reported through
        /// one error window whose code names the failure type.
        /// </summary>
        public static void openSyncFolder()
        {
            bool connection_error = false;
            bool web_response_error_400 = false;
            bool web_response_general_error = false;
            bool exception_thrown = false;
            int http_status = 0;

            try
            {
                ArrayList syncFolders = SyncFolder.GetSyncFolders(moduleConfig.staticSyncDaemonUrl);
                if (syncFolders == null)
                {
                    throw new Exception("Not allowed to get sync folders when opening sync folder.");
                }
                if (syncFolders.Count == 0)
                {
                    throw new Exception("No sync folders when opening sync folder.");
                }
                // Only the entry at index 0 is opened; any other folders are ignored.
                Dictionary<string, object> syncFolder = (Dictionary<string, object>)syncFolders[0];
                // The local path is started through Process.Start. A missing path key throws
                // KeyNotFoundException, which is handled as an unexpected exception.
                Process.Start((string)syncFolder["sync.folder.local.path"]);
            }
            catch (SocketException exception)
            {
                ((logger)App.runtime.services["logger"]).log("open_sync_folder() unable to connect to sync daemon : " + exception.Message);
                connection_error = true;
            }
            catch (WebException exception)
            {
                if (exception.Response != null)
                {
                    http_status = (int)((HttpWebResponse)exception.Response).StatusCode;
                    var temp = exception.Message;
                    // HTTP 400 is separated from other statuses and sent to Sentry; other HTTP
                    // errors are only logged.
                    if (http_status == 400)
                    {
                        web_response_error_400 = true;
                        ((logger)App.runtime.services["logger"]).log("open_sync_folder() 400 error : " + exception.Message);
                        Sentry.SendErrorToSentry(exception, "open_sync_folder 400 exception", SharpRaven.Data.ErrorLevel.Error);
                    }
                    else
                    {
                        web_response_general_error = true;
                        ((logger)App.runtime.services["logger"]).log("open_sync_folder() web exception : " + exception.Message);
                    }
                }
                else
                {
                    ((logger)App.runtime.services["logger"]).log("open_sync_folder() unable to connect to sync daemon : " + exception.Message);
                    connection_error = true;
                }
            }
            catch (Exception exception)
            {
                exception_thrown = true;
                ((logger)App.runtime.services["logger"]).log("open_sync_folder : " + exception.Message);
                ((logger)App.runtime.services["logger"]).log("Stack Trace : " + exception.StackTrace);
                Sentry.SendErrorToSentry(exception, "open_sync_folder unexpected exception", SharpRaven.Data.ErrorLevel.Error);
            }

            // With no flag set, the folder opened and no window is shown.
            if (!connection_error && !web_response_error_400 && !web_response_general_error && !exception_thrown)
                return;

            // Only one catch runs, so one suffix is added. The result is
            // "[smenu-open_sync_folder-connect]", "...-400]", "...-x]" or the status, such as
            // "[smenu-open_sync_folder-503]".
            string error_code = "[smenu-open_sync_folder-";
            if (connection_error)
                error_code += "connect]";
            if (web_response_general_error)
                error_code += http_status.ToString() + "]";
            if (web_response_error_400)
                error_code += "400]";
            if (exception_thrown)
                error_code += "x]";

            confirm_window.window.show_confirm_dialog_with_cancel(moduleConfig.staticProductName, "Sorry. There was an unexpected error. " + error_code, "", false, null, "Close", true, false);
        }

        /// <summary>
        /// Removes a local folder tree in passes that tolerate locked files: delete what it can,
        /// then rename what remains and schedule it for deletion at reboot. It returns true only
        /// when the root no longer exists, so a scheduled-only deletion counts as false.
        /// </summary>
        public static bool remove_sync_mount(string syncFolderPath)
        {

            Dictionary<string, List<FolderProcessing.ChildFile>> mystruct = new Dictionary<string, List<FolderProcessing.ChildFile>>();
            FolderProcessing fp = new FolderProcessing(syncFolderPath);
            // get_children(true, ...) fills the dictionary with each folder path as a key and that
            // folder's files as the list.
            fp.get_children(true, mystruct);


            // Pass one deletes every file, ignoring any delete that fails, for example on a file
            // another process holds open.
            foreach (string folder in mystruct.Keys)
            {

                List<FolderProcessing.ChildFile> files = mystruct[folder];
                foreach (FolderProcessing.ChildFile file in files)
                {

                    try
                    {
                        File.Delete(file.file_path);                     
                    }
                    catch 
                    {
                    }
                }
            }


            // Delete Directories
            List<string> t_folders = new List<string>();

            // The keys are copied into a list and deleted from the last one back to index 1. If
            // get_children lists parents first, deeper folders go before the folders that hold
            // them, and index 0, the root, is kept for later.
            foreach (string folder in mystruct.Keys)
                t_folders.Add(folder);

            // start at 1. the parent folder is 0.
            for (int i = t_folders.Count - 1; i > 0; i--)
            {
                try
                {
                    // A recursive delete also removes any files still in that subtree; failures
                    // are ignored.
                    Directory.Delete(t_folders[i], true);
                }
                catch 
                {
                }


            }

            // A fresh scan finds only what survived pass one.
            mystruct = new Dictionary<string, List<FolderProcessing.ChildFile>>();
            fp = new FolderProcessing(syncFolderPath);
            fp.get_children(true, mystruct);

            foreach (string folder in mystruct.Keys)
            {

                var files = mystruct[folder];
                foreach (FolderProcessing.ChildFile file in files)
                {
                    // Each surviving file gets the epoch seconds as a suffix, for example
                    // "report.docx" becomes "report.docx.12345". That new name is the one
                    // scheduled for deletion at reboot.
                    var epoch_time_seconds = windows_support.to_epoch(System.DateTime.Now);
                    var oldName = file.file_path;
                    var newName = file.file_path + "." + epoch_time_seconds.ToString();
                    try
                    {
                        File.Move(oldName, newName);
                    }
                    catch (Exception exception)
                    {

                        ((logger)App.runtime.services["logger"]).log("Rename exception : " + exception.Message);
                    }

                    try
                    {
                        // Mark to be removed on restart. The rename above is an attempt to keep the other apps off this resource while welderix is fighting for it.
                        DeleteFileOnReboot(newName);
                    }
                    catch (Win32Exception e)
                    {
                        ((logger)App.runtime.services["logger"]).log($"DeleteFileOnReboot Win32Exception exception : {e.Message}");

                    }
                    catch (Exception ee)
                    {
                        ((logger)App.runtime.services["logger"]).log($"DeleteFileOnReboot exception : {ee.Message}");
                    }
                }

                // Mark directories for removal on restart
                t_folders = new List<string>();

                // Folders are scheduled in the same reverse order with the same root skip as in
                // pass one.
                foreach (string key in mystruct.Keys)
                    t_folders.Add(key);

                // start at 1. the parent folder is 0.
                for (int i = t_folders.Count - 1; i > 0; i--)
                {
                    try
                    {
                        DeleteFileOnReboot(t_folders[i]);
                    }
                    catch (Win32Exception e)
                    {
                        ((logger)App.runtime.services["logger"]).log($"DeleteFileOnReboot Win32Exception exception : {e.Message}");

                    }
                    catch (Exception ee)
                    {
                        ((logger)App.runtime.services["logger"]).log($"DeleteFileOnReboot exception : {ee.Message}");
                    }
                }

                // The root delete runs inside the folder loop, once per surviving folder. The root
                // is then scheduled for deletion at reboot whether or not the delete worked.
                try
                {
                    // Delete the root folder.
                    Directory.Delete(syncFolderPath, true);
                    DeleteFileOnReboot(syncFolderPath);
                }
                catch
                {

                    try
                    {
                        DeleteFileOnReboot(syncFolderPath);
                    }
                    catch (Win32Exception e)
                    {
                        ((logger)App.runtime.services["logger"]).log($"DeleteFileOnReboot Win32Exception exception : {e.Message}");

                    }
                    catch (Exception ee)
                    {
                        ((logger)App.runtime.services["logger"]).log($"DeleteFileOnReboot exception : {ee.Message}");
                    }

                }
            }

            // A root that was only scheduled still exists now, so the result stays false until the
            // reboot.
            if (Directory.Exists(syncFolderPath))
                return false;
            else
                return true;
        }

        /// <summary>
        /// Win32 MoveFileEx. With a null target and the delay flag, it records a deletion that
        /// happens when the system restarts. SetLastError lets a failure be read back through
        /// Win32Exception.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName,
        MoveFileFlags dwFlags);

        /// <summary>
        /// The flag values match the Win32 MOVEFILE_* constants. Only MOVEFILE_DELAY_UNTIL_REBOOT
        /// is used in this class.
        /// </summary>
        [Flags]
        enum MoveFileFlags
        {
            MOVEFILE_REPLACE_EXISTING = 0x00000001,
            MOVEFILE_COPY_ALLOWED = 0x00000002,
            MOVEFILE_DELAY_UNTIL_REBOOT = 0x00000004,
            MOVEFILE_WRITE_THROUGH = 0x00000008,
            MOVEFILE_CREATE_HARDLINK = 0x00000010,
            MOVEFILE_FAIL_IF_NOT_TRACKABLE = 0x00000020
        }

        /// <summary>
        /// Schedules path for deletion at the next reboot. A failed call builds a Win32Exception
        /// from the last error and catches it at once, so this method never reports failure, and
        /// callers' Win32Exception catches see nothing from it.
        /// </summary>
        public static void DeleteFileOnReboot(string path)
        {
            bool ret = MoveFileEx(path, null, MoveFileFlags.MOVEFILE_DELAY_UNTIL_REBOOT);

            try
            {
                if (!ret)
                    throw new Win32Exception();
            }
            catch (Win32Exception)
            {
            }
        }


        /// <summary>
        /// Maps virtualDriveLetter to virtualDriveMount and records the resulting device path and
        /// letter in canopyState. It returns false when a drive is already recorded, when the
        /// letter already maps to a device or when mounting fails.
        /// </summary>
        public static bool mountVirtualDrive(string virtualDriveLetter, string virtualDriveMount, string windowsProductRegistryKeyRoot)
        {

            string canopyInvalidDrive = null;
            canopyInvalidDrive = canopyState.getCanopyVirtualDrive();
            string canopyVirtualDrivePath = null;
            canopyVirtualDrivePath = canopyState.getCanopyVirtualDriveMount();

            if (canopyInvalidDrive != null && canopyVirtualDrivePath != null)
            {
                // A recorded drive blocks a new mount unless either stored value is "None". If
                // either value is null, the check is skipped.
                if (!(canopyInvalidDrive == "None" || canopyVirtualDrivePath == "None"))
                {

                    return false;
                }
            }

            // Is virtual drive mount point already mounted
            ArrayList volumes = DevicePathMapper.GetVolumes();
            // A volume counts as taken only when its letter matches and its device path is
            // non-empty.
            bool driveMapFound = false;
            foreach (DevicePathMapper.VolumeInfo volume in volumes)
            {
                // volume is already mounted.
                if ((virtualDriveLetter == volume.driveLetter) && (volume.devicePath != null && volume.devicePath != ""))
                {
                    driveMapFound = true;
                    break;
                }
            }

            //
            // the virtual drive letter is mount to another device path. Cannot use this drive letter.
            //
            if (driveMapFound)
                return false;


            // mount the virtual drive.
            bool success = DevicePathMapper.MountVirtualDrive(virtualDriveLetter, virtualDriveMount);
            // On success the device path is read back from the letter and stored before the letter
            // itself.
            if (success)
            {

                // Update our Windows DevicePath record

                string virtualDevicePath = DevicePathMapper.GetDevicePath(virtualDriveLetter);

                canopyState.setCanopyVirtualDriveMount(virtualDevicePath);
                canopyState.setCanopyVirtualDrive(virtualDriveLetter);

                return true;
            }

            return false;

        }

     
        /// <summary>
        /// Fills the static settings from the app config. A missing key throws KeyNotFoundException
        /// and leaves the fields already set in place. This must run before any flow, since every
        /// daemon call reads staticSyncDaemonUrl.
        /// </summary>
        public static void module_static_config(Dictionary<string, string> config)
        {
            moduleConfig.staticProductName = config["ui.title"];
            moduleConfig.staticProductId = config["product.id"];            
            moduleConfig.staticSyncDaemonUrl = config["daemon.sync.http.url"];
            moduleConfig.staticGatewayRemotePath = "/";
            moduleConfig.staticSyncFolderRemoteBase = config["drive.folder.remote.path"];
            moduleConfig.staticCloudStorageProviderId = config["windows.provider.storage_provider_id"];
            moduleConfig.staticCloudStorageProviderClsid = config["windows.provider.clsid"];
            moduleConfig.staticCloudStorageProviderAccount = config["windows.provider.account_id"];
            moduleConfig.staticCloudStorageProviderIcon = config["windows.provider.icon_resource"];
            moduleConfig.staticProductGuid = config["product.guid"];
            moduleConfig.staticGatewayGuid = config["gateway.guid"];
            moduleConfig.staticWindowsRegistryAppKey = config["windows.registry.key.app"];
            // The registry paths are joined with backslashes. For example, app key "Software\App",
            // product GUID "P" and gateway GUID "G" give the root "Software\App\P" and the key
            // "Software\App\P\G".
            moduleConfig.staticWindowsGatewayRegistryKeyRoot = $"{moduleConfig.staticWindowsRegistryAppKey}\\{ moduleConfig.staticProductGuid}";
            moduleConfig.staticWindowsGatewayRegistryKey = $"{moduleConfig.staticWindowsGatewayRegistryKeyRoot}\\{moduleConfig.staticGatewayGuid}";
            // Copied into providerGatewayUrl by the open prompts through module_provider_config.
            moduleConfig.staticCanopyGatewayUrl = config["canopy.gateway.http.url"];
           
           
        }

        /// <summary>
        /// Records the gateway, auth type, folder names and retry event the next flow uses. Both
        /// open prompts call it just before showing their prompt.
        /// </summary>
        public static void module_provider_config(string providerUrl, string authType, string providerBaseFolderName, string providerStorageFolderName, string retryEvent)
        {
            moduleConfig.providerGatewayUrl = providerUrl;
            moduleConfig.providerAuthType = authType;
            moduleConfig.providerBaseFolderName = providerBaseFolderName;
            moduleConfig.providerStorageFolderName = providerStorageFolderName;
            moduleConfig.providerRetryEvent = retryEvent;

            // DebugAssert.test checks that the URL starts with "http". A null URL makes StartsWith
            // throw NullReferenceException before the check runs.
            DebugAssert.test(moduleConfig.providerGatewayUrl.StartsWith("http"), $"Canopy provider url is not set [{moduleConfig.providerGatewayUrl}]");
        }



    }
}

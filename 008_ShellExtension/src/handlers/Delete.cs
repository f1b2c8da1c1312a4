/*
 * Runs a delete chosen from the shell context menu, in two stages. confirm_delete shows a prompt
 * whose OK action carries the selected paths as a "delete_window"/"delete" dispatch and whose
 * cancel goes to "NOP". When that dispatch arrives, dispatch starts a background task that deletes
 * one or several paths through delete_item while showing a modal progress dialog in the same
 * dialog_instance. delete_item asks the drive daemon for the item's status, deletes it from the
 * local file system, then asks the daemon to refresh the containing folder. Abort routes to
 * "cancel_delete", which sets a flag that the delete flows check before further dialogs or items.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Threading;
using System.Net;

using welderix.Util;

using static ShellExtension.ui.loader;
using ShellExtension.services;
using ShellExtension.ui.confirm_window;
using SharpRaven.Data;


namespace ShellExtension.handlers
{

    public static class Delete
    {
        //-- dispatch
        public static void dispatch (string view_name, Dictionary<string, object> parameters)
        {
            // Every view in this window expects the shared dialog_instance under "dialogInstance";
            // a missing key throws KeyNotFoundException before any view is handled.
            dialog_instance dialogInstance;

            dialogInstance = (dialog_instance)parameters["dialogInstance"];

            switch (view_name)
            {
                case "delete":
                {
                    // The delete runs on a thread-pool task, so this dispatch call returns at once
                    // and the progress and error dialogs are shown from that task. Exceptions
                    // other than WebException thrown inside it are not caught by the delete flows
                    // or by view_dispatcher.
                    Task.Run(() =>
                    {
                        Dictionary<string, object> continueParameters;
                        ArrayList context_paths;

                        continueParameters = (Dictionary<string, object>)parameters["continueParameters"];
                        context_paths = (ArrayList)continueParameters["paths"];

                        // A selection of exactly one path uses the single-item flow; every other
                        // count goes to the multi-item flow.
                        if (context_paths.Count == 1)
                        {
                            process_single_delete(context_paths[0].ToString() ,dialogInstance);
                        }
                        else
                        {
                            process_multi_delete(context_paths, dialogInstance);
                        }
                    });
                }
                break;

                case "cancel_delete":
                {
                    // This flag is how Abort takes effect. The multi-item loop checks it before
                    // each path, and both flows check it before showing any later dialog or
                    // closing the window.
                    dialogInstance.operation_canceled_dialog_closed = true;
                }
                break;

                case "processing":
                {
                    // do nothing. user must abort the extension
                }
                break;
                
                default:
                {
                    // Unknown view names trip an assertion in debug builds and are otherwise
                    // ignored.
                    Debug.Assert(false);
                }
                break;
            }
        }
        //-- end dispatch


        //-- confirm_delete
        public static void confirm_delete(ArrayList context_paths)
        {
            // Both branches build the same dispatch pair and differ only in the subtitle and the
            // log line: the subtitle names the item for one path and gives the count otherwise.
            if (context_paths.Count == 1)
            {
                string context_path, item_name;
                Dictionary<string, object> okDispatch, okParameters;
                Dictionary<string, object> cancelDispatch, cancelParameters;
                string title, subTitle, bodyMessage;
                string okText, cancelText;
                Boolean inDialog, isDefault, modal;

                context_path = context_paths[0].ToString();

                ((logger)App.runtime.services["logger"]).log("Confirming Delete [" + context_path + "]");

                // Only the last path segment is shown. For example, C:\Docs\report.txt gives the
                // subtitle "/RunBoldDelete report.txt?/RunNormal", with the markers kept in the
                // string passed to the dialog.
                item_name = Path.GetFileName(context_path);

                okDispatch = new Dictionary<string, object>();
                okParameters = new Dictionary<string, object>();
                // The ArrayList itself is passed along, so the later "delete" view reads the same
                // list back from continueParameters["paths"].
                okParameters.Add("paths", context_paths);

                // These names match the "delete_window" case in view_dispatcher and the "delete"
                // case of dispatch, which reads "paths" from continueParameters.
                okDispatch.Add("continueWindow", "delete_window");
                okDispatch.Add("continueView", "delete");
                okDispatch.Add("continueParameters", okParameters);

                cancelDispatch = new Dictionary<string, object>();
                cancelParameters = new Dictionary<string, object>();

                // Cancel is routed to the "NOP" window, which view_dispatcher ignores, so
                // cancelling starts no further work.
                cancelDispatch.Add("cancelWindow", "NOP");
                cancelDispatch.Add("cancelView", "");
                cancelDispatch.Add("cancelParameters", cancelParameters);


                title = "";
                subTitle = "/RunBoldDelete " + item_name + "?/RunNormal";
                bodyMessage = "Delete may not be undoable. Please confirm you want to delete from cloud storage and the file system.";
                
                okText = "Delete";
                cancelText = "Cancel";
                inDialog = true; isDefault = true; modal = false;

                // show the confirm window, or in-dialog prompt
                window.show_confirm_dialog(title, subTitle, bodyMessage, okText, cancelText, inDialog, isDefault, modal, okDispatch, cancelDispatch);
            }
            else
            {
                // multi-select delete confirmation

                int iContextPath = context_paths.Count;

                ((logger)App.runtime.services["logger"]).log("Confirming Delete [" + iContextPath + " items]");

                Dictionary<string, object> okDispatch, okParameters;
                Dictionary<string, object> cancelDispatch, cancelParameters;
                string title, subTitle, bodyMessage;
                string okText, cancelText;
                Boolean inDialog, isDefault, modal;

                okDispatch = new Dictionary<string, object>();
                okParameters = new Dictionary<string, object>();
                okParameters.Add("paths", context_paths);

                okDispatch.Add("continueWindow", "delete_window");
                okDispatch.Add("continueView", "delete");
                okDispatch.Add("continueParameters", okParameters);

                cancelDispatch = new Dictionary<string, object>();
                cancelParameters = new Dictionary<string, object>();

                cancelDispatch.Add("cancelWindow", "NOP");
                cancelDispatch.Add("cancelView", "");
                cancelDispatch.Add("cancelParameters", cancelParameters);


                title = "";
                // For example, three selected paths give "/RunBoldDelete 3 items?/RunNormal".
                subTitle = "/RunBoldDelete " + iContextPath + " items?/RunNormal";
                bodyMessage = "Delete may not be undoable. Please confirm you want to delete from cloud storage and the file system.";

                okText = "Delete";
                cancelText = "Cancel";
                inDialog = true; isDefault = true; modal = false;

                // show the confirm window, or in-dialog prompt
                window.show_confirm_dialog(title, subTitle, bodyMessage, okText, cancelText, inDialog, isDefault, modal, okDispatch, cancelDispatch);
            }
        }
        //-- end confirm_delete


        //-- process_single_delete
        private static void process_single_delete(string path, dialog_instance dialogInstance)
        {        
            // Shows a modal progress dialog for path and deletes the item on the current
            // background thread. It then either closes the dialog after a one-second pause or
            // shows an error message in it.
            Dictionary<string, object> workingDispatch, workingParameters;
            Dictionary<string, object> abortDispatch, abortParameters;
            string title, subTitle, bodyMessage;
            string workingText, cancelText;
            Boolean inDialog, isDefault, modal, animated;

            ((logger)App.runtime.services["logger"]).log("Processing Delete [" + path + "]");


            workingDispatch = new Dictionary<string, object>();
            workingParameters = new Dictionary<string, object>();
            workingParameters.Add("path", path);


            workingDispatch.Add("continueWindow", "delete_window");
            // The working button routes to the "processing" view, which does nothing, so the only
            // action while the delete runs is Abort, routed to "cancel_delete".
            workingDispatch.Add("continueView", "processing");
            workingDispatch.Add("continueParameters", workingParameters);

            abortDispatch = new Dictionary<string, object>();
            abortParameters = new Dictionary<string, object>();
            abortDispatch.Add("cancelWindow", "delete_window");
            abortDispatch.Add("cancelView", "cancel_delete");
            abortDispatch.Add("cancelParameters", abortParameters);

            title = "";
            subTitle = "/RunBoldDeleting .../RunNormal";
            bodyMessage = path;
            workingText = "Delete";
            cancelText = "Abort";
            inDialog = false; isDefault = true; modal = true; animated = true;
            // Passing dialogInstance ties this progress view to the dialog whose dialog_id is
            // closed on success below.
            window.show_confirm_dialog(title, subTitle, bodyMessage, workingText, cancelText, inDialog, isDefault, modal, workingDispatch, abortDispatch, dialogInstance);

            // process the delete synchronously
            try
            {
                Boolean bIsFolder, bLocalExists, bRemoteExists, bNoPermission, bRemoteSignalError;

                // A false result picks its message from the out flags in a fixed order: not found
                // locally first, then no permission, and otherwise the generic cloud-storage
                // message. For example, an IOException during the delete leaves no_permission
                // false and lands on the generic message.
                if (!delete_item(path, out bIsFolder, out bLocalExists, out bRemoteExists, out bNoPermission, out bRemoteSignalError))
                {
                    // bIsFolder was taken before the delete, so the noun still reflects the item's
                    // type.
                    string ft = "file";
                    if (bIsFolder) ft = "folder";

                    if (!bLocalExists)
                    {
                        // Each error dialog is skipped once Abort has set the flag, but the log
                        // line is still written.
                        if (!dialogInstance.operation_canceled_dialog_closed) window.show_confirm_dialog_with_cancel("Error", "/RunBoldCannot Delete/RunNormal", "The " + ft + " /RunItalic'" + path + "'/RunNormal could not be deleted.\r\n\r\nThe " + ft + " could not be found in the local file system.", false, dialogInstance);

                        ((logger)App.runtime.services["logger"]).log("Delete Error : local not found [" + path + "]");
                        return;
                    }

                    if (bNoPermission)
                    {
                        if (!dialogInstance.operation_canceled_dialog_closed) window.show_confirm_dialog_with_cancel("Error", "/RunBoldCannot Delete/RunNormal", "The " + ft + " /RunItalic'" + path + "'/RunNormal could not be deleted.\r\n\r\nYou do not have permission to delete the " + ft + ".", false, dialogInstance);

                        ((logger)App.runtime.services["logger"]).log("Delete Error : no permission [" + path + "]");
                        return;
                    }

                    if (!dialogInstance.operation_canceled_dialog_closed) window.show_confirm_dialog_with_cancel("Error", "/RunBoldCannot Delete/RunNormal", "The " + ft + " /RunItalic'" + path + "'/RunNormal could not be deleted.\r\n\r\nThe " + ft + " could not be deleted from the cloud storage.", false, dialogInstance);

                    ((logger)App.runtime.services["logger"]).log("Delete Error : not specified [" + path + "]");
                    return;
                }

                // all good. give the user a second to see the result
                if (!dialogInstance.operation_canceled_dialog_closed)
                {
                    // Sleeps the background task, not the UI thread, for one second before the
                    // window is closed.
                    System.Threading.Thread.Sleep(1000);

                    // close the progress window
                    ShellExtension.ui.loader.Instance.close_no_exit(dialogInstance.dialog_id);
                }
            }
            catch (WebException e)
            {
                // A WebException here comes out of delete_item's daemon status or refresh call.
                // With no Response no HTTP reply arrived, so a network message is shown and
                // nothing is sent to Sentry.
                if (e.Response == null)
                {
                    if (!dialogInstance.operation_canceled_dialog_closed) window.show_confirm_dialog_with_cancel("Network Error", "Network Error", "Cannot connect to Skyvane services.\r\n\r\nPlease check your internet connection and settings.", false, dialogInstance);

                    ((logger)App.runtime.services["logger"]).log("Delete Error : Network error [" + path + "]");
                }
                else
                {
                    ((logger)App.runtime.services["logger"]).log("dispatch::delete : " + e.Message);
                    ((logger)App.runtime.services["logger"]).log("Stack Trace : " + e.StackTrace);
                    Sentry.SendErrorToSentry(e, "dispatch::delete web exception", ErrorLevel.Error);
                    // e.Status is the WebExceptionStatus name; e.g. ProtocolError gives
                    // "[W-ProtocolError]".
                    if (!dialogInstance.operation_canceled_dialog_closed) window.show_confirm_dialog_with_cancel("Unexpected Exception", "", "An unexpected exception has occured [W-" + e.Status.ToString() + "]", false, dialogInstance);

                    ((logger)App.runtime.services["logger"]).log("Delete Error : Web Unexpected Exception [" + e.Message + "] [" + path + "]");
                }
            }
        }
        //-- end process_single_delete


        //-- process_multi_delete
        private static void process_multi_delete(ArrayList context_paths, dialog_instance dialogInstance)
        {
            // sPath starts at the first path so the catch block can log a path even if an
            // exception escapes before the loop assigns it.
            int iContextPath = context_paths.Count;
            int iContextPathIndex = 1;
            string sPath = context_paths[0].ToString();

            // process the delete synchronously
            try
            {
                Dictionary<string, object> workingDispatch, workingParameters;
                Dictionary<string, object> abortDispatch, abortParameters;
                string title, subTitle, bodyMessage;
                string workingText, cancelText;
                Boolean inDialog, isDefault, modal, animated;

                // The dispatch dictionaries are built once and reused for every path; only the
                // body text changes per item.
                workingDispatch = new Dictionary<string, object>();
                workingParameters = new Dictionary<string, object>();
                workingParameters.Add("paths", context_paths);


                workingDispatch.Add("continueWindow", "delete_window");
                workingDispatch.Add("continueView", "processing");
                workingDispatch.Add("continueParameters", workingParameters);

                abortDispatch = new Dictionary<string, object>();
                abortParameters = new Dictionary<string, object>();
                abortDispatch.Add("cancelWindow", "delete_window");
                abortDispatch.Add("cancelView", "cancel_delete");
                abortDispatch.Add("cancelParameters", abortParameters);


                for (int i = 0; i < context_paths.Count; i++)
                {
                    // Abort is checked before each path, so once the flag is set, the paths after
                    // the one in progress are left untouched.
                    if (dialogInstance.operation_canceled_dialog_closed) break;

                    sPath = context_paths[i].ToString();
                    iContextPathIndex = i + 1;

                    title = "";
                    subTitle = "/RunBoldDeleting .../RunNormal";
                    bodyMessage = sPath;
                    workingText = "";
                    cancelText = "Abort";
                    inDialog = false; isDefault = true; modal = true; animated = true;

                    // The dialog is shown again for every path so its body names the item being
                    // deleted; the working button text is empty here, unlike in the single-item
                    // dialog.
                    window.show_confirm_dialog(title, subTitle, bodyMessage, workingText, cancelText, inDialog, isDefault, modal, workingDispatch, abortDispatch, dialogInstance);


                    ((logger)App.runtime.services["logger"]).log("Processing Delete [" + sPath + "]");

                    Boolean bIsFolder, bLocalExists, bRemoteExists, bNoPermission, bRemoteSignalError;

                    // The first failure ends the whole run with return: earlier paths stay deleted
                    // and later ones are not tried. For example, with paths A, B, C and B missing
                    // locally, A is deleted, the not-found message names B, and C remains.
                    if (!delete_item(sPath, out bIsFolder, out bLocalExists, out bRemoteExists, out bNoPermission, out bRemoteSignalError))
                    {
                        string ft = "file";
                        if (bIsFolder) ft = "folder";

                        if (!bLocalExists)
                        {
                            if (!dialogInstance.operation_canceled_dialog_closed) window.show_confirm_dialog_with_cancel("Error", "/RunBoldCannot Delete/RunNormal", "The " + ft + " /RunItalic'" + sPath + "'/RunNormal could not be deleted.\r\n\r\nThe " + ft + " could not be found in the local file system.", false, dialogInstance);

                            ((logger)App.runtime.services["logger"]).log("Delete Error : local not found [" + sPath + "]");
                            return;
                        }

                        if (bNoPermission)
                        {
                            if (!dialogInstance.operation_canceled_dialog_closed) window.show_confirm_dialog_with_cancel("Error", "/RunBoldCannot Delete/RunNormal", "The " + ft + " /RunItalic'" + sPath + "'/RunNormal could not be deleted.\r\n\r\nYou do not have permission to delete the " + ft + ".", false, dialogInstance);

                            ((logger)App.runtime.services["logger"]).log("Delete Error : no permission [" + sPath + "]");
                            return;
                        }

                        if (!dialogInstance.operation_canceled_dialog_closed) window.show_confirm_dialog_with_cancel("Error", "/RunBoldCannot Delete/RunNormal", "The " + ft + " /RunItalic'" + sPath + "'/RunNormal could not be deleted.\r\n\r\nThe " + ft + " could not be deleted from the cloud storage.", false, dialogInstance);

                        ((logger)App.runtime.services["logger"]).log("Delete Error : not specified [" + sPath + "]");
                        return;
                    }
                }

                // all good. give the user a second to see the result
                if (!dialogInstance.operation_canceled_dialog_closed)
                {
                    System.Threading.Thread.Sleep(1000);
                    // close the progress window
                    ShellExtension.ui.loader.Instance.close_no_exit(dialogInstance.dialog_id);
                }
            }
            catch (WebException e)
            {
                // Like any WebException here, this ends the run at the current path, and the
                // remaining paths are not attempted.
                if (e.Response == null)
                {
                    if (!dialogInstance.operation_canceled_dialog_closed) window.show_confirm_dialog_with_cancel("Network Error", "Network Error", "Cannot connect to Skyvane services.\r\n\r\nPlease check your internet connection and settings.", false, dialogInstance);

                    ((logger)App.runtime.services["logger"]).log("Delete Error : Network error [" + sPath + "]");
                    return;
                }
                else
                {
                    ((logger)App.runtime.services["logger"]).log("dispatch::delete : " + e.Message);
                    ((logger)App.runtime.services["logger"]).log("Stack Trace : " + e.StackTrace);
                    Sentry.SendErrorToSentry(e, "dispatch::delete web exception", ErrorLevel.Error);
                    if (!dialogInstance.operation_canceled_dialog_closed) window.show_confirm_dialog_with_cancel("Unexpected Exception", "", "An unexpected exception has occured [W-" + e.Status.ToString() + "]", false, dialogInstance);

                    ((logger)App.runtime.services["logger"]).log("Delete Error : Web Unexpected Exception [" + e.Message + "] [" + sPath + "]");
                }
            }
        }
        //-- end process_multi_delete


        //-- process
        private static Boolean delete_item(string local_path, out Boolean is_folder, out Boolean local_exists, out Boolean remote_exists, out Boolean no_permission, out Boolean remote_deleted)
        {
            // Returns true only after the local delete and the folder refresh both finish without
            // exception. On a false result, the out flags tell the caller why.
            Dictionary<string, object> oResult;

            // Checked before anything is deleted, while the item still exists to be tested.
            is_folder = windows_support.directory_exists(local_path);
            // _config must already hold "daemon.drive.url", or the indexer throws
            // KeyNotFoundException; a WebException from this call propagates to the caller's
            // catch.
            oResult = Infinity.Util.Status.GetStatus((string)_config["daemon.drive.url"], local_path, false, false, false, true, true, 1000);

            // The status result must contain both "local" and "remotes" keys. The item counts as
            // local when "local" is non-null, and as remote when "remotes" is a non-empty list.
            local_exists = (oResult["local"] != null);
            remote_exists = (oResult["remotes"] != null && ((ArrayList)oResult["remotes"]).Count > 0);

            remote_deleted = false;
            no_permission = false;

            // Because this is true, the delete below runs whenever the item exists locally,
            // whatever the remote lookup found.
            Boolean bRemote = true;

            //-- remote check
            if (!local_exists) return false;
            else
            {
                if (remote_exists)
                {
                    Dictionary<string, object> oRemote;
                    string sRemote;
                    ArrayList remotes;

                    remotes = (ArrayList)oResult["remotes"];
                    oRemote = (Dictionary<string, object>)(remotes[0]);

                    sRemote = (string)oRemote["path"];
                    remote_deleted = false;
                }
                if (remote_deleted || bRemote)
                {
                    try
                    {
                        if (is_folder)
                        {
                            // Recursive, so the folder's contents are removed with it.
                            Directory.Delete(windows_support.ToLongPath(local_path), true);
                        }
                        else
                        {
                            File.Delete(windows_support.ToLongPath(local_path));
                        }

                        ulong
                            start_epoch;
                        Stopwatch
                            stopWatch;

                        // The timing covers only the refresh call, and start_epoch stamps when it
                        // began, for the log line below.
                        start_epoch = windows_support.to_epoch(DateTime.Now);
                        stopWatch = new Stopwatch();
                        stopWatch.Start();

                        string
                            refresh_dir;

                        // If the refresh below throws, the local item is already deleted, yet the
                        // exception propagates and the caller shows an error.
                        refresh_dir = windows_support.get_directory_path_if_file(local_path);

                        // force the refresh so we see an empty folder in the UI
                        Infinity.Util.Refresh.RefreshDirectory((string)_config["daemon.drive.url"], refresh_dir, false);

                        stopWatch.Stop();

                        string
                            log_message;

                        log_message = logger.format_event_command_time(stopWatch, start_epoch);

                        ((logger)App.runtime.services["logger"]).log(log_message + " refresh post delete [200] [" + refresh_dir + "]");

                        return true;

                    }
                    catch (IOException err)
                    {
                        ((logger)App.runtime.services["logger"]).log("FileDelete deleting local System.IO.IOException : " + err.Message);
                    }
                    catch (UnauthorizedAccessException err)
                    {
                        // Only this exception sets no_permission. An IOException, such as a file
                        // held open elsewhere, leaves it false, so the caller shows the
                        // cloud-storage message.
                        no_permission = true;
                        ((logger)App.runtime.services["logger"]).log("FileDelete deleting local System.UnauthorizedAccessException : " + err.Message);
                    }
                }
                // Reached only when the local delete throws an IOException or
                // UnauthorizedAccessException, since the true branch above always runs.
                return false;   // error. drive did not delete both local and remote
            }
        }
        //-- end process

        public static bool delete_error(String body_message, Boolean modal = false)
        {
            // Shows a blocking error box with an OK button and returns false for every input.
            MessageBox.Show(body_message, "Cannot Delete", MessageBoxButtons.OK, MessageBoxIcon.Error);

            return false;
        }

        /// <summary>
        /// Shared config copy; delete_item reads "daemon.drive.url" from it.
        /// </summary>
        public static Dictionary<string, object> _config = new Dictionary<string, object>();
        public static void update_config(Dictionary<string, object> config)
        {
            // Add throws ArgumentException for a key already present, so a second call with the
            // same keys throws partway and leaves the earlier values in place.
            foreach (string key in config.Keys)
            {
                _config.Add(key, config[key]);
            }
        }
    }
}

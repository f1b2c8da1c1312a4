/*
 * Deletes a file or folder through its sync daemon and reports the outcome as an HTTP status code
 * plus out flags. delete finds the mount for the path to get the daemon url, then hands off to
 * process_delete. process_delete first asks the daemon whether the path is a sync space, then asks
 * it to delete that space, and for a remote-only request it may remove the local object through
 * delete_local. A result of 0 means no status was obtained: either the daemon could not be reached
 * (could_not_connect is true), or an unexpected exception was caught in delete. delete also counts
 * one processed delete in StatsController.
 */
using Lanvanix;
using ValmeLor.support;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace ValmeLor
{
    class FileDelete
    {
        // returns http status codes
        // process_name, pid, log_callback_name (right now, none) are used for logging perspective
        public static int delete( bool delete_remote_only, bool delete_local_file, string filter_drive_path, string process_name, string pid, bool is_folder, 
                long event_id, Int64 event_timestamp_epoch, string log_callback_name, out bool could_not_connect, out bool in_sync, out bool local_deleted, out string context_message)
        {
            // If get_mount fails, the catch returns 0 with these defaults. If process_delete
            // throws something other than a WebException, the out values keep whatever it had set,
            // so in_sync can already be true.
            could_not_connect = false;
            in_sync = false;
            local_deleted = false;
            context_message = "";

            try 
            {
                // Counted before the lookup, so failed and rejected deletes are counted too.
                StatsController.increment_processed_delete();

                // get daemon url from mount info if it exists ...
                MountController.SyncFolderMount sfm = MountController.get_mount(filter_drive_path);
                // A path with no mount has no daemon url. The DebugAssert thrown below is caught
                // by this method's own catch, which returns 0 and reports to Sentry.
                if (sfm != null)
                {
                    return process_delete(delete_remote_only, delete_local_file, sfm.daemon_url, filter_drive_path, process_name, pid, event_id, event_timestamp_epoch, log_callback_name, out could_not_connect, out in_sync, out local_deleted, out context_message);
                }
                else
                {
                    throw new DebugAssert("FileDelete.delete get_mount(" + filter_drive_path + ") return null. Not expected.");
                }
            }
            catch (Exception e)
            {
                // Reached for the DebugAssert, for errors from get_mount, and for any
                // non-WebException from process_delete.
                support.sentry.SendErrorToSentry(e, "FileDelete", "Unexpected exception in delete()");
                Logger.log_error("FileDelete Unexpected Exception : " + e.Message);
                Logger.log_error("Stack Trace : " + e.StackTrace);
                return 0;
            }
        }

        /// <summary>
        /// Returns 403 when the daemon refuses either call, and 200 when the path is not a sync
        /// space or the delete succeeded. Returns the daemon's own status code for an HTTP error
        /// response, and 0 when the daemon cannot be reached. in_sync is set only once the
        /// sync-space check passes, and it stays true even if the delete that follows fails.
        /// </summary>
        public static int process_delete( bool delete_remote_only, bool delete_local_file, string daemon_url, string local_drive_path, 
                string process_name, string pid, long event_id, Int64 event_timestamp_epoch, string log_callback_name, 
                out bool could_not_connect, out bool in_sync, out bool local_deleted, out string context_message)
        {
            could_not_connect = false;
            in_sync = false;
            local_deleted = false;
            context_message = "";

            try
            {
                // list files (sync spaces) under path
                ArrayList daemon_response_array = Lanvanix.Util.SyncSpace.GetSyncSpace(daemon_url, local_drive_path);
                // GetSyncSpace signals a refusal by returning null rather than throwing, and that
                // maps to 403.
                if (daemon_response_array == null)
                {
                    context_message = "Not allowed (403) returned from /sync/v2/sync_space";
                    return (int) HttpStatusCode.Forbidden;
                }

                // No sync space covers the path, so nothing is deleted remotely. A 200 with
                // in_sync false sets this case apart from a real delete.
                if (daemon_response_array.Count == 0)
                {
                    context_message = "File not in sync (1).";
                    return (int)HttpStatusCode.OK;
                }

                // Only the first entry is checked. The comparison is an exact, case-sensitive
                // string match, so "C:\Sync\a.txt" against "c:\sync\a.txt" counts as not in sync.
                Dictionary<String, Object> sync_space_data = (Dictionary<String, Object>)daemon_response_array[0];

                string local_path;
                if (SupportLib.get_string_value(sync_space_data, "sync.space.local.path", out local_path) == false || local_path != local_drive_path )
                {
                    context_message = "File not in sync (2).";
                    return (int)HttpStatusCode.OK;
                } 

                in_sync = true;
            }
            catch ( WebException e )
            {
                // server error
                if (e.Response != null)
                {
                    // The response is cast to HttpWebResponse and its status, for example 404, is
                    // passed back unchanged as the result.
                    int http_code = (int)((HttpWebResponse)e.Response).StatusCode;
                    context_message = http_code.ToString() + " error on /sync/v2/sync_space";
                    Logger.log_error("WebException remote delete      [" + event_id.ToString() + "] [" + process_name + "-" + pid + "] [" + local_drive_path + "] [" + e.Message + "] [" + http_code.ToString() + "] error on GetSyncSpace during delete");

                    return http_code;
                }
                else
                {
                    // A WebException with no response means no reply arrived, such as a refused
                    // connection or a timeout. So could_not_connect is set and 0 is returned.
                    context_message = "Connection error on /sync/v2/sync_space";
                    Logger.log_error("WebException remote delete      [" + event_id.ToString() + "] [" + process_name + "-" + pid + "] [" + local_drive_path + "] [" + e.Message + "] connection error on GetSyncSpace during delete");
                    could_not_connect = true;
                    return 0;
                }
            }

            // delete the file via the sync api on record with file system paths
            try
            {
                // The daemon receives the remote-only choice as an integer: 1 when
                // delete_remote_only is true, otherwise 0.
                int local_only = 0;
                if (delete_remote_only == true) local_only = 1;

                bool delete_success = Lanvanix.Util.SyncSpace.DeleteSpace(daemon_url, local_drive_path, local_only);
                // A false result maps to 403, the same as the null from GetSyncSpace, and no local
                // deletion is tried.
                if ( delete_success == false)
                {
                    context_message = "Not allowed (403) returned from DELETE /sync/v2/sync_space.";
                    return (int)HttpStatusCode.Forbidden;
                }

                // When remote only, we probably need to delete the local file system object if it still exists.
                if (delete_remote_only == true && delete_local_file == true)
                {
                    // Runs only after the remote delete succeeded. Its result goes to
                    // local_deleted and does not change the 200 that follows.
                    local_deleted = delete_local( local_drive_path);
                }

                return (int)HttpStatusCode.OK;
            }
            catch ( WebException e )
            {
                // server error
                if (e.Response != null)
                {
                    // Same mapping as the sync-space check, but the message names the DELETE call
                    // so the two failures can be told apart in logs.
                    int http_code = (int)((HttpWebResponse)e.Response).StatusCode;
                    context_message = http_code.ToString() + " error on DELETE /sync/v2/sync_space";
                    Logger.log_error("WebException remote delete      [" + event_id.ToString() + "] [" + process_name + "-" + pid + "] [" + local_drive_path + "] [" + e.Message + "] [" + http_code.ToString() + "] error on DeleteSpace during delete");
                    
                    return http_code;
                }
                else
                {
                    context_message = "Connection error on DELETE /sync/v2/sync_space";
                    Logger.log_error("WebException remote delete      [" + event_id.ToString() + "] [" + process_name + "-" + pid + "] [" + local_drive_path + "] [" + e.Message + "] connection error on DeleteSpace during delete");
                    could_not_connect = true;
                    return 0;
                }
            }

        }

        /// <summary>
        /// Returns true whenever no exception occurs, including when the path never existed,
        /// because then neither branch runs. Files are checked before folders, and a folder is
        /// removed together with everything inside it.
        /// </summary>
        public static bool delete_local(string local_path)
        {
            try
            {
                // delete the local file if we can
                if (System.IO.File.Exists(local_path))
                {
                    System.IO.File.Delete(local_path);
                }
                else if (System.IO.Directory.Exists(local_path))
                {
                    Directory.Delete(local_path, true );
                }

                return true;
            }
            catch (System.IO.IOException e)
            {
                // maybe its locked, maybe the user has an notepad open on the file to prevent a save after 
                // accidentally deleting a file.
                // we should ignore, and the sync engine on next run will restore the file
                Logger.log_error("FileDelete deleting local System.IO.IOException : " + e.Message);
                // A false result here only leaves local_deleted false; the caller's status stays
                // 200.
                return false;
            }
            catch (Exception e)
            {
                // Other failures, such as UnauthorizedAccessException for a read-only file or
                // denied access, are reported to Sentry as well as logged.
                support.sentry.SendErrorToSentry(e, "delete_local unexpected error deleting local file: " + local_path, "Unexpected exception in FileDelete.delete_local");
                Logger.log_error("FileDelete.delete_local deleting local Unexpected Exception : " + e.Message);
                return false;
            }
        }

    }
}

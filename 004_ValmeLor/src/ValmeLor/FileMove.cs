/*
 * Asks the sync daemon whether a moved path is in sync and, if it is, asks the daemon to carry out
 * the move, returning an HTTP-style status to the caller. move finds the mount for the source
 * path, counts the move and passes the mount's daemon URL to handle_move; it turns any exception
 * into status 0 plus a Sentry report. handle_move calls SyncSpace.GetSyncSpace first and
 * SyncSpaceFolder.SpaceMove only after every sync check passes. A 200 means either the move was
 * done or the path is not synced, and in_sync tells these apart; 403 means refused; 0 with
 * could_not_connect means the daemon was unreachable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Lanvanix.Util;

namespace ValmeLor
{
    class FileMove
    {
        /// <summary>
        /// The out values are assigned first so they are set even on the exception path. A missing
        /// mount throws DebugAssert, which the catch below turns into a return of 0 with a context
        /// message.
        /// </summary>
        public static int move(string local_drive_path, string local_destination_drive_path, string process_name, string pid, 
            long event_id, out bool could_not_connect, out bool in_sync, out string context_message)
        {
            could_not_connect = false;
            in_sync = false;
            context_message = "";
            try
            {
                MountController.SyncFolderMount mount = MountController.get_mount(local_drive_path);
                if (mount == null)
                {
                    throw new DebugAssert("FileMove.move get_mount(" + local_drive_path + ") return null. Not expected.");
                }
                StatsController.increment_processed_move();
                return handle_move(mount.daemon_url, local_drive_path, local_destination_drive_path, process_name,
                    pid, event_id, out could_not_connect, out in_sync, out context_message);

            }
            catch (Exception e)
            {
                support.sentry.SendErrorToSentry(e, "FileMove", "Unexpected exception in move() [" + local_drive_path + " -> " + local_destination_drive_path + "]", null, SharpRaven.Data.ErrorLevel.Error);
                Logger.log_error("FileMove Unexpected Exception : " + e.Message, null);
                Logger.log_error("Stack Trace : " + e.StackTrace, null);
                context_message = "Unexpected exception [" + e.Message + "]";
                return 0;
            }
        }

        /// <summary>
        /// A sync failure ends the call before SpaceMove, so the driver is not told OK until the
        /// remote move request has succeeded. For example, an empty sync-space list returns 200
        /// with in_sync false and "File not in sync (1).".
        /// </summary>
        public static int handle_move(string daemon_url, string local_drive_path, 
            string local_destination_drive_path, string process_name, string pid, 
            long event_id, out bool could_not_connect, out bool in_sync, out string context_message)
        {
            could_not_connect = false;
            in_sync = false;
            context_message = "";
            try
            {
                ArrayList syncSpaces = SyncSpace.GetSyncSpace(daemon_url, local_drive_path);
                if (syncSpaces == null)
                {
                    context_message = "Not allowed returned from /sync/v2/sync_space";
                    return 403;
                }
                else if (syncSpaces.Count == 0)
                {
                    context_message = "File not in sync (1).";
                    return 200;
                }

                // Only the first sync space is checked, and its local path must match
                // local_drive_path exactly under ordinal, case-sensitive string comparison.
                Dictionary<string, object> ss = (Dictionary<string, object>)syncSpaces[0];
                string local_path;
                if (!SupportLib.get_string_value(ss, "sync.space.local.path", out local_path) || local_path != local_drive_path)
                {
                    context_message = "File not in sync (2).";
                    return 200;
                }

                string remote_path;
                bool success = SupportLib.get_string_value(ss, "sync.space.remote.path", out remote_path);
                if (!success || remote_path == null|| remote_path == "")
                {
                    context_message = "File not in sync (3). No remote path for file.";
                    return 200;
                }
                // Set only after all three checks pass, and it stays true even if SpaceMove then
                // fails.
                in_sync = true;
            }
            catch (WebException e)
            {
                if (e.Response != null)
                {
                    // The HTTP status is returned unchanged; for example, a 404 from the daemon
                    // makes the method return 404.
                    int statusCode = (int)((HttpWebResponse)e.Response).StatusCode;
                    context_message = statusCode.ToString() + " error on /sync/v2/sync_space";
                    Logger.log_error("WebException remote move        [" + event_id.ToString() + "] [" + process_name + "-" + pid + "] [" +
                        local_drive_path + " -> " + local_destination_drive_path + "] [" + e.Message + "] [" + statusCode.ToString() + "] error on GetSyncSpace during move", null);
                    return statusCode;
                }
                else
                {
                    context_message = "Connection error on /sync/v2/sync_space";
                    Logger.log_error("WebException remote move        [" + event_id.ToString() + "] [" + process_name + "-" + pid + "] [" +
                        local_drive_path + " -> " + local_destination_drive_path + "] [" + e.Message + "] connection error on GetSyncSpace during move", null);
                    // A WebException with no response is treated as a connection failure, so the
                    // method returns 0 and could_not_connect is true.
                    could_not_connect = true;
                    return 0;
                }
            }

            // Don't issue the filter driver the OK until establishing the move has succeeded.
            try
            {
                ArrayList result = SyncSpaceFolder.SpaceMove(daemon_url, local_drive_path, local_destination_drive_path);
                // A null result means refusal (403); any non-null list counts as success, whatever
                // it contains.
                if (result == null)
                {
                    context_message = "Not allowed returned from /sync/v2/sync_space_folder";
                    return 403;
                }
                return 200;
            }
            catch (WebException e)
            {
                if (e.Response != null)
                {
                    int statusCode = (int)((HttpWebResponse)e.Response).StatusCode;
                    context_message = statusCode.ToString() + " error on POST /sync/v2/sync_space_folder";
                    Logger.log_error("WebException remote move        [" + event_id.ToString() + "] [" + process_name + "-" + pid + "] [" +
                        local_drive_path + "] [" + e.Message + "] [" + statusCode.ToString() + "] error on SpaceMove during move", null);
                    return statusCode;
                }
                else
                {
                    context_message = "Connection error on POST /sync/v2/sync_space_folder";
                    Logger.log_error("WebException remote move        [" + event_id.ToString() + "] [" + process_name + "-" + pid + "] [" +
                        local_drive_path + "] [" + e.Message + "] connection error on SpaceMove during move", null);
                    could_not_connect = true;
                    return 0;
                }
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using Lanvanix.Util;

namespace ValmeLor
{
    class ProgressiveRefresh
    {
        /// <summary>
        /// Keys from update_config are merged in; a later value overwrites an earlier one. Nothing
        /// here reads this dictionary.
        /// </summary>
        public static Dictionary<string, object> _config = new Dictionary<string, object>();

        // keep track of all paths that have been progressively refreshed
        // one of the major uses is to prevent newly created files/folders from being 
        // sync-d a second time in a batch refresh
        // note that this folder/path is not deleted when the folder/path is removed (as the create was fired,
        // and this delete must be fired in the event-loop also, if the file/folder is quickly created-deleted.
        //
        private class RefreshedFolder
        {
            public string folder_path;
            public string process_name;
            public long time_stamp;
            public RefreshedFolder(string folder_path, string process_name, long time_stamp)
            {
                this.folder_path = folder_path;
                this.process_name = process_name;
                this.time_stamp = time_stamp;
            }
        }

        // keep track of each unique path that was refreshed, and the time it was refreshed
        //    used to skip same folder refreshing, within a time window
        public static OrderedDictionary path_refresh_gate_list = new OrderedDictionary(System.Int32.MaxValue);
        /// <summary>
        /// Milliseconds. A path refreshed within this window is skipped, as both process() and
        /// skip_refresh() check.
        /// </summary>
        public static int same_folder_refresh_delta = 30000;

        // any changes that occur that have a timestamp an older of "last_refresh_timestamp - refresh_expired_delta" 
        // are considered expired (bc they happen on a path prior to our last_refresh_timestamp - but not an exact target)
        public static int refresh_expired_delta = 10000;

        // date/time (in milliseconds) of when the last refresh was done
        // this is used to calculate the expired time (please see refresh_expired_delta, above)
        private static long last_refresh_timestamp = SupportLib.to_epoch(DateTime.Now);

        // all paths that refreshed were logged. no automated tidying. process creates the path when the folder is created
        private static OrderedDictionary refreshed_folders = new OrderedDictionary(System.Int32.MaxValue);

        //
        // process an event that calls for refreshing an active synchronized folder
        //
        public static bool process(string folder_path, string process_name, string pid, long event_timestamp_epoch, long event_id, string log_callback_name,
                                    out bool skipped_refresh, out bool expired_refresh, out bool stale_refresh, out bool refresh_error, out int http_status)
        {
            // init the return values
            skipped_refresh = false;
            expired_refresh = false;
            stale_refresh = false;
            refresh_error = false;
            http_status = 0;
            try
            {
                // The epoch value is in milliseconds. Seconds feed the DateTime, and the remainder
                // is printed as the millisecond part in the error log.
                DateTime timestamp = SupportLib.from_epoch(event_timestamp_epoch / 1000);
                long timestamp_e = event_timestamp_epoch % 1000;

                // profile this function
                Stopwatch mu_stopwatch = new Stopwatch();
                mu_stopwatch.Start();

                // if this specific path has been refreshed (by another method), then see if the refresh time for this path is newer than this event
                if (refreshed_folders.exists(folder_path))
                {
                    RefreshedFolder refreshedFolder = (RefreshedFolder)refreshed_folders.get(folder_path);
                    // An event stamped before the last recorded refresh of this exact path is
                    // stale. This check comes before the global expiry check.
                    if (refreshedFolder.time_stamp > event_timestamp_epoch)
                    {
                        //
                        // this event occurred before the last manual refresh time - do not process this event at ths time
                        // the last refreshed folder will handle it
                        //
                        stale_refresh = true;
                        return false;
                    }
                }

                //
                // if we have any event with a timestamp more than "refresh_expired_delta" older than the last refresh
                // the path refreshed will have refreshed this folder, so we can skip this event
                //
                long last_refresh_expired_timestamp = last_refresh_timestamp - refresh_expired_delta;
                if (event_timestamp_epoch < last_refresh_expired_timestamp)
                {
                    expired_refresh = true;
                    return false;

                }

                // 
                // if we have not refreshed this folder recently, then refresh this path
                // if we have, skip this event, the previous refresh covered it
                //
                bool refreshed = false;
                object last_refresh_time = path_refresh_gate_list.get(folder_path);
                if (last_refresh_time == null)
                {
                    // never refreshed - proceed
                    path_refresh_gate_list.set(folder_path, DateTime.Now);
                    refreshed = true;
                }
                else
                {
                    // check if refreshed less than x milliseconds ago - if so skip
                    long last_refresh_time_e = SupportLib.to_epoch((DateTime)last_refresh_time);
                    long now_time_e = SupportLib.to_epoch(DateTime.Now);
                    long same_folder_refresh_delta_calc = now_time_e - last_refresh_time_e;
                    // A gap exactly equal to the delta still skips. skip_refresh uses the same
                    // boundary, <= means skip.
                    if (same_folder_refresh_delta_calc > same_folder_refresh_delta)
                    {
                        // been a while - proceed
                        path_refresh_gate_list.set(folder_path, DateTime.Now);
                        refreshed = true;
                    }
                    else
                    {
                        // refreshed recently - skip
                        skipped_refresh = true;
                    }
                }

                // refresh if required
                if (refreshed)
                {
                    // space_refresh handles minimal extents refresh if possible
                    try
                    {
                        MountController.SyncFolderMount syncFolderMount = MountController.get_mount(folder_path);


                        if (syncFolderMount != null)
                        {
                            Lanvanix.Util.SyncSpaceRefresh.SpaceRefresh(syncFolderMount.daemon_url, folder_path, false);

                            // set the time stamp
                            path_refresh_gate_list.set(folder_path, DateTime.Now);
                            // The event's own timestamp is recorded here, not the current time, so
                            // a later event for this path is stale only if it is stamped earlier
                            // than this one.
                            refreshed_folders.set(folder_path, new RefreshedFolder(folder_path, process_name, event_timestamp_epoch));
                            // This moves the global expiry cutoff forward for every path, not only
                            // this one.
                            last_refresh_timestamp = SupportLib.to_epoch(DateTime.Now);
                            StatsController.increment_processed_progressive_refresh();
                        }
                        else if (syncFolderMount == null)
                        {
                            ValmeLor.Logger.log_error("Progressive refresh error MountController.get_mount(" + folder_path + ") returned null ");
                            refresh_error = true;
                        }
                    }
                    catch (WebException webEx)
                    {
                        // problem refreshing - log status and increment count
                        refresh_error = true;
                        mu_stopwatch.Stop();
                        TimeSpan profile_elapsed_loop = mu_stopwatch.Elapsed;
                        // The event delay is formatted as seconds,milliseconds. For example, 3250
                        // ms becomes 03,250.
                        long event_total_delay_msec = SupportLib.to_epoch(DateTime.Now) - event_timestamp_epoch;
                        long event_total_delay_msec_e = event_total_delay_msec % 1000;
                        long event_total_delay_msec_s = event_total_delay_msec / 1000;
                        string event_delay_str = event_total_delay_msec_s.ToString("00") + "," + event_total_delay_msec_e.ToString("000");
                        string profile_elapsed_loop_str = profile_elapsed_loop.Seconds.ToString("00") + "," + profile_elapsed_loop.Milliseconds.ToString("000");
                        string time_str = timestamp.Hour.ToString("00") + "." + timestamp.Minute.ToString("00") + "." + timestamp.Second.ToString("00") + "," + timestamp_e.ToString("000") + " (e:" + event_delay_str + " p:" + profile_elapsed_loop_str + ") ";
                        if (webEx.Response == null)
                        {
                            ValmeLor.Logger.log_error(time_str + " err progressive-sync [" + event_id.ToString() + "] [" + log_callback_name + "] [" + process_name + "-" + pid + "] [" + folder_path + "] " +
                                                                  "network error /sync/v2/sync_space_refresh");
                        }
                        else
                        {
                            // The status is passed back to the caller. 429 is logged separately as
                            // rate limiting.
                            http_status = (int)((HttpWebResponse)webEx.Response).StatusCode;
                            if (http_status == 429)
                            {
                                // rate limiting error
                                ValmeLor.Logger.log_error(time_str + http_status.ToString() + " progressive-sync [" + event_id.ToString() + "] [" + log_callback_name + "] [" + process_name + "-" + pid + "] [" + folder_path + "] " +
                                                                      "/sync/v2/sync_space_refresh rate limit");
                            }
                            else
                            {
                                ValmeLor.Logger.log_error(time_str + http_status.ToString() + " progressive-sync [" + event_id.ToString() + "] [" + log_callback_name + "] [" + process_name + "-" + pid + "] [" + folder_path + "] " +
                                                                      "/sync/v2/sync_space_refresh error");
                            }
                        }
                    }
                }
                else
                {
                    // skipping refresh
                }
                mu_stopwatch.Stop();
                TimeSpan profiles_total_event = mu_stopwatch.Elapsed;
                mu_stopwatch.Reset();
                // This is true when a refresh was attempted, even if the mount was missing or a
                // WebException occurred. Check refresh_error as well.
                return refreshed;
            }
            catch (Exception ex)
            {
                refresh_error = true;
                ValmeLor.support.sentry.SendErrorToSentry(ex, "ProgressiveRefresh", "Unexpected exception in process()");
                ValmeLor.Logger.log_error("RefreshTrigger process Unexpected Exception : " + ex.Message);
                ValmeLor.Logger.log_error("Stack Trace : " + ex.StackTrace);
                return false;
            }
        }

        // returns true if this path should be skipped for refresh
        public static bool skip_refresh(string folder_path)
        {
            // A missing entry or an unexpected exception gives false, meaning the path is not
            // skipped.
            bool skip = false;
            try
            {
                // if we have not refreshed this folder recently, then refresh this path
                // if we have, skip this event, the previous refresh covered it
                object last_refresh_time = path_refresh_gate_list.get(folder_path);
                if (last_refresh_time != null)
                {
                    // path was refreshed... less than x milliseconds ago - if so skip
                    long last_refresh_time_e = SupportLib.to_epoch((DateTime)last_refresh_time);
                    long now_time_e = SupportLib.to_epoch(DateTime.Now);
                    long same_folder_refresh_delta_calc = now_time_e - last_refresh_time_e;
                    if (same_folder_refresh_delta_calc <= same_folder_refresh_delta)
                    {
                        // refreshed recently - skip
                        skip = true;
                    }
                }
            }
            catch (Exception ex)
            {
                ValmeLor.support.sentry.SendErrorToSentry(ex, "ProgressiveRefresh", "Unexpected exception in is_gated()");
                ValmeLor.Logger.log_error("is_gated process Unexpected Exception : " + ex.Message);
                ValmeLor.Logger.log_error("Stack Trace : " + ex.StackTrace);
            }

            // caller determines what to do with the result
            return skip;
        }

        // manually update (perhaps just after doing a batch refresh) the time for when a path was refreshed 
        public static void set_refreshed(string folder_path, string process_name)
        {
            // The current time is stamped in both dictionaries, so events stamped before now
            // become stale for this path.
            path_refresh_gate_list.set(folder_path, DateTime.Now);
            refreshed_folders.set(folder_path, new RefreshedFolder(folder_path, process_name, SupportLib.to_epoch(DateTime.Now)));
        }

        // update run-time values
        public static void update_config(Dictionary<string, object> config)
        {
            foreach (string key in config.Keys)
            {
                _config[key] = config[key];
            }
        }
    }
}

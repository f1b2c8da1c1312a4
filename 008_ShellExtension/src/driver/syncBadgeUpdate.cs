/*
 * Polls the sync daemon on a background thread for badge changes and hands each batch to
 * badge.update_sync_badges as a map from local path to badge type. Each pass builds a fresh map,
 * sleeps one second, and loops until stop sets the flag. Failures are logged, a few are reported
 * to Sentry under a shared cap, and they usually add a 5 s pause. A TaskCanceledException instead
 * starts a replacement thread and ends the current one.
 */
using System.Collections.Generic;
using System.Collections;
using System.Net;
using System.Threading.Tasks;

using welderix.Util;
using ShellExtension.util;
using ShellExtension.services;
using ShellExtension.controllers;

namespace ShellExtension.driver
{
    static class syncBadgeUpdate
    {
        // support account move
        public static Dictionary<string, object> _config = new Dictionary<string, object>();

        /// <summary>
        /// Once set by stop it is never cleared here, so the loop ends after its current pass and a
        /// thread started later exits at once.
        /// </summary>
        static volatile bool stop_request = false;

        /// <summary>
        /// One counter shared by every error kind and never reset. With a maximum of 5 and the
        /// check made after the increment, only the first four counted errors are reported.
        /// </summary>
        static int sentry_alert_ctr = 0;
        static int sentry_alert_max = 5;

        static Dictionary<string, string> active_items = new Dictionary<string, string>();
        static Dictionary<string, string> error_items = new Dictionary<string, string>();

        public static void start()
        {
            _run_thread();
        }

        public static void _run_thread()
        {
            System.Threading.Thread _poller_thread = new System.Threading.Thread(_sync_badge_poll);
            _poller_thread.Start();
        }

        public static void stop()
        {
            stop_request = true;
        }

        public static void _sync_badge_poll()
        {
            while (!stop_request)
            {
                try
                {
                    ArrayList response = Lanvanix.Util.SyncBadge.GetSyncBadgeChanges(
                        (string)_config["daemon.drive.url"]);

                    // A fresh map each pass: with a null or empty response, update_sync_badges is
                    // still called, with no entries.
                    Dictionary<string, string> items = new Dictionary<string, string>();
                    if (response != null && response.Count > 0)
                    {
                        foreach (Dictionary<string, object> item in response)
                        {
                            // items in progress are missing the .type key, other operations
                            // such as blacklisting return .type == "none".
                            string badge_type;
                            bool found_type = windows_support.get_string_value(item, "sync.badge.type", out badge_type);

                            string local_path;
                            bool item_found = windows_support.get_string_value(item, "sync.badge.local.path", out local_path);
                            DebugAssert.Assert(item_found, "/sync/v2/sync_badge missing local path");

                            if (!found_type)
                                badge_type = "none";

                            // Add throws on a path seen twice in one response. The general catch
                            // then logs it, counts it toward the cap and pauses 5 s, and that
                            // batch is not passed on.
                            items.Add(local_path, badge_type);
                        }
                    }

                    badge.update_sync_badges(items);
                }
                catch (System.Net.Sockets.SocketException e)
                {
                    // logging only we will get this event a lot because sync daemon polls for logs often
                    ((services.logger)App.runtime.services["logger"]).log("(1) Unable to connect to sync daemon : " + e.Message);
                    System.Threading.Thread.Sleep(5000);
                }
                catch (System.Net.WebException e)
                {
                    // A response means the daemon answered with an HTTP status; without one, the
                    // connection itself failed.
                    if (e.Response != null)
                    {
                        var status_http = (int)((HttpWebResponse)e.Response).StatusCode;
                        var status_message = e.Message;
                        if (status_http == 429)
                        {
                            ((services.logger)App.runtime.services["logger"]).log("429 rate limit from sync daemon : " + e.Message);
                            System.Threading.Thread.Sleep(5000);
                        }
                        else
                        {
                            ((services.logger)App.runtime.services["logger"]).log("Unexpected error from sync daemon : " + e.Message);
                            // A 500 is logged but neither reported nor followed by the 5 s pause,
                            // so the next poll comes after the usual 1 s.
                            if (status_http != 500)
                            {
                                // sentry can get spammed to death, lets cap this
                                sentry_alert_ctr++;
                                if (sentry_alert_ctr < sentry_alert_max)
                                {
                                    Sentry.SendErrorToSentry(e, "ShellExtension sync badge driver web exception");
                                }

                                System.Threading.Thread.Sleep(5000);
                            }
                        }
                    }
                    else
                    {
                        // logging only we will get this event a lot because sync daemon polls for logs often
                        ((services.logger)App.runtime.services["logger"]).log("(2) Unable to connect to sync daemon : " + e.Message);
                        System.Threading.Thread.Sleep(5000);
                    }
                }
                catch (TaskCanceledException e)
                {
                    ((services.logger)App.runtime.services["logger"]).log("_sync_badge_poll : " + e.Message);
                    ((services.logger)App.runtime.services["logger"]).log("Stack Trace : " + e.StackTrace);

                    // sentry can get spammed to death, lets cap this
                    sentry_alert_ctr++;
                    if (sentry_alert_ctr < sentry_alert_max)
                    {
                        Sentry.SendErrorToSentry(e, "shellextension.exe : _sync_badge_poll::GetSyncBadge");
                    }
                    // Polling continues on a new thread with the same flag and counter, and
                    // returning ends this one.
                    _run_thread();
                    return;
                }
                catch (System.Exception e)
                {
                    ((services.logger)App.runtime.services["logger"]).log("_run_thread : " + e.Message);
                    ((services.logger)App.runtime.services["logger"]).log("Stack Trace : " + e.StackTrace);

                    // sentry can get spammed to death, lets cap this
                    sentry_alert_ctr++;
                    if (sentry_alert_ctr < sentry_alert_max)
                    {
                        Sentry.SendErrorToSentry(e, "shellextension.exe : sync_badge::_run_thread::GetSyncBadge");
                    }
                    System.Threading.Thread.Sleep(5000);
                }

                // quick response to translate into overlay and shell notifications
                System.Threading.Thread.Sleep(1000);
            }

            ((services.logger)App.runtime.services["logger"]).log("_sync_badge_poll exiting");
        }

        /// <summary>
        /// Add throws on a key that is already present, so each key can be supplied only once.
        /// </summary>
        public static void update_config(Dictionary<string, object> config)
        {
            foreach (var key in config.Keys)
            {
                _config.Add(key, config[key]);
            }
        }
    }
}

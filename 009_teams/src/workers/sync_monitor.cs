/*
 * Runs a background poller that keeps the main window's sync status screen in step with a local
 * sync daemon, and prompts the user when the daemon reports lost authorization. start_sync_monitor
 * shows a connecting screen and checks for gateways once. It then starts _progress_status_poll on
 * its own thread, which loops every 500 ms until stop sets stop_request. Each pass may recheck
 * provider authorization, refresh the gateway state, fetch pending items through update_pending
 * and pick one of four screens through the display helpers, which also keep the four static
 * *Opened flags mutually exclusive. Daemon URLs come from the static _config, so update_config
 * must fill it before the monitor starts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using teams.services;
using teams.ui;
using teams.controllers;
using welderix;
using welderix.Util;
using Lanvanix.Util;
using SharpRaven.Data;


namespace teams.workers 
{
    /// <summary>
    /// Only the worker thread and its stop flag belong to an instance. Counters, view flags,
    /// configuration and the pause request are static, so every instance shares them and the
    /// display helpers can be called without one.
    /// </summary>
    class sync_monitor 
    {
        // ===================================================================
        // == ATTRIBUTES =====================================================
        // ===================================================================
        private static int sentry_alert_ctr = 0;
        /// <summary>
        /// Cap for the shared sentry_alert_ctr: each capped error path increments the counter first
        /// and reports only while it is still below this value. With 5, the first four such errors
        /// are sent and later ones are only logged; nothing in this class resets the counter.
        /// </summary>
        private static int sentry_alert_max = 5;

        /// <summary>
        /// Set by stop and cleared by start_sync_monitor just before a new thread starts; volatile
        /// so the worker thread sees the change at its next loop test.
        /// </summary>
        private volatile bool stop_request = false;
        /// <summary>
        /// Daemon settings read by key, here server.url and daemon.sync.http.url. A missing key
        /// makes the indexer throw KeyNotFoundException, which the callers' catch blocks turn into
        /// an error screen or a log line.
        /// </summary>
        public static Dictionary<string, object> _config = new Dictionary<string, object>();
        /// <summary>
        /// Replaced by start_sync_monitor only when null or no longer alive, so a given instance
        /// starts at most one poll thread at a time.
        /// </summary>
        private Thread sync_monitor_worker_thread = null;

        /// <summary>
        /// Each display helper sets exactly one of these four flags and clears the other three, so
        /// together they record which screen was last drawn.
        /// </summary>
        public static volatile bool monitorOpened = false;
        public static volatile bool connectingOpened = false;
        public static volatile bool errorMessageOpened = false;
        public static volatile bool activityMessageOpened = false;

        /// <summary>
        /// Starts true and is overwritten by every check_gateways call; while false, the poll shows
        /// sign-in status text instead of the monitor view.
        /// </summary>
        private static volatile bool gatewayRegistered = true;

        /// <summary>
        /// When true, the poll loop skips the gateway and pending requests entirely and only the
        /// authorization block can still run; the authorization and 401 paths set it.
        /// </summary>
        public static volatile bool monitorPauseRequest = false;
        /// <summary>
        /// Forces the next loop pass to run the authorization check instead of waiting for the
        /// 15-minute counter; the poll sets it at startup and clears it as soon as the check
        /// begins.
        /// </summary>
        public static volatile bool check_authorized_immediately = false;

        /// <summary>
        /// Number of rows passed to the view by the latest update_pending call, transfers included.
        /// </summary>
        private static int nbrActive = 0;
        /// <summary>
        /// Consecutive pending polls that returned no items; any non-empty poll resets it to zero.
        /// </summary>
        private static int noActivityCtr = 0;
        /// <summary>
        /// Consecutive pending polls in which no item outside the transfer category was seen, empty
        /// polls included.
        /// </summary>
        private static int noFailuresCtr = 0;

        /// <summary>
        /// Taken once when the type is initialized, so runtime figures in error logs measure time
        /// since class load rather than since the last start.
        /// </summary>
        private static long module_start_epoch = windows_support.to_epoch(DateTime.Now);
        /// <summary>
        /// Both call counters only grow; they appear in the log line for unexpected poll errors.
        /// </summary>
        private static long pending_calls_ctr = 0;
        private static long gateway_calls_ctr = 0;

        /// <summary>
        /// Product name inserted into every user-facing reauthorization and error message.
        /// </summary>
        private static string singleProviderProduct = "Canopy";



        // ===================================================================
        // == PUBLIC METHODS =================================================
        // ===================================================================
        public void start_sync_monitor()
        {
            // The connecting screen is drawn even when a live thread already exists and nothing
            // else happens.
            displayConnectingView();

            // A thread that has ended, through stop or a TaskCanceledException return, fails the
            // IsAlive test, so calling this again starts a fresh one.
            if (sync_monitor_worker_thread == null || !sync_monitor_worker_thread.IsAlive)
            {
                try
                {
                    // One synchronous gateway check makes the first screen reflect the daemon
                    // before polling begins. If it throws, displayMonitorView is skipped and the
                    // connecting or error screen stays.
                    check_gateways();
                    displayMonitorView();
                }
                catch (SocketException e)
                {
                    ((logger)App.runtime.services["logger"]).log("(10) Sync monitor unable to connect to sync daemon : " + e.Message);
                }
                catch (WebException e)
                {
                    // A WebException without a response means no HTTP answer arrived, so it is
                    // only logged as a connection failure.
                    if (e.Response != null)
                    {
                        int status_code = (Int32)((HttpWebResponse)e.Response).StatusCode;

                        string response_message = e.Message;
                        // Headers.Get returns null for a missing header, and string.Format prints
                        // that as an empty field in the log line.
                        string status_X_reason = ((HttpWebResponse)e.Response).Headers.Get("X-Reason");
                        string status_X_status = ((HttpWebResponse)e.Response).Headers.Get("X-Status");

                        string msg1 = string.Format("start_sync_monitor() HTTP error from sync daemon [{0}] [X-Reason: {1}] [X-Status: {2}]", e.Message, status_X_reason, status_X_status);
                        ((logger)App.runtime.services["logger"]).log(msg1);
                        // Status 500 is logged but never reported; every other status is sent to
                        // the error reporter without going through the alert cap.
                        if (status_code != 500)
                            Sentry.SendErrorToSentry(e, msg1);
                    }
                    else
                    {
                        ((logger)App.runtime.services["logger"]).log("(14) Sync monitor unable to connect to sync daemon : " + e.Message);
                    }
                }
                catch (Exception e)
                {
                    // Any other failure, including a missing _config key, shows the error screen
                    // with marker [1], which tells this path apart from the poll's [2] and [3].
                    displayErrorMessageView("Monitoring Error", "An unexpected error occured [1].");

                    ((logger)App.runtime.services["logger"]).log("start_sync_monitor : " + e.Message);
                    ((logger)App.runtime.services["logger"]).log("Stack Trace : " + e.StackTrace);
                    // Unexpected errors here are always reported and do not count against
                    // sentry_alert_ctr.
                    Sentry.SendErrorToSentry(e, "start_sync_monitor unexpected exception");
                }
                finally
                {
                    // Runs whether or not the initial check failed, so the poller always starts.
                    // stop_request is cleared first; otherwise a stop issued earlier would end the
                    // new loop at its first test.
                    stop_request = false;
                    sync_monitor_worker_thread = new Thread(_progress_status_poll);
                    sync_monitor_worker_thread.Start();
                }

                ((logger)App.runtime.services["logger"]).log("Sync Monitor has started.");
            }
        }

        /// <summary>
        /// Only raises the flag. The thread finishes its current pass, including any sleep of up to
        /// 10 seconds in an error path, before the while test sees it, and this method does not
        /// wait for that.
        /// </summary>
        public void stop()
        {
            if (sync_monitor_worker_thread != null && sync_monitor_worker_thread.IsAlive)
                stop_request = true;
        }

        /// <summary>
        /// Each pass optionally checks authorization, then, unless paused, advances the gateway and
        /// pending counters and redraws the status screen, then sleeps 500 ms. Intervals are
        /// counted in passes, so sleeps added by error paths and time spent in daemon calls stretch
        /// the real periods.
        /// </summary>
        public void _progress_status_poll() 
		{
			int loop_interval_ms = 500;         // 500ms 
            int pending_multiplier = 2;                       // 500ms x 2 = 1 second
            int gateway_multiplier = 10;                      // 500ms x 10 = 5 seconds
			int check_authorize_min = 1800;     // 1800 x  500ms = 15 minutes
            
            // Set true here so the first pass checks authorization right away instead of after
            // 1800 passes.
            check_authorized_immediately = true;
            // Zero means no reauthorization snooze is running; otherwise it holds the epoch at
            // which the suppressed dialog may show again.
            long check_authorize_immediately_epoch = 0;
            // Length of the snooze after the user cancels the reauthorize dialog.
            int hours_to_skip_reauthorize_dialog = 24;

            // Working thresholds start at the base multipliers and are only ever restored to them,
            // so each trigger fires at a fixed pass count.
            int to_pending_multiplier = pending_multiplier;
            int pending_trigger = 0;

            int to_check_authorize_min = check_authorize_min;
            int check_authorize_counter = 0;

            int to_gateway_multiplier = gateway_multiplier;
            int gateway_trigger = 0;

			// stop_request is tested only here, so a stop takes effect at the start of the next
			// pass.
			while (!stop_request) 
			{
                // Counts every pass, paused or not, so authorization is rechecked even while
                // gateway and pending polling is suspended.
                check_authorize_counter++;
                if (check_authorized_immediately || check_authorize_counter >= to_check_authorize_min)
                {
                    check_authorized_immediately = false;
                    try
                    {
                        // Despite its name, the returned list holds gateways found unauthorized
                        // that also map to a local sync folder; an empty list means none were
                        // found.
                        ArrayList authorized_providers = check_authorized_provider();
                        if (authorized_providers.Count == 0)
                        {
                            // user authorized for all providers
                            check_authorize_immediately_epoch = 0;
                            ((logger)App.runtime.services["logger"]).log("check_authorized_provider() returned authorized.");
                        }
                        else
                        {

                            Dictionary<string, object> authorized_provider = (Dictionary<string, object>)authorized_providers[0];

                            // user un-authorized for one or more providers
                            string mount = singleProviderProduct;

                            bool open_dialog = true;
                            // A cancel recorded by the link_storage view starts a snooze of
                            // hours_to_skip_reauthorize_dialog hours instead of reopening the
                            // dialog at every check.
                            if (teams.ui.link_storage.link_storage.user_canceled_authorization == true)
                            {
                                open_dialog = false;

                                // The deadline is set only once per snooze, so later checks within
                                // the window keep the first deadline instead of pushing it out.
                                if (check_authorize_immediately_epoch == 0)
                                {
                                    check_authorize_immediately_epoch = windows_support.to_epoch(DateTime.Now.AddHours(hours_to_skip_reauthorize_dialog));
                                    ((logger)App.runtime.services["logger"]).log(string.Format("user has cancled the reauthorize dialog.  Dialog will not be shown for {0} hours.", hours_to_skip_reauthorize_dialog));
                                }
                                // Example: a cancel seen at a check when the clock reads T sets
                                // the deadline to T plus 24 hours. Checks every 15 minutes stay
                                // silent until one runs at or after that deadline, which reopens
                                // the dialog and clears the deadline; a later check with the flag
                                // still set then starts a new snooze.
                                if (windows_support.to_epoch(DateTime.Now) >= check_authorize_immediately_epoch)
                                {
                                    open_dialog = true;
                                    check_authorize_immediately_epoch = 0;
                                }
                            }

                            if (open_dialog == true)
                            {
                                // An empty pendingItems list is pushed to the Progress screen so
                                // stale rows are cleared before the error message appears.
                                ArrayList pendingItems = new ArrayList();
                                int isMainWindow;
                                loader.Instance.get_dialog_id("main_window", "main_view", out isMainWindow);
                                Dictionary<string, object> data = new Dictionary<string, object> { { "screen", "Progress" }, { "pendingItems", pendingItems } };
                                loader.Instance.update(isMainWindow, data);
                                displayErrorMessageView(string.Format("You are no longer signed in to {0}", mount), string.Format("Please reauthorize to resume syncing with {0}.", mount));
                                // Pausing stops gateway and pending polling; the 15-minute
                                // authorization check keeps running and can show the dialog again.
                                monitorPauseRequest = true;
                                // The dialog opens only when get_dialog_id reports id 0 for the
                                // link_storage authorize view.
                                displayCanopyReauthorize();
                                ((logger)App.runtime.services["logger"]).log(string.Format("check_authorized_provider returned the user is not authorized with {0}.", mount));
                            }
                            else 
                            {
                                ((logger)App.runtime.services["logger"]).log(string.Format("check_authorized_provider returned the user is not authorized with {0}.", mount));
                                ((logger)App.runtime.services["logger"]).log(string.Format("reauthorize dialog is not being shown.", mount));
                            }
                        }
                    }
                    catch (SocketException e)
                    {
                        // No daemon socket: show the connecting screen and wait 5 seconds on top
                        // of the normal 500 ms before the next pass.
                        displayConnectingView();
                        ((logger)App.runtime.services["logger"]).log("(10) Sync monitor unable to connect to sync daemon : " + e.Message);
                        Thread.Sleep(5000);
                    }
                    catch (WebException e)
                    {
                        if (e.Response != null)
                        {
                            int status_code = (Int32)((HttpWebResponse)e.Response).StatusCode;

                            string response_message = e.Message;
                            string status_X_reason = ((HttpWebResponse)e.Response).Headers.Get("X-Reason");
                            string status_X_status = ((HttpWebResponse)e.Response).Headers.Get("X-Status");

                            // A 401 from the daemon's own API is treated as unrecoverable here:
                            // the list is cleared, polling is paused and the confirm window offers
                            // to close the application.
                            if (status_code == (int)HttpStatusCode.Unauthorized) // 401
                            {
                                string msg1 = string.Format("check_authorized_provider() 401 error from sync daemon [{0}] [{1}] [X-Reason: {2}] [X-Status: {3}]", status_code, e.Message, status_X_reason, status_X_status);
                                ((logger)App.runtime.services["logger"]).log(msg1);

                                // don't send "Unauthorized" events to Sentry, they are a hazard

                                // this is a fatal condition for the PC -- kick the user out
                                // he/she will have to restart the app to fix it, so just make it clear
                                // that we're going to kill the whole thing
                                ArrayList pendingItems = new ArrayList();
                                int isMainWindow;
                                loader.Instance.get_dialog_id("main_window", "main_view", out isMainWindow);
                                Dictionary<string, object> data = new Dictionary<string, object> { { "screen", "Progress" }, { "pendingItems", pendingItems } };
                                loader.Instance.update(isMainWindow, data);
                                displayErrorMessageView("Internal authorization error", string.Format("Please reboot your machine and relaunch {0} to resolve.", singleProviderProduct));
                                monitorPauseRequest = true;
                                displayAuthorizationError();
                            }
                            else if (status_code == 429 || // 429
                                     status_code == (int)HttpStatusCode.BadGateway || // 502
                                     status_code == (int)HttpStatusCode.GatewayTimeout) // 504
                            {
                                // Rate-limit and gateway errors (429, 502, 504) are only logged.
                                // The next attempt waits the full authorization interval, because
                                // the finally block resets the counter.
                                string msg1 = string.Format("check_authorized_provider() error from sync daemon [{0}] [{1}] [X-Reason: {2}] [X-Status: {3}]", status_code, e.Message, status_X_reason, status_X_status);
                                ((logger)App.runtime.services["logger"]).log(msg1);
                            }
                            else
                            {
                                string msg1 = string.Format("check_authorized_provider() unexpected error from sync daemon [{0}] [{1}] [X-Reason: {2}] [X-Status: {3}]", status_code, e.Message, status_X_reason, status_X_status);
                                ((logger)App.runtime.services["logger"]).log(msg1);

                                // This count is shared with the poll's generic error path, so both
                                // draw from the same cap.
                                sentry_alert_ctr++;
                                if (sentry_alert_ctr < sentry_alert_max) {
                                    // Example: a 404 arriving as the third capped error raises the
                                    // counter to 3, below 5, so it is reported. A 500 still uses
                                    // up a slot but is never sent.
                                    if (status_code != 500)
                                        Sentry.SendErrorToSentry(e, msg1);
                                }
                            }
                        }
                        else
                        {
                            // No HTTP response at all: show the connecting screen and pause for 1
                            // second.
                            displayConnectingView();
                            ((logger)App.runtime.services["logger"]).log("Sync monitor unable to connect to sync daemon (4) : " + e.Message);
                            Thread.Sleep(1000);
                        }
                    }
                    catch (System.Threading.Tasks.TaskCanceledException)
                    {
                        // this is ok, this is sometimes thrown
                        return;
                    }
                    catch (Exception e)
                    {
                        // Marker [3] identifies an unexpected failure in the authorization check,
                        // including the GetSyncFolders exception rethrown by
                        // check_authorized_provider.
                        displayErrorMessageView("Monitoring Error", "An unexpected error occured [3].");

                        ((logger)App.runtime.services["logger"]).log("check_authorized_provider : " + e.Message);
                        ((logger)App.runtime.services["logger"]).log("Stack Trace : " + e.StackTrace);

                        sentry_alert_ctr++;
                        if (sentry_alert_ctr < sentry_alert_max) {
                            Sentry.SendErrorToSentry(e, "check_authorized_provider unexpected exception");
                        }
                        Thread.Sleep(10000); // sleep 10 seconds after certain exceptions
                    }
                    finally
                    {
                        // Reset on success and failure alike, so a failing check waits another
                        // 1800 passes instead of repeating every 500 ms.
                        to_check_authorize_min = check_authorize_min;
                        check_authorize_counter = 0;
                    }
                }

                if (!monitorPauseRequest) 
                { 
				    // Names the request last started in this pass, so error logs show which call
				    // failed; it stays empty when neither trigger fired.
				    string url_part = "";
                    try 
                    {
                        // Example: counting from 0, the tenth unpaused pass calls check_gateways,
                        // about every 5 seconds. The trigger is reset only after the call
                        // succeeds, so after a failure the next pass tries again at once.
                        gateway_trigger++;
                        if (gateway_trigger >= to_gateway_multiplier)                        //  5 seconds
                        {
	                        // Set before the call so that a failure inside check_gateways is
	                        // logged as the gateway request.
	                        url_part = "/sync/v2/sync_gateway";
							check_gateways();
                            gateway_calls_ctr++;
                            gateway_trigger = 0;
                        }

                        // Unlike the gateway trigger, this one is reset before the request, so a
                        // failed pending call waits the normal two passes before it retries.
                        pending_trigger++;
                        if (pending_trigger >= to_pending_multiplier)                        //  1 second
                        {
                            pending_trigger = 0;
							url_part = "/sync/v2/sync_pending";
							// Pending items come from server.url, while gateways use
							// daemon.sync.http.url.
							ArrayList pendingItems = Lanvanix.Util.SyncPending.GetSyncPending((string)_config["server.url"]);
                            pending_calls_ctr++;
							// update_pending redraws the Progress list and updates the counters
							// read just below.
							update_pending(pendingItems);
                            to_pending_multiplier = pending_multiplier;
                        }

                        // The screen is chosen on every unpaused pass, even when no request ran,
                        // in this order: missing gateway, then idle, then the monitor view.
                        if (!gatewayRegistered) {
                            bool isCanopyAuthenticated = canopyState.getCanopySignin();
                            if (isCanopyAuthenticated) {
                                displayNoActivityView("Everything is OK","");
                            } else {
                                displayNoActivityView("Not Signed In.","");
                            }
                        } else if (noFailuresCtr > 0 && noActivityCtr >= pending_multiplier) {
                            // The idle screen needs noFailuresCtr above zero and at least
                            // pending_multiplier (two) empty pending polls in a row. An empty poll
                            // also raises noFailuresCtr, so in practice it appears after two empty
                            // polls, about 2 seconds.
                            displayNoActivityView("No Active Files","All files have been synced");
                        } else {
                        displayMonitorView();
                        }
                    }
                    catch (SocketException e)
                    {
                        // Socket failures in either request show the connecting screen and add a
                        // 1-second pause.
                        displayConnectingView();
                        ((logger)App.runtime.services["logger"]).log("(1) Sync monitor unable to connect to sync daemon : " + e.Message);
                        Thread.Sleep(1000);
                    }
                    catch (WebException e)
                    {
                        if (e.Response != null)
                        {
                            int status_code = (Int32)((HttpWebResponse)e.Response).StatusCode;

                            string response_message = e.Message;
                            string status_X_reason = ((HttpWebResponse)e.Response).Headers.Get("X-Reason");
                            string status_X_status = ((HttpWebResponse)e.Response).Headers.Get("X-Status");

                            // Same handling as a 401 during the authorization check: clear the
                            // list, show the error, pause polling and offer to exit.
                            if (status_code == (int)HttpStatusCode.Unauthorized) // 401
                            {
                                string msg1 = string.Format("_progress_status_poll() 401 error from sync daemon [{0}] [{1}] [X-Reason: {2}] [X-Status: {3}]", status_code, e.Message, status_X_reason, status_X_status);
                                ((logger)App.runtime.services["logger"]).log(msg1);

                                // don't send "Unauthorized" events to Sentry, they are a hazard

                                ArrayList pendingItems = new ArrayList();
                                int isMainWindow;
                                loader.Instance.get_dialog_id("main_window", "main_view", out isMainWindow);
                                Dictionary<string, object> data = new Dictionary<string, object> { { "screen", "Progress" }, { "pendingItems", pendingItems } };
                                loader.Instance.update(isMainWindow, data);
                                displayErrorMessageView("Internal authorization error", string.Format("Please reboot your machine and relaunch {0} to resolve.", singleProviderProduct));
                                monitorPauseRequest = true;
                                displayAuthorizationError();
                            }
                            else if (status_code == (int)HttpStatusCode.BadRequest &&
                                     status_X_reason != null &&
                                     status_X_reason.Contains("Invalid Endpoint"))
                            {
                                // A 400 whose X-Reason contains Invalid Endpoint is treated like a
                                // lost connection. The null test on X-Reason comes first because
                                // Contains on null would throw.
                                displayConnectingView();
                                ((logger)App.runtime.services["logger"]).log(string.Format("(3) Sync monitor unable to connect to sync daemon [{0}] [{1}]", e.Message, status_X_reason));
                                Thread.Sleep(1000);
                            }
                            else if (status_code == 429) // 429
                            {
                                long now_epoch_sec = windows_support.to_epoch(DateTime.Now);
                                long run_time = now_epoch_sec - module_start_epoch;
                                // url_part in the message tells whether the gateway or the pending
                                // request hit the rate limit; the 10-second pause spaces out the
                                // retry.
                                string msg1 = string.Format("429 rate limit from sync daemon [{0}] [X-Reason: {1}] [X-Status: {2}] [{3}]", e.Message, status_X_reason, status_X_status, url_part);
                                ((logger)App.runtime.services["logger"]).log(msg1);

                                Thread.Sleep(10000);

                                //this is probably a timing thing, we've requested stuff too quickly
                                //just sleep a bit, and try again
                            }
                            else 
                            {
                                long now_epoch_sec = windows_support.to_epoch(DateTime.Now);
                                long run_time = now_epoch_sec - module_start_epoch;
                                // Placeholder {7} puts url_part at the front of the message,
                                // followed by the call counters and the runtime since class load,
                                // to relate the failure to how long the monitor has run.
                                string msg1 = string.Format("{7} unexpected error from sync daemon [{0}] [{1}] [X-Reason: {2}] [X-Status: {3}] [pending/gateway ctrs: {4}/{5}] [runtime: {6}]"
                                                            , status_code, e.Message, status_X_reason, status_X_status
                                                            , pending_calls_ctr.ToString(), gateway_calls_ctr.ToString()
                                                            , run_time.ToString()
                                                            , url_part);
                                ((logger)App.runtime.services["logger"]).log(msg1);
                                // Here every non-500 status is reported without the
                                // sentry_alert_ctr cap, then the loop waits 10 seconds.
                                if (status_code != 500)
                                    Sentry.SendErrorToSentry(e, msg1);

                                Thread.Sleep(10000);
                            }
                        }
                        else
                        {
                            displayConnectingView();
                            ((logger)App.runtime.services["logger"]).log("(4) Sync monitor unable to connect to sync daemon : " + e.Message);
                            Thread.Sleep(1000);
                        }
                    }
                    catch (System.Threading.Tasks.TaskCanceledException)
                    {
                        // this is ok, this is sometimes thrown
                        return;
                    }
                    catch (Exception e)
                    {
                        // Marker [2] identifies an unexpected failure in the status poll. The
                        // error screen stays until a later successful pass redraws another screen.
                        displayErrorMessageView("Monitoring Error", "An unexpected error occured [2].");

                        ((logger)App.runtime.services["logger"]).log("_progress_status_poll : " + e.Message);
                        ((logger)App.runtime.services["logger"]).log("Stack Trace : " + e.StackTrace);

                        sentry_alert_ctr++;
                        if (sentry_alert_ctr < sentry_alert_max) {
                            Sentry.SendErrorToSentry(e, "_progress_status_poll unexpected exception");
                        }
                        Thread.Sleep(10000); // sleep 10 seconds after certain exceptions
                    }
                }

                // Base pacing of one pass every 500 ms; error-path sleeps come on top of it.
                Thread.Sleep(loop_interval_ms); // milliseconds
			}
		}


        // ===================================================================
        // == PRIVATE METHODS ================================================
        // ===================================================================

        public static void update_pending(ArrayList pendingItems)
        {
            // Builds display rows from the daemon's pending items, updates the idle counters read
            // by the poll loop, and pushes the rows to the main window's Progress screen. A null
            // or empty list still runs to the end, so the screen is cleared and the counters move.
            int active_count = 0;

            ArrayList pendingItemsDisplay = new ArrayList();
            if (pendingItems != null && pendingItems.Count > 0) {
                // Each item must be a string-keyed dictionary; otherwise the foreach cast throws
                // InvalidCastException.
                foreach(Dictionary<string,object> item in pendingItems)
                {
                    string pending_category;
                    windows_support.get_string_value(item, "sync.pending.category", out pending_category);

                    string pending_local_path;
                    windows_support.get_string_value(item, "sync.pending.local.path", out pending_local_path);

                    string pending_remote_path;
                    windows_support.get_string_value(item, "sync.pending.remote.path", out pending_remote_path);

                    string pending_action;
                    windows_support.get_string_value(item, "sync.pending.action", out pending_action);

                    string pending_message;
                    windows_support.get_string_value(item, "sync.pending.message", out pending_message);

                    // Size and sent amounts are read as doubles and copied into the row unchanged.
                    double pending_size;
                    windows_support.get_double_value(item, "sync.pending.transfer.size", out pending_size);

                    double pending_sent;
                    windows_support.get_double_value(item, "sync.pending.transfer.sent", out pending_sent);

                    // Any message containing 401 anywhere, such as a status text mentioning HTTP
                    // 401, is replaced by a fixed prompt to reauthorize the storage.
                    if (pending_message.Contains("401"))
                        pending_message = "Unauthorized (401). Please reauthorize this storage.";

                    Dictionary<string,object> pendingItem = new Dictionary<string,object>();
                    // Example: category transfer with local path docs/a.txt gives the id
                    // transfer/docs/a.txt, so ids are distinct only while those pairs are.
                    pendingItem.Add("monitor.id", string.Format("{0}/{1}", pending_category, pending_local_path));
                    pendingItem.Add("sync.pending.category", pending_category);
                    pendingItem.Add("sync.pending.local.path", pending_local_path);
                    pendingItem.Add("sync.pending.remote.path", pending_remote_path);
                    pendingItem.Add("sync.pending.action", pending_action);
                    pendingItem.Add("sync.pending.message", pending_message);
                    pendingItem.Add("sync.pending.transfer.size", pending_size);
                    pendingItem.Add("sync.pending.transfer.sent", pending_sent);
                    pendingItemsDisplay.Add(pendingItem);

                    // Only items outside the transfer category count as active; this feeds
                    // noFailuresCtr, not nbrActive.
                    if (pending_category != "transfer")
                        active_count++;
                }
			}

            nbrActive = pendingItemsDisplay.Count;

            // Example: polls returning 0, 0, then 3 items leave noActivityCtr at 1, then 2, then
            // 0.
            if (nbrActive == 0) {
                noActivityCtr++;
            } else {
                noActivityCtr = 0;
            }
            // noFailuresCtr grows on each poll in which no non-transfer item was seen, an empty
            // poll included, and resets otherwise.
            if (active_count == 0) {
                noFailuresCtr++;
            } else {
                noFailuresCtr = 0;
            }
            

            int isMainWindow;
            loader.Instance.get_dialog_id("main_window", "main_view", out isMainWindow);
            // The view receives the freshly built list, so an empty poll clears the rows.
            Dictionary<string,object> data = new Dictionary<string,object> { { "screen", "Progress" }, { "pendingItems", pendingItemsDisplay } };
            loader.Instance.update(isMainWindow, data);
        }

        /// <summary>
        /// Stores whether the daemon lists at least one gateway in gatewayRegistered and returns
        /// the same value; null counts as none. Exceptions from the request reach the caller, and
        /// in the poll loop that leaves the gateway trigger armed for a retry.
        /// </summary>
        public static bool check_gateways()
        {
			ArrayList gateways = SyncGateway.GetSyncGateways((string)_config["daemon.sync.http.url"]);
            if (gateways != null && gateways.Count > 0)
            {
                gatewayRegistered = true;
                return true;
            }
            else
            {
                gatewayRegistered = false;
                return false;
            }
        }

        
        /// <summary>
        /// Walks every gateway. For each one whose metadata children request returns null, it finds
        /// the gateway's local sync folder, adds that folder to the gateway under
        /// sync.folder.local.path and adds the gateway to the result. Gateways that answer with
        /// children, and unauthorized ones with no matching folder, are left out, so the poll reads
        /// an empty result as everything authorized.
        /// </summary>
        public static ArrayList check_authorized_provider()
        {
            /*
             * This is a little confusing and needs a comment.  The goal of this routin
             * is to return an array of dict's that are what the gateway methods are 
             * sending back on the 200 answer.  So the naming is consistent with everything
             * else in this object, we're passing back an ArrayList of Dictionaries:
             * authorized_providers
             * 
             * Even though we're getting a list, we only want to have once item in it
             * since we only support one gateway.
             * 
             * In earlier versions of canopy, the UI supported multiple gateways, so that's
             * why this was done this way.
             * 
             * It works fine, it just looks strange.
             */
            ArrayList authorized_providers = new ArrayList();

            // check for canopy gateway
            ArrayList canopy_gateways = SyncGateway.GetSyncGateways((string)_config["daemon.sync.http.url"]);

            foreach (Dictionary<string, object> gateway in canopy_gateways)
            {
                // at least one canopy gateway
                string mount = (gateway["sync.gateway.mount.path"] as string);

                try
                {
                    // A non-null answer, even an empty list, counts as authorized, and the gateway
                    // is skipped.
                    ArrayList children = SyncGatewayMetadataChildren.GatewayMetadataChildren((string)_config["daemon.sync.http.url"], mount);
                    if (children == null)
                    {
                        // unauthorized
                        ArrayList sync_folders = SyncFolder.GetSyncFolders((string)_config["daemon.sync.http.url"]);
                        if (sync_folders == null)
                        {
                            // Thrown inside the try, so the catch below logs it with the mount
                            // path and rethrows it to the poll loop.
                            throw new Exception("GetSyncFolders not allowed");
                        }

                        string local_folder = null;
                        bool root_folder_found = false;
                        string root_folder = null;
                        // Scans the folders in order: a folder with remote path / is remembered as
                        // a fallback, and the first folder whose remote path starts with the mount
                        // path wins and ends the scan.
                        foreach (Dictionary<string,object> sync_folder in sync_folders)
                        {
                            if (sync_folder["sync.folder.remote.path"].ToString() == "/")
                            {
                                root_folder_found = true;
                                root_folder = sync_folder["sync.folder.local.path"].ToString();
                            }

                            // Example: mount /Team with folders / → C:\Sync and /Team/docs →
                            // D:\Team picks D:\Team; with only the root folder, the fallback
                            // C:\Sync is used. The test is a plain prefix match, so /Teamwork also
                            // matches /Team.
                            if (!sync_folder["sync.folder.remote.path"].ToString().StartsWith(mount))
                                continue;
                            local_folder = sync_folder["sync.folder.local.path"].ToString();
                            break;
                        }

                        // The root fallback applies only when no prefix match was found.
                        if (local_folder == null && root_folder_found)
                        {
                            local_folder = root_folder;
                        }

                        // With no folder at all, the gateway is dropped, so an unauthorized
                        // gateway without a local folder never triggers the dialog.
                        if (local_folder != null)
                        {
                            // Adds the key to the gateway dictionary returned by GetSyncGateways;
                            // Dictionary.Add throws if that key is already present.
                            gateway.Add("sync.folder.local.path", local_folder);
							authorized_providers.Add(gateway);
                        }
                    }
                }
                catch (Exception e)
                {
                    string msg1 = string.Format("check_authorized_provider() GetMetadata returned exception from sync daemon [mount:{0}] [{1}]", (gateway["sync.gateway.mount.path"] as string), e.Message);
                    ((logger)App.runtime.services["logger"]).log(msg1);
                    // The rethrow ends the whole check, so gateways after a failing one are not
                    // examined.
                    throw e;
                }
            }
            return authorized_providers;
        }

        
        /// <summary>
        /// Switches the main window to the Connecting screen with a spinner and leaves
        /// connectingOpened as the only flag set.
        /// </summary>
        private static void displayConnectingView()
        {
            {
                int isMainWindow;
                loader.Instance.get_dialog_id("main_window", "main_view", out isMainWindow);
                Dictionary<string, object> data = new Dictionary<string, object> { { "screen", "Connecting" }, { "displayMonitorConnecting", true }, { "displaySpinner", true }, { "message", "Connecting ..." } };
                loader.Instance.update(isMainWindow, data);

                connectingOpened = true;
                errorMessageOpened = false;
                activityMessageOpened = false;
                monitorOpened = false;
            }
        }


        /// <summary>
        /// Shows a subject and message on the Message screen without a spinner. It sets
        /// errorMessageOpened, which is the only thing that sets it apart from
        /// displayNoActivityView.
        /// </summary>
        private static void displayErrorMessageView(string messageSubject, string message)
        {
            {
                int isMainWindow;
                loader.Instance.get_dialog_id("main_window", "main_view", out isMainWindow);
                Dictionary<string, object> data = new Dictionary<string, object> { 
                    { "screen", "Message" }, 
                    { "displayMonitorMessage", true }, 
                    { "displaySpinner", false }, 
                    { "message", message },
                    { "messageSubject", messageSubject },                    
                };
                loader.Instance.update(isMainWindow, data);

                connectingOpened = false;
                errorMessageOpened = true;
                activityMessageOpened = false;
                monitorOpened = false;
            }
        }

        /// <summary>
        /// Sends the same Message screen payload as displayErrorMessageView but records
        /// activityMessageOpened instead; the poll uses it for the idle and sign-in texts.
        /// </summary>
        public static void displayNoActivityView(string messageSubject, string message)
        {
            {
                int isMainWindow;
                loader.Instance.get_dialog_id("main_window", "main_view", out isMainWindow);
                Dictionary<string, object> data = new Dictionary<string, object> { 
                    { "screen", "Message" }, 
                    { "displayMonitorMessage", true }, 
                    { "displaySpinner", false }, 
                    { "message", message },
                    { "messageSubject", messageSubject },                     
                };
                loader.Instance.update(isMainWindow, data);

                connectingOpened = false;
                errorMessageOpened = false;
                activityMessageOpened = true;
                monitorOpened = false;
            }
        }

        /// <summary>
        /// Sends only the Monitor screen name and the displayMonitor flag, and leaves monitorOpened
        /// as the only flag set.
        /// </summary>
        private static void displayMonitorView()
        {
            {
                int isMainWindow;
                loader.Instance.get_dialog_id("main_window", "main_view", out isMainWindow);
                Dictionary<string, object> data = new Dictionary<string, object> { { "screen", "Monitor" }, { "displayMonitor", true } };
                loader.Instance.update(isMainWindow, data);
                
                connectingOpened = false;
                errorMessageOpened = false;
                activityMessageOpened = false;
                monitorOpened = true;
            }
        }

        /// <summary>
        /// Opens the link_storage authorize dialog only when get_dialog_id reports id 0 for it. Its
        /// Reauthorize button is wired to the storage_mount handler, and Cancel sends cancel_dialog
        /// with no handler.
        /// </summary>
        public static void displayCanopyReauthorize()
        {
            int isLinkStorage;
            loader.Instance.get_dialog_id("link_storage", "authorize", out isLinkStorage);
            if (isLinkStorage == 0) {

                // Title, subject and body insert singleProviderProduct, matching the text shown on
                // the main window's error screen.
                string title = string.Format("{0} - Reauthorize {1}", "Canopy", singleProviderProduct);
                string subject = string.Format("You are no longer signed in to {0}", singleProviderProduct);
                string body = string.Format("Please reauthorize to resume syncing with {0}.", singleProviderProduct);
                
                Dictionary<string, object> data = new Dictionary<string, object> 
                { 
                    { "view", "authorize" }, 
                    { "title", title },
                    { "iconPath", "/resources/canopy-logo-1.png" },
                    { "subject", subject }, 
                    { "body", body }, 
                    { "errorMessage", "" }, 
                    { "buttonOneText", "Reauthorize" }, 
                    { "buttonOneHandler", "storage_mount" }, 
                    { "buttonOneEvent", "open_canopy_reauthorize" }, 
                    { "buttonTwoText", "Cancel" }, 
                    { "buttonTwoHandler", "" }, 
                    { "buttonTwoEvent", "cancel_dialog" },
                };

                loader.Instance.open("link_storage", data);                
            }        
        }

        /// <summary>
        /// Closes any open confirm window first so that only one is shown. It then opens one whose
        /// continue action targets exit_application and whose cancel targets NOP, both with empty
        /// parameter dictionaries.
        /// </summary>
        public static void displayAuthorizationError()
        {
            int confirmPid;
            if (loader.Instance.get_dialog_id("confirm_window", "", out confirmPid)) {
                loader.Instance.close_no_exit(confirmPid);
            }
            Dictionary<string,object> confirmEmptyParams = new Dictionary<string,object>();
            Dictionary<string,object> confirmContext = new Dictionary<string,object> {  { "continueWindow", "exit_application" }, { "continueView", "" }, { "continueParameters", confirmEmptyParams } };
            Dictionary<string,object> cancelEmptyParams = new Dictionary<string,object>();
            Dictionary<string,object> cancelContext = new Dictionary<string,object> { { "cancelWindow", "NOP" }, { "cancelView", "" }, { "cancelParameters", cancelEmptyParams } };
            
            Dictionary<string,object> data = new Dictionary<string,object>();
            string title = string.Format("{0} - Internal Authorization Required", "Canopy");
            string messageSubject = "/RunBoldInternal authorization error/RunNormal";
            string messageBody = string.Format("Please reboot your machine and relaunch {0} to resolve.", "Canopy");
            data.Add("title", title);
            data.Add("messageSubject", messageSubject);
            data.Add("messageBody", messageBody);
            data.Add("continueButton", "Close Application");
            data.Add("cancelButton", "Cancel");
            data.Add("cancelButtonVisible", "Visible");
            data.Add("spinnerVisible", "Collapsed");
            data.Add("confirmContext", confirmContext);
            data.Add("cancelContext", cancelContext);

            loader.Instance.open("confirm_window", data);
        }

        /// <summary>
        /// Copies entries into the shared _config with Dictionary.Add, so a key already present,
        /// for example from a second call, throws ArgumentException and stops the copy partway. It
        /// must run before start_sync_monitor, because the first gateway check reads
        /// daemon.sync.http.url.
        /// </summary>
        public static void update_config(Dictionary<string, object> config)
        {
            foreach (string k in config.Keys)
            {
                _config.Add(k, config[k]);
            }
        }

    }

}

/*
 * Keeps thread-safe counters for folder refreshes and badge requests, plus a background thread
 * that logs them and clears them every five minutes. Each measure has a current counter, zeroed
 * after each log, and a totaled counter that only grows. The increment_*, get_* and reset_*
 * methods all take _statslock. start launches _stats_worker, which calls log_stats and then waits
 * in one-second steps so that stop can end it promptly. log_stats reads every pair, resets the
 * current values and writes four log lines.
 */
using welderix;

using ShellExtension.services;

using System;
using System.Collections.Generic;
using System.Threading;

namespace ShellExtension.driver
{
    internal class stats
    {
        /// <summary>
        /// Volatile so the worker sees a stop request set by another thread.
        /// </summary>
        private static volatile bool stop_request = false;
        /// <summary>
        /// start and stop check this through IsAlive to decide whether a worker exists.
        /// </summary>
        private static Thread _worker_thread = null;
        public static Dictionary<string, object> _config = new Dictionary<string, object>();

        /// <summary>
        /// Each current_ counter counts since the last log_stats call; its totaled_ partner counts
        /// from zero at type load and is never reset.
        /// </summary>
        static ulong current_progressive_refresh = 0;
        static ulong totaled_progressive_refresh = 0;

        static ulong current_skipped_refresh = 0;
        static ulong totaled_skipped_refresh = 0;

        static ulong current_new_refresh = 0;
        static ulong totaled_new_refresh = 0;

        static ulong current_badge_request = 0;
        static ulong totaled_badge_request = 0;
        static ulong current_active_badge_request = 0;
        static ulong totaled_active_badge_request = 0;
        static ulong current_error_badge_request = 0;
        static ulong totaled_error_badge_request = 0;
        static ulong current_no_badge_request = 0;
        static ulong totaled_no_badge_request = 0;

        /// <summary>
        /// Guards all fourteen counters, so each increment, reset or pair read is atomic with
        /// respect to the others.
        /// </summary>
        static object _statslock = new object();

        public static void start()
        {
            // A new worker starts only when none exists or the old one has ended. A stopped worker
            // still in its wait counts as alive, so start then does nothing, and that worker exits
            // at its next check.
            if (_worker_thread == null || !_worker_thread.IsAlive)
            {
                stop_request = false;
                _worker_thread = new Thread(_stats_worker);
                _worker_thread.Start();
            }
        }

        public static void stop()
        {
            // Only sets the flag and does not wait; the worker notices within about a second, or
            // once a log_stats call in progress returns.
            if (_worker_thread != null && _worker_thread.IsAlive) stop_request = true;
        }

        private static void _stats_worker()
        {
            while(!stop_request)
            {
                try
                {
                    // Logging comes before the wait, so the first summary appears as soon as the
                    // worker starts.
                    log_stats();
                }
                catch(Exception ex)
                {
                    ((logger)App.runtime.services["logger"]).log("_stats_worker unexpected error [" + ex.Message + "]");
                    ((logger)App.runtime.services["logger"]).log("Stack Trace : " + ex.StackTrace);
                    welderix.Util.Sentry.SendErrorToSentry(ex, "gateway_sync_shellextension.exe stats_worker Unexpected Exception", SharpRaven.Data.ErrorLevel.Error);
                }
                finally
                {
                    if (!stop_request)
                    {
                        int delay = 1000;
                        int total = 0;
                        // Waits in 1000 ms steps up to 300000 ms, which is 300 sleeps or five
                        // minutes between summaries, checking stop_request after each step.
                        while (!stop_request && total < 300000)
                        {
                            Thread.Sleep(delay);
                            total += delay;
                        }
                    }
                }
            }
        }

        public static void log_stats()
        {
            try
            {
                UInt64 refresh;
                UInt64 tot_refresh;
               
                // Each get takes the lock on its own, so the seven pairs are read one after
                // another rather than as a single snapshot.
                get_progressive_refresh(out refresh, out tot_refresh);

                UInt64 skipped;
                UInt64 tot_skipped;

                get_skipped_refresh(out skipped, out tot_skipped);

                UInt64 newrefresh;
                UInt64 tot_newrefresh;

                get_new_refresh(out newrefresh, out tot_newrefresh);

                UInt64 request;
                UInt64 tot_request;

                get_badge_request(out request, out tot_request);

                UInt64 cur_active;
                UInt64 cur_tot_active;

                get_active_badge_request(out cur_active, out cur_tot_active);

                UInt64 cur_error;
                UInt64 cur_tot_error;

                get_error_badge_request(out cur_error, out cur_tot_error);

                UInt64 cur_no;
                UInt64 cur_tot_no;

                get_no_badge_request(out cur_no, out cur_tot_no);

                // Resets clear only the current counters, each under its own lock. An increment
                // that lands between a get and its reset leaves the current count without being
                // logged there; the total keeps it.
                reset_progressive_refresh();
                reset_skipped_refresh();
                reset_new_refresh();
                reset_badge_request();
                reset_active_badge_request();
                reset_error_badge_request();
                reset_no_badge_request();

                ((logger)App.runtime.services["logger"]).log("Badge Stats          : " + "current [requests: " + string.Format("{0:#,###0}", request) + " ] [active: " + string.Format("{0:#,###0}", cur_active) + " ] [error: " + string.Format("{0:#,###0}", cur_error) + " ] [no badge: " + string.Format("{0:#,###0}", cur_no) + " ]");
                ((logger)App.runtime.services["logger"]).log("                     : " + "totals  [requests: " + string.Format("{0:#,###0}", tot_request) + " ] [active: " + string.Format("{0:#,###0}", cur_tot_active) + " ] [error: " + string.Format("{0:#,###0}", cur_tot_error) + " ] [no badge: " + string.Format("{0:#,###0}", cur_tot_no) + " ]");
                ((logger)App.runtime.services["logger"]).log("Progressive Refresh  : " + "current [refreshes: " + refresh + " ] [skipped: " + skipped + " ] [new: " + newrefresh + " ]");
                ((logger)App.runtime.services["logger"]).log("                     : " + "totals  [refreshes: " + tot_refresh + " ] [skipped: " + tot_skipped + " ] [new: " + tot_newrefresh + " ]");
            }
            catch (Exception ex)
            {
                ((logger)App.runtime.services["logger"]).log("StatsController stats logging unexpected exception : " + ex.Message);
                ((logger)App.runtime.services["logger"]).log("Stack Trace : " + ex.StackTrace);
            }
        }

        public static void increment_progressive_refresh()
        {
            lock (_statslock)
            {
                current_progressive_refresh++;
                totaled_progressive_refresh++;
            }
        }

        public static void increment_skipped_refresh()
        {
            lock (_statslock)
            {
                current_skipped_refresh++;
                totaled_skipped_refresh++;
            }
        }

        public static void increment_new_refresh()
        {
            lock (_statslock)
            {
                current_new_refresh++;
                totaled_new_refresh++;
            }
        }

        /// <summary>
        /// Always counts the request, then also counts it under "none", "error" or "active" when
        /// badge_icon equals one of them exactly; any other value, case variants and null included,
        /// adds only to the request counters.
        /// </summary>
        public static void increment_badge_request(string badge_icon)
        {
            lock(_statslock)
            {
                current_badge_request++;
                totaled_badge_request++;

                if (badge_icon == "none")
                {
                    current_no_badge_request++;
                    totaled_no_badge_request++;
                }
                else if (badge_icon == "error")
                {
                    current_error_badge_request++;
                    totaled_error_badge_request++;
                }
                else if (badge_icon == "active")
                {
                    current_active_badge_request++;
                    totaled_active_badge_request++;
                }
            }
        }

        /// <summary>
        /// Counts an active badge without touching the request counters; calling this and
        /// increment_badge_request("active") for the same request counts that badge twice.
        /// </summary>
        public static void increment_active_badge_request()
        {
            lock (_statslock)
            {
                current_active_badge_request++;
                totaled_active_badge_request++;
            }
        }

        public static void increment_error_badge_request()
        {
            lock (_statslock)
            {
                current_error_badge_request++;
                totaled_error_badge_request++;
            }
        }

        public static void increment_no_badge_request()
        {
            lock (_statslock)
            {
                current_no_badge_request++;
                totaled_no_badge_request++;
            }
        }

        /// <summary>
        /// Clears only the current counter; the total is kept.
        /// </summary>
        public static void reset_progressive_refresh()
        {
            lock (_statslock)
            {
                current_progressive_refresh = 0;
            }
        }

        public static void reset_skipped_refresh()
        {
            lock (_statslock)
            {
                current_skipped_refresh = 0;
            }
        }

        public static void reset_new_refresh()
        {
            lock (_statslock)
            {
                current_new_refresh = 0;
            }
        }

        public static void reset_badge_request()
        {
            lock (_statslock)
            {
                current_badge_request = 0;
            }
        }

        public static void reset_active_badge_request()
        {
            lock (_statslock)
            {
                current_active_badge_request = 0;
            }
        }

        public static void reset_error_badge_request()
        {
            lock (_statslock)
            {
                current_error_badge_request = 0;
            }
        }

        public static void reset_no_badge_request()
        {
            lock (_statslock)
            {
                current_no_badge_request = 0;
            }
        }

        /// <summary>
        /// Reads both values under one lock, so the returned pair is consistent.
        /// </summary>
        public static void get_progressive_refresh(out UInt64 cur_refresh, out UInt64 tot_refresh)
        {
            lock (_statslock)
            {
                cur_refresh = current_progressive_refresh;
                tot_refresh = totaled_progressive_refresh;
            }
        }

        public static void get_skipped_refresh(out UInt64 cur_skipped, out UInt64 tot_skipped)
        {
            lock (_statslock)
            {
                cur_skipped = current_skipped_refresh;
                tot_skipped = totaled_skipped_refresh;
            }
        }
        public static void get_new_refresh(out UInt64 cur_new, out UInt64 tot_new)
        {
            lock (_statslock)
            {
                cur_new = current_new_refresh;
                tot_new = totaled_new_refresh;
            }
        }

        public static void get_badge_request(out UInt64 cur_request, out UInt64 tot_request)
        {
            lock (_statslock)
            {
                cur_request = current_badge_request;
                tot_request = totaled_badge_request;
            }
        }

        public static void get_active_badge_request(out UInt64 cur_active, out UInt64 tot_active)
        {
            lock (_statslock)
            {
                cur_active = current_active_badge_request;
                tot_active = totaled_active_badge_request;
            }
        }

        public static void get_error_badge_request(out UInt64 cur_error, out UInt64 tot_error)
        {
            lock (_statslock)
            {
                cur_error = current_error_badge_request;
                tot_error = totaled_error_badge_request;
            }
        }

        public static void get_no_badge_request(out UInt64 cur_no, out UInt64 tot_no)
        {
            lock (_statslock)
            {
                cur_no = current_no_badge_request;
                tot_no = totaled_no_badge_request;
            }
        }

        /// <summary>
        /// Uses the indexer, so a repeated key replaces its earlier value instead of throwing.
        /// </summary>
        public static void update_config(Dictionary<String, Object> config)
        {
            foreach (string name in config.Keys)
            {
                _config[name] = config[name];
            }
        }
    }
}

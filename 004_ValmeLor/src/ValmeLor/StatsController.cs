/*
 * Gathers counters from the file system callbacks and the sync engine, and writes a summary to the
 * stats log about every five minutes from a background thread. Each source has a current counter
 * and a total counter. increment_* raises both under one shared lock, while log_stats reads each
 * pair with get_* and then zeroes the current one with reset_*. As a result, current values cover
 * one logging interval and totals cover the life of the process. start launches the worker and
 * stop only sets a flag. Because the worker sleeps in 100 ms slices, a stop takes effect within
 * about one slice unless log_stats is running. The log shows PreCreate, PreCleanup, PreDirectory,
 * progressive refresh, change detection, inline download and the event count.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Management;
using System.Threading;
using System.Security.Principal;
using ValmeLor.support;
using System.Linq;
using System.Web;

namespace ValmeLor
{
    /*
     * StatsController is a background task that logs performance infomation to the log file
     * at regular intervals.
     * It also provides methods to for recording performance info that does not include 
     * logging.
     */
    class StatsController
    {
        /// <summary>
        /// Marked volatile so the worker's loop and sleep checks see a stop set from another thread
        /// instead of a cached value.
        /// </summary>
        private static volatile bool stop_request = false;
        /// <summary>
        /// Holds the last worker started. start checks IsAlive, so a worker that has finished can
        /// be replaced by a new one.
        /// </summary>
        private static Thread _worker_thread = null;

        // StatsController public attributes        

        static public Dictionary<String, Object> _config = new Dictionary<String, Object>();

        // Current stats - reset at each logging interval
        static private UInt64 current_processed_progressive_refresh = 0;
        static private UInt64 total_processed_progressive_refresh = 0;
        static private UInt64 current_processed_changed_detection = 0;
        static private UInt64 total_processed_changed_detection = 0;
        /// <summary>
        /// Unlike the other counters, badge counts grow by the amount passed in, not by one per
        /// call.
        /// </summary>
        static private UInt64 current_processed_badge_notify = 0;
        static private UInt64 total_processed_badge_notify = 0;
        static private UInt64 current_processed_delete = 0;
        static private UInt64 total_processed_delete = 0;
        static private UInt64 current_processed_move = 0;
        static private UInt64 total_processed_move = 0;
        static private UInt64 current_processed_download = 0;
        static private UInt64 total_processed_download = 0;
        // I/O Request Packet callback stats
        static private UInt64 current_PreCreate = 0;
        static private UInt64 current_PreCleanup = 0;
        static private UInt64 current_PreDirectory = 0;
        static private UInt64 current_PreRead = 0;
        static private UInt64 current_PreSetInformationDelete = 0;
        static private UInt64 current_PreSetInformationMove = 0;

        // Total stats - never reset
        static private UInt64 total_PreCreate = 0;
        static private UInt64 total_PreCleanup = 0;
        static private UInt64 total_PreDirectory = 0;
        static private UInt64 total_PreRead = 0;
        static private UInt64 total_PreSetInformationDelete = 0;
        static private UInt64 total_PreSetInformationMove = 0;

        /// <summary>
        /// One lock guards every counter here, so an increment cannot interleave with a get or
        /// reset. On a 32-bit process it also keeps a UInt64 read from seeing half of a write.
        /// </summary>
        static private object _statslock = new object();

        // Internal stats - collected every logging interval
        static private int count_event_processing_dict = 0;         // Number of current entries in event_processing_dict
        static private int count_events = 0;                        // Number of events we have seen since the service started

        /// <summary>
        /// Starts a worker only when none is alive, so calling start again while one runs does
        /// nothing.
        /// </summary>
        public static void start()
        {
            if (_worker_thread == null || !_worker_thread.IsAlive)
            {
                // Cleared before the new thread starts; otherwise a stop left over from an earlier
                // run would end the new worker at once.
                stop_request = false;
                _worker_thread = new Thread(_stats_worker);
                // Start can return before the thread is alive. The empty loop after it spins until
                // IsAlive is true, so a stop issued right after start sees a live thread and sets
                // the flag instead of doing nothing.
                _worker_thread.Start();

                while (!_worker_thread.IsAlive);
            }
        }

        /// <summary>
        /// Sets the flag and returns without waiting. The worker exits after its current log_stats,
        /// or within one 100 ms sleep slice. With no live worker, this call has no effect.
        /// </summary>
        public static void stop()
        {
            if (_worker_thread != null && _worker_thread.IsAlive)
                stop_request = true;
        }

        /*
         * _stats_worker
         * This is the background task that periodically logs performance data to the
         * log file.
         */
        private static void _stats_worker()
        {
            // A process-wide count of running workers, raised here and lowered on exit, so the
            // start and exit log lines show how many are running.
            Lifecycle.workerThreadsActive++;

            Logger.log_ops("StatsWorker Thread start [threads:" + Lifecycle.workerThreadsActive + "]");

            // log_stats runs immediately on start and then after each full sleep, so the first
            // summary appears right after start.
            while (stop_request == false)
            {
                try
                {
                    // log_stats has its own catch. The catch around this call keeps the loop alive
                    // if anything still escapes.
                    log_stats();
                }
                catch (Exception e)
                {
                    support.sentry.SendErrorToSentry(e, "StatsController", "Unexpected exception in _stats_worker()");
                    Logger.log_error("_stats_worker Unexpected Exception : " + e.Message);
                    Logger.log_error("Stack Trace : " + e.StackTrace);
                }
                finally
                {
                    // only sleep when stop_request == false.
                    // Added this because otherwise a pending sleep will not allow the
                    // background thread to stop until the sleep is finished.

                    if (stop_request == false)
                    {
                        int sleep_time = 100;       // milliseconds

                        // note that longer sleep time causes longer exit time

                        int total_time_to_sleep = 300000;

                        // Worked example: 300000 ms / 100 ms gives 3000 slices, each of which
                        // checks stop_request. So a full interval is about five minutes, and a
                        // stop waits for at most about one slice.
                        int total_slept = 0;
                        while (stop_request == false && total_slept < total_time_to_sleep)
                        {
                            Thread.Sleep(sleep_time);
                            // Adds the requested 100 ms rather than measured time. Thread.Sleep
                            // can last longer than asked, so an interval can run somewhat past
                            // 300000 ms.
                            total_slept += sleep_time;
                        }
                    }
                }
            }

            // Reached only after a stop request ends the loop.
            Lifecycle.workerThreadsActive--;

            Logger.log_ops("StatsWorker Thread exit [threads:" + Lifecycle.workerThreadsActive + "]");

            return;
        }

        // log_stats()
        // Logged using Logger.log_stats()
        public static void log_stats()
        {
            try
            {

                // Process PreCreate/Cleanup counts
                UInt64 precreate, total_precreate;
                UInt64 precleanup, total_precleanup;
                UInt64 predirectory, total_predirectory;
                UInt64 preread, total_preread;
                UInt64 presetinformationdelete, total_presetinformationdelete;
                UInt64 presetinformationmove, total_presetinformationmove;

                // All six callback pairs are read before any is reset. Read and SetInformation
                // values are read and reset here, but only PreCreate, PreCleanup and PreDirectory
                // appear in the log lines.
                get_PreCreate(out precreate, out total_precreate);
                get_PreCleanup(out precleanup, out total_precleanup);
                get_PreDirectory(out predirectory, out total_predirectory);
                get_PreRead(out preread, out total_preread);
                get_PreSetInformationDelete(out presetinformationdelete, out total_presetinformationdelete);
                get_PreSetInformationMove(out presetinformationmove, out total_presetinformationmove);

                reset_PreCreate();
                reset_PreCleanup();
                reset_PreDirectory();
                reset_PreRead();
                reset_PreSetInformationDelete();
                reset_PreSetInformationMove();

                // "{0:#,###0}" adds group separators and prints a single 0 for zero. For example,
                // 1234567 prints as 1,234,567 and 0 prints as 0, with the separator taken from the
                // current culture.
                Logger.log_stats("IOCB Stats : current [PreCreate: " + String.Format("{0:#,###0}", precreate) + " ] [PreCleanup: " + String.Format("{0:#,###0}", precleanup) + " ] [PreDirectory: " + String.Format("{0:#,###0}", predirectory) + " ]");
                Logger.log_stats("           : totals  [PreCreate: " + String.Format("{0:#,###0}", total_precreate) + " ] [PreCleanup: " + String.Format("{0:#,###0}", total_precleanup) + " ] [PreDirectory: " + String.Format("{0:#,###0}", total_predirectory) + " ]");

                // Process Command counts
                UInt64 processed_progressive_refresh, total_processed_progressive_refresh;

                // The locals total_processed_progressive_refresh and
                // total_processed_changed_detection hide the static fields of the same names. They
                // hold copies taken under the lock.
                get_processed_progressive_refresh(out processed_progressive_refresh, out total_processed_progressive_refresh);
                reset_processed_progressive_refresh();

                string pp_msg = "ProgressiveRefresh: 0 ";
                // The refresh count is shown beside the PreDirectory count for the same interval.
                // For example, 40 PreDirectory callbacks and 12 refreshes give
                // "ProgressiveRefresh: (40) -> 12 ". With no PreDirectory callbacks, the text
                // reads 0 even if refreshes were processed.
                if (predirectory != 0)
                {
                    pp_msg = "ProgressiveRefresh: (" + String.Format("{0:#,###0}", predirectory) + ") -> " + String.Format("{0:#,###0}", processed_progressive_refresh) + " ";
                }

                UInt64 processed_changed_detection, total_processed_changed_detection;

                get_processed_changed_detection(out processed_changed_detection, out total_processed_changed_detection);
                reset_processed_changed_detection();

                string cd_msg = "ChangeDetection: 0 ";
                // Same pattern as progressive refresh, with PreCleanup as the callback count shown
                // in parentheses for change detection.
                if (precleanup != 0)
                    cd_msg = "ChangeDetection: (" + String.Format("{0:#,###0}", precleanup) + ") -> " + String.Format("{0:#,###0}", processed_changed_detection) + " ";

                UInt64 processed_delete, total_processed_delete;
                UInt64 processed_move, total_processed_move;
                UInt64 processed_download, total_processed_download;

                // Delete and move counts are read and reset along with download, but only the
                // download counts appear in the lines below.
                get_processed_delete(out processed_delete, out total_processed_delete);
                get_processed_move(out processed_move, out total_processed_move);
                get_processed_download(out processed_download, out total_processed_download);

                reset_processed_delete();
                reset_processed_move();
                reset_processed_download();

                // Download counts are joined without the group format, so 1234 prints as 1234,
                // unlike the other figures.
                Logger.log_stats("Processed  : current [" + pp_msg + "] [" + cd_msg + "] [InlineDownload: " + processed_download + " ]");
                Logger.log_stats("           : totals  [ProgressiveRefresh: (" + String.Format("{0:#,###0}", total_predirectory) + ") -> " + String.Format("{0:#,###0}", total_processed_progressive_refresh) + " ] [ChangeDetection: (" + String.Format("{0:#,###0}", total_precleanup) + ") -> " + String.Format("{0:#,###0}", total_processed_changed_detection) + " ] [InlineDownload: " + total_processed_download + " ]");

                // Get internal stats
                int event_dict_count;
                get_event_processing_dict_count(out event_dict_count);
                int event_count;
                get_event_count(out event_count);
                // "N0" adds group separators with no decimals, so 12345 becomes 12,345. The two
                // trailing CRLF pairs leave a blank line between logging rounds. The processing
                // dictionary count read above is not part of this line.
                string internal_state = String.Format("Internals  : [event_count: {0}]\r\n\r\n", event_count.ToString("N0"));

                Logger.log_stats(internal_state);
            }
            catch (Exception e)
            {
                // Failures here are logged but not sent to Sentry. Any counters already reset in
                // this round stay reset.
                Logger.log_error("StatsController stats logging unexpected exception : " + e.Message);
                Logger.log_error("Stack Trace : " + e.StackTrace);
            }

        }

        // Statistics related methods


        // Internals
        public static void set_event_processing_dict_count(int count)
        {
            // Stores a value supplied by the caller instead of counting, and each call replaces
            // the previous one.
            lock (_statslock)
            {
                count_event_processing_dict = count;
            }
        }

        public static void get_event_processing_dict_count(out int count)
        {
            lock (_statslock)
            {
                count = count_event_processing_dict;
            }
        }

        public static void get_event_count(out int count)
        {
            lock (_statslock)
            {
                count = count_events;
            }
        }

        public static void increment_event_count()
        {
            // count_events is an int, unlike the UInt64 counters, and it is never reset.
            lock (_statslock)
            {
                count_events += 1;
            }
        }

        // IRP Request (IOCB) Callback interceptors counters for stats

        public static void increment_PreCreate()
        {
            // Raises the interval counter and the lifetime counter inside one lock section, so a
            // get_* never sees one raised without the other.
            lock (_statslock)
            {
                current_PreCreate += 1;
                total_PreCreate += 1;
            }
        }

        public static void increment_PreCleanup()
        {
            lock (_statslock)
            {
                current_PreCleanup += 1;
                total_PreCleanup += 1;
            }
        }

        public static void increment_PreDirectory()
        {
            lock (_statslock)
            {
                current_PreDirectory += 1;
                total_PreDirectory += 1;
            }
        }

        public static void increment_PreRead()
        {
            lock (_statslock)
            {
                current_PreRead += 1;
                total_PreRead += 1;
            }
        }

        public static void increment_PreSetInformationDelete()
        {
            lock (_statslock)
            {
                current_PreSetInformationDelete += 1;
                total_PreSetInformationDelete += 1;
            }
        }

        public static void increment_PreSetInformationMove()
        {
            lock (_statslock)
            {
                current_PreSetInformationMove += 1;
                total_PreSetInformationMove += 1;
            }
        }

        public static void reset_PreCreate()
        {
            lock (_statslock)
            {
                // Zeroes only the interval counter; total_PreCreate keeps its value.
                current_PreCreate = 0;
            }
        }

        public static void reset_PreCleanup()
        {
            lock (_statslock)
            {
                current_PreCleanup = 0;
            }
        }

        public static void reset_PreDirectory()
        {
            lock (_statslock)
            {
                current_PreDirectory = 0;
            }
        }

        public static void reset_PreRead()
        {
            lock (_statslock)
            {
                current_PreRead = 0;
            }
        }

        public static void reset_PreSetInformationDelete()
        {
            lock (_statslock)
            {
                current_PreSetInformationDelete = 0;
            }
        }

        public static void reset_PreSetInformationMove()
        {
            lock (_statslock)
            {
                current_PreSetInformationMove = 0;
            }
        }

        public static void get_PreCreate(out UInt64 cur_opens, out UInt64 tot_opens)
        {
            lock (_statslock)
            {
                // Both values are copied in one lock section, so the pair belongs to the same
                // moment.
                cur_opens = current_PreCreate;
                tot_opens = total_PreCreate;
            }
        }

        public static void get_PreCleanup(out UInt64 cur_cleanups, out UInt64 tot_cleanups)
        {
            lock (_statslock)
            {
                cur_cleanups = current_PreCleanup;
                tot_cleanups = total_PreCleanup;
            }
        }

        public static void get_PreDirectory(out UInt64 cur_directories, out UInt64 tot_directories)
        {
            lock (_statslock)
            {
                cur_directories = current_PreDirectory;
                tot_directories = total_PreDirectory;
            }
        }

        public static void get_PreRead(out UInt64 cur_reads, out UInt64 tot_reads)
        {
            lock (_statslock)
            {
                cur_reads = current_PreRead;
                tot_reads = total_PreRead;
            }
        }

        public static void get_PreSetInformationDelete(out UInt64 cur_PreSetInformationDelete, out UInt64 tot_PreSetInformationDelete)
        {
            lock (_statslock)
            {
                cur_PreSetInformationDelete = current_PreSetInformationDelete;
                tot_PreSetInformationDelete = total_PreSetInformationDelete;
            }
        }

        public static void get_PreSetInformationMove(out UInt64 cur_PreSetInformationMove, out UInt64 tot_PreSetInformationMove)
        {
            lock (_statslock)
            {
                cur_PreSetInformationMove = current_PreSetInformationMove;
                tot_PreSetInformationMove = total_PreSetInformationMove;
            }
        }

        // Processed commands from SyncEngine

        public static void increment_processed_progressive_refresh()
        {
            lock (_statslock)
            {
                // The refresh counters follow the same pattern as the callback counters: increment
                // both, read both, and reset only the current one.
                current_processed_progressive_refresh += 1;
                total_processed_progressive_refresh += 1;
            }
        }

        public static void get_processed_progressive_refresh(out UInt64 cur_processed_progressive_refresh, out UInt64 tot_processed_progressive_refresh)
        {
            lock (_statslock)
            {
                cur_processed_progressive_refresh = current_processed_progressive_refresh;
                tot_processed_progressive_refresh = total_processed_progressive_refresh;
            }
        }

        public static void reset_processed_progressive_refresh()
        {
            lock (_statslock)
            {
                current_processed_progressive_refresh = 0;
            }
        }

        public static void increment_processed_changed_detection()
        {
            lock (_statslock)
            {
                current_processed_changed_detection += 1;
                total_processed_changed_detection += 1;
            }
        }

        public static void get_processed_changed_detection(out UInt64 cur_processed_changed_detection, out UInt64 tot_processed_changed_detection)
        {
            lock (_statslock)
            {
                cur_processed_changed_detection = current_processed_changed_detection;
                tot_processed_changed_detection = total_processed_changed_detection;
            }
        }

        public static void reset_processed_changed_detection()
        {
            lock (_statslock)
            {
                current_processed_changed_detection = 0;
            }
        }

        public static void increment_processed_badge_notify(UInt32 badge_notify_count)
        {
            lock (_statslock)
            {
                // The UInt32 argument widens to UInt64 before the addition. For example, a count
                // of 5 added to a current value of 10 gives 15 in both counters.
                current_processed_badge_notify += badge_notify_count;
                total_processed_badge_notify += badge_notify_count;
            }
        }

        public static void get_processed_badge_notify(out UInt64 cur_processed_badge_notify, out UInt64 tot_processed_badge_notify)
        {
            lock (_statslock)
            {
                cur_processed_badge_notify = current_processed_badge_notify;
                tot_processed_badge_notify = total_processed_badge_notify;
            }
        }

        public static void reset_processed_badge_notify()
        {
            lock (_statslock)
            {
                current_processed_badge_notify = 0;
            }
        }

        public static void increment_processed_delete()
        {
            lock (_statslock)
            {
                // FileDelete.delete calls this once per request before its mount lookup, whatever
                // the outcome.
                current_processed_delete += 1;
                total_processed_delete += 1;
            }
        }

        public static void get_processed_delete(out UInt64 cur_processed_delete, out UInt64 tot_processed_delete)
        {
            lock (_statslock)
            {
                cur_processed_delete = current_processed_delete;
                tot_processed_delete = total_processed_delete;
            }
        }

        public static void reset_processed_delete()
        {
            lock (_statslock)
            {
                // Called by log_stats after it has read the current delete value.
                current_processed_delete = 0;
            }
        }

        public static void increment_processed_move()
        {
            lock (_statslock)
            {
                current_processed_move += 1;
                total_processed_move += 1;
            }
        }

        public static void get_processed_move(out UInt64 cur_processed_move, out UInt64 tot_processed_move)
        {
            lock (_statslock)
            {
                cur_processed_move = current_processed_move;
                tot_processed_move = total_processed_move;
            }
        }

        public static void reset_processed_move()
        {
            lock (_statslock)
            {
                current_processed_move = 0;
            }
        }

        public static void increment_processed_download()
        {
            lock (_statslock)
            {
                // log_stats reads and logs these counters, then zeroes the current one.
                current_processed_download += 1;
                total_processed_download += 1;
            }
        }

        public static void get_processed_download(out UInt64 cur_processed_download, out UInt64 tot_processed_download)
        {
            lock (_statslock)
            {
                cur_processed_download = current_processed_download;
                tot_processed_download = total_processed_download;
            }
        }

        public static void reset_processed_download()
        {
            lock (_statslock)
            {
                current_processed_download = 0;
            }
        }

        /// <summary>
        /// A key that is already present has its value replaced, so calling this twice with the
        /// same key applies every entry.
        /// </summary>
        public static void update_config(Dictionary<string, object> config)
        {
            foreach (string key in config.Keys)
            {
                _config[key] = config[key];
            }
        }

    }
}

/*
 * Keeps per-process and per-subsystem activity counters and writes them to the process-stats log
 * on a background thread about every five minutes. Callers report events through the static update
 * methods. Each method either finds or creates a ProcessActivityItem by name in one of the
 * dictionaries, or updates one of the two shared items for sync events and change detection. Each
 * item raises an interval counter and a running total together under one lock. start launches the
 * worker, which calls log_process_stats and then sleeps in short slices so that stop can end it
 * promptly. Interval counters are reset after they are written, so "current" figures cover the
 * time since the previous pass while totals keep growing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;


namespace ValmeLor
{
    /// <summary>
    /// All members are static, so the whole program shares one set of counters and one worker
    /// reference, and every caller reaches them through the class name.
    /// </summary>
    class ProcessStatsController
    {
        // volatile is used as hint to the compiler that this 
        // data member will be accessed by multiple threads.
        private static volatile bool stop_request = false;
        /// <summary>
        /// Stays null until the first start. start replaces it only when it is null or the thread
        /// has ended, so calling start while the worker runs does nothing.
        /// </summary>
        private static Thread _worker_thread = null;

        /// <summary>
        /// Counter record for one process, one file or one subsystem. Each metric is a pair: the
        /// current value is cleared by the reset methods, and the total is only ever increased.
        /// </summary>
        public class ProcessActivityItem
        {
            /// <summary>
            /// Static, so this single lock serializes updates to every item, whether it is a
            /// dictionary entry or one of the two shared subsystem items.
            /// </summary>
            private static object _statslock = new Object();
            /// <summary>
            /// Dictionary key and the label printed in the log. Only the three-argument constructor
            /// sets it, so the parameterless one leaves it null for syncEventsActivity and
            /// changeDetectActivity.
            /// </summary>
            public string name;
            public long currentIntervalAccessCount;
            public long totalAccessCount;
            public long currentIntervalDownloadCount;
            public long totalDownloadCount;
            public long currentIntervalDownloadExcludedCount;
            public long totalDownloadExcludedCount;
            public long currentIntervalDeleteCount;
            public long totalDeleteCount;
            public long currentIntervalMoveCount;
            public long totalMoveCount;
            public long currentIntervalEnumerateCount;
            public long totalEnumerateCount;
            public long currentIntervalReadCount;
            public long totalReadCount;
            public long currentPreCreateCount;
            public long totalPreCreateCount;
            public long currentPreCleanupCount;
            public long totalPreCleanupCount;
            public long currentPreDirectoryCount;
            public long totalPreDirectoryCount;
            public long currentSyncEvents;
            public long totalSyncEvents;
            public long currentSyncEventsDedupped;
            public long totalSyncEventsDedupped;
            /// <summary>
            /// Holds the largest pending count reported in the interval, not a running count; see
            /// updateSyncEventsPendingMax and resetSyncEvents.
            /// </summary>
            public long currentSyncEventsPending;
            public long totalSyncEventsPending;
            public long currentSyncEventsProcessed;
            public long totalSyncEventsProcessed;
            public long currentSyncDaemonRefreshes;
            public long totalSyncDaemonRefreshes;
            public long currentSyncDaemonRefreshesExpired;
            public long totalSyncDaemonRefreshesExpired;
            public long currentSyncDaemonDownloads;
            public long totalSyncDaemonDownloads;
            public long currentChangeDetect;
            public long totalChangeDetect;
            public long currentChangeDetectDedupped;
            public long totalChangeDetectDedupped;
            public long currentChangeDetectExcluded;
            public long totalChangeDetectExcluded;
            /// <summary>
            /// Like currentSyncEventsPending, this holds an interval maximum rather than a count.
            /// </summary>
            public long currentChangeDetectPending;
            public long totalChangeDetectPending;
            public long currentChangeDetectProcessed;
            public long totalChangeDetectProcessed;
            public long currentSyncDaemonChangeDetectRefreshes;
            public long totalSyncDaemonChangeDetectRefreshes;
            public long currentSyncDaemonChangeDetectRefreshesExpired;
            public long totalSyncDaemonChangeDetectRefreshesExpired;

            /// <summary>
            /// Explicitly zeroes every counter. long fields already default to zero, so the result
            /// is the same as an empty body, and name stays null.
            /// </summary>
            public ProcessActivityItem()
            {
                this.currentIntervalAccessCount = 0;
                this.totalAccessCount = 0;
                this.currentIntervalDownloadCount = 0;
                this.totalDownloadCount = 0;
                this.currentIntervalDownloadExcludedCount = 0;
                this.totalDownloadExcludedCount = 0;
                this.currentIntervalDeleteCount = 0;
                this.totalDeleteCount = 0;
                this.currentIntervalMoveCount = 0;
                this.totalMoveCount = 0;
                this.currentIntervalEnumerateCount = 0;
                this.totalEnumerateCount = 0;
                this.currentIntervalReadCount = 0;
                this.totalReadCount = 0;
                this.currentPreCreateCount = 0;
                this.totalPreCreateCount = 0;
                this.currentPreCleanupCount = 0;
                this.totalPreCleanupCount = 0;
                this.currentPreDirectoryCount = 0;
                this.totalPreDirectoryCount = 0;
                this.currentSyncEvents = 0;
                this.totalSyncEvents = 0;
                this.currentSyncEventsDedupped = 0;
                this.totalSyncEventsDedupped = 0;
                this.currentSyncEventsPending = 0;
                this.totalSyncEventsPending = 0;
                this.currentSyncEventsProcessed = 0;
                this.totalSyncEventsProcessed = 0;
                this.currentSyncDaemonRefreshes = 0;
                this.totalSyncDaemonRefreshes = 0;
                this.currentSyncDaemonRefreshesExpired = 0;
                this.totalSyncDaemonRefreshesExpired = 0;
                this.currentSyncDaemonDownloads = 0;
                this.totalSyncDaemonDownloads = 0;
                this.currentChangeDetect = 0;
                this.totalChangeDetect = 0;
                this.currentChangeDetectDedupped = 0;
                this.totalChangeDetectDedupped = 0;
                this.currentChangeDetectExcluded = 0;
                this.totalChangeDetectExcluded = 0;
                this.currentChangeDetectPending = 0;
                this.totalChangeDetectPending = 0;
                this.currentChangeDetectProcessed = 0;
                this.totalChangeDetectProcessed = 0;
                this.currentSyncDaemonChangeDetectRefreshes = 0;
                this.totalSyncDaemonChangeDetectRefreshes = 0;
                this.currentSyncDaemonChangeDetectRefreshesExpired = 0;
                this.totalSyncDaemonChangeDetectRefreshesExpired = 0;
            }

            /// <summary>
            /// Sets the name and the two access counters from the arguments, and all other counters
            /// keep their default of zero. Every caller in this class passes 0, 0, so a new entry
            /// starts empty and the update that follows its creation gives it its first count.
            /// </summary>
            public ProcessActivityItem(string name, long currentIntervalAccessCount, long totalAccessCount)
            {
                this.name = name;
                this.currentIntervalAccessCount = currentIntervalAccessCount;
                this.totalAccessCount = totalAccessCount;
            }

            /// <summary>
            /// Zeroes every current counter and leaves all totals untouched. Unlike resetSyncEvents
            /// and resetChangeDetect, it drops the pending maxima without adding them to their
            /// totals. log_process_stats calls it after writing each process entry.
            /// </summary>
            public void resetActivity()
            {
                lock (_statslock)
                {
                    this.currentIntervalAccessCount = 0;
                    this.currentIntervalDownloadCount = 0;
                    this.currentIntervalDownloadExcludedCount = 0;
                    this.currentIntervalDeleteCount = 0;
                    this.currentIntervalMoveCount = 0;
                    this.currentIntervalEnumerateCount = 0;
                    this.currentIntervalReadCount = 0;
                    this.currentPreCreateCount = 0;
                    this.currentPreCleanupCount = 0;
                    this.currentPreDirectoryCount = 0;
                    this.currentSyncEvents = 0;
                    this.currentSyncEventsDedupped = 0;
                    this.currentSyncEventsPending = 0;
                    this.currentSyncEventsProcessed = 0;
                    this.currentSyncDaemonRefreshes = 0;
                    this.currentSyncDaemonRefreshesExpired = 0;
                    this.currentSyncDaemonDownloads = 0;
                    this.currentChangeDetect = 0;
                    this.currentChangeDetectDedupped = 0;
                    this.currentChangeDetectExcluded = 0;
                    this.currentChangeDetectPending = 0;
                    this.currentChangeDetectProcessed = 0;
                    this.currentSyncDaemonChangeDetectRefreshes = 0;
                    this.currentSyncDaemonChangeDetectRefreshesExpired = 0;
                }
            }

            /// <summary>
            /// Clears only the sync-event and sync-daemon current counters, so the other counters
            /// on syncEventsActivity are left as they are.
            /// </summary>
            public void resetSyncEvents()
            {
                lock (_statslock)
                {
                    this.currentSyncEvents = 0;
                    this.currentSyncEventsDedupped = 0;
                    // Adds the interval's pending maximum to the total before zeroing it. For
                    // example, interval maxima of 3 and then 5 give a total of 8 after two passes,
                    // and that sum is the "pending max" printed on the total line.
                    this.totalSyncEventsPending += this.currentSyncEventsPending;
                    this.currentSyncEventsPending = 0;
                    this.currentSyncEventsProcessed = 0;
                    this.currentSyncDaemonRefreshes = 0;
                    this.currentSyncDaemonRefreshesExpired = 0;
                    this.currentSyncDaemonDownloads = 0;
                }
            }

            /// <summary>
            /// Change-detection counterpart of resetSyncEvents. It clears the change-detect and
            /// change-detect refresh counters and touches nothing else.
            /// </summary>
            public void resetChangeDetect()
            {
                lock (_statslock)
                {
                    this.currentChangeDetect = 0;
                    this.currentChangeDetectDedupped = 0;
                    this.currentChangeDetectExcluded = 0;
                    // Same folding as for sync events: the total becomes the sum of every
                    // interval's maximum, for example 2 + 6 = 8.
                    this.totalChangeDetectPending += this.currentChangeDetectPending;
                    this.currentChangeDetectPending = 0;
                    this.currentChangeDetectProcessed = 0;
                    this.currentSyncDaemonChangeDetectRefreshes = 0;
                    this.currentSyncDaemonChangeDetectRefreshesExpired = 0;
                }
            }

            /// <summary>
            /// This pattern repeats for every counting metric below: the current and total counters
            /// each rise by one inside the shared lock. Because ++ on a long is a
            /// read-modify-write, the lock is what keeps concurrent callers from losing increments.
            /// </summary>
            public void updatePreCreate()
            {
                lock (_statslock)
                {
                    this.currentPreCreateCount++;
                    this.totalPreCreateCount++;
                }
            }

            public void updatePreCleanup()
            {
                lock (_statslock)
                {
                    this.currentPreCleanupCount++;
                    this.totalPreCleanupCount++;
                }
            }

            public void updatePreDirectory()
            {
                lock (_statslock)
                {
                    this.currentPreDirectoryCount++;
                    this.totalPreDirectoryCount++;
                }
            }

            /// <summary>
            /// The excluded, passthrough, passthrough-file and application wrappers all use this,
            /// and most application wrappers call it alongside their specific counter.
            /// </summary>
            public void updateAccess()
            {
                lock (_statslock)
                {
                    this.currentIntervalAccessCount++;
                    this.totalAccessCount++;
                }
            }

            public void updateDownload()
            {
                lock (_statslock)
                {
                    this.currentIntervalDownloadCount++;
                    this.totalDownloadCount++;
                }
            }

            public void updateDownloadExcluded()
            {
                lock (_statslock)
                {
                    this.currentIntervalDownloadExcludedCount++;
                    this.totalDownloadExcludedCount++;
                }
            }

            public void updateDelete()
            {
                lock (_statslock)
                {
                    this.currentIntervalDeleteCount++;
                    this.totalDeleteCount++;
                }
            }

            public void updateMove()
            {
                lock (_statslock)
                {
                    this.currentIntervalMoveCount++;
                    this.totalMoveCount++;
                }
            }

            public void updateEnumerate()
            {
                lock (_statslock)
                {
                    this.currentIntervalEnumerateCount++;
                    this.totalEnumerateCount++;
                }
            }

            public void updateRead()
            {
                lock (_statslock)
                {
                    this.currentIntervalReadCount++;
                    this.totalReadCount++;
                }
            }

            public void updateSyncEvents()
            {
                lock (_statslock)
                {
                    this.currentSyncEvents++;
                    this.totalSyncEvents++;
                }
            }

            public void updateSyncEventsDedupped()
            {
                lock (_statslock)
                {
                    this.currentSyncEventsDedupped++;
                    this.totalSyncEventsDedupped++;
                }
            }

            /// <summary>
            /// Records a peak rather than a count, keeping the highest value seen since the last
            /// reset. Reports of 4, 2 and 7 leave 7, and a report of 0 or a negative number never
            /// lowers it. The int argument widens to long. The total is not touched here;
            /// resetSyncEvents adds the peak to it.
            /// </summary>
            public void updateSyncEventsPendingMax(int currentPendingCount)
            {
                lock (_statslock)
                {
                    if (this.currentSyncEventsPending < currentPendingCount) this.currentSyncEventsPending = currentPendingCount;
                }
            }

            public void updateSyncEventsProcessed()
            {
                lock (_statslock)
                {
                    this.currentSyncEventsProcessed++;
                    this.totalSyncEventsProcessed++;
                }
            }

            public void updateSyncDaemonRefreshes()
            {
                lock (_statslock)
                {
                    this.currentSyncDaemonRefreshes++;
                    this.totalSyncDaemonRefreshes++;
                }
            }

            public void updateSyncDaemonRefreshesExpired()
            {
                lock (_statslock)
                {
                    this.currentSyncDaemonRefreshesExpired++;
                    this.totalSyncDaemonRefreshesExpired++;
                }
            }

            public void updateSyncDaemonDownloads()
            {
                lock (_statslock)
                {
                    this.currentSyncDaemonDownloads++;
                    this.totalSyncDaemonDownloads++;
                }
            }

            public void updateChangeDetect()
            {
                lock (_statslock)
                {
                    this.currentChangeDetect++;
                    this.totalChangeDetect++;
                }
            }

            public void updateChangeDetectDedupped()
            {
                lock (_statslock)
                {
                    this.currentChangeDetectDedupped++;
                    this.totalChangeDetectDedupped++;
                }
            }

            public void updateChangeDetectExcluded()
            {
                lock (_statslock)
                {
                    this.currentChangeDetectExcluded++;
                    this.totalChangeDetectExcluded++;
                }
            }

            /// <summary>
            /// Peak tracker for change detection, behaving exactly like updateSyncEventsPendingMax.
            /// resetChangeDetect adds the peak to totalChangeDetectPending.
            /// </summary>
            public void updateChangeDetectPendingMax(int currentPendingCount)
            {
                lock (_statslock)
                {
                    if (this.currentChangeDetectPending < currentPendingCount) this.currentChangeDetectPending = currentPendingCount;
                }
            }

            public void updateChangeDetectProcessed()
            {
                lock (_statslock)
                {
                    this.currentChangeDetectProcessed++;
                    this.totalChangeDetectProcessed++;
                }
            }

            /// <summary>
            /// The method name drops "SyncDaemon", but it raises the
            /// currentSyncDaemonChangeDetectRefreshes and totalSyncDaemonChangeDetectRefreshes
            /// pair.
            /// </summary>
            public void updateChangeDetectRefreshes()
            {
                lock (_statslock)
                {
                    this.currentSyncDaemonChangeDetectRefreshes++;
                    this.totalSyncDaemonChangeDetectRefreshes++;
                }
            }

            /// <summary>
            /// Raises the SyncDaemonChangeDetectRefreshesExpired pair, which log_process_stats
            /// prints as "refresh expired".
            /// </summary>
            public void updateChangeDetectRefreshesExpired()
            {
                lock (_statslock)
                {
                    this.currentSyncDaemonChangeDetectRefreshesExpired++;
                    this.totalSyncDaemonChangeDetectRefreshesExpired++;
                }
            }

        }

        /// <summary>
        /// Each of these maps a name to its ProcessActivityItem. This class only adds entries, on
        /// the first report for a name, and never removes them, so the excluded, passthrough and
        /// application sections list every name seen since startup.
        /// </summary>
        public static OrderedDictionary excluded_processes = new OrderedDictionary(System.Int32.MaxValue);
        public static OrderedDictionary passthrough_processes = new OrderedDictionary(System.Int32.MaxValue);
        /// <summary>
        /// Keyed by file name rather than process name, and only the access counter of its items is
        /// raised, through updatePassthroughFile.
        /// </summary>
        public static OrderedDictionary passthrough_files = new OrderedDictionary(System.Int32.MaxValue);
        public static OrderedDictionary application_processes = new OrderedDictionary(System.Int32.MaxValue);
        /// <summary>
        /// The two unnamed shared items. The wrappers use only the sync-event fields of the first
        /// and only the change-detect fields of the second.
        /// </summary>
        public static ProcessActivityItem syncEventsActivity = new ProcessActivityItem();
        public static ProcessActivityItem changeDetectActivity = new ProcessActivityItem();

        /// <summary>
        /// Starts the worker if none is running. The first log pass runs right away, before the
        /// first five-minute sleep.
        /// </summary>
        public static void start()
        {
            if (_worker_thread == null || !(_worker_thread.IsAlive))
            {
                // The flag must be cleared before the new thread starts. Otherwise a stop request
                // left over from an earlier stop would make the new worker skip its loop and exit
                // at once.
                ProcessStatsController.stop_request = false;
                _worker_thread = new Thread(() => _stats_worker());
                // After Start, the method busy-waits until IsAlive becomes true, so start returns
                // only once the thread is running.
                _worker_thread.Start();
                while (!_worker_thread.IsAlive) ;
            }
        }

        /// <summary>
        /// Only sets the flag and does not wait for the thread. The worker sees the flag within one
        /// 100 ms sleep slice, or after the log pass it is in the middle of. When no worker is
        /// alive, the call has no effect.
        /// </summary>
        public static void stop()
        {
            if (_worker_thread != null && (_worker_thread.IsAlive)) ProcessStatsController.stop_request = true;
        }

        /// <summary>
        /// Worker body: raise the shared thread counter, then log and sleep repeatedly until stop
        /// is requested, then lower the counter. Because the decrement sits after the loop, it runs
        /// only when the loop ends normally.
        /// </summary>
        private static void _stats_worker()
        {
            // increment thread counter
            Lifecycle.workerThreadsActive++;
            // Writes the thread counter value after the increment, so the log shows how many
            // workers count as active including this one.
            Logger.log_ops(String.Format("ProcessStatsWorker Thread start [threads:{0}]", new Object[] { Lifecycle.workerThreadsActive }));

            // The flag is checked only here and inside the sleep loop, so a pass that has already
            // begun always finishes.
            while (!ProcessStatsController.stop_request)
            {
                try
                {
                    log_process_stats();
                }
                catch (Exception e)
                {
                    // log_process_stats catches its own exceptions, so this handler sees only what
                    // escapes it. The error is sent to Sentry and logged, and the loop continues
                    // with the next pass instead of ending the thread.
                    ValmeLor.support.sentry.SendErrorToSentry(e, "ProcessStatsController", "Unexpected exception in _stats_worker()");
                    Logger.log_error("_stats_worker Unexpected Exception : " + e.Message);
                    Logger.log_error("Stack Trace : " + e.StackTrace);
                }
                finally
                {
                    // sleep 5mins
                    if (!ProcessStatsController.stop_request)
                    {
                        // The five-minute wait is made of 100 ms sleeps, and the flag is tested
                        // after each one, so stop does not have to wait out the full interval.
                        int sleepInterval = 100;
                        int sleepSeconds = 0;
                        // The limit is 5 × 60 × 1000 = 300,000 ms, which is 3,000 slices of 100
                        // ms. sleepSeconds accumulates milliseconds, one sleepInterval per slice.
                        while (!ProcessStatsController.stop_request && sleepSeconds < (5 * 60 * 1000))
                        {
                            Thread.Sleep(sleepInterval);
                            sleepSeconds += sleepInterval;
                        }
                    }
                }
            }

            // decrement thread counter
            Lifecycle.workerThreadsActive--;
            // Logs the counter value after the decrement, as the worker leaves.
            Logger.log_ops(String.Format("ProcessStatsWorker Thread exit [threads:{0}]", new Object[] { Lifecycle.workerThreadsActive }));

            // Returning here ends the thread, after which start is able to create a new worker.
            return;
        }

        /// <summary>
        /// Writes one report block and resets the current counters of everything it prints. The
        /// method is public, so an extra call outside the worker also shortens the interval that
        /// the worker's next "current" figures cover. Any exception stops the remaining sections,
        /// and their resets, for this pass.
        /// </summary>
        public static void log_process_stats()
        {
            try
            {

                // Empty lines separate the sections in the stats log.
                Logger.log_process_stats("");

                Logger.log_process_stats("Excluded Processes :");
                // foreach casts each enumerated value to ProcessActivityItem, so the dictionaries
                // are expected to hold only such items.
                foreach (ProcessActivityItem item in excluded_processes)
                {
                    // "{0:#,###0}" prints digit grouping with the current culture's separator and
                    // at least one digit. For example, 1234567 becomes "1,234,567" and 0 becomes
                    // "0". Only the total access count is shown for excluded processes.
                    Logger.log_process_stats("     " + String.Format("{0}", new Object[] { item.name }) + "  [access: " + String.Format("{0:#,###0}", new Object[] { item.totalAccessCount }) + "]");
                    // reset current counters
                    item.resetActivity();
                }

                Logger.log_process_stats("");

                Logger.log_process_stats("Passthrough Processes :");
                foreach (ProcessActivityItem item in passthrough_processes)
                {
                    // Interval figures for the three Pre operations. These are the counts since
                    // the previous pass, because resetActivity runs right after these lines.
                    Logger.log_process_stats("     " + String.Format("{0}", new Object[] { item.name }) + " current " +
                        "[PreCreate: " + String.Format("{0:#,###0}", new Object[] { item.currentPreCreateCount }) + "] " +
                        "[PreDirectory: " + String.Format("{0:#,###0}", new Object[] { item.currentPreDirectoryCount }) + "] " +
                        "[PreCleanup: " + String.Format("{0:#,###0}", new Object[] { item.currentPreCleanupCount }) + "]");
                    // The padded " total   " lines up with " current " on the line above, so the
                    // bracketed columns of the two rows align.
                    Logger.log_process_stats("     " + String.Format("{0}", new Object[] { item.name }) + " total   " +
                        "[PreCreate: " + String.Format("{0:#,###0}", new Object[] { item.totalPreCreateCount }) + "] " +
                        "[PreDirectory: " + String.Format("{0:#,###0}", new Object[] { item.totalPreDirectoryCount }) + "] " +
                        "[PreCleanup: " + String.Format("{0:#,###0}", new Object[] { item.totalPreCleanupCount }) + "]");
                    // reset current counters
                    item.resetActivity();
                }

                Logger.log_process_stats("");

                Logger.log_process_stats("Application Processes :");
                // Application processes are printed with totals only. Their access count includes
                // every download, excluded download, delete, move, enumerate and read, because
                // those wrappers raise access as well.
                foreach (ProcessActivityItem item in application_processes)
                {
                    Logger.log_process_stats("     " + String.Format("{0}", new Object[] { item.name }) + "  " +
                        "[access: " + String.Format("{0:#,###0}", new Object[] { item.totalAccessCount }) + "] " +
                        "[enumerate: " + String.Format("{0:#,###0}", new Object[] { item.totalEnumerateCount }) + "] " +
                        "[download: " + String.Format("{0:#,###0}", new Object[] { item.totalDownloadCount }) + "] " +
                        "[download excluded: " + String.Format("{0:#,###0}", new Object[] { item.totalDownloadExcludedCount }) + "]");
                    Logger.log_process_stats("     " + String.Format("{0}", new Object[] { item.name }) + "  " +
                        "[PreCreate: " + String.Format("{0:#,###0}", new Object[] { item.totalPreCreateCount }) + "] " +
                        "[PreDirectory: " + String.Format("{0:#,###0}", new Object[] { item.totalPreDirectoryCount }) + "] " +
                        "[PreCleanup: " + String.Format("{0:#,###0}", new Object[] { item.totalPreCleanupCount }) + "]");
                    // reset current counters
                    item.resetActivity();
                }

                Logger.log_process_stats("");

                Logger.log_process_stats("Sync Events :");
                // The label is printed through a {0} placeholder, which reproduces the literal
                // unchanged. "pending max" on this line is the highest pending count reported
                // since the previous pass.
                Logger.log_process_stats("     " + String.Format("{0}", new Object[] { "sync events processed current" }) + "  " +
                     "[queued: " + String.Format("{0:#,###0}", new Object[] { syncEventsActivity.currentSyncEvents }) + "] " +
                     "[dedupped: " + String.Format("{0:#,###0}", new Object[] { syncEventsActivity.currentSyncEventsDedupped }) + "] " +
                     "[pending max: " + String.Format("{0:#,###0}", new Object[] { syncEventsActivity.currentSyncEventsPending }) + "]");
                // The trailing spaces in the label align this line with the "current" line. Its
                // "pending max" is the sum of earlier interval peaks, not a single peak.
                Logger.log_process_stats("     " + String.Format("{0}", new Object[] { "sync events processed total  " }) + "  " +
                     "[queued: " + String.Format("{0:#,###0}", new Object[] { syncEventsActivity.totalSyncEvents }) + "] " +
                     "[dedupped: " + String.Format("{0:#,###0}", new Object[] { syncEventsActivity.totalSyncEventsDedupped }) + "] " +
                     "[pending max: " + String.Format("{0:#,###0}", new Object[] { syncEventsActivity.totalSyncEventsPending }) + "]");
                // Interval sync-daemon figures. These, with the sync-event figures above, are what
                // resetSyncEvents clears after this block.
                Logger.log_process_stats("     " + String.Format("{0}", new Object[] { "sync daemon processed current" }) + "  " +
                     "[refreshed: " + String.Format("{0:#,###0}", new Object[] { syncEventsActivity.currentSyncDaemonRefreshes }) + "] " +
                     "[expired: " + String.Format("{0:#,###0}", new Object[] { syncEventsActivity.currentSyncDaemonRefreshesExpired }) + "] " +
                     "[downloads: " + String.Format("{0:#,###0}", new Object[] { syncEventsActivity.currentSyncDaemonDownloads }) + "]");
                // Running sync-daemon totals. No reset method ever clears these.
                Logger.log_process_stats("     " + String.Format("{0}", new Object[] { "sync daemon processed total  " }) + "  " +
                     "[refreshed: " + String.Format("{0:#,###0}", new Object[] { syncEventsActivity.totalSyncDaemonRefreshes }) + "] " +
                     "[expired: " + String.Format("{0:#,###0}", new Object[] { syncEventsActivity.totalSyncDaemonRefreshesExpired }) + "] " +
                     "[downloads: " + String.Format("{0:#,###0}", new Object[] { syncEventsActivity.totalSyncDaemonDownloads }) + "]");
                // reset current counters
                syncEventsActivity.resetSyncEvents();

                Logger.log_process_stats("");

                Logger.log_process_stats("Change Detection :");
                // Same layout as the sync-event block, read from changeDetectActivity. "pending
                // max" here is the interval peak from updateChangeDetectPendingMax.
                Logger.log_process_stats("     " + String.Format("{0}", new Object[] { "change events processed current" }) + "  " +
                     "[queued: " + String.Format("{0:#,###0}", new Object[] { changeDetectActivity.currentChangeDetect }) + "] " +
                     "[dedupped: " + String.Format("{0:#,###0}", new Object[] { changeDetectActivity.currentChangeDetectDedupped }) + "] " +
                     "[pending max: " + String.Format("{0:#,###0}", new Object[] { changeDetectActivity.currentChangeDetectPending }) + "]");
                // As with sync events, the total "pending max" is the sum of the interval peaks
                // added by resetChangeDetect.
                Logger.log_process_stats("     " + String.Format("{0}", new Object[] { "change events processed total  " }) + "  " +
                     "[queued: " + String.Format("{0:#,###0}", new Object[] { changeDetectActivity.totalChangeDetect }) + "] " +
                     "[dedupped: " + String.Format("{0:#,###0}", new Object[] { changeDetectActivity.totalChangeDetectDedupped }) + "] " +
                     "[pending max: " + String.Format("{0:#,###0}", new Object[] { changeDetectActivity.totalChangeDetectPending }) + "]");
                // Prints the SyncDaemonChangeDetectRefreshes pair, which is the one raised by
                // updateChangeDetectRefreshes and updateChangeDetectRefreshesExpired.
                Logger.log_process_stats("     " + String.Format("{0}", new Object[] { "sync daemon processed current  " }) + "  " +
                     "[refreshed: " + String.Format("{0:#,###0}", new Object[] { changeDetectActivity.currentSyncDaemonChangeDetectRefreshes }) + "] " +
                     "[refresh expired: " + String.Format("{0:#,###0}", new Object[] { changeDetectActivity.currentSyncDaemonChangeDetectRefreshesExpired }) + "]");
                // Running totals for the change-detect refresh counters.
                Logger.log_process_stats("     " + String.Format("{0}", new Object[] { "sync daemon processed total    " }) + "  " +
                     "[refreshed: " + String.Format("{0:#,###0}", new Object[] { changeDetectActivity.totalSyncDaemonChangeDetectRefreshes }) + "] " +
                     "[refresh expired: " + String.Format("{0:#,###0}", new Object[] { changeDetectActivity.totalSyncDaemonChangeDetectRefreshesExpired }) + "]");
                // reset current counters
                changeDetectActivity.resetChangeDetect();
            }
            catch (Exception e)
            {
                // Only logs, without reporting to Sentry, so errors in a log pass reach the error
                // log alone. The worker then carries on as normal.
                Logger.log_error("ProcessStatsController stats logging unexpected exception : " + e.Message);
                Logger.log_error("Stack Trace : " + e.StackTrace);
            }
        }

        /// <summary>
        /// Get-or-create by name, then count one access. On the first report for a name, the new
        /// entry goes from 0 to 1.
        /// </summary>
        public static void updateExcludedProcess(string name)
        {
            // A missing key comes back as null here, which is the signal to create the entry. The
            // cast requires that the stored value is a ProcessActivityItem.
            ProcessActivityItem item = (ProcessActivityItem)excluded_processes.get(name);
            if (item == null)
            {
                // The entry is stored before it is counted, so the increment below lands on the
                // same object the dictionary holds.
                item = new ProcessActivityItem(name, 0, 0);
                excluded_processes.set(name, item);
            }
            item.updateAccess();
        }

        /// <summary>
        /// The passthrough wrappers all share this get-or-create step on passthrough_processes.
        /// They differ only in which counter pair they raise.
        /// </summary>
        public static void updatePassthroughProcessAccess(string name)
        {
            ProcessActivityItem item = (ProcessActivityItem)passthrough_processes.get(name);
            if (item == null)
            {
                item = new ProcessActivityItem(name, 0, 0);
                passthrough_processes.set(name, item);
            }
            item.updateAccess();
        }

        /// <summary>
        /// Raises only the enumerate pair, not access, unlike updateApplicationProcessEnumerate.
        /// </summary>
        public static void updatePassthroughProcessEnumeration(string name)
        {
            ProcessActivityItem item = (ProcessActivityItem)passthrough_processes.get(name);
            if (item == null)
            {
                item = new ProcessActivityItem(name, 0, 0);
                passthrough_processes.set(name, item);
            }
            item.updateEnumerate();
        }

        /// <summary>
        /// Raises only the PreCreate pair, which the passthrough section prints in both its current
        /// and total rows.
        /// </summary>
        public static void updatePassthroughProcessPreCreate(string name)
        {
            ProcessActivityItem item = (ProcessActivityItem)passthrough_processes.get(name);
            if (item == null)
            {
                item = new ProcessActivityItem(name, 0, 0);
                passthrough_processes.set(name, item);
            }
            item.updatePreCreate();
        }

        /// <summary>
        /// Raises only the PreCleanup pair for the passthrough entry.
        /// </summary>
        public static void updatePassthroughProcessPreCleanup(string name)
        {
            ProcessActivityItem item = (ProcessActivityItem)passthrough_processes.get(name);
            if (item == null)
            {
                item = new ProcessActivityItem(name, 0, 0);
                passthrough_processes.set(name, item);
            }
            item.updatePreCleanup();
        }

        /// <summary>
        /// Raises only the PreDirectory pair for the passthrough entry.
        /// </summary>
        public static void updatePassthroughProcessPreDirectory(string name)
        {
            ProcessActivityItem item = (ProcessActivityItem)passthrough_processes.get(name);
            if (item == null)
            {
                item = new ProcessActivityItem(name, 0, 0);
                passthrough_processes.set(name, item);
            }
            item.updatePreDirectory();
        }

        /// <summary>
        /// Same get-or-create step, but against passthrough_files, with the file name as the key.
        /// </summary>
        public static void updatePassthroughFile(string name)
        {
            ProcessActivityItem item = (ProcessActivityItem)passthrough_files.get(name);
            if (item == null)
            {
                item = new ProcessActivityItem(name, 0, 0);
                passthrough_files.set(name, item);
            }
            item.updateAccess();
        }

        /// <summary>
        /// Plain access for an application process, and the base that the other application counts
        /// are added to.
        /// </summary>
        public static void updateApplicationProcessAccess(string name)
        {
            ProcessActivityItem item = (ProcessActivityItem)application_processes.get(name);
            if (item == null)
            {
                item = new ProcessActivityItem(name, 0, 0);
                application_processes.set(name, item);
            }
            item.updateAccess();
        }

        /// <summary>
        /// Counts both an access and a download. For example, one read followed by one download for
        /// the same name leaves access 2, read 1 and download 1.
        /// </summary>
        public static void updateApplicationProcessDownload(string name)
        {
            ProcessActivityItem item = (ProcessActivityItem)application_processes.get(name);
            if (item == null)
            {
                item = new ProcessActivityItem(name, 0, 0);
                application_processes.set(name, item);
            }
            item.updateAccess();
            item.updateDownload();
        }

        /// <summary>
        /// Counts both an access and an excluded download, which the application section prints as
        /// "download excluded".
        /// </summary>
        public static void updateApplicationProcessDownloadExcluded(string name)
        {
            ProcessActivityItem item = (ProcessActivityItem)application_processes.get(name);
            if (item == null)
            {
                item = new ProcessActivityItem(name, 0, 0);
                application_processes.set(name, item);
            }
            item.updateAccess();
            item.updateDownloadExcluded();
        }

        /// <summary>
        /// Counts both an access and a delete.
        /// </summary>
        public static void updateApplicationProcessDelete(string name)
        {
            ProcessActivityItem item = (ProcessActivityItem)application_processes.get(name);
            if (item == null)
            {
                item = new ProcessActivityItem(name, 0, 0);
                application_processes.set(name, item);
            }
            item.updateAccess();
            item.updateDelete();
        }

        /// <summary>
        /// Counts both an access and a move.
        /// </summary>
        public static void updateApplicationProcessMove(string name)
        {
            ProcessActivityItem item = (ProcessActivityItem)application_processes.get(name);
            if (item == null)
            {
                item = new ProcessActivityItem(name, 0, 0);
                application_processes.set(name, item);
            }
            item.updateAccess();
            item.updateMove();
        }

        /// <summary>
        /// Counts both an access and an enumerate, so application "enumerate" is always at most
        /// "access".
        /// </summary>
        public static void updateApplicationProcessEnumerate(string name)
        {
            ProcessActivityItem item = (ProcessActivityItem)application_processes.get(name);
            if (item == null)
            {
                item = new ProcessActivityItem(name, 0, 0);
                application_processes.set(name, item);
            }
            item.updateAccess();
            item.updateEnumerate();
        }

        /// <summary>
        /// Counts both an access and a read.
        /// </summary>
        public static void updateApplicationProcessRead(string name)
        {
            ProcessActivityItem item = (ProcessActivityItem)application_processes.get(name);
            if (item == null)
            {
                item = new ProcessActivityItem(name, 0, 0);
                application_processes.set(name, item);
            }
            item.updateAccess();
            item.updateRead();
        }

        /// <summary>
        /// The Pre wrappers for application processes raise only their own pair and leave access
        /// unchanged.
        /// </summary>
        public static void updateApplicationProcessPreCreate(string name)
        {
            ProcessActivityItem item = (ProcessActivityItem)application_processes.get(name);
            if (item == null)
            {
                item = new ProcessActivityItem(name, 0, 0);
                application_processes.set(name, item);
            }
            item.updatePreCreate();
        }

        /// <summary>
        /// Raises only the PreCleanup pair on the application entry.
        /// </summary>
        public static void updateApplicationProcessPreCleanup(string name)
        {
            ProcessActivityItem item = (ProcessActivityItem)application_processes.get(name);
            if (item == null)
            {
                item = new ProcessActivityItem(name, 0, 0);
                application_processes.set(name, item);
            }
            item.updatePreCleanup();
        }

        /// <summary>
        /// Raises only the PreDirectory pair on the application entry.
        /// </summary>
        public static void updateApplicationProcessPreDirectory(string name)
        {
            ProcessActivityItem item = (ProcessActivityItem)application_processes.get(name);
            if (item == null)
            {
                item = new ProcessActivityItem(name, 0, 0);
                application_processes.set(name, item);
            }
            item.updatePreDirectory();
        }

        /// <summary>
        /// This and the following sync wrappers forward to the single shared syncEventsActivity
        /// item, with no name lookup.
        /// </summary>
        public static void updateSyncEvents()
        {
            syncEventsActivity.updateSyncEvents();
        }

        public static void updateSyncEventsDedupped()
        {
            syncEventsActivity.updateSyncEventsDedupped();
        }

        /// <summary>
        /// Passes the caller's current queue length. The shared item keeps only the peak of these
        /// values until the next log pass.
        /// </summary>
        public static void updateSyncEventsPendingMax(int currentPendingCount)
        {
            syncEventsActivity.updateSyncEventsPendingMax(currentPendingCount);
        }

        /// <summary>
        /// Raises the processed pair. log_process_stats does not print it.
        /// </summary>
        public static void updateSyncEventsProcessed()
        {
            syncEventsActivity.updateSyncEventsProcessed();
        }

        /// <summary>
        /// Shown on the "sync daemon processed" lines as "refreshed".
        /// </summary>
        public static void updateSyncDaemonRefreshes()
        {
            syncEventsActivity.updateSyncDaemonRefreshes();
        }

        /// <summary>
        /// Shown on the same lines as "expired".
        /// </summary>
        public static void updateSyncDaemonRefreshesExpired()
        {
            syncEventsActivity.updateSyncDaemonRefreshesExpired();
        }

        /// <summary>
        /// Shown on the same lines as "downloads".
        /// </summary>
        public static void updateSyncDaemonDownloads()
        {
            syncEventsActivity.updateSyncDaemonDownloads();
        }

        /// <summary>
        /// This and the following change-detect wrappers forward to the single shared
        /// changeDetectActivity item.
        /// </summary>
        public static void updateChangeDetect()
        {
            changeDetectActivity.updateChangeDetect();
        }

        /// <summary>
        /// Shown as "dedupped" in the change-detection block.
        /// </summary>
        public static void updateChangeDetectDedupped()
        {
            changeDetectActivity.updateChangeDetectDedupped();
        }

        /// <summary>
        /// Raises the excluded pair, which resetChangeDetect clears along with the other interval
        /// counters.
        /// </summary>
        public static void updateChangeDetectExcluded()
        {
            changeDetectActivity.updateChangeDetectExcluded();
        }

        /// <summary>
        /// Peak tracking of the change-detect queue length, with the same rules as the sync-event
        /// version.
        /// </summary>
        public static void updateChangeDetectPendingMax(int currentPendingCount)
        {
            changeDetectActivity.updateChangeDetectPendingMax(currentPendingCount);
        }

        /// <summary>
        /// Raises the processed pair, which resetChangeDetect clears each pass.
        /// </summary>
        public static void updateChangeDetectProcessed()
        {
            changeDetectActivity.updateChangeDetectProcessed();
        }

        /// <summary>
        /// Despite the shorter name, this raises the SyncDaemonChangeDetectRefreshes pair, printed
        /// as "refreshed" on the change-detection lines.
        /// </summary>
        public static void updateChangeDetectRefreshes()
        {
            changeDetectActivity.updateChangeDetectRefreshes();
        }

        /// <summary>
        /// Raises the matching expired pair, printed as "refresh expired".
        /// </summary>
        public static void updateChangeDetectRefreshesExpired()
        {
            changeDetectActivity.updateChangeDetectRefreshesExpired();
        }


    }
}

/*
 * Queues folder change events and turns them into sync space refresh calls on one background
 * thread. add stores each event under its event id, drops any earlier still-pending event with the
 * same filter event and path, and starts the worker on first use. The worker walks event ids
 * upward, takes the next non-null entry, expires it if it is older than ten seconds, and otherwise
 * asks the daemon of the matching mount to refresh the path. Shared statics are guarded by
 * _processing_events_lock, and reset clears them and bumps a generation so a running worker exits.
 */
using welderix.Util;
namespace ValmeLor.drivers
{
    using Lanvanix.Util;

    using ValmeLor.support;

    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Threading;
    using System.Threading.Tasks;

    using System.Management;
    using Microsoft.Win32;
    using System.Net;


    using System.Collections;
    using SharpRaven.Data;

    class ChangeDetectionRefresh
    {
        /// <summary>
        /// Set by stop and reset; the worker clears it when it starts, then checks it between queue
        /// polls and after each dequeue loop.
        /// </summary>
        private static volatile bool stop_request = false;
        /// <summary>
        /// True means the next add must start a worker; it is cleared just before a thread is
        /// started and set back by reset, by a failed start, or when the worker dies of an
        /// unexpected exception.
        /// </summary>
        private static volatile bool processing_thread_required = true;
        /// <summary>
        /// Each worker copies this at start and exits once it differs, so reset can retire a
        /// running worker without waiting for it.
        /// </summary>
        private static volatile int worker_generation = 0;
        /// <summary>
        /// Guards refreshes_pending, refresh_path_request_dedup and the two event id counters
        /// below.
        /// </summary>
        public static object _processing_events_lock = new object();

        /// <summary>
        /// Pending events keyed by event id. A null value marks a slot that the worker already took
        /// or that a newer request for the same path and event superseded; the worker skips such
        /// slots.
        /// </summary>
        public static OrderedDictionary refreshes_pending = new OrderedDictionary(Int32.MaxValue);
        /// <summary>
        /// Highest event id handed to add; the worker scans up to and including this id.
        /// </summary>
        public static long last_syncmf_event_id_pending = 0;
        /// <summary>
        /// Last event id the worker examined; ids above this and up to last_syncmf_event_id_pending
        /// are still to be scanned, one at a time.
        /// </summary>
        public static long current_syncmf_event_id_processing = 0;

        /// <summary>
        /// Maps the key from EventPathRequestDedup.GetRequestKey to the entry for the newest
        /// pending request with that key; a null value means none is pending.
        /// </summary>
        public static OrderedDictionary refresh_path_request_dedup = new OrderedDictionary(Int32.MaxValue);

        /// <summary>
        /// Tracks, for one filter event and path pair, the event ids whose refresh is still
        /// pending, so that a newer request can cancel them.
        /// </summary>
        private class EventPathRequestDedup
        {
            public string path_request_key;
            /// <summary>
            /// Builds the dedup key as the filter event and the item path joined by a hyphen, for
            /// example event E and path P give "E-P".
            /// </summary>
            public static string GetRequestKey(FSChange.FSFolderRefreshTrack folder_track) {
                string event_name = folder_track.filter_event;
                string path = folder_track.item_path;
                return string.Format("{0}-{1}", event_name, path);
            }
            /// <summary>
            /// Event ids mapped to their events; the constructor seeds it with the one event that
            /// created the entry.
            /// </summary>
            public OrderedDictionary request_events = new OrderedDictionary(Int32.MaxValue);
            public EventPathRequestDedup(string request_key, FSChange.FSFolderRefreshTrack folder_track) 
            {
                this.path_request_key = request_key;
                this.request_events.set(folder_track.event_id, folder_track);
            }
        }

        /// <summary>
        /// add item to queue. Queue is cleared by the _worker thread, not persistent, not journaled
        /// </summary>
        /// <param name="changed_folder"></param>
        public static void add(FSChange.FSFolderRefreshTrack changed_folder)
        {
            // The event id is both the queue key and the new high mark the worker scans toward, so
            // the worker reaches events in id order rather than arrival order.
            long target_request_event_id = changed_folder.event_id;
            lock (_processing_events_lock)
            {
                last_syncmf_event_id_pending = target_request_event_id;
                // track requests to make sure picking up the latest event trigger with its sub_action details attached

                refreshes_pending.set(target_request_event_id, changed_folder);
                ProcessStatsController.updateChangeDetectPendingMax(refreshes_pending.count());
                
                // dedup by path+event_method 
                var request_dedup_key = EventPathRequestDedup.GetRequestKey(changed_folder);
                // Looks up the newest still-pending request for the same filter event and path.
                var request_by_path = (EventPathRequestDedup)refresh_path_request_dedup.get(request_dedup_key);
                if (request_by_path == null)
                {
                    // no earlier same path+event request, 
                    request_by_path = new EventPathRequestDedup(request_dedup_key, changed_folder);
                    refresh_path_request_dedup.set(request_dedup_key, request_by_path);
                }
                else
                {
                // remove prior requests for same path+event refresh request
                    foreach (FSChange.FSFolderRefreshTrack request_event in request_by_path.request_events)
                    {
                        // Nulling the slot keeps the id in place, so the worker's scan passes over
                        // it without refreshing. Example: events 5 and 7 share a key; adding 7
                        // nulls slot 5, and the worker skips 5 and handles 7.
                        refreshes_pending.set(request_event.event_id, null);
                        ProcessStatsController.updateChangeDetectDedupped();
                    }

                    // The old entry is replaced by one holding only the new event, so only the
                    // newest event per key is left pending.
                    refresh_path_request_dedup.set(request_dedup_key, null);

                    // track as current last path+event refresh request
                    request_by_path = new EventPathRequestDedup(request_dedup_key, changed_folder);
                    refresh_path_request_dedup.set(request_dedup_key, request_by_path);
                }

            }
            // Called outside the lock; it starts the worker only when processing_thread_required
            // is set.
            ensure_thread();
        }

        /// <summary>
        /// start the worker thread once
        /// </summary>
        private static void ensure_thread()
        {
            // one time start thread condition
            if (processing_thread_required == true)
            {
                // The flag is cleared before the thread starts so later calls do not start a
                // second worker; a failed start sets it back so the next add retries.
                try
                {
                    processing_thread_required = false;
                    // The second argument is the maximum stack size in bytes, here 2048.
                    Thread _thread = new Thread(_worker, 1024 * 2);
                    _thread.Start();
                }
                catch (Exception ex)
                {
                    processing_thread_required = true;
                    sentry.SendErrorToSentry(ex, "ChangeDetectionRefresh", "Unexpected exception in start_thread()");
                    Logger.log_error("ChangeDetectionRefresh start_thread Unexpected Exception : " + ex.Message);
                    Logger.log_error("Stack Trace : " + ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// clear pending requests and stop the handler thread
        /// </summary>
        public static void reset()
        {
            // Clears both queues and the id counters under the lock, so a concurrent add lands
            // either wholly before the clear or after it, with the counters back at zero.
            lock (_processing_events_lock)
            {
                refresh_path_request_dedup.removeAll();
                refreshes_pending.removeAll();
                stop();
                // Bumping the generation makes any running worker leave its loops, and setting
                // processing_thread_required lets the next add start a replacement; stop_request
                // is left true, but the new worker clears it when it starts.
                worker_generation++;
                processing_thread_required = true;
                last_syncmf_event_id_pending = 0;
                current_syncmf_event_id_processing = 0;
            }
        }   // reset()

        /// <summary>
        /// stop the handler thread
        /// </summary>
        public static void stop()
        {
            // Only sets the flag; the worker notices it at its next check, and
            // processing_thread_required stays false, so add starts no new worker until reset is
            // called.
            stop_request = true;
        }   // stop()

        /// <summary>
        /// Created by each worker run; being static, a newer worker replaces it.
        /// </summary>
        private static Throttle refreshThrottle;

        /// <summary>
        /// Runs until stop_request is set or worker_generation moves past the value captured at
        /// start. Each pass dequeues one event, expires or refreshes it, then clears its dedup
        /// entry; an exception inside a pass is logged and followed by a one-second pause before
        /// the next pass.
        /// </summary>
        public static void _worker()
        {
            Lifecycle.workerThreadsActive++;
            int my_generation = worker_generation;
            Logger.log_ops(string.Format("driver.ChangeDetectionRefresh._worker Thread start [threads:{0}]", Lifecycle.workerThreadsActive));

            try
            {
                // A pass that sent a refresh calls nextInterval before the next dequeue; every
                // other pass and each idle poll calls reset.
                refreshThrottle = new Throttle(500); // want at most 2 refresh events / second
                refreshThrottle.start();
                // Clears a stop left over from stop or reset, so a worker started after reset
                // keeps running.
                stop_request = false;
                bool refreshSent = false;
                while (!stop_request && my_generation == worker_generation)
                {
                    try
                    {
                        FSChange.FSFolderRefreshTrack folder_track_event = null;
                        if (refreshSent)
                            refreshThrottle.nextInterval();
                        else
                            refreshThrottle.reset();

                        bool dequeSuccess = false;
                        // wait for next item in the queue
                        while (dequeSuccess == false && !stop_request && my_generation == worker_generation)
                        {
                            // The high mark is read under the lock, then ids are scanned one by
                            // one, each under its own short lock, so add is not held off for the
                            // whole scan.
                            long last_syncmf_event_id = 0;
                            lock (_processing_events_lock)
                            {
                                last_syncmf_event_id = ChangeDetectionRefresh.last_syncmf_event_id_pending;
                            }
                            while (dequeSuccess == false && current_syncmf_event_id_processing < last_syncmf_event_id)
                            {
                                lock (_processing_events_lock)
                                {
                                    // Advances the cursor by one even when the slot is null, so
                                    // superseded ids are passed over and never revisited. Example:
                                    // cursor 4, high mark 7, slots 5 and 6 null: the loop ends
                                    // with cursor 7 holding event 7.
                                    ChangeDetectionRefresh.current_syncmf_event_id_processing++;
                                    folder_track_event = (FSChange.FSFolderRefreshTrack)refreshes_pending.get(ChangeDetectionRefresh.current_syncmf_event_id_processing);
                                    if (folder_track_event != null)
                                    {
                                        // Nulling the slot marks the event as taken, so neither a
                                        // later scan nor a dedup in add touches it again.
                                        ChangeDetectionRefresh.refreshes_pending.set(ChangeDetectionRefresh.current_syncmf_event_id_processing, null);
                                        dequeSuccess = true;
                                    }
                                }
                            }

                            // no data, take a nap
                            if (dequeSuccess == false)
                            {
                                // With nothing to dequeue the worker polls every 25 ms.
                                Thread.Sleep(25);
                                refreshThrottle.reset(); // no traffic, reset threshold
                            }
                        }
                        // A stop or a newer generation seen while waiting ends the worker without
                        // handling any event.
                        if (stop_request == true || my_generation != worker_generation)
                        {
                            break;
                        }

                        // we need to process some data
                        ProcessStatsController.updateChangeDetectProcessed();
                        refreshSent = false;
                        
                        var process = new Stopwatch();
                        process.Start();

                        // Age is now minus the event timestamp in SupportLib.to_epoch units,
                        // divided by 1000 and truncated to seconds. Example: a difference of 12500
                        // gives 12 and expires; 10999 gives 10 and is still refreshed.
                        var event_age_windows_staleness = SupportLib.to_epoch(DateTime.Now) - folder_track_event.event_timestamp_epoch;
                        var event_age_seconds_staleness = event_age_windows_staleness / 1000L;

                        if (event_age_seconds_staleness > 10)
                        {
                            // too stale to be worth refreshing... 
                            ProcessStatsController.updateChangeDetectRefreshesExpired();
                            var constraint_msg = string.Format("change detection refresh expired due to request > 10 seconds [{0} seconds]", event_age_seconds_staleness);
                            var event_duration = ProcessEventHandler.format_event_command_time(process, folder_track_event.event_timestamp_epoch);

                            string action = "expired refresh";
                            EventTrace.log_change_detection(folder_track_event.event_id, action, constraint_msg, EventTrace.EventTraceTypes.ChangeDetection,
                            folder_track_event.refresh_pid, folder_track_event.refresh_process_name, folder_track_event.item_path,
                            EventDispatcher.IocbStatus.POST_EVENT_PROCESS, folder_track_event.filter_event, event_duration);

                        }
                        else
                        {

                            try
                            {
                                string changedObj = DevicePathMapper.ToDOSPath(folder_track_event.item_path);
                                MountController.SyncFolderMount mount = MountController.get_mount(changedObj);
                                if (mount != null)
                                {
                                    // refreshSent becomes true only after SpaceRefresh returns
                                    // without throwing, so only completed refreshes move the
                                    // throttle to its next interval.
                                    SyncSpaceRefresh.SpaceRefresh(mount.daemon_url, changedObj, false);
                                    refreshSent = true;
                                    StatsController.increment_processed_changed_detection();
                                    ProcessStatsController.updateChangeDetectRefreshes();
                                    string action = "change refreshed";
                                    string action_detail = "Modified";
                                    if (folder_track_event.trigger_for_deleted_file) action_detail = "Deleted";
                                    var constraint_msg = string.Format("/sync/v2/sync_space_refresh [item:{0}] [{1}]", changedObj, action_detail);
                                    var event_duration = ProcessEventHandler.format_event_command_time(process, folder_track_event.event_timestamp_epoch);
                                    EventTrace.log_change_detection(folder_track_event.event_id, action, constraint_msg, EventTrace.EventTraceTypes.ChangeDetection,
                                    folder_track_event.refresh_pid, folder_track_event.refresh_process_name, folder_track_event.item_path,
                                    EventDispatcher.IocbStatus.POST_EVENT_PROCESS, folder_track_event.filter_event, event_duration);                                    
                                }
                                else if (mount == null)
                                {
                                    // No mount matches the path, so the event is dropped after
                                    // this log line and refreshSent stays false.
                                    Logger.log_error("ChangeDetectionRefresh refresh error MountController.get_mount(" + folder_track_event.item_path + ") returned null ");
                                }
                            }
                            catch (WebException ex)
                            {
                                var event_duration = ProcessEventHandler.format_event_command_time(process, folder_track_event.event_timestamp_epoch);
                                // A WebException without a response is logged as a network error,
                                // a 429 status as a rate limit, and any other status with its
                                // code; in all three cases the event is dropped and the loop
                                // continues.
                                if (ex.Response == null)
                                {
                                    Logger.log_error("change detection error [" + folder_track_event.event_id + "] [" + folder_track_event.filter_event + "] [" + folder_track_event.process_name + "-" + folder_track_event.pid + "] [" + folder_track_event.item_path + "] network connection error /sync/v2/sync_space_refresh");
                                }
                                else if ((int)((HttpWebResponse)ex.Response).StatusCode == 429)
                                {
                                    int error_code = (int)((HttpWebResponse)ex.Response).StatusCode;
                                    Logger.log_error(error_code.ToString() + " change-detection [" + folder_track_event.event_id + "] [" + folder_track_event.filter_event + "] [" + folder_track_event.process_name + "-" + folder_track_event.pid + "] [" + folder_track_event.item_path + "] rate limit /sync/v2/sync_space_refresh");
                                }
                                else
                                {
                                    int error_code = (int)((HttpWebResponse)ex.Response).StatusCode;
                                    Logger.log_error(error_code.ToString() + " change-detection [" + folder_track_event.event_id + "] [" + folder_track_event.filter_event + "] [" + folder_track_event.process_name + "-" + folder_track_event.pid + "] [" + folder_track_event.item_path + "] error /sync/v2/sync_space_refresh");
                                }
                            }
                        }

                        refreshes_pending.set(folder_track_event.event_id, null);

                        lock (_processing_events_lock)
                        {
                            var request_dedup_key = EventPathRequestDedup.GetRequestKey(folder_track_event);
                            var dedupped = (EventPathRequestDedup)refresh_path_request_dedup.get(request_dedup_key);
                            // The dedup entry is removed only if it still lists this event; if a
                            // newer add replaced it, the entry belongs to a still-pending event
                            // and is kept.
                            if (dedupped != null && dedupped.request_events.get(folder_track_event.event_id) != null)
                            {
                                foreach (FSChange.FSFolderRefreshTrack request_event in dedupped.request_events)
                                {
                                    refreshes_pending.set(request_event.event_id, null);
                                }
                                // Emptied and dropped so that the next add for this key creates a
                                // fresh entry instead of nulling an event that was already
                                // handled.
                                dedupped.request_events.removeAll();
                                refresh_path_request_dedup.set(request_dedup_key, null);
                            }
                        }

                    }
                    catch (DebugAssert ex)
                    {
                        sentry.SendErrorToSentry(ex, "ChangeDetectionRefresh", "Assertion fault");
                        Logger.log_error("ChangeDetectionRefresh Assertion fault : " + ex.Message);
                        Logger.log_error("Stack Trace : " + ex.StackTrace);
                        // The one-second pause keeps a repeating failure from spinning the loop;
                        // the worker then goes on with the next pass.
                        Thread.Sleep(1000);
                    }
                    catch (Exception ex)
                    {
                        sentry.SendErrorToSentry(ex, "ChangeDetectionRefresh", "Unexpected exception in _worker()");
                        Logger.log_error("ChangeDetectionRefresh Unexpected Exception : " + ex.Message);
                        Logger.log_error("Stack Trace : " + ex.StackTrace);
                        Thread.Sleep(1000);
                    }
                }
                if (stop_request)
                    Logger.log_event("ChangeDetectionRefresh _worker stop_request : " + stop_request.ToString(), "Debug");
            }
            catch (TaskCanceledException)
            {
            }
            catch (Exception ex)
            {
                sentry.SendErrorToSentry(ex, "ChangeDetectionRefresh", "Unexpected exception in _worker() 2");
                Logger.log_error("ChangeDetectionRefresh Unexpected Exception _worker() 2 : " + ex.Message);
                Logger.log_error("Stack Trace : " + ex.StackTrace);
                // An exception escaping the loop ends this worker; the flag lets the next add
                // start a new one.
                processing_thread_required = true;
            }

            // Reached on every exit path, including a TaskCanceledException, so the count matches
            // the increment at start.
            Lifecycle.workerThreadsActive--;
            Logger.log_ops(string.Format("driver.ChangeDetectionRefresh._worker Thread exit [threads:{0}]", Lifecycle.workerThreadsActive));
        }   // _worker()

        /// <summary>
        /// Settings merged by update_config; keys absent from a later call keep their earlier
        /// values.
        /// </summary>
        public static Dictionary<string, object> _config = new Dictionary<string, object>();
        public static void update_config(Dictionary<string, Object> config)
        {
            foreach (string _key in config.Keys)
            {
                // An existing key is overwritten, so calling this twice with the same
                // keys updates the values.
                _config[_key] = config[_key];
            }
        }   // update_config()

    }
}

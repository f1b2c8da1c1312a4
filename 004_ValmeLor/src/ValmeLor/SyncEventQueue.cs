using System;
using System.Threading;
using ValmeLor.support;

namespace ValmeLor
{
    /// <summary>
    /// Folder events waiting for a progressive refresh at the daemon, one per event id; the
    /// SyncRefreshHandler worker takes them in order.
    /// </summary>
    static class SyncEventQueue
    {
        public class SyncEvent
        {
            public long event_id;
            public string folder_path;
            public string process_name;
            public string pid;
            public long timestamp;
            public string log_callback_name;
        }

        private static ConcurrentEventQueue queue = new ConcurrentEventQueue();
        private static volatile bool stop_request = false;

        public static void add(SyncEvent sync_event)
        {
            if (stop_request)
                return;
            ProcessStatsController.updateSyncEvents();
            if (queue.containsKey(sync_event.event_id))
            {
                ProcessStatsController.updateSyncEventsDedupped();
                return;
            }
            queue.set(sync_event.event_id, sync_event);
            ProcessStatsController.updateSyncEventsPendingMax(queue.count());
            SyncRefreshHandler.start();
        }

        public static bool take(out SyncEvent sync_event)
        {
            long key;
            object value;
            sync_event = null;
            if (!queue.TryDequeue(out key, out value))
                return false;
            sync_event = (SyncEvent)value;
            return sync_event != null;
        }

        /// <summary>Drops the waiting events, after the driver was restarted.</summary>
        public static void reset()
        {
            queue.removeAll();
        }

        public static void stop()
        {
            stop_request = true;
            queue.removeAll();
        }
    }

    /// <summary>
    /// Worker that refreshes each queued folder through ProgressiveRefresh, unless the process is
    /// on the refresh passthrough list.
    /// </summary>
    static class SyncRefreshHandler
    {
        private static readonly object _lock = new object();
        private static Thread _worker_thread = null;
        private static volatile bool stop_request = false;

        public static void start()
        {
            lock (_lock)
            {
                if (stop_request || (_worker_thread != null && _worker_thread.IsAlive))
                    return;
                _worker_thread = new Thread(_worker);
                _worker_thread.IsBackground = true;
                _worker_thread.Start();
            }
        }

        public static void stop()
        {
            stop_request = true;
        }

        private static void _worker()
        {
            Lifecycle.workerThreadsActive++;
            while (!stop_request)
            {
                try
                {
                    SyncEventQueue.SyncEvent e;
                    if (!SyncEventQueue.take(out e))
                    {
                        Thread.Sleep(25);
                        continue;
                    }
                    ProcessStatsController.updateSyncEventsProcessed();
                    if (PassthroughRefreshController.is_process_excluded(e.process_name.ToLower()))
                    {
                        ProcessStatsController.updatePassthroughProcessPreDirectory(e.process_name);
                        continue;
                    }
                    bool skipped, expired, stale, error;
                    int http_status;
                    if (ProgressiveRefresh.process(e.folder_path, e.process_name, e.pid, e.timestamp, e.event_id, e.log_callback_name,
                        out skipped, out expired, out stale, out error, out http_status) && !error)
                        ProcessStatsController.updateSyncDaemonRefreshes();
                    else if (expired || stale)
                        ProcessStatsController.updateSyncDaemonRefreshesExpired();
                }
                catch (Exception ex)
                {
                    sentry.SendErrorToSentry(ex, "SyncRefreshHandler", "Unexpected exception in _worker()");
                    Logger.log_error("SyncRefreshHandler Unexpected Exception : " + ex.Message);
                }
            }
            Lifecycle.workerThreadsActive--;
        }
    }
}

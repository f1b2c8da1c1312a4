using System;
using System.Collections.Generic;
using System.Threading;
using Lanvanix.Util;
using ValmeLor.support;

namespace ValmeLor
{
    /// <summary>
    /// Downloads of sparse (placeholder) files that a process used, one "DownloadProgress" pool
    /// slot each, asked of the daemon by a worker (POST /sync/v2/sync_space_download). The driver
    /// is told to let the process's deferred events through once the download was asked for, and
    /// to keep holding them when it failed.
    /// </summary>
    static class DownloadProgressHandler
    {
        private class Download
        {
            public EventProcessingController.EventProcessingData slot;
            public string local_path;
            public string daemon_url;
            public string process_name;
        }

        private static readonly object _lock = new object();
        private static ConcurrentEventQueueSimple queue = new ConcurrentEventQueueSimple(EventProcessingController.PoolSize.DownloadProgress);
        private static Thread _worker_thread = null;
        private static volatile bool stop_request = false;

        public static void add(EventProcessingController.EventProcessingData data, string local_path, string daemon_url, string process_name)
        {
            Download d = new Download();
            if (stop_request || !EventProcessingController.Acquire(EventProcessingController.Designation.DownloadProgress, data.Action, data.EventId,
                new string[] { "", data.Action, data.Event, data.PidString, data.DevicePath, data.EventAttributes },
                data.MessageId, data.Timestamp, data.LogCallbackName, out d.slot))
                return;
            d.local_path = local_path;
            d.daemon_url = daemon_url;
            d.process_name = process_name;
            queue.Enqueue(d);
            lock (_lock)
            {
                if (_worker_thread == null || !_worker_thread.IsAlive)
                {
                    _worker_thread = new Thread(_worker);
                    _worker_thread.IsBackground = true;
                    _worker_thread.Start();
                }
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
                object item;
                if (!queue.TryDequeue(out item))
                {
                    Thread.Sleep(25);
                    continue;
                }
                Download d = (Download)item;
                var adapter = (command_buffer.AdapterCommandBuffer)EventDispatcher._config["adapter.command.buffer"];
                try
                {
                    bool asked = SyncSpaceDownload.SpaceDownload(d.daemon_url, d.local_path);
                    if (asked)
                    {
                        StatsController.increment_processed_download();
                        ProcessStatsController.updateSyncDaemonDownloads();
                        ProcessStatsController.updateApplicationProcessDownload(d.process_name);
                        adapter.SetDeferredEventAllowed(Convert.ToInt64(d.slot.PidString));
                    }
                    else
                    {
                        ProcessStatsController.updateApplicationProcessDownloadExcluded(d.process_name);
                        adapter.SetDeferredEventDisallowed(Convert.ToInt64(d.slot.PidString));
                    }
                    Logger.log_ops("download [" + d.slot.EventId + "] [" + d.process_name + "-" + d.slot.PidString + "] [" + d.local_path + "] " + (asked ? "requested" : "not allowed"));
                }
                catch (Exception ex)
                {
                    Logger.log_error("DownloadProgressHandler download error [" + d.local_path + "] [" + ex.Message + "]");
                    if (!(ex is System.Net.WebException))
                        sentry.SendErrorToSentry(ex, "DownloadProgressHandler", "Unexpected exception in _worker()");
                }
                finally
                {
                    EventProcessingController.Release(EventProcessingController.Designation.DownloadProgress, d.slot);
                }
            }
            Lifecycle.workerThreadsActive--;
        }
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using ValmeLor.drivers;
using ValmeLor.support;
using welderix.Util;

namespace ValmeLor
{
    /// <summary>
    /// Decides on each PreCleanup event the dispatcher hands over, and replies to the driver. The
    /// event is copied into a "ProcessEvent" pool slot (the dispatcher frees its own slot at once)
    /// and handled by a worker in arrival order:
    ///   - outside every sync folder: allowed, nothing else;
    ///   - a process on the change-detection passthrough list: allowed, nothing else;
    ///   - a delete (is_delete) or move/rename (dest): the folder's path rule decides; deny answers
    ///     STATUS_ACCESS_DENIED and sends ALERT, otherwise the daemon is told (FileDelete/FileMove;
    ///     an "inline" rule answers with the daemon's result);
    ///   - any other change: the folder is refreshed (ProgressiveRefresh for a directory, change
    ///     detection for a file) and a sparse file is downloaded.
    /// Webhooks: DELETE, ALERT, DOWNLOAD, and UNKNOWNACCESS when the process cannot be named.
    /// </summary>
    static class ProcessEventHandler
    {
        private static readonly object _lock = new object();
        private static ConcurrentEventQueueSimple queue = new ConcurrentEventQueueSimple();
        private static Thread _worker_thread = null;
        private static volatile bool stop_request = false;

        public static void start(long event_id, EventProcessingController.EventProcessingData data)
        {
            EventProcessingController.EventProcessingData slot;
            if (!EventProcessingController.Acquire(EventProcessingController.Designation.ProcessEvent, data.Action, event_id,
                new string[] { event_id.ToString(), data.Action, data.Event, data.PidString, data.DevicePath, data.EventAttributes },
                data.MessageId, data.Timestamp, data.LogCallbackName, out slot))
            {
                reply(EventDispatcher.IocbStatus.STATUS_SUCCESS, data.MessageId);
                return;
            }
            // events are flowing, so the driver's deferred events are worth watching
            MinifilterMonitor.moduleConfig.deferredEventsStarted = true;
            queue.Enqueue(slot);
            lock (_lock)
            {
                stop_request = false;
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

        /// <summary>"hh.mm.ss,fff (e:ss,fff p:ss,fff) ": event time, its age and the time taken.</summary>
        public static string format_event_command_time(Stopwatch stopwatch, long event_timestamp_epoch)
        {
            DateTime timestamp = SupportLib.from_epoch(event_timestamp_epoch / 1000);
            long delay = SupportLib.to_epoch(DateTime.Now) - event_timestamp_epoch;
            TimeSpan elapsed = stopwatch.Elapsed;
            return timestamp.ToString("HH.mm.ss") + "," + (event_timestamp_epoch % 1000).ToString("000") +
                " (e:" + (delay / 1000).ToString("00") + "," + (delay % 1000).ToString("000") +
                " p:" + elapsed.Seconds.ToString("00") + "," + elapsed.Milliseconds.ToString("000") + ") ";
        }

        private static void _worker()
        {
            Lifecycle.workerThreadsActive++;
            while (!stop_request)
            {
                object item;
                if (!queue.TryDequeue(out item))
                {
                    Thread.Sleep(10);
                    continue;
                }
                var slot = (EventProcessingController.EventProcessingData)item;
                EventDispatcher.IocbStatus status = EventDispatcher.IocbStatus.STATUS_SUCCESS;
                try
                {
                    status = process(slot);
                }
                catch (Exception ex)
                {
                    sentry.SendErrorToSentry(ex, "ProcessEventHandler", "Unexpected exception in process()");
                    Logger.log_error("ProcessEventHandler Unexpected Exception : " + ex.Message);
                    Logger.log_error("Stack Trace : " + ex.StackTrace);
                }
                reply(status, slot.MessageId);
                slot.IocbStatus = (int)status;
                slot.CompletionState = (int)(status == EventDispatcher.IocbStatus.STATUS_SUCCESS ?
                    EventDispatcher.ProcessingCompletionState.ALLOWED : EventDispatcher.ProcessingCompletionState.NOT_ALLOWED);
                slot.CompletionTimestamp = SupportLib.to_epoch(DateTime.Now);
                EventProcessingController.Release(EventProcessingController.Designation.ProcessEvent, slot);
            }
            Lifecycle.workerThreadsActive--;
        }

        private static void reply(EventDispatcher.IocbStatus status, ulong message_id)
        {
            try
            {
                ((command_buffer.AdapterCommandBuffer)EventDispatcher._config["adapter.command.buffer"]).Reply((int)status, 0, message_id);
            }
            catch (Exception ex)
            {
                Logger.log_error("ProcessEventHandler reply error [" + message_id + "] [" + ex.Message + "]");
            }
        }

        /// <summary>The value after "name:" in "is_delete:false:is_directory:false:sparse:false:dest:..."</summary>
        private static string attribute(string attributes, string name)
        {
            int at = (":" + attributes).IndexOf(":" + name + ":");
            if (at < 0)
                return "";
            string rest = attributes.Substring(at + name.Length + 1);
            return name == "dest" ? rest : rest.Split(':')[0];
        }

        private static EventDispatcher.IocbStatus process(EventProcessingController.EventProcessingData e)
        {
            Stopwatch watch = Stopwatch.StartNew();
            StatsController.increment_PreCleanup();
            string path = DevicePathMapper.ToDOSPath(e.DevicePath);
            string process_name = e.PidString == "0" ? "syncmf" : PIDController.get_process_name(e.PidString);
            bool unknown_process = process_name == null;
            if (unknown_process)
                process_name = "[NA]";

            MountController.SyncFolderMount mount = MountController.get_mount(path);
            if (mount == null)
                return trace(e, watch, process_name, "outside sync folders", EventDispatcher.IocbStatus.STATUS_SUCCESS);

            ProcessStatsController.updateApplicationProcessPreCleanup(process_name);
            if (unknown_process)
                send_webhooks("UNKNOWNACCESS", path, e, process_name);
            if (PassthroughChangeDetectionController.is_process_excluded(process_name.ToLower()))
            {
                ProcessStatsController.updateExcludedProcess(process_name);
                ProcessStatsController.updatePassthroughProcessPreCleanup(process_name);
                return trace(e, watch, process_name, "passthrough", EventDispatcher.IocbStatus.STATUS_SUCCESS);
            }

            bool is_directory = attribute(e.EventAttributes, "is_directory") == "true";
            string dest = attribute(e.EventAttributes, "dest");
            PathRuleController.SyncFolderRule rule = PathRuleController.get_path_rule(path);
            bool could_not_connect, in_sync;
            string context_message;

            if (attribute(e.EventAttributes, "is_delete") == "true")
            {
                StatsController.increment_PreSetInformationDelete();
                if (rule != null && rule.denyDelete)
                    return deny(e, watch, process_name, path, "delete denied by path rule");
                bool local_deleted;
                int http_status = FileDelete.delete(false, false, path, process_name, e.PidString, is_directory, e.EventId, e.Timestamp,
                    e.LogCallbackName, out could_not_connect, out in_sync, out local_deleted, out context_message);
                ProcessStatsController.updateApplicationProcessDelete(process_name);
                if (http_status == 200)
                    send_webhooks("DELETE", path, e, process_name);
                if (rule != null && rule.inlineDelete && http_status != 200 && !could_not_connect)
                    return trace(e, watch, process_name, "delete refused [" + http_status + "] " + context_message, EventDispatcher.IocbStatus.STATUS_CANNOT_DELETE);
                return trace(e, watch, process_name, "delete [" + http_status + "] " + context_message, EventDispatcher.IocbStatus.STATUS_SUCCESS);
            }

            if (dest != "")
            {
                StatsController.increment_PreSetInformationMove();
                string dest_path = DevicePathMapper.ToDOSPath(dest);
                bool rename = string.Equals(Path.GetDirectoryName(path), Path.GetDirectoryName(dest_path), StringComparison.OrdinalIgnoreCase);
                if (rule != null && (rename ? rule.denyRename : rule.denyMove))
                    return deny(e, watch, process_name, path, (rename ? "rename" : "move") + " denied by path rule");
                int http_status = FileMove.move(path, dest_path, process_name, e.PidString, e.EventId, out could_not_connect, out in_sync, out context_message);
                ProcessStatsController.updateApplicationProcessMove(process_name);
                bool inline = rule != null && (rename ? rule.inlineRename : rule.inlineMove);
                if (inline && http_status != 200 && !could_not_connect)
                    return trace(e, watch, process_name, "move refused [" + http_status + "] " + context_message, EventDispatcher.IocbStatus.STATUS_ACCESS_DENIED);
                return trace(e, watch, process_name, "move [" + http_status + "] " + context_message, EventDispatcher.IocbStatus.STATUS_SUCCESS);
            }

            if (is_directory)
            {
                SyncEventQueue.SyncEvent sync_event = new SyncEventQueue.SyncEvent();
                sync_event.event_id = e.EventId;
                sync_event.folder_path = path;
                sync_event.process_name = process_name;
                sync_event.pid = e.PidString;
                sync_event.timestamp = e.Timestamp;
                sync_event.log_callback_name = e.LogCallbackName;
                SyncEventQueue.add(sync_event);
            }
            else
            {
                string folder = e.DevicePath.Substring(0, Math.Max(0, e.DevicePath.LastIndexOf('\\')));
                FSChange.add(e, folder, process_name, false);
            }
            if (attribute(e.EventAttributes, "sparse") == "true" && !PassthroughSparseController.is_process_excluded(process_name.ToLower()))
            {
                DownloadProgressHandler.add(e, path, mount.daemon_url, process_name);
                send_webhooks("DOWNLOAD", path, e, process_name);
            }
            return trace(e, watch, process_name, "changed", EventDispatcher.IocbStatus.STATUS_SUCCESS);
        }

        private static EventDispatcher.IocbStatus deny(EventProcessingController.EventProcessingData e, Stopwatch watch, string process_name, string path, string action)
        {
            send_webhooks("ALERT", path, e, process_name);
            return trace(e, watch, process_name, action, EventDispatcher.IocbStatus.STATUS_ACCESS_DENIED);
        }

        private static EventDispatcher.IocbStatus trace(EventProcessingController.EventProcessingData e, Stopwatch watch, string process_name, string action, EventDispatcher.IocbStatus status)
        {
            EventTrace.log_change_detection(e.EventId, action, "", EventTrace.EventTraceTypes.ProcessEvent, e.PidString, process_name,
                e.DevicePath, status, e.Event, format_event_command_time(watch, e.Timestamp));
            return status;
        }

        private static void send_webhooks(string event_name, string path, EventProcessingController.EventProcessingData e, string process_name)
        {
            var data = new Dictionary<string, object> { { "process", process_name }, { "pid", e.PidString }, { "event_id", e.EventId } };
            foreach (WebHook.WebhookItem webhook in WebHook.getWebhooks(event_name, path))
            {
                try
                {
                    WebHook.SendEvent(webhook, path, data, e.Timestamp);
                }
                catch (Exception ex)
                {
                    Logger.log_error("webhook error [" + event_name + "] [" + webhook.url + "] [" + ex.Message + "]");
                }
            }
        }
    }
}

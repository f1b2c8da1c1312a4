namespace ValmeLor
{
    /// <summary>
    /// One line per decision taken on a minifilter event, written to the event log channel.
    /// </summary>
    static class EventTrace
    {
        public enum EventTraceTypes
        {
            ChangeDetection,
            ProcessEvent,
            SyncEvent,
            Download,
        }

        public static void log_change_detection(long event_id, string action, string message, EventTraceTypes trace_type,
            string pid, string process_name, string path, EventDispatcher.IocbStatus iocb_status, string filter_event, string duration)
        {
            Logger.log_event(string.Format("{0} [{1}] [{2}] [{3}] [{4}-{5}] [{6}] [{7}] {8} {9}",
                duration, event_id, trace_type, filter_event, process_name, pid, path, iocb_status, action, message), "Normal");
        }
    }
}

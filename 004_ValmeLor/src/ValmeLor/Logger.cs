using System;
using System.Collections.Generic;
using System.IO;
using Serilog;

namespace ValmeLor
{
    /// <summary>
    /// The service's logs, one file per channel under "log.path" (startup.log, ops.log, error.log,
    /// event.log, access.log, minifilter_monitor.log, gc.log, stats.log, process_stats.log,
    /// webhook.log, event_capture.log). "operations.log.service.enabled" switches the operational
    /// channels off (startup and error always write), "operations.log.minifilter.enabled" the
    /// minifilter ones, and "operations.log.service.level" ("Normal" or "Debug") decides whether
    /// messages logged at level "Debug" are written. Until update_config runs, the settings come
    /// from config.json beside the exe, so Main's first lines are kept too. Startup, ops and error
    /// lines are also written to the console.
    /// </summary>
    static class Logger
    {
        private static readonly object _lock = new object();
        private static Dictionary<string, Serilog.Core.Logger> channels = new Dictionary<string, Serilog.Core.Logger>();
        private static string log_path = null;
        private static bool service_enabled = true;
        private static bool minifilter_enabled = true;
        private static string level = "Normal";

        static Logger()
        {
            Dictionary<string, object> config;
            ValmeLorBase.load_config("win.galmetix.service",
                Path.Combine(Path.GetDirectoryName(typeof(Logger).Assembly.Location), "config.json"), out config);
            update_config(config);
        }

        public static void update_config(Dictionary<string, object> config)
        {
            lock (_lock)
            {
                object v;
                if (config.TryGetValue("log.path", out v) && v != null && v.ToString() != log_path)
                {
                    foreach (var channel in channels.Values)
                        channel.Dispose();
                    channels.Clear();
                    log_path = v.ToString();
                }
                if (config.TryGetValue("operations.log.service.enabled", out v))
                    service_enabled = Convert.ToBoolean(v);
                if (config.TryGetValue("operations.log.minifilter.enabled", out v))
                    minifilter_enabled = Convert.ToBoolean(v);
                if (config.TryGetValue("operations.log.service.level", out v) && v != null)
                    level = v.ToString();
            }
        }

        private static void write(string channel, string message, bool console = false)
        {
            if (console)
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " [" + channel + "] " + message);
            lock (_lock)
            {
                if (log_path == null)
                    return;
                try
                {
                    Serilog.Core.Logger log;
                    if (!channels.TryGetValue(channel, out log))
                    {
                        Directory.CreateDirectory(log_path);
                        log = new LoggerConfiguration()
                            .WriteTo.File(Path.Combine(log_path, channel + ".log"), shared: true,
                                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} {Message:l}{NewLine}")
                            .CreateLogger();
                        channels[channel] = log;
                    }
                    log.Information("{Text:l}", message);
                }
                catch (Exception)
                {
                    // a log that cannot be written must not stop the service
                }
            }
        }

        private static string with_context(string message, string context)
        {
            return context == null ? message : message + " [" + context + "]";
        }

        private static bool level_enabled(string message_level)
        {
            return message_level != "Debug" || level == "Debug";
        }

        public static void log_startup(string message) { write("startup", message, true); }

        public static void log_ops(string message, string context = null)
        {
            if (service_enabled) write("ops", with_context(message, context), true);
        }

        public static void log_error(string message, string context = null)
        {
            write("error", with_context(message, context), true);
        }

        public static void log_event(string message, string message_level)
        {
            if (service_enabled && level_enabled(message_level)) write("event", message);
        }

        public static void log_access(string message) { if (service_enabled) write("access", message); }

        public static void log_minifilter_monitor(string message, string message_level)
        {
            if (minifilter_enabled && level_enabled(message_level)) write("minifilter_monitor", message);
        }

        public static void log_gc(string message) { if (service_enabled) write("gc", message); }

        public static void log_stats(string message) { if (service_enabled) write("stats", message); }

        public static void log_process_stats(string message) { if (service_enabled) write("process_stats", message); }

        public static void log_webhook(string message) { if (service_enabled) write("webhook", message); }

        public static void log_event_capture(string message) { if (minifilter_enabled) write("event_capture", message); }
    }
}

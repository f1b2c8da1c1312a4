using System;
using System.Diagnostics;

namespace ShellExtension.services
{
    /// <summary>
    /// The operations log (InstallerCommon.Logger), registered as App.runtime.services["logger"].
    /// </summary>
    class logger : InstallerCommon.Logger
    {
        /// <summary>
        /// Log-line prefix: the command's own time and the time since its event was queued, e.g.
        /// "[12ms] [250ms]".
        /// </summary>
        public static string format_event_command_time(Stopwatch command_time, ulong event_timestamp_epoch)
        {
            ulong now = windows_support.to_epoch(DateTime.Now);
            ulong since_event = now > event_timestamp_epoch ? now - event_timestamp_epoch : 0;
            return string.Format("[{0}ms] [{1}ms]", command_time.ElapsedMilliseconds, since_event);
        }
    }
}

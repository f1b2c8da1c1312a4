/*
 * Sends queued paths to the shell through SHChangeNotify so Explorer refreshes them, using one
 * background worker at a time. queue_notify_explorer records each path under a lock in an ordered
 * dictionary keyed by the path and starts a worker if the flag allows. The worker drains the
 * dictionary, sends the longest paths first, stamps each one with its send time, and repeats while
 * new requests keep arriving. isEcho uses those stamps so other code can recognise, within 10
 * seconds of a send, a change event that this class caused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;

using System.Runtime.InteropServices;

using welderix.Util;
using ShellExtension.models;
using static ShellExtension.services.logger;
using static ShellExtension.services.windows_support;

namespace ShellExtension.driver
{
    static class notify_explorer
    {
        // support account move
        public static Dictionary<string, object> _config = new Dictionary<string, object>();

        /// <summary>
        /// The path is recorded under the lock, and the worker is started only after the lock is
        /// released.
        /// </summary>
        public static void queue_notify_explorer(string path)
        {
            lock(_notify_explorer_dict_lock)
            {
                notification_queued_counter++;
                notify_explorer_dict.set(path, path);
            }
            start_thread();
        }

        // thread management
        static volatile bool processing_thread_required = true;

        // track changes on notification requests
        static OrderedDictionary notify_explorer_dict = new OrderedDictionary();
        private static object _notify_explorer_dict_lock = new object();

        private static void start_thread()
        {
            if (processing_thread_required)
            {
                try
                {
                    // Cleared before the thread starts and set again only in the worker's finally
                    // block, so while a worker runs, new requests just fill the dictionary.
                    processing_thread_required = false;
                    notification_thread_counter++;
                    System.Threading.Thread _processing_thread = new System.Threading.Thread(new System.Threading.ThreadStart(_notify_explorer));
                    _processing_thread.Start();
                }
                catch (System.Exception e)
                {
                    // Re-armed so that a later request tries again; the 10 s pause runs on the
                    // caller's thread.
                    processing_thread_required = true;
                    ((services.logger)App.runtime.services["logger"]).log("notify_explorer start_thread() : " + e.Message);
                    ((services.logger)App.runtime.services["logger"]).log("Stack Trace : " + e.StackTrace);
                    Sentry.SendErrorToSentry(e, "notify_explorer start_thread() Unexpected Exception");
                    System.Threading.Thread.Sleep(10000);
                }
            }
        }

        static ulong notification_thread_counter = 0; // for logging
        static ulong notification_sent_counter = 0; // for logging
        static ulong notification_queued_counter = 0; // for logging

        /// <summary>
        /// The log prefix is built once from the worker's start time and reused for every line of
        /// this run.
        /// </summary>
        public static void _notify_explorer()
        {
            Stopwatch total_timer = new System.Diagnostics.Stopwatch();
            var log_msg = services.logger.format_event_command_time(
                total_timer,
                services.windows_support.to_epoch(DateTime.Now)
            );

            try
            {
                var more_remains = true;
                while (more_remains)
                {
                    // catch up on notifications in priority of longest first
                    SortedDictionary<string, string> directory_items = new SortedDictionary<string, string>(new SortLongestPath());

                    // Copying into a longest-first sorted map sends deeper paths first, for
                    // example "C:\Sync\a\b" before "C:\Sync\a".
                    lock (_notify_explorer_dict_lock)
                    {
                        foreach (string folder in notify_explorer_dict)
                        {
                            // has ref to arrive at this point so brief lock works.
                            if (!directory_items.ContainsKey(folder))
                                directory_items.Add(folder, folder);
                        }
                        // Cleared inside the same lock as the copy, so a request queued after this
                        // point waits for the next pass.
                        notify_explorer_dict.removeAll();
                    }

                    // to prevent repeated notifications
                    ulong now = to_epoch(DateTime.Now);

                    // The send time is stored before SHChangeNotify, so isEcho already sees the
                    // path if Explorer reacts while the call is still running.
                    foreach (string path in directory_items.Keys)
                    {
                        // Put this in the list before making the call
                        // the call execution maybe <10ms.
                        shnotify_folders.set(path, new NotifyFolder(path, now));

                        ulong total_ctr = ++notification_sent_counter;
                        // Copies the path to unmanaged memory as UTF-16, which is the form that
                        // SHCNF_PATHW tells the shell to expect.
                        IntPtr pidlPtr = Marshal.StringToHGlobalUni(path);
                        windows_structures.SHChangeNotify(shell_event_flags, shell_flags, pidlPtr, IntPtr.Zero);

                        var log_desc = string.Format("SHChangeNotify(0x{0:X}, 0x{1:X}, {2}",
                            shell_event_flags,
                            shell_flags,
                            path
                        );
                        ((services.logger)App.runtime.services["logger"]).log(log_msg +
                            " [" + total_ctr + "." + notification_thread_counter + "] " +
                            "[" + log_desc + "]");
                    }

                    // if we received requests since we started servicing requests in the
                    // most recent trip through the loop, run another cycle.
                    if (notify_explorer_dict.count() == 0)
                    {
                        // A request queued during the sends leaves the dictionary non-empty and
                        // keeps the worker for another pass.
                        more_remains = false;
                    }
                }
            }
            catch (TaskCanceledException)
            {
                // exit quickly
            }
            catch (System.Exception e)
            {
                ((services.logger)App.runtime.services["logger"]).log("_notify_explorer : " + e.Message);
                ((services.logger)App.runtime.services["logger"]).log("Stack Trace : " + e.StackTrace);
                Sentry.SendErrorToSentry(e, "_notify_explorer Unexpected Exception");
                // The pause comes before finally re-arms the flag, so no new worker starts for
                // these 10 s and queued paths wait in the dictionary.
                System.Threading.Thread.Sleep(10000);
            }
            finally
            {
                processing_thread_required = true;
            }
        }

        // should we skip the progressive refresh to drive
        private static OrderedDictionary shnotify_folders = new OrderedDictionary();
        /// <summary>
        /// In milliseconds, matching the "ms" that isEcho logs for the delta.
        /// </summary>
        static ulong echo_folder_refresh_delta = 10000;
        static bool logEchoes = true;

        // used to make folder change notifications for the file explorer as the command was executed
        // drive does filter duplicates for us, so we don't have to think about it.
        static uint shell_event_flags = Convert.ToUInt32(
            windows_structures.SHChangeNotifyEventID.SHCNE_UPDATEITEM); // !recursive
        static ushort shell_flags = Convert.ToUInt16(
            windows_structures.SHCNF.SHCNF_IDLIST | // bind the flags so a UI shows our change.
            windows_structures.SHCNF.SHCNF_FLUSHNOWAIT |
            windows_structures.SHCNF.SHCNF_PATHW); // don't wait for MS

        public class NotifyFolder
        {
            public string folder_path;
            public ulong time_stamp;

            public NotifyFolder(string folder_path, ulong time_stamp)
            {
                this.folder_path = folder_path;
                this.time_stamp = time_stamp;
            }
        }

        /// <summary>
        /// Example: a path sent at 5000 ms and checked at 8000 ms gives 3000, below 10000, so the
        /// result is true. Checked at 16000, the delta is 11000, so the entry is set to null and
        /// the result is false. If the clock moved backwards, the unsigned subtraction wraps to a
        /// huge value and the result is false.
        /// </summary>
        public static bool isEcho(string path)
        {
            if (shnotify_folders.exists(path))
            {
                var notification = (NotifyFolder)shnotify_folders.get(path);
                var now = to_epoch(DateTime.Now);
                var delta = now - notification.time_stamp;
                if (delta < echo_folder_refresh_delta)
                {
                    if(logEchoes == true)
                    {
                        Stopwatch total_timer = new System.Diagnostics.Stopwatch();
                        var log_msg = services.logger.format_event_command_time(
                            total_timer,
                            notification.time_stamp
                        );
                        ((services.logger)App.runtime.services["logger"]).log(log_msg + "     echo from shnotify skipped progressive refresh [" + path + "] [" + delta + "ms]");
                    }
                    return true;
                }

                shnotify_folders.set(path, null);
            }
            return false;
        }

        /// <summary>
        /// Longer strings compare as smaller, so the sorted map yields them first. Equal lengths
        /// fall back to ordinary string order, which keeps distinct paths of one length as separate
        /// keys.
        /// </summary>
        public class SortLongestPath : IComparer<string>
        {
            public int Compare(string x, string y)
            {
                if (x.Length > y.Length)
                    return -1;
                else if (x.Length == y.Length)
                    // same length, just re-use the default comparison
                    return x.CompareTo(y);

                return 1; // in this case shorter.
            }
        }

        /// <summary>
        /// Add throws on a key that is already present, so a repeated key fails rather than
        /// updating the value.
        /// </summary>
        public static void update_config(Dictionary<string, object> config)
        {
            foreach (var key in config.Keys)
            {
                _config.Add(key, config[key]);
            }
        }
    }
}

/*
 * Connects the service to the syncmf minifilter driver and turns the commands it sends into event
 * processing. start loads the driver, connects the command buffer kept in _config and runs a
 * single worker thread. The worker sends the watch paths, then loops reading '?'-separated
 * commands; it answers malformed or unknown ones with STATUS_REQUEST_ABORTED and passes NewEvent
 * commands to EventProcessingController and ProcessEventHandler. A command-buffer fault restarts
 * the driver, resets the caches and queues that depend on it and resends the watch paths, retrying
 * every two seconds until it reconnects or stop_request is set. update_config must run before
 * start, because both read "syncmf.name" and "adapter.command.buffer" from _config.
 */
using Serilog;
using SharpRaven;
using SharpRaven.Data;
using System;
using System.Diagnostics;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Configuration.Install;
using static ValmeLor.command_buffer.AdapterCommandBuffer;
using System.Threading;

namespace ValmeLor
{
    /// <summary>
    /// Holds only static state, so the process has one dispatcher; start, stop and the worker all
    /// share the fields below.
    /// </summary>
    static class EventDispatcher
    {
        /// <summary>
        /// Filled by update_config; holds the driver name under "syncmf.name" and the
        /// AdapterCommandBuffer under "adapter.command.buffer", which every use casts back to its
        /// type.
        /// </summary>
        public static Dictionary<string, object> _config = new Dictionary<string, object>();
        /// <summary>
        /// Volatile so the worker sees writes from other threads; start clears it, and the worker's
        /// reconnect loop only attempts a restart while it is false.
        /// </summary>
        static volatile bool minifilter_restart_in_progress = false;
        /// <summary>
        /// Volatile because stop writes it on the caller's thread while the worker's main loop and
        /// both reconnect loops poll it.
        /// </summary>
        static volatile public bool stop_request = false;
        /// <summary>
        /// start makes a new thread only when this is null or no longer alive, so a repeated start
        /// does not run a second worker.
        /// </summary>
        static Thread _worker_thread = null;

        // debugging stuff
        public static bool debug_command_mode = false;
        public static bool debug_http_event = false;
        public static bool double_commands = false;
        /// <summary>
        /// With double_commands set, the emulated loop replays debug_command_string while this is
        /// true and debug_command_string_b after it flips to false.
        /// </summary>
        public static bool double_commands_processing_first = true;
        public static bool double_commands_processing_second = false;
        public static volatile bool debug_http_event_processed = false;
        /// <summary>
        /// Set by the worker when it emits an emulated command; the next emulated command waits
        /// until something else clears it.
        /// </summary>
        public static volatile bool debug_command_mode_processing = false;
        public static bool debug_test_exception_mode = false;
        /// <summary>
        /// Countdown used only in debug_test_exception_mode; when it reaches zero one test Sentry
        /// event is sent and both debug modes are switched off.
        /// </summary>
        public static int number_events_to_process_before_exception = 100000;

        /// <summary>
        /// Has the same six '?'-separated fields the worker parses: id, action, callback name, a
        /// number, a path and a colon-separated flag string.
        /// </summary>
        public static string debug_command_string_b = "63?NewEvent?PreSetInformation?13160?\\Device\\HarddiskVolume3\\Users\\telvaza\\ID-2\\box\\box-local-1\\TWW-1\\Move Testing\\Three-d\\a-Flash-3 - Copy.mp4?is_delete:false:is_directory:false:sparse:false:dest:\\Device\\HarddiskVolume3\\Users\\telvaza\\ID-2\\box\\box-local-1\\TWW-1\\Move Testing\\Three-d\\d-Flash-3 - Copy.mp4";

        public static string debug_command_string = "63?NewEvent?PreSetInformation?12664?\\Device\\HarddiskVolume3\\Users\\telvaza\\Oxygen Drive\\box-2?is_delete:false:is_directory:true:sparse:false:dest:\\Device\\HarddiskVolume3\\Users\\telvaza\\Oxygen Drive\\box-3";

        private static readonly StringBuilder LogBuilder = new StringBuilder(256);
        private static readonly byte[] CommandBuffer = new byte[8192];

        /// <summary>
        /// Status codes sent back to the driver through Reply; the values from 100 up are failure
        /// outcomes, and the worker uses STATUS_REQUEST_ABORTED (101) for commands it rejects.
        /// </summary>
        public enum IocbStatus
        {
            // general statusus
            STATUS_SUCCESS = 0,
            STATUS_IN_PROCESS = 1,
            POST_EVENT_PROCESS = 2,

            // the rest are negative statusus
            STATUS_ACCESS_DENIED = 100,
            STATUS_REQUEST_ABORTED = 101,
            STATUS_CANCELLED = 102,
            STATUS_CANNOT_DELETE = 103,
            STATUS_FILE_CHECKED_OUT = 104,
            STATUS_FILE_CLOSED = 105,
            STATUS_FILE_CORRUPT_ERROR = 106,
            STATUS_FILE_DELETED = 107,
            STATUS_FILE_ENCRYPTED = 108,
            STATUS_FILE_INVALID = 109,
            STATUS_FILE_IS_A_DIRECTORY = 110,
            STATUS_FILE_IS_OFFLINE = 111,
            STATUS_FILE_NOT_AVAILABLE = 112,
            STATUS_FILE_SYSTEM_VIRTUALIZATION_BUSY = 113,
            STATUS_FILE_SYSTEM_VIRTUALIZATION_INVALID_OPERATION = 114,
            STATUS_FILE_SYSTEM_VIRTUALIZATION_METADATA_CORRUPT = 115,
            STATUS_FILE_SYSTEM_VIRTUALIZATION_UNAVAILABLE = 116,
            STATUS_FILE_TOO_LARGE = 117,
            STATUS_NOT_IMPLEMENTED = 118,
            STATUS_NOT_SUPPORTED = 119,
            STATUS_NOT_FOUND = 120,
            STATUS_NOT_CAPABLE = 121,
            STATUS_INVALID_PARAMETER = 122,
            STATUS_UNHANDLED_EXCEPTION = 123,
        };


        public enum ProcessingStatus
        {
            NOT_ALLOWED = 0,
            ALLOWED = 1,
            BLOCKED = 2,
            PASSTHROUGH = 9,
        };

        public enum ProcessingCompletionState
        {
            NOT_COMPLETED = 0,
            ALLOWED = 1,
            NOT_ALLOWED = 2,
            TIMEOUT = 3,
        };
        /// <summary>
        /// Maps callback names to labels padded to 13 characters, for example "PreSetInformation"
        /// to "PreSetInfo   ", so logs line up; update_config builds it and the worker copies the
        /// label into pdata.LogCallbackName.
        /// </summary>
        private static Dictionary<string, string> filter_callback_log_names;
        /// <summary>
        /// Built by initIocbLogNames during start; getIocbLogName reads it.
        /// </summary>
        private static Dictionary <IocbStatus, string> filter_iocbstatus_log_names;

        /// <summary>
        /// The order matters: the label table is built, the driver is started by its configured
        /// name, and then the buffer is connected. A false return or any exception from Connect is
        /// logged, reported to Sentry and reaches the caller as an AdapterCommandBufferException
        /// with code 99.
        /// </summary>
        public static void start()
        {
            minifilter_restart_in_progress = false;
            initIocbLogNames();
            Logger.log_ops("Starting the syncmf filter driver", null);
            ValmeLorBase.StartMinifilter(_config["syncmf.name"].ToString());

            Logger.log_ops("No mounts are set.", null);
            if (_worker_thread == null || !_worker_thread.IsAlive)
            {
                try 
                {
                    bool started_connected = ((command_buffer.AdapterCommandBuffer)_config["adapter.command.buffer"]).Connect();
                    if (!started_connected)
                    {
                        string msg = "Assert: Infinity Service not able to start. Unable to establish connection syncmf minifilter.";
                        Logger.log_error(msg, null);
                        Exception exception = new Exception(msg);
                        string sentry_event_id = support.sentry.SendErrorToSentry(exception, "EventDispatcher start()", msg, null, ErrorLevel.Error);
                        throw new AdapterCommandBufferException(99, "Unable to establish connection syncmf minifilter");
                    }
                } 
                catch (Exception e)
                {
                    string msg = "Assert: Infinity Service not able to start. Unexpected Exception establishing connection syncmf minifilter.";
                    Logger.log_error(msg, null);
                    string sentry_event_id = support.sentry.SendErrorToSentry(e, "EventDispatcher start()", msg, null, ErrorLevel.Error);
                    throw new AdapterCommandBufferException(99, "Unable to establish connection syncmf minifilter");
                }
                // Cleared before the thread starts so an earlier stop does not end the new worker
                // at once.
                stop_request = false;
                _worker_thread = new Thread(_minifilter_dispatcher_worker);
                _worker_thread.Start();
                // delay returning to start until the worker thread has started.
                while (!_worker_thread.IsAlive) ;
            }
        }

        /// <summary>
        /// Sets the flag before stopping the downstream handlers; it does not wait for the worker,
        /// which only exits when it next checks stop_request.
        /// </summary>
        public static void stop()
        {
            stop_request = true;
            ProcessEventHandler.stop();
            SyncEventQueue.stop();
            SyncRefreshHandler.stop();
            DownloadProgressHandler.stop();
        }

        /// <summary>
        /// Sends ClearPathFilter with the payload "NA", then one SetPathFilter per mount with its
        /// drive letter replaced. Exceptions from Send are not caught here, which is how both
        /// callers detect a broken buffer.
        /// </summary>
        public static void send_minifilter_mount_paths(OrderedDictionary local_sync_mounts)
        {
            AdapterReceiveCommandMessage send_message = new AdapterReceiveCommandMessage();
            send_message.Command = AdapterReceiveCommand.ClearPathFilter;
            ((command_buffer.AdapterCommandBuffer)_config["adapter.command.buffer"]).Send(send_message, "NA");
            foreach (MountController.SyncFolderMount m in local_sync_mounts)
            {
                string drivePath = PathConverter.ReplaceDriveLetter(m.local_folder);
                AdapterReceiveCommandMessage message = new AdapterReceiveCommandMessage();
                message.Command = AdapterReceiveCommand.SetPathFilter;
                ((command_buffer.AdapterCommandBuffer)_config["adapter.command.buffer"]).Send(message, drivePath);
                Logger.log_ops("Watch path added to filter driver [" + drivePath + "]", null);
            }

        }
        /// <summary>
        /// Retries until the paths are sent or stop is requested. On a buffer fault, if the buffer
        /// still reports connected and no previous pass has set leave_buffer_connected, it only
        /// sets that flag and retries the send. For example, a first failure with the buffer up
        /// just retries; a second failure finds the flag set, so it restarts the driver, waits 2 s,
        /// connects and waits another 2 s.
        /// </summary>
        public static void set_minifilter_mount_paths(OrderedDictionary local_sync_mounts)
        {
            bool leave_buffer_connected = false;
            bool complete = false;
            while (!stop_request && !complete)
            {
                try
                {
                    send_minifilter_mount_paths(local_sync_mounts);
                    complete = true;
                }
                catch (AdapterCommandBufferException e)
                {
                    Logger.log_ops("Unable to set watch paths to the filter driver. Restarting command buffer", null);
                    Logger.log_error("Error sending watch paths to the filter driver. CommandBufferException [" + e.Message + "] [" + e.error_code + "]", "Starting to reconnect");
                    int retry_count = 0;
                    bool reconnected = false;
                    while (!stop_request && !reconnected)
                    {
                        try
                        {
                            // Both operands of the non-short-circuit | are evaluated, so
                            // isConnected is always called.
                            if (!((command_buffer.AdapterCommandBuffer)EventDispatcher._config["adapter.command.buffer"]).isConnected() | leave_buffer_connected)
                            {
                                leave_buffer_connected = false;
                                retry_count++;
                                command_buffer.AdapterCommandBuffer.RestartFilterDriver();
                                Thread.Sleep(2000);
                                ((command_buffer.AdapterCommandBuffer)EventDispatcher._config["adapter.command.buffer"]).Connect();
                                reconnected = true;
                                Logger.log_ops("Reconnected to filter driver", null);
                                Thread.Sleep(2000);
                            }
                            else
                            {
                                // Makes the next fault force a driver restart even when the buffer
                                // still claims to be connected.
                                reconnected = true;
                                leave_buffer_connected = true;;
                            }
                        }
                        catch (AdapterCommandBufferException e2)
                        {
                            Logger.log_error("Error reconnecting to filter driver CommandBufferException [" + e2.Message + "] [" + e2.error_code + "] [retry:" + retry_count.ToString() + "]", null);
                        }
                        catch (Exception e2)
                        {
                            support.sentry.SendErrorToSentry(e2, "EventDispatcher", "Unexpected exception in _minifilter_dispatcher_worker() while handling cbe exception", null, ErrorLevel.Error);
                            Logger.log_error("MinifilterDispatcher minifilter restart unexpected exception : " + e2.Message, null);
                            Logger.log_error("Stack Trace : " + e2.StackTrace, null);
                        }
                        finally
                        {
                            // Waits 2 s between failed reconnect attempts.
                            if (!reconnected)
                                Thread.Sleep(2000);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Exceptions whose message contains this HRESULT text are neither logged nor
                    // reported; every general failure waits 100 ms before the send is retried.
                    if (!e.Message.Contains("Exception from HRESULT: 0x80070006"))
                    { 
                        support.sentry.SendErrorToSentry(e, "EventDispatcher", "Unexpected exception in _minifilter_dispatcher_worker() while setting sync paths", null, ErrorLevel.Error);
                        Logger.log_error("MinifilterDispatcher Unexpected Exception : " + e.Message, null);
                        Logger.log_error("Stack Trace : " + e.StackTrace, null);
                    }
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Sends the watch paths before anything else and blocks until that succeeds or stop is
        /// requested. The thread-count increment here is paired with the decrement at exit.
        /// </summary>
        public static void _minifilter_dispatcher_worker()
        {
            
            set_minifilter_mount_paths(MountController.get_mounts());

            Lifecycle.workerThreadsActive++;
            Logger.log_ops(string.Format("EventDispatcher._worker Thread start [threads:{0}]", Lifecycle.workerThreadsActive), null);

            Logger.log_ops("Receiving syncmf filter driver commands", null);
            while (!stop_request)
            {
                // A value of 0 means there is no driver request to answer, so the reject paths
                // skip Reply when it is 0.
                ulong command_id = 0;
                try
                {
                    string raw_command;
                    // Has three modes: a normal receive from the buffer, a receive that also
                    // counts down to a test Sentry event, or emulation that replays the debug
                    // strings.
                    if (!debug_command_mode)
                    {
                        command_id = ((command_buffer.AdapterCommandBuffer)_config["adapter.command.buffer"]).Receive(out raw_command);
                        if (raw_command == null)
                        {
                            Logger.log_error("command buffer == null.", null);
                        }
                    }
                    else if (debug_test_exception_mode)
                    {
                        command_id = ((command_buffer.AdapterCommandBuffer)_config["adapter.command.buffer"]).Receive(out raw_command);
                        number_events_to_process_before_exception--;
                        if (number_events_to_process_before_exception == 0)
                        {
                            Logger.log_event("Throwing sentry event for testing [" + number_events_to_process_before_exception.ToString() + "]", "Normal");
                            debug_test_exception_mode = false;
                            debug_command_mode = false;
                            support.sentry.SendErrorToSentry(new Exception("Testing ValmeLor Exceptions"), "Debug Sentry", "Pretend Unexpected exception in move()", null, ErrorLevel.Error);
                            Logger.log_event("Sentry event processed for testing.", "Normal");
                        }
                    }
                    else
                    {
                        // Emulate the filter driver calls for debug
                        if (double_commands)
                        {
                            if (double_commands_processing_first)
                                raw_command = debug_command_string;
                            else
                                raw_command = debug_command_string_b;
                        }
                        else
                        {
                            raw_command = debug_command_string;
                        }

                        // Holds the emulated command until debug_http_event_processed is set
                        // elsewhere.
                        if (debug_http_event)
                        {
                            while (!debug_http_event_processed)
                                Thread.Sleep(1000);
                        }
                        // Uses a fixed nonzero id so the reply paths treat the emulated command as
                        // a real request.
                        command_id = 1000;
                        // The first emulated command marks processing as started. Later ones wait
                        // for that mark to clear, then move a double-command run on to the second
                        // string. Any further emulated command hits Debug.Assert.
                        if (!debug_command_mode_processing)
                        {
                            debug_command_mode_processing = true;
                        }
                        else
                        {
                            while (debug_command_mode_processing)
                            {
                                Thread.Sleep(1000);
                            }
                            if (double_commands)
                            {
                                if (double_commands_processing_first)
                                {
                                    double_commands_processing_first = false;
                                    double_commands_processing_second = true;
                                }
                                else
                                {
                                    Debug.Assert(false);
                                }
                            }
                            else
                            {
                                Debug.Assert(false);
                            }
                        }
                    }

                    // Stays null unless Acquire succeeds, and that decides whether Release runs at
                    // the end of the iteration.
                    EventProcessingController.EventProcessingData? pdata_to_release = null;

                    // Epoch timestamp of the moment of receipt, passed to Acquire.
                    long now = SupportLib.to_epoch(DateTime.Now);
                    long received_id = 0;
                    string received_event = null;
                    // Needs exactly six fields. For example, debug_command_string splits into
                    // "63", "NewEvent", "PreSetInformation", "12664", a path and a flag string,
                    // because the flag string separates its parts with ':' rather than '?'. A
                    // non-numeric first field makes Convert.ToInt64 throw, and the general catch
                    // below handles it without a Reply.
                    string[] tokens = raw_command.Split('?');
                    if (tokens.Length == 6)
                    {
                        received_id = Convert.ToInt64(tokens[0]);
                        received_event = tokens[1];
                    }
                    else
                    {
                        // received_id is still 0 here because it is only set when the field count
                        // matches.
                        Logger.log_error("filter driver request error [" + received_id + "] [" + raw_command + "] STATUS_REQUEST_ABORTED returned", "filter driver request is not formatted correctly");
                        if (command_id != 0)
                        {
                            int adapter_reply_status = (int)IocbStatus.STATUS_REQUEST_ABORTED;
                            int adapter_reply_count = 0;
                            ((command_buffer.AdapterCommandBuffer)_config["adapter.command.buffer"]).Reply(adapter_reply_status, adapter_reply_count, command_id);
                        }
                        continue;
                    }

                    // EventResult passes this check but has no branch below, so for it only the
                    // stats reset runs.
                    if (received_event != "NewEvent" && received_event != "EventResult")
                    {
                        Logger.log_error("filter driver request action error [" + received_id + "] [" + raw_command + "] STATUS_REQUEST_ABORTED returned", "filter driver action is not supported");
                        if (command_id != 0)
                        {
                            int adapter_reply_status = (int)IocbStatus.STATUS_REQUEST_ABORTED;
                            int adapter_reply_count = 0;
                            ((command_buffer.AdapterCommandBuffer)_config["adapter.command.buffer"]).Reply(adapter_reply_status, adapter_reply_count, command_id);
                        }
                        continue;
                    }

                    if (received_event == "NewEvent")
                    {
                        EventProcessingController.EventProcessingData pdata;
                        // If Acquire fails, continue skips the callback handling, the stats
                        // updates and Release.
                        if (!EventProcessingController.Acquire("EventDispatcher", received_event, received_id, tokens, command_id, now, "[NA]", out pdata))
                        {
                            continue;
                        }

                        pdata_to_release = pdata;
                        string log_string = "";

                        // pdata is a struct (the nullable below uses .Value), so the earlier
                        // assignment copied it before the label was set; the second assignment
                        // makes the released copy carry the label.
                        if(SupportLib.get_string_value(filter_callback_log_names, pdata.Event, out log_string))
                        {
                            pdata.LogCallbackName = log_string;
                            pdata_to_release = pdata;
                        };

                        // tokens[2] is the callback name. Only PreCleanup starts
                        // ProcessEventHandler; PreCreate, PreDirectoryControl and any other
                        // callback are only counted.
                        if (tokens[2] == "PreCreate")
                        {
                            // It's interesting but not a trusted indicator of user actions. Do not process. 
                            // An acceptable indicator of a directory equipped copy operation to the Drive Folder. 
                            // The directory information will be provided via PreDirectoryControl
                            // which will indicate the moment the directory can be accessed.
                        }
                        else if (tokens[2] == "PreCleanup")
                        {
                            ProcessEventHandler.start(received_id, pdata);
                        }
                        else if (tokens[2] == "PreDirectoryControl")
                        {
                        }
                        // Counts every NewEvent that Acquire accepted, whatever its callback.
                        StatsController.increment_event_count();
                    }

                    // Called with 0 on every iteration that reaches this point.
                    StatsController.set_event_processing_dict_count(0);
                    if (pdata_to_release != null)
                    {
                        EventProcessingController.Release("EventDispatcher", pdata_to_release.Value);
                    }
                }
                catch (AdapterCommandBufferException e)
                {
                    Logger.log_ops("Disconnected from filter driver due to command buffer fault", null);
                    Logger.log_error("CommandBufferException recieving message from the minifilter [" + e.Message + "] [" + e.error_code + "]", "Starting to reconnect");
                    int retry_count = 0;
                    bool reconnected = false;
                    while (!stop_request && !reconnected)
                    {
                        try
                        {
                            if (!minifilter_restart_in_progress)
                            {
                                if (!((command_buffer.AdapterCommandBuffer)EventDispatcher._config["adapter.command.buffer"]).isConnected())
                                {
                                    ((command_buffer.AdapterCommandBuffer)_config["adapter.command.buffer"]).Disconnect();
                                    retry_count++;
                                    command_buffer.AdapterCommandBuffer.RestartFilterDriver();
                                    // This is a bit of a hack. The watch paths were lost due to restarting. 
                                    Logger.log_ops("Resetting drivers.", null);
                                    PIDController.set_process_cache();
                                    SyncEventQueue.reset();
                                    drivers.ChangeDetectionRefresh.reset();
                                    drivers.FSChange.reset();
                                    Thread.Sleep(2000);
                                    // If Connect returns false, reconnected stays false and the
                                    // finally waits 2 s before the whole restart sequence runs
                                    // again.
                                    if (((command_buffer.AdapterCommandBuffer)EventDispatcher._config["adapter.command.buffer"]).Connect())
                                    {
                                        Logger.log_ops("Reconnected to filter driver.", null);
                                        Thread.Sleep(2000);
                                        // This could throw another exception that would take you back to _minifilter_dispatcher_worker
                                        send_minifilter_mount_paths(MountController.get_mounts());
                                        reconnected = true;
                                    }
                                }
                                else
                                {
                                    reconnected = true;
                                }
                            }
                        }
                        catch (AdapterCommandBufferException e2)
                        {
                            Logger.log_error("Error reconnecting to filter driver AdapterCommandBufferException [" + e2.Message + "] [" + e2.error_code + "] [retry:" + retry_count.ToString() + "]", null);
                        }
                        catch (Exception e2)
                        {
                            support.sentry.SendErrorToSentry(e2, "EventDispatcher", "Unexpected exception in _minifilter_dispatcher_worker() while reconnecting to broken command buffer", null, ErrorLevel.Error);
                            Logger.log_error("MinifilterDispatcher minifilter restart unexpected exception : " + e2.Message, null);
                            Logger.log_error("Stack Trace : " + e2.StackTrace, null);
                        }
                        finally
                        {
                            if (!reconnected)
                            { 
                                // Just back off a bit.
                                Thread.Sleep(2000);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Messages containing either HRESULT text are dropped silently, and the loop
                    // goes straight back to Receive without a delay.
                    if (!e.Message.Contains("Exception from HRESULT: 0x80070006") && !e.Message.Contains("Exception from HRESULT: 0x801F0020"))
                    {
                        support.sentry.SendErrorToSentry(e, "EventDispatcher", "Unexpected exception in _minifilter_dispatcher_worker() while processing message in main loop", null, ErrorLevel.Error);
                        Logger.log_error("MinifilterDispatcher Unexpected Exception : " + e.Message, null);
                        Logger.log_error("Stack Trace : " + e.StackTrace, null);
                    }
                }
            }
            Lifecycle.workerThreadsActive--;
            Logger.log_ops(string.Format("EventDispatcher._worker Thread exit [threads:{0}]", Lifecycle.workerThreadsActive), null);
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException on a key that is already present, so a repeated
        /// call with overlapping keys throws before the label table is rebuilt. Each full call
        /// replaces the label table.
        /// </summary>
        public static void update_config(Dictionary<string, object> config)
        {
            foreach (string key in config.Keys)
            {
                _config.Add(key, config[key]);
            }

            filter_callback_log_names = new Dictionary<string, string>();
            filter_callback_log_names.Add("logMessage", "logMessage   ");
            filter_callback_log_names.Add("PreCreate", "PreCreate    ");
            filter_callback_log_names.Add("PreCleanup", "PreCleanup   ");
            filter_callback_log_names.Add("PreDirectoryControl", "PreDirectory ");
            filter_callback_log_names.Add("PreRead", "PreRead      ");
            filter_callback_log_names.Add("PreSetInformation", "PreSetInfo   ");
        }

        /// <summary>
        /// Adds one entry per IocbStatus member, so every defined status has a name.
        /// </summary>
        private static void initIocbLogNames()
        {
            filter_iocbstatus_log_names = new Dictionary<IocbStatus, string>();
            filter_iocbstatus_log_names.Add(IocbStatus.STATUS_SUCCESS, "STATUS_SUCCESS");
            filter_iocbstatus_log_names.Add(IocbStatus.STATUS_IN_PROCESS, "STATUS_IN_PROCESS");
            filter_iocbstatus_log_names.Add(IocbStatus.POST_EVENT_PROCESS, "POST_EVENT_PROCESS");
            filter_iocbstatus_log_names.Add(IocbStatus.STATUS_ACCESS_DENIED, "STATUS_ACCESS_DENIED");
            filter_iocbstatus_log_names.Add(IocbStatus.STATUS_REQUEST_ABORTED, "STATUS_REQUEST_ABORTED");
            filter_iocbstatus_log_names.Add(IocbStatus.STATUS_CANCELLED, "STATUS_CANCELLED");
            filter_iocbstatus_log_names.Add(IocbStatus.STATUS_CANNOT_DELETE, "STATUS_CANNOT_DELETE");
            filter_iocbstatus_log_names.Add(IocbStatus.STATUS_FILE_CHECKED_OUT, "STATUS_FILE_CHECKED_OUT");
            filter_iocbstatus_log_names.Add(IocbStatus.STATUS_FILE_CLOSED, "STATUS_FILE_CLOSED");
            filter_iocbstatus_log_names.Add(IocbStatus.STATUS_FILE_CORRUPT_ERROR, "STATUS_FILE_CORRUPT_ERROR");
            filter_iocbstatus_log_names.Add(IocbStatus.STATUS_FILE_DELETED, "STATUS_FILE_DELETED");
            filter_iocbstatus_log_names.Add(IocbStatus.STATUS_FILE_ENCRYPTED, "STATUS_FILE_ENCRYPTED");
            filter_iocbstatus_log_names.Add(IocbStatus.STATUS_FILE_INVALID, "STATUS_FILE_INVALID");
            filter_iocbstatus_log_names.Add(IocbStatus.STATUS_FILE_IS_A_DIRECTORY, "STATUS_FILE_IS_A_DIRECTORY");
            filter_iocbstatus_log_names.Add(IocbStatus.STATUS_FILE_IS_OFFLINE, "STATUS_FILE_IS_OFFLINE");
            filter_iocbstatus_log_names.Add(IocbStatus.STATUS_FILE_NOT_AVAILABLE, "STATUS_FILE_NOT_AVAILABLE");
            filter_iocbstatus_log_names.Add(IocbStatus.STATUS_FILE_SYSTEM_VIRTUALIZATION_BUSY, "STATUS_FILE_SYSTEM_VIRTUALIZATION_BUSY");
            filter_iocbstatus_log_names.Add(IocbStatus.STATUS_FILE_SYSTEM_VIRTUALIZATION_INVALID_OPERATION, "STATUS_FILE_SYSTEM_VIRTUALIZATION_INVALID_OPERATION");
            filter_iocbstatus_log_names.Add(IocbStatus.STATUS_FILE_SYSTEM_VIRTUALIZATION_METADATA_CORRUPT, "STATUS_FILE_SYSTEM_VIRTUALIZATION_METADATA_CORRUPT");
            filter_iocbstatus_log_names.Add(IocbStatus.STATUS_FILE_SYSTEM_VIRTUALIZATION_UNAVAILABLE, "STATUS_FILE_SYSTEM_VIRTUALIZATION_UNAVAILABLE");
            filter_iocbstatus_log_names.Add(IocbStatus.STATUS_FILE_TOO_LARGE, "STATUS_FILE_TOO_LARGE");
            filter_iocbstatus_log_names.Add(IocbStatus.STATUS_NOT_IMPLEMENTED, "STATUS_NOT_IMPLEMENTED");
            filter_iocbstatus_log_names.Add(IocbStatus.STATUS_NOT_SUPPORTED, "STATUS_NOT_SUPPORTED");
            filter_iocbstatus_log_names.Add(IocbStatus.STATUS_NOT_FOUND, "STATUS_NOT_FOUND");
            filter_iocbstatus_log_names.Add(IocbStatus.STATUS_NOT_CAPABLE, "STATUS_NOT_CAPABLE");
            filter_iocbstatus_log_names.Add(IocbStatus.STATUS_INVALID_PARAMETER, "STATUS_INVALID_PARAMETER");
            filter_iocbstatus_log_names.Add(IocbStatus.STATUS_UNHANDLED_EXCEPTION, "STATUS_UNHANDLED_EXCEPTION");

        }

        /// <summary>
        /// The indexer throws KeyNotFoundException for a value with no entry, and fails on a null
        /// table if start has not run.
        /// </summary>
        public static string getIocbLogName(IocbStatus status)
        {
            return filter_iocbstatus_log_names[status];
        }
    }
}

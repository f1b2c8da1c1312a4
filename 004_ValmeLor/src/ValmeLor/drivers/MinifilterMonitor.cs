/*
 * Watches the filter driver's count of deferred events on a background thread and restarts the
 * driver when the count stays over a threshold and keeps rising. Once deferredEventsStarted is
 * set, the thread polls the count each watch interval through the AdapterCommandBuffer set by
 * update_config. It compares each count with the last peak and counts rising polls in a row. If
 * that run goes past the limit, it clears its state, restarts the driver and pauses ten minutes.
 * When a command-buffer call throws, it checks which buffer dropped: it reconnects the receive
 * buffer itself, or only waits when the send buffer is lost. MiniFilterEvent turns an event
 * dictionary into typed fields with a process name and split timestamp.
 */
using welderix.Util;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using ValmeLor.command_buffer;
using ValmeLor.drivers;
using ValmeLor.support;
using SharpRaven.Data;

namespace ValmeLor.drivers
{
    static class MinifilterMonitor
    {
        /// <summary>
        /// Reads one event dictionary into typed fields and adds a drive path, a process name and a
        /// split timestamp.
        /// </summary>
        private class MiniFilterEvent {
            
            public ulong event_id;
            public string drive_path;
            public ulong queued_count;
            public string minifilter_processing_event;
            public string pid_string;
            public string device_path;
            public string event_attributes;
            public int process_code;
            public EventDispatcher.IocbStatus iocb_status;
            public ulong message_id;
            public long timestamp_epoch;
            public string log_callback_name;
            public string process_name;

            public DateTime command_time;
            public long command_time_ms;
            public Int64 completion_timestamp;
            public EventDispatcher.ProcessingCompletionState completion_state;
            public Dictionary<string, object> event_processing_dict;

            public MiniFilterEvent(Dictionary<string, object> event_processing) {
                event_processing_dict = event_processing;
                // A missing key or failed conversion is logged, sent to Sentry and followed by a
                // 60 s sleep on the calling thread. Fields after the failing key keep their
                // defaults, and construction still goes on.
                try
                {
                    event_id = Convert.ToUInt64(event_processing_dict["event_id"]);
                    queued_count = Convert.ToUInt64(event_processing_dict["queued_count"]);
                    minifilter_processing_event = event_processing_dict["event"] as string;
                    pid_string = event_processing_dict["pid_string"] as string;
                    device_path = event_processing_dict["device_path"] as string;
                    event_attributes = event_processing_dict["event_attributes"] as string;
                    process_code = Convert.ToInt32(event_processing_dict["process_code"]);
                    // These two use a direct unboxing cast, not Convert, so the dictionary must
                    // hold a boxed value of a compatible type.
                    iocb_status = (EventDispatcher.IocbStatus)event_processing_dict["iocb_status"];
                    message_id = Convert.ToUInt64(event_processing_dict["message_id"]);
                    timestamp_epoch = Convert.ToInt64(event_processing_dict["timestamp"]);
                    log_callback_name = event_processing_dict["log_callback_name"] as string;
                    completion_state = (EventDispatcher.ProcessingCompletionState)event_processing_dict["completion_state"];
                    completion_timestamp = Convert.ToInt64(event_processing_dict["completion_timestamp"]);
                }
                catch (Exception e)
                {
                    sentry.SendErrorToSentry(e, "MonitorMinifilter", "Unexpected exception in MiniFilterEvent() converting event dict", null, ErrorLevel.Error);
                    Logger.log_error("MiniFilterEvent Unexpected Exception : " + e.Message);
                    Logger.log_error("Stack Trace : " + e.StackTrace);
                    Thread.Sleep(60000); // slow the loop down
                }
                // Runs even after a conversion failure, when device_path may still be null.
                drive_path = DevicePathMapper.FromDevicePath(device_path);
                process_name = "";
                // PID "0" is named "syncmf". Any other PID is looked up, and a null lookup becomes
                // "[NA]".
                if (pid_string == "0")        
                    process_name = "syncmf";
                else
                  process_name = PIDController.get_process_name(pid_string);
                if (process_name == null)
                    process_name = "[NA]";

                // The timestamp is in milliseconds: for 1700000123456, from_epoch gets 1700000123
                // and command_time_ms is 456.
                command_time = SupportLib.from_epoch(timestamp_epoch/1000);
                command_time_ms = timestamp_epoch % 1000;
            }
        }; /* END CLASS MiniFilerEvent */

        //callbacks into the driver
        public static void start()
        {
            _run_monitor_thread();
        }
        /// <summary>
        /// Starts a thread only when none is recorded, so repeated start calls do not launch a
        /// second monitor.
        /// </summary>
        public static void _run_monitor_thread()
        {
            if (_monitor_thread == null)
            {
                _monitor_thread = new Thread(_monitor_minifilter);
                _monitor_thread.Start();
            }
        }

        public static void stop()
        {
            // The volatile flag is checked between one-second sleeps and around the reconnect
            // loop, so the thread stops within about a second while idle.
            stop_request = true;
            _monitor_thread = null;
        }

        public static void _monitor_minifilter()
        {
            Lifecycle.workerThreadsActive++;
            Logger.log_ops(String.Format("driver.MinifilterMonitor Thread start [threads:{0}]", Lifecycle.workerThreadsActive));

            //trace log the driver starting
            string ts = String.Format("\r\nMinifilter Monitor Driver Starting\r\n");
            Logger.log_minifilter_monitor(ts, "Normal");

            // Waits 10 s before the first poll so the command buffers can connect.
            Thread.Sleep(10000); // waiting for connections to be ready

            while (stop_request == false)
            {
                try
                {

                    //Check for deferred events and the number of events waiting
                    if (moduleConfig.deferredEventsStarted) {
                        Command_Status cmdstatus = moduleConfig.mf_command_buffer.GetDeferredEventsCount();
                        moduleConfig.nbr_deferred_events = (int)cmdstatus.command_stataus;
                        // The default threshold is 100, so a count of 101 or more turns on
                        // over-threshold tracking.
                        if (moduleConfig.nbr_deferred_events > moduleConfig.minfilterMaxPreCreateEvents)
                        {
                            moduleConfig.max_pre_create_events = true;
                            String ts1 = String.Format("Deferred events exceeding threashold [{0} > {1}]", moduleConfig.nbr_deferred_events, moduleConfig.minfilterMaxPreCreateEvents);
                            Logger.log_minifilter_monitor(ts1, "Normal");
                        }
                        else
                        {
                            // Once the count falls back to 100 or below, every tracking field is
                            // cleared and the next excess starts fresh.
                            if ( moduleConfig.current_deferred_events_over_threashold > 0 ) {
                                String ts1 = String.Format("\r\n\r\nDeferred events have dropped below the threashold to monitor. Stopping the over threashold monitoring.");
                                Logger.log_minifilter_monitor(ts1, "Normal");
                            }
                            // reset
                            moduleConfig.max_pre_create_events = false;
                            moduleConfig.current_deferred_events_over_threashold = 0;
                            moduleConfig.threashold_increasing = false;
                            moduleConfig.ctr_over_threashold_increasing = 0;
                        }
                    }
                    if (moduleConfig.max_pre_create_events)
                    {
                        // Compares the count with the highest count recorded so far. An equal or
                        // lower count only resets the run counter and keeps the peak, so a later
                        // rise has to beat that peak. For example, 150 then 140 then 145 counts
                        // 145 as not rising.
                        if ( moduleConfig.nbr_deferred_events > moduleConfig.current_deferred_events_over_threashold)
                        {
                            if (moduleConfig.current_deferred_events_over_threashold == 0)
                            {
                                String ts2 = String.Format("\r\n\r\nDeferred events have exceeded the threashold limit. Starting the over threashold monitoring.");
                                Logger.log_minifilter_monitor(ts2, "Normal");
                            }
                            // Records the new peak and extends the run of rising polls by one.
                            moduleConfig.current_deferred_events_over_threashold = moduleConfig.nbr_deferred_events;
                            moduleConfig.threashold_increasing = true;
                            moduleConfig.ctr_over_threashold_increasing = moduleConfig.ctr_over_threashold_increasing + 1;
                            String ts1 = String.Format("Deferred Events [{0}] are increasing. Over threashold count [{1}]", moduleConfig.nbr_deferred_events,moduleConfig.ctr_over_threashold_increasing);
                            Logger.log_minifilter_monitor(ts1, "Normal");
                        }
                        else
                        {
                            moduleConfig.threashold_increasing = false;
                            moduleConfig.ctr_over_threashold_increasing = 0;
                            String ts1 = String.Format("Deferred Events [{0}] are decreasing. Resetting over threashold count.", moduleConfig.nbr_deferred_events);
                            Logger.log_minifilter_monitor(ts1, "Normal");
                        }
                    }
                    // Restart minifilter driver
                    if ( moduleConfig.ctr_over_threashold_increasing > moduleConfig.max_overthreashold_iterations_to_reset)
                    {
                        // Clears every tracking field before restarting, and leaves polling off
                        // until deferredEventsStarted is set again.
                        moduleConfig.deferredEventsStarted = false;
                        moduleConfig.max_pre_create_events = false;
                        moduleConfig.current_deferred_events_over_threashold = 0;
                        moduleConfig.threashold_increasing = false;
                        moduleConfig.ctr_over_threashold_increasing = 0;

                        String ts1 = String.Format("\r\n\r\nDeferred Events remained over threashold without decreasing [over threashold iterations: {0}]. Resetting the minifilter driver.", moduleConfig.ctr_over_threashold_increasing);
                        Logger.log_minifilter_monitor(ts1, "Normal");
                        Logger.log_ops(ts1);

                        // The restart result is not checked, and the thread waits ten minutes
                        // either way before its normal sleep.
                        AdapterCommandBuffer.RestartFilterDriver();
                        Thread.Sleep(10 * 60 * 1000);
                    }

                    // interruptable Sleep
                    int sleepTime = 1000;
                    // With watchIntervalms 60000 this gives 60, and the pre-decrement runs 59
                    // one-second sleeps.
                    int sleepCtr = ((moduleConfig.watchIntervalms) / sleepTime);
                  
                    while (stop_request == false && --sleepCtr > 0)
                    {
                        Thread.Sleep(sleepTime);
                    }

                }
                catch (System.Threading.Tasks.TaskCanceledException)
                {
                    return;
                }
                catch (AdapterCommandBufferException e)
                {
                    // Logs the receive buffer's static message counters with the error to help
                    // trace where traffic stopped.
                    string ts1 = String.Format("Minifilter Monitor AdapterCommandBufferException [{0}] [{1}] [{2}] [{3}] [{4}] [{5}]",
                        e.Message, e.error_code, AdapterReceiveCommandBuffer.nbr_messages_send, AdapterReceiveCommandBuffer.nbr_messages_send_read, 
                        AdapterReceiveCommandBuffer.nbr_messages_send_reply,
                        AdapterReceiveCommandBuffer.nbr_messages_bad_image_exception);
                    Logger.log_minifilter_monitor(ts1, "Normal");
                    // detect if top level command buffers have disconnected then try to reconnect
                    if (!moduleConfig.mf_command_buffer.isConnected() )
                    {
                        bool sendConnected = moduleConfig.mf_command_buffer.isSendBufferConnected();
                        bool receiveConnected = moduleConfig.mf_command_buffer.isReceiveBufferConnected();

                        if (!sendConnected)
                        {
                            Logger.log_minifilter_monitor("Minifilter Monitor send command buffer is disconnected.", "Normal");
                        }
                        if (!receiveConnected)
                        {
                            Logger.log_minifilter_monitor("Receive command buffer is disconnected.", "Normal");
                        }
                        
                        // A lost send buffer is not reconnected here; the thread waits 60 s and
                        // polls again.
                        if (!sendConnected)
                        {
                            // send connection is lost, then wait for galmetix agent to restart the filter driver using restart command
                            Thread.Sleep(60 * 1000);
                        }
                        else if (!receiveConnected)
                        {
                            // Closes the receive side before reconnecting it. The loop then
                            // retries every 2 s with no limit until it connects or a stop request
                            // arrives.
                            moduleConfig.mf_command_buffer.DisconnectReceiveCommandBuffer();
                            int kRetries = 0;
                            bool isConnected = false;
                            while (stop_request == false && !isConnected)
                            {
                                try
                                {
                                    moduleConfig.mf_command_buffer.ConnectReceiveBuffer();
                                    isConnected = true;
                                    Logger.log_minifilter_monitor("Reconnected the receive command buffer.", "Normal");
                                    Logger.log_ops("Minifilter Monitor has reconnected to the receive command buffer.", "Normal");
                                }
                                catch (AdapterCommandBufferException e1)
                                {
                                    string ts2 = "Error reconnecting to filter driver AdapterReceiveCommandBuffer [" + e1.Message + "] [" + e1.error_code + "] [retry:" + kRetries + "]";
                                    Logger.log_minifilter_monitor(ts2, "Normal");
                                }
                                finally
                                {
                                    if (!isConnected)
                                    {
                                        Thread.Sleep(2 * 1000);
                                    }
                                }
                            }
                        }
                    } else {
                        Thread.Sleep(60 * 1000);
                    }
                }
                catch (Exception e)
                {
                    string ml1 = String.Format("Unexpected exception in _monitor_minifilter()-2 [{0}] [{1}] [{2}] [{3}] [{4}]",
                        e.Message,
                        AdapterReceiveCommandBuffer.nbr_messages_send, AdapterReceiveCommandBuffer.nbr_messages_send_read,
                        AdapterReceiveCommandBuffer.nbr_messages_send_reply,
                        AdapterReceiveCommandBuffer.nbr_messages_bad_image_exception);
                    // Any other error, including a NullReferenceException when no command buffer
                    // has been set, is logged and sent to Sentry, and the thread waits 60 s.
                    sentry.SendErrorToSentry(e, "MonitorMinifilter", ml1, null, ErrorLevel.Error);
                    Logger.log_error(ml1);
                    Logger.log_error("Stack Trace : " + e.StackTrace);
                    Thread.Sleep(60000); // slow the loop down
                }
            }
            Lifecycle.workerThreadsActive--;
            Logger.log_ops(String.Format("driver.MinifilterMonitor Thread exit [threads:{0}]", Lifecycle.workerThreadsActive));
        }


        /// <summary>
        /// Replaces the command buffer only when the key is present, and the cast throws if the
        /// value is not an AdapterCommandBuffer.
        /// </summary>
        public static void update_config(Dictionary<string, object> config)
        {
            if (config.ContainsKey("adapter.command.buffer"))
                moduleConfig.mf_command_buffer = (AdapterCommandBuffer)config["adapter.command.buffer"];
        }

        // module management 
        private static volatile bool stop_request = false;
        private static Thread _monitor_thread = null;

        public class ModuleConfig
        {
            /// <summary>
            /// Volatile so that the monitor thread sees the latest write on each poll.
            /// </summary>
            public volatile bool deferredEventsStarted;
            public int nbr_deferred_events;
            public bool max_pre_create_events;
            /// <summary>
            /// The highest deferred count seen since the threshold was first exceeded; 0 means
            /// tracking is not active.
            /// </summary>
            public int current_deferred_events_over_threashold;
            public bool threashold_increasing;
            /// <summary>
            /// The number of rising polls in a row, which is compared against
            /// max_overthreashold_iterations_to_reset.
            /// </summary>
            public int ctr_over_threashold_increasing;
            public int max_overthreashold_iterations_to_reset;

            public int watchIntervalms;
            public int minfilterMaxPreCreateEvents; // monitor buffer and alert on deferred event count
            
            /// <summary>
            /// Stays null until update_config supplies one; polling before that throws and lands in
            /// the generic handler.
            /// </summary>
            public AdapterCommandBuffer mf_command_buffer;

            public ModuleConfig()
            {
                deferredEventsStarted = false;
                nbr_deferred_events = 0;
                max_pre_create_events = false;
                current_deferred_events_over_threashold = 0;
                threashold_increasing = false;
                ctr_over_threashold_increasing = 0;
                max_overthreashold_iterations_to_reset = 10;
                watchIntervalms = 60000;
                minfilterMaxPreCreateEvents = 100;
                mf_command_buffer = null;

            }
        } 
        public static ModuleConfig moduleConfig = new ModuleConfig(); 
    }
}

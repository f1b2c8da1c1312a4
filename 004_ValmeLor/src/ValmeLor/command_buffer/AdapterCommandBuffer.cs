/*
 * Connects the service to the filter driver through a send buffer and a receive buffer, both held
 * in one static ModuleConfig that every instance and the static RestartFilterDriver share. Connect
 * opens the send buffer first and then the receive buffer. If either fails with
 * AdapterCommandBufferException, Connect restarts the driver and retries up to ten times, and
 * after a successful retry it clears the process cache and event queues. Receive and Reply go
 * through the send buffer, while Send and the deferred-event calls go through the receive buffer.
 * update_config must supply the adapter name before a restart can name the driver.
 */
using System;
using System.Threading;
using ValmeLor.drivers;
using ValmeLor.support;
using SharpRaven.Data;

namespace ValmeLor.command_buffer
{
    class AdapterCommandBuffer
    {
        //module management
        public class ModuleConfig
        {
            /// <summary>
            /// Stays null until update_config runs, and is the name handed to ResetMinifilter on
            /// every restart.
            /// </summary>
            public string mfAdapterName;
            public AdapterSendCommandBuffer adapter_send_command_buffer;
            public AdapterReceiveCommandBuffer adapter_receive_command_buffer;
            public ModuleConfig()
            {
                mfAdapterName = null;
                adapter_send_command_buffer = new AdapterSendCommandBuffer();
                adapter_receive_command_buffer = new AdapterReceiveCommandBuffer();
            }
        }
        /// <summary>
        /// Static, so buffers opened by one instance are the ones every other instance and
        /// MinifilterMonitor's restart path see.
        /// </summary>
        public static ModuleConfig moduleConfig = new ModuleConfig();

        /// <summary>
        /// Reports true only when both buffers say they are connected; MinifilterMonitor uses this,
        /// then the two single checks below, to find out which side dropped.
        /// </summary>
        public bool isConnected()
        {
            if (moduleConfig.adapter_send_command_buffer.isConnected() &&
                moduleConfig.adapter_receive_command_buffer.isConnected())
            {
                return true;
            }
            return false;
        }
        public bool isReceiveBufferConnected()
        {
            if (moduleConfig.adapter_receive_command_buffer.isConnected()) {
                return true;
            }
            return false;
        }
        public bool isSendBufferConnected()
        {
            if (moduleConfig.adapter_send_command_buffer.isConnected())
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true on success. Exceptions other than AdapterCommandBufferException from the
        /// first attempt are not caught here. After ten failed retries it throws rather than
        /// returning false.
        /// </summary>
        public bool Connect()
        {
            bool status = false;

            try
            {
                // Send is opened first, so if it throws, the receive buffer is not tried until the
                // retry loop.
                ConnectSendBuffer();
                ConnectReceiveBuffer();
                status = true;
            }
            catch (AdapterCommandBufferException e)
            {
                Logger.log_error(
                    "Error connecting to filter driver command during startup. " +
                   "CommandBufferException [" + e.Message + "] [" + e.error_code + "]","Starting to reconnect");
               
                // if infinity service connects before syncmf registers minifilter connections then a connect fails
                // try to reconnect at 2 second intervals
                bool connected = false;
                int kRetries = 10;

                // The loop ends on a stop request, on success, or once kRetries reaches zero; each
                // pass starts with a driver restart.
                while (!EventDispatcher.stop_request && (connected == false) && (kRetries > 0))
                {
                    try
                    {
                        // A false return from the restart throws nothing, so control goes straight
                        // to finally, which sleeps and uses up one retry.
                        if (RestartFilterDriver()) // second chance to restart - block infinity driver
                        {
                            // Gives the restarted driver two seconds before both buffers are
                            // reconnected.
                            Thread.Sleep(2 * 1000);
                            moduleConfig.adapter_send_command_buffer.Connect();
                            moduleConfig.adapter_receive_command_buffer.Connect();
                            connected = true;
                            Logger.log_ops("Connected to syncmf filter driver. MF Adapter Command Buffer's had connecting and initialization errors.");
                            status = true;

                            // Refreshes the PID cache, then empties queues that may hold events
                            // from the failed connection attempts.
                            PIDController.set_process_cache();

                            // clear out any events in the mq created during attempted connection.
                            SyncEventQueue.reset();
                            ChangeDetectionRefresh.reset();
                            FSChange.reset();
                        }
                    }
                    catch (AdapterCommandBufferException e2)
                    {
                        Logger.log_error(
                            "Error reconnecting to filter driver " +
                            "CommandBufferException [" + e2.Message + "] [" + e2.error_code + "] [retry:" + kRetries + "]");
                    }
                    catch ( Exception e1 )
                    {
                        sentry.SendErrorToSentry(e1, "EventDispatcher", "Unexpected exception in start()", null, ErrorLevel.Error);
                        Logger.log_error(
                            "MinifilterDispatcher attempint minifilter restart unexpected exception : " + e1.Message);
                        Logger.log_error("Stack Trace : " + e1.StackTrace);
                    }
                    finally
                    {
                        // Sleeps only when another pass will follow. A failed pass costs 5 s, or 7
                        // s if the restart succeeded but connecting threw, so ten passes take
                        // about 50 to 70 s plus restart time.
                        if ((EventDispatcher.stop_request == false) && (connected == false)) { 
                            Thread.Sleep(5 * 1000); // 5 seconds
                            kRetries--;
                        }
                    }
                } /* END CONNECTION RETRY LOCK */
                // Also reached when a stop request ends the loop before any connection, so a
                // shutdown during retries still throws.
                if (connected == false)
                {
                    // We have retried long winded attempt to reconnect to the filter driver. Base on known IPC connection handshaking 
                    // and design problems the filter driver and server app cannot talk. No choice but abort this time around.
                    String error_msg = "Assert: Infinity Service not able to start. Unable to establish connection syncmf minifilter.";
                    Logger.log_error(error_msg);
                  
                    Exception e1 = new Exception(error_msg);
                    String reqid = sentry.SendErrorToSentry(e1, "EventDispatcher start()", error_msg, null, ErrorLevel.Error);
                    // Error code 99 marks that every retry was used up.
                    throw new AdapterCommandBufferException(99, "Unable to establish connection syncmf minifilter");
                }
            } /* END EXCEPTION CONNECT */

            return status;
        }

        public void ConnectReceiveBuffer() {
            moduleConfig.adapter_receive_command_buffer.Connect();
            Logger.log_ops("Connected to MF Adapter Receive command buffer");
        }
        public void ConnectSendBuffer()
        {
            moduleConfig.adapter_send_command_buffer.Connect();
            Logger.log_ops("Connected to MF Adapter Send command buffer");
        }

        /// <summary>
        /// Each buffer is closed in its own try, so a failure closing the receive side still lets
        /// the send side close.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                DisconnectReceiveCommandBuffer();
            }
            catch (Exception)
            {
            }

            try
            {
                DisconnectSendCommandBuffer();
            }
            catch (Exception )
            {
            }
        }

        public void DisconnectReceiveCommandBuffer()
        {
            try
            {
                moduleConfig.adapter_receive_command_buffer.Disconnect();
            }
            catch (Exception ) {
            }
        }

        public void DisconnectSendCommandBuffer()
        {
            try
            {
                moduleConfig.adapter_send_command_buffer.Disconnect();
            }
            catch (Exception )
            {
            }
        }

        public Command_Status GetDeferredEventsCount()
        {
            return moduleConfig.adapter_receive_command_buffer.GetDeferredEventsCount();
        }

        public DeferredEventStatus SetDeferredEventAllowed(Int64 pid) {
            // The status value returned by the receive buffer is cast straight to
            // DeferredEventStatus.
            return (DeferredEventStatus)moduleConfig.adapter_receive_command_buffer.SetDeferredEventAllowed(pid).command_stataus;
        }
        public DeferredEventStatus SetDeferredEventDisallowed(Int64 pid)
        {
            return (DeferredEventStatus)moduleConfig.adapter_receive_command_buffer.SetDeferredEventDisallowed(pid).command_stataus;
        }

        public UInt64 Receive(out string result_string)
        {
            return moduleConfig.adapter_send_command_buffer.Receive ( out result_string );
        }

        public void Reply(int response_code, int iocb_status, UInt64 message_id)
        {
            moduleConfig.adapter_send_command_buffer.Reply(response_code, iocb_status, message_id);
        }

        /// <summary>
        /// Static so that MinifilterMonitor can call it without an instance. The result is only
        /// true or false, and it is logged both ways.
        /// </summary>
        public static bool RestartFilterDriver() {
            Logger.log_ops("Re-starting the syncmf filter driver");
            if (ValmeLorBase.ResetMinifilter(moduleConfig.mfAdapterName) == true)
            {
                Logger.log_ops("Completed syncmf filter driver re-start.  No mounts are set.");
                return true;
            }
            else
            {
                Logger.log_ops("ResetMinifilter failed.");
                return false;
            }
        }

        /// <summary>
        /// The same port key goes to both buffers.
        /// </summary>
        public void setCommunicationServer(String portKey)
        {
            moduleConfig.adapter_receive_command_buffer.setCommunicationServer(portKey);
            moduleConfig.adapter_send_command_buffer.setCommunicationServer(portKey);
        }

        public void Send(AdapterReceiveCommandMessage message, String path)
        {
            moduleConfig.adapter_receive_command_buffer.Send(message, path);
        }

        public static void update_config(System.Collections.Generic.Dictionary<string, object> config)
        {
                // The Dictionary indexer throws KeyNotFoundException when "syncmf.name" is absent,
                // and ToString throws when its value is null.
                moduleConfig.mfAdapterName = config["syncmf.name"].ToString();
        }
    }
}

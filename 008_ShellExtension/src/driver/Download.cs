/*
 * Queues download requests for local paths and hands them to a background worker thread that sends
 * each one to the drive daemon's download endpoint. queue_download keeps at most one pending
 * request per path in request_queue and then calls start_thread. start_thread starts a worker only
 * when processing_thread_required is true. The worker repeatedly drains the queue under
 * _request_queue_lock, calls SpaceDownload for each path outside the lock, and logs the result or
 * the HTTP error. When it finds the queue empty under the lock, it sets the flag back so the next
 * queue_download starts a new worker.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Threading.Tasks;
using System.Threading;
using System.Net;
using System.Net.WebSockets;
using System.Diagnostics;

using welderix.Util;

using ShellExtension.services;
using ShellExtension.models;
using SharpRaven.Data;

namespace ShellExtension.driver
{
    static class Download
    {
        /// <summary>
        /// Pending requests keyed by local path; each value is a dictionary holding "path" and
        /// "timestamp". It is read and written only under _request_queue_lock, so queue_download
        /// and the worker never see it half-updated.
        /// </summary>
        private static OrderedDictionary request_queue = new OrderedDictionary();
        private static Object _request_queue_lock = new Object();

        /// <summary>
        /// Records a download request for path and makes sure a worker is running. Calling it again
        /// for a path that is still pending keeps the first request and its timestamp, so repeated
        /// requests for one path collapse into one download.
        /// </summary>
        public static void queue_download(string path)
        {
            Dictionary<string, object> request;
            Dictionary<string, object> existing_request;

            request = new Dictionary<string, object>();
            request.Add("path", path);
            request.Add("timestamp", windows_support.to_epoch(DateTime.Now));

            lock (_request_queue_lock)
            {
                existing_request = (Dictionary<string, object>)request_queue.get(path);
                if (existing_request == null) request_queue.set(path, request);
            }

            // Called even when the path was already queued; start_thread starts nothing unless the
            // flag says no worker is running.
            start_thread();
        }


        /// <summary>
        /// True when no worker thread is running and the next start_thread call should start one.
        /// The worker sets it back to true when it finds the queue empty, and its finally block
        /// does the same if it ends by exception.
        /// </summary>
        private static volatile bool processing_thread_required = true;
        /// <summary>
        /// The check and the reset of processing_thread_required are done together under the
        /// lock, so only one caller starts a worker.
        /// </summary>
        private static void start_thread()
        {
            bool start_required;
            lock (_request_queue_lock)
            {
                start_required = processing_thread_required;
                processing_thread_required = false;
            }
            if (start_required)
            {
                try
                {
                    Thread threadDownload = new Thread(_process_download);
                    threadDownload.Start();
                }
                catch (Exception e)
                {
                    // Restores the flag so a later queue_download can try to start the worker
                    // again, and the request stays queued until then. The 5-second sleep below
                    // blocks the thread that called queue_download.
                    processing_thread_required = true;
                    ((logger)App.runtime.services["logger"]).log("download start_thread() : " + e.Message);
                    ((logger)App.runtime.services["logger"]).log("Stack Trace : " + e.StackTrace);
                    Sentry.SendErrorToSentry(e, "download start_thread() Unexpected Exception", ErrorLevel.Error);
                    Thread.Sleep(5000);
                }
            }
        }


        /// <summary>
        /// Drive daemon base URL passed to SpaceDownload; it stays null until update_config
        /// supplies it.
        /// </summary>
        private static string daemonUrl = null;
        /// <summary>
        /// Worker loop that drains request_queue in batches until a check under the lock finds it
        /// empty. Requests added while a batch is being sent land in the queue and are taken on the
        /// next pass.
        /// </summary>
        public static void _process_download()
        {
            Stopwatch
                stopWatch;
            string
                time_tracking;

            stopWatch = new Stopwatch();
            // Computed once per worker run, so every log line from this run carries the same
            // prefix.
            time_tracking = logger.format_event_command_time(stopWatch, windows_support.to_epoch(DateTime.Now));

            try
            {
                Boolean bProcessingRequests;

                bProcessingRequests = true;
                while (bProcessingRequests)
                {
                    Dictionary<string, Dictionary<string, object>> curr;
                    curr = new Dictionary<string, Dictionary<string, object>>();

                    // Takes a snapshot of the whole queue and clears it in one locked step. The
                    // slow network calls below then run without holding the lock, and new requests
                    // can be queued meanwhile.
                    lock (_request_queue_lock)
                    {
                        foreach (Dictionary<string, object> v in request_queue) curr.Add((string)v["path"], v);
                        request_queue.removeAll();
                    }

                    foreach (Dictionary<string, object> request in curr.Values)
                    {
                        string
                            t_local_path;
                        
                        windows_support.get_string_value(request, "path", out t_local_path);

                        try
                        {
                            Boolean
                                bSuccess;

                            // A false result is logged as a 403 refusal. A WebException for one
                            // path is logged below and the loop moves on to the next path. Any
                            // other exception ends the worker through the outer catch, and the
                            // rest of this batch is not sent, since it was already removed from
                            // the queue.
                            bSuccess = Lanvanix.Util.SyncSpaceDownload.SpaceDownload(daemonUrl, t_local_path);

                            if (!bSuccess)
                            {
                                string
                                    error_message;

                                error_message = "Not allowed returned from POST /sync/v2/sync_space_download";

                                ((logger)App.runtime.services["logger"]).log(String.Format("{0} WebException [{1}] [{2}] [403]", time_tracking, error_message, t_local_path));
                            }

                            ((logger)App.runtime.services["logger"]).log(String.Format("{0} Download queued [{1}]", time_tracking, t_local_path));
                        }
                        catch (WebException e)
                        {
                            // A non-null Response means the server answered with an HTTP error
                            // status, which is logged with its numeric code (e.g. 404). A null
                            // Response means no HTTP reply arrived, as with a refused connection.
                            if (e.Response != null)
                            {
                                int
                                    StatusCode;
                                string
                                    error_message;

                                StatusCode = (int)((HttpWebResponse)e.Response).StatusCode;
                                error_message = StatusCode.ToString() + " error on POST /sync/v2/sync_space_download";

                                ((logger)App.runtime.services["logger"]).log(String.Format("{0} WebException [{1}] [{2}] [{3}] [{4}]", time_tracking, error_message, e.Message, t_local_path, StatusCode));
                            }
                            else
                            {
                                string
                                    error_message;

                                error_message = "Connection error on POST /sync/v2/sync_space_download";
                                ((logger)App.runtime.services["logger"]).log(String.Format("{0} WebException [{1}] [{2}] [{3}]", time_tracking, error_message, e.Message, t_local_path));
                            }
                        }
                    }

                    // Checked under the lock, and the flag reset with it, so a request added just
                    // after this check is picked up by the new thread its queue_download call starts.
                    lock (_request_queue_lock)
                    {
                        if (request_queue.count() == 0)
                        {
                            processing_thread_required = true;
                            bProcessingRequests = false;
                        }
                    }
                }
            }
            catch (TaskCanceledException)
            {
                // ignore task canceled (connection closed while work in progress)
            }
            catch (Exception e)
            {
                ((logger)App.runtime.services["logger"]).log("_process_download : " + e.Message);
                ((logger)App.runtime.services["logger"]).log("Stack Trace : " + e.StackTrace);
                Sentry.SendErrorToSentry(e, "_process_download Unexpected Exception", ErrorLevel.Error);
                Thread.Sleep(5000);
            }
            finally
            {
                // Set again here so that an exception ending the worker cannot leave the flag
                // false, which would stop start_thread from ever starting another worker.
                processing_thread_required = true;
            }
        }

        public static void update_config(Dictionary<string, object> config)
        {
            // A config without the "daemon.drive.url" key throws KeyNotFoundException from the
            // Dictionary indexer.
            daemonUrl = config["daemon.drive.url"].ToString();
        }
    }
}

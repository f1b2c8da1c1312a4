using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Infinity.Util;
using ValmeLor.command_buffer;
using ValmeLor.drivers;
using ValmeLor.handlers;
using ValmeLor.support;

namespace ValmeLor
{
    /// <summary>
    /// Starts and stops the whole service. startup reads config.json beside the exe (namespace
    /// "win.galmetix.service"), hands every controller its settings, serves the HTTP API at
    /// "galmetix.server.url" (default BuildConfig.galmetix_server_url), starts the workers and
    /// connects to the syncmf filter driver. shutdown may be called any number of times.
    /// </summary>
    static class Lifecycle
    {
        public static volatile int workerThreadsActive = 0;

        private static readonly object _lock = new object();
        private static bool started = false;
        private static volatile HttpListener listener = null;
        private static AdapterCommandBuffer adapter = null;

        public static void startup()
        {
            lock (_lock)
            {
                if (started)
                    return;
                started = true;

                Dictionary<string, object> config;
                string dir_path = Path.GetDirectoryName(typeof(Lifecycle).Assembly.Location);
                ValmeLorBase.load_config("win.galmetix.service", Path.Combine(dir_path, "config.json"), out config);
                Logger.update_config(config);
                Logger.log_startup("Lifecycle startup [" + dir_path + "]");

                // error reports: the build's settings, unless config.json names its own
                var sentry_config = new Dictionary<string, object>();
                sentry_config["diagnostics.sentry.enabled"] = Product.Package.BuildConfig.diagnosticsSentryEnabled;
                sentry_config["diagnostics.sentry.project.id"] = Product.Package.BuildConfig.diagnosticsSentryProjectId;
                sentry_config["diagnostics.sentry.project.name"] = Product.Package.BuildConfig.diagnosticsSentryProjectName;
                sentry_config["diagnostics.sentry.uri"] = Product.Package.BuildConfig.diagnosticsSentryUri;
                sentry_config["diagnostics.sentry.server.name"] = config["service.name"];
                sentry_config["diagnostics.sentry.build.environment"] = "NA";
                sentry_config["diagnostics.sentry.product_id"] = Product.Package.BuildConfig.welderix_dist_build_product_id;
                sentry_config["diagnostics.sentry.message.max"] = 25;
                foreach (var key in config.Keys)
                    if (key.StartsWith("diagnostics.sentry."))
                        sentry_config[key] = config[key];
                sentry.update_config(sentry_config);

                // settings the installer does not write
                config["daemoncontroller.registered.daemons.key"] = "REGISTERED.DAEMONS";
                config["webhookcontroller.webhooks.key"] = "WEBHOOKS";
                if (!config.ContainsKey("oxygen.auth.serverUrl"))
                    config["oxygen.auth.serverUrl"] = Product.Package.BuildConfig.canopy_gateway_http_url;
                if (!config.ContainsKey("session.json.path"))
                    config["session.json.path"] = Path.Combine(dir_path, "session.json");
                if (!config.ContainsKey("galmetix.server.url"))
                    config["galmetix.server.url"] = Product.Package.BuildConfig.galmetix_server_url;

                // the filter driver's command buffers
                adapter = new AdapterCommandBuffer();
                AdapterCommandBuffer.update_config(config);
                adapter.setCommunicationServer(config["syncmf.port_key"].ToString());
                config["adapter.command.buffer"] = adapter;

                // webhooks are sent with the signed-in session's token; the service has none
                // unless a session.json is there, and then sends an empty one
                Session.update_config(config);
                if (Session.Instance.user_authorization == null)
                    Session.Instance.set_user_authorization("", "");

                Diagnostics.update_config(config);
                PathRuleController.update_config(config);
                PassthroughChangeDetectionController.update_config(config);
                PassthroughRefreshController.update_config(config);
                PassthroughSparseController.update_config(config);
                StatsController.update_config(config);
                ProgressiveRefresh.update_config(config);
                ChangeDetectionRefresh.update_config(config);
                GarbageCollection.update_config(config);
                MinifilterMonitor.update_config(config);
                EventDispatcher.update_config(config);
                HttpDispatcher.update_config(config);
                WebHook.update_config(config);
                DaemonController.update_config(config);
                foreach (DaemonController.DaemonItem daemon in DaemonController.getRegisteredDaemons())
                    MountController.add_sync_mounts(daemon.url, daemon.token);

                // the HTTP API
                listener = new HttpListener();
                listener.Prefixes.Add(config["galmetix.server.url"].ToString().TrimEnd('/') + "/");
                listener.Start();
                Thread http_thread = new Thread(_http_worker);
                http_thread.Start(listener);
                Logger.log_ops("Listening on " + config["galmetix.server.url"]);

                GarbageCollection.start();
                StatsController.start();
                ProcessStatsController.start();

                if (config.ContainsKey("operations.start.sync.daemon") && Convert.ToBoolean(config["operations.start.sync.daemon"]))
                    start_sync_daemon(config);

                // the minifilter side: throws when the driver cannot be reached
                PIDController.set_process_cache();
                EventDispatcher.start();
                MinifilterMonitor.start();
                Logger.log_startup("Lifecycle startup completed");
            }
        }

        public static void shutdown()
        {
            lock (_lock)
            {
                if (!started)
                    return;
                started = false;
                Logger.log_startup("Lifecycle shutdown");
                try
                {
                    // the HTTP worker ends once this is no longer its listener
                    HttpListener closing = listener;
                    listener = null;
                    if (closing != null)
                        closing.Close();
                    EventDispatcher.stop();
                    EventProcessingStats.Stop();
                    MinifilterMonitor.stop();
                    ChangeDetectionRefresh.stop();
                    GarbageCollection.stop();
                    StatsController.stop();
                    ProcessStatsController.stop();
                    if (adapter != null)
                        adapter.Disconnect();
                }
                catch (Exception e)
                {
                    sentry.SendErrorToSentry(e, "Lifecycle", "Unexpected exception in shutdown()");
                    Logger.log_error("Lifecycle shutdown Unexpected Exception : " + e.Message);
                }
            }
        }

        /// <summary>
        /// Hands each request to HttpDispatcher.Dispatch; ends when shutdown closes the listener
        /// (under Mono IsListening can stay true after Close, and a pending wait never completes).
        /// </summary>
        private static void _http_worker(object state)
        {
            HttpListener http_listener = (HttpListener)state;
            workerThreadsActive++;
            try
            {
                while (http_listener.IsListening && listener == http_listener)
                {
                    IAsyncResult result = http_listener.BeginGetContext(HttpDispatcher.Dispatch, http_listener);
                    while (!result.AsyncWaitHandle.WaitOne(500) && listener == http_listener) { }
                }
            }
            catch (Exception e)
            {
                // ObjectDisposedException/HttpListenerException once the listener is closed
                if (listener == http_listener)
                    Logger.log_error("HTTP listener Unexpected Exception : " + e.Message);
            }
            workerThreadsActive--;
        }

        private static void start_sync_daemon(Dictionary<string, object> config)
        {
            try
            {
                ProcessStartInfo start_info = new ProcessStartInfo(config["operations.sync.daemon.path"].ToString());
                start_info.UseShellExecute = false;
                start_info.CreateNoWindow = true;
                start_info.WorkingDirectory = config["operations.sync.daemon.data.path"].ToString();
                Process.Start(start_info);
                Logger.log_ops("Sync daemon started [" + start_info.FileName + "]");
            }
            catch (Exception e)
            {
                Logger.log_error("Unable to start the sync daemon [" + e.Message + "]");
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using Microsoft.Win32;
using InstallerCommon;
using welderix.Util;
using ShellExtension.driver;
using ShellExtension.handlers;
using ShellExtension.services;

namespace ShellExtension.controllers
{
    /// <summary>
    /// Wires the process: configuration from --userpath and the per-user registry ports, the
    /// workers, the TCP server the Explorer extension asks (requests go to dispatch.tcp_dispatch)
    /// and the HTTP server for ping, shutdown and the sync daemon's sync folder webhooks.
    /// </summary>
    class control
    {
        static TcpListener tcp_listener = null;
        static HttpListener http_listener = null;
        static int tcp_port = 0;
        static string http_url = null;
        static JavaScriptSerializer serializer = new JavaScriptSerializer();

        static void log(string message)
        {
            ((logger)App.runtime.services["logger"]).log(message);
        }

        public void initialize()
        {
            InstallerConfig installer = new InstallerConfig(Product.Package.BuildConfig.programfiles_install_folder);

            // started as: welderix_shell_extension.exe --userpath "<userInstallPath>"
            string user_path = installer.userInstallPath;
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 1; i < args.Length - 1; i++)
            {
                if (args[i] == "--userpath")
                    user_path = args[i + 1];
            }
            string shell_extension_path = Path.Combine(user_path, "Shell Extension");

            Dictionary<string, object> sentry_config = new Dictionary<string, object>();
            sentry_config["diagnostics.sentry.enabled"] = Product.Package.BuildConfig.diagnosticsSentryEnabled;
            sentry_config["diagnostics.sentry.project.id"] = Product.Package.BuildConfig.diagnosticsSentryProjectId;
            sentry_config["diagnostics.sentry.project.name"] = Product.Package.BuildConfig.diagnosticsSentryProjectName;
            sentry_config["diagnostics.sentry.uri"] = Product.Package.BuildConfig.diagnosticsSentryUri;
            sentry_config["diagnostics.sentry.server.name"] = installer.shellExtName;
            sentry_config["diagnostics.sentry.build.environment"] = "NA";
            sentry_config["diagnostics.sentry.product_id"] = installer.productId;
            sentry_config["diagnostics.sentry.product_version"] = installer.installVersion.get_version();
            sentry_config["diagnostics.sentry.message.max"] = 25;
            Sentry.update_config(sentry_config);

            Dictionary<string, object> logger_config = new Dictionary<string, object>();
            logger_config["log.path"] = Path.Combine(shell_extension_path, "gateway_sync_shell_extension.log");
            logger_config["operations.log.enabled"] = true;
            Logger.update_config(logger_config);
            Lanvanix.Util.Logger.update_config(logger_config);
            App.runtime.services["logger"] = new logger();

            log("Starting " + installer.shellExtName + " [" + user_path + "]");

            // ports the launcher keeps per user: PORT (http), DLL.PORT (tcp), SYNCDAEMON.PORT
            string daemon_url = null;
            int port;
            if (windows_support.update_registry.windows_registry_read_int(RegistryHive.CurrentUser, installer.registryShellExtensionApplicationKey, "SYNCDAEMON.PORT", out port))
                daemon_url = "http://127.0.0.1:" + port;
            if (windows_support.update_registry.windows_registry_read_int(RegistryHive.CurrentUser, installer.registryShellExtensionApplicationKey, "PORT", out port))
                http_url = "http://127.0.0.1:" + port + "/";
            windows_support.update_registry.windows_registry_read_int(RegistryHive.CurrentUser, installer.registryShellExtensionApplicationKey, "DLL.PORT", out tcp_port);
            if (daemon_url == null || http_url == null || tcp_port == 0)
            {
                string message = "Invalid port configuration [syncDaemon:" + daemon_url + "] [http:" + http_url + "] [tcp:" + tcp_port + "]";
                log(message);
                Sentry.SendErrorToSentry(new Exception(message), "control.initialize");
            }

            Dictionary<string, object> daemon_access_config = new Dictionary<string, object>();
            daemon_access_config["daemon.sync.access.token.path"] = Path.Combine(shell_extension_path, "access.token");
            Lanvanix.Util.AccessToken.update_config(daemon_access_config);

            Dictionary<string, object> config = new Dictionary<string, object>();
            config["daemon.drive.url"] = daemon_url;
            config["windows.registry.key.product"] = installer.registryAppGuidKey;
            config["shellextension.syncfolders.key"] = installer.registrySyncFolderKey;
            config["windows.registry.key.app"] = installer.registryAppKey;
            config["shellextension.tcp.port"] = tcp_port;
            config["product.name"] = Product.Package.BuildConfig.welderix_dist_build_product_name;
            config["shellextension.context.menu.icon"] = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "oxygen-context-icon.ico");

            dispatch.update_config(config);
            ShellNotify.update_config(config);
            Delete.update_config(config);
            ContextMenuGenerate.update_config(config);
            registerMount.update_config(config);
            get_sync_root.update_config(config);
            syncBadgeUpdate.update_config(config);
            syncBadgeState.update_config(config);
            driver.Download.update_config(config);
            driver.Offload.update_config(config);
            immediate_refresh.update_config(config);
            progressive_refresh.update_config(config);
            notify_explorer.update_config(config);
            stats.update_config(config);

            ui.loader.Instance.initialize(new dispatch().view_dispatch_delegate);
        }

        public void start()
        {
            get_sync_root.start();
            syncBadgeUpdate.start();
            stats.start();

            if (tcp_port != 0)
                start_tcp_server(tcp_port);
            if (http_url != null)
                start_http_listener(http_url);
        }

        public void shutdown()
        {
            get_sync_root.stop();
            syncBadgeUpdate.stop();
            stats.stop();

            if (tcp_listener != null)
                tcp_listener.Stop();
            if (http_listener != null)
                http_listener.Close();
        }

        /// <summary>
        /// One JSON request line per connection, answered with one JSON line, on 127.0.0.1.
        /// </summary>
        static void start_tcp_server(int port)
        {
            try
            {
                tcp_listener = new TcpListener(IPAddress.Loopback, port);
                tcp_listener.Start();
                log("tcp server started [" + port + "]");
            }
            catch (Exception e)
            {
                log("tcp server cannot start [" + port + "] [" + e.Message + "]");
                Sentry.SendErrorToSentry(e, "start_tcp_server");
                return;
            }

            Thread accept_thread = new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = tcp_listener.AcceptTcpClient();
                    }
                    catch (Exception)
                    {
                        // the listener was stopped
                        return;
                    }
                    ThreadPool.QueueUserWorkItem(state => tcp_request(client));
                }
            });
            accept_thread.IsBackground = true;
            accept_thread.Start();
        }

        static void tcp_request(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    StreamReader reader = new StreamReader(stream, Encoding.UTF8);
                    Dictionary<string, object> parameters = serializer.Deserialize<Dictionary<string, object>>(reader.ReadLine());

                    Dictionary<string, object> result = dispatch.tcp_dispatch(parameters);

                    StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false));
                    writer.Write(serializer.Serialize(result) + "\n");
                    writer.Flush();
                }
                catch (Exception e)
                {
                    log("tcp_request : " + e.Message);
                    Sentry.SendErrorToSentry(e, "tcp_request");
                }
            }
        }

        static void start_http_listener(string url)
        {
            try
            {
                http_listener = new HttpListener();
                http_listener.Prefixes.Add(url);
                http_listener.Start();
                log("httpListener started [" + url + "]");
            }
            catch (Exception e)
            {
                log("httpListener cannot start [" + url + "] [" + e.Message + "]");
                Sentry.SendErrorToSentry(e, "start_http_listener");
                return;
            }

            Thread listener_thread = new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = http_listener.GetContext();
                    }
                    catch (Exception)
                    {
                        // the listener was closed
                        return;
                    }
                    ThreadPool.QueueUserWorkItem(state => http_request(context));
                }
            });
            listener_thread.IsBackground = true;
            listener_thread.Start();
        }

        static void http_request(HttpListenerContext context)
        {
            try
            {
                switch (context.Request.Url.AbsolutePath)
                {
                    case "/sync/v2/ping":
                        send_http_result(context.Response, 200);
                        break;

                    case "/v2/shutdown":
                        send_http_result(context.Response, 200);
                        log("Shutdown requested");
                        Application.Current.Dispatcher.BeginInvoke(new Action(() => Application.Current.Shutdown()));
                        break;

                    // the sync daemon's webhooks: body {"sync.folder.local.path": ...}
                    case "/v2/sync_folder_add":
                    case "/v2/sync_folder_remove":
                    {
                        Dictionary<string, object> body;
                        using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                            body = serializer.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                        string local_path;
                        if (body == null || !windows_support.get_string_value(body, "sync.folder.local.path", out local_path))
                        {
                            send_http_result(context.Response, 400);
                            break;
                        }
                        send_http_result(context.Response, 200);

                        log(context.Request.Url.AbsolutePath + " [" + local_path + "]");
                        if (context.Request.Url.AbsolutePath == "/v2/sync_folder_add")
                            registerMount.add_sync_mounts();
                        else
                            registerMount.remove_sync_mount(local_path);
                    }
                    break;

                    default:
                        send_http_result(context.Response, 404);
                        break;
                }
            }
            catch (Exception e)
            {
                log("http_request : " + e.Message);
                Sentry.SendErrorToSentry(e, "http_request");
            }
        }

        static void send_http_result(HttpListenerResponse response, int status)
        {
            byte[] body = Encoding.UTF8.GetBytes("{}");
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.OutputStream.Close();
        }
    }
}

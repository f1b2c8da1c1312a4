using InstallerCommon;
using welderix.Util;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Windows;
using Microsoft.Win32;
using SharpRaven.Data;

namespace dradevex.controllers
{
    class control
    {
        public void initialize()
        {
            // Process / ServicePointManager
            System.Net.ServicePointManager.UseNagleAlgorithm = true;
            System.Net.ServicePointManager.DefaultConnectionLimit = 40;
            System.Net.ServicePointManager.SecurityProtocol &= ~System.Net.SecurityProtocolType.Ssl3;
            System.Net.ServicePointManager.SecurityProtocol &= ~System.Net.SecurityProtocolType.Tls;
            System.Net.ServicePointManager.SecurityProtocol &= ~System.Net.SecurityProtocolType.Tls11;
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;

            InstallerConfig installerConfig = new InstallerConfig(Product.Package.BuildConfig.programfiles_install_folder);
            var installed_version = installerConfig.installVersion.get_version();

            Dictionary<string, object> sentry_config = new Dictionary<string, object>(){
                {"diagnostics.sentry.enabled", Product.Package.BuildConfig.diagnosticsSentryEnabled},
                {"diagnostics.sentry.project.id", Product.Package.BuildConfig.diagnosticsSentryProjectId},
                {"diagnostics.sentry.project.name", Product.Package.BuildConfig.diagnosticsSentryProjectName},
                {"diagnostics.sentry.uri", Product.Package.BuildConfig.diagnosticsSentryUri},
                {"diagnostics.sentry.server.name", installerConfig.autoUpgraderName},
                {"diagnostics.sentry.build.environment", "NA"},
                {"diagnostics.sentry.product_id", installerConfig.productId},
                {"diagnostics.sentry.product_version", installed_version},
                {"diagnostics.sentry.message.max", 25}
            };
            Sentry.update_config(sentry_config);

            // the updater logs beside the launcher's log
            Dictionary<string, object> logger_config = new Dictionary<string, object>(){
                {"log.path", System.IO.Path.Combine(installerConfig.userInstallPath, "Launcher", "autoupdate.log")},
                {"operations.log.enabled", true}
            };
            Logger.update_config(logger_config);

            App.runtime.services["logger"] = new Logger();
            dradevex.handlers.Update.update_config(logger_config);
            dradevex.handlers.HttpDispatcher.update_config(logger_config);

            App.runtime.handlers["application.view_dispatch"] = new dradevex.handlers.dispatch();
            dradevex.ui.loader.Instance.initialize(((dradevex.handlers.dispatch)App.runtime.handlers["application.view_dispatch"]).view_dispatch_delegate);

            App.runtime.windows["app.session.window"] = (Window)null;

            // the launcher pings and stops this updater at the UPDATE.APP port
            int port;
            if (WindowsRegistry.update_registry.windows_registry_read_int(RegistryHive.CurrentUser, installerConfig.registryAutoUpdateApplicationKey, "PORT", (Logger)App.runtime.services["logger"], out port) && port != 0)
                start_http_listener(string.Format("http://127.0.0.1:{0}/", port));
            else
                ((Logger)App.runtime.services["logger"]).log(string.Format("Auto update server port not configured [{0}]. The http listener is not started.", installerConfig.registryAutoUpdateApplicationKey));
        }

        public void start()
        {
            var runtime = App.runtime;
            runtime.windows["app.session.window"] = new welderix.framework.app_session_window();

            var cmd_args = Environment.GetCommandLineArgs();
            ((dradevex.handlers.dispatch)runtime.handlers["application.view_dispatch"]).command_arg_dispatcher(cmd_args);
        }

        public void shutdown()
        {
            httpListenerActive = false;
        }

        static volatile bool httpListenerActive = false;

        /// <summary>
        /// Serves the listener on a background thread; each request is handed to
        /// handlers.HttpDispatcher.Dispatch.
        /// </summary>
        public static void start_http_listener(string httpServerUri)
        {
            ThreadStart threadStart = delegate ()
            {
                Logger logger = (Logger)App.runtime.services["logger"];
                try
                {
                    HttpListener httpServerListener = new HttpListener();
                    httpServerListener.Prefixes.Add(httpServerUri);
                    httpServerListener.Start();
                    httpListenerActive = true;
                    logger.log(string.Format("httpListener started [{0}]", httpServerUri));

                    while (httpListenerActive)
                    {
                        IAsyncResult result = httpServerListener.BeginGetContext(new AsyncCallback(dradevex.handlers.HttpDispatcher.Dispatch), httpServerListener);
                        while (!result.IsCompleted && httpListenerActive)
                            result.AsyncWaitHandle.WaitOne(100);
                    }
                    httpServerListener.Close();
                }
                catch (Exception exc)
                {
                    Sentry.SendErrorToSentry(exc, "start_http_listener()", ErrorLevel.Error);
                    logger.log("Http listener is not running.  start_http_listener() Unexpected Error " + exc.Message);
                }
            };

            Thread backgroundThread = new Thread(threadStart);
            backgroundThread.IsBackground = true;
            backgroundThread.Start();
        }
    }
}

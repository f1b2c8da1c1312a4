/*
 * Sets up process-wide state for the upgrade executable, then hands control to the view
 * dispatcher. initialize sets .NET networking defaults and pushes Sentry and logger settings built
 * from the build configuration and the installed product data. It then registers the logger, the
 * windows_support service and the dispatch handler in the shared App.runtime registries, and
 * connects the UI loader to the dispatcher's delegate. start depends on that registration: it
 * creates the session window and forwards the command line to the handler stored under
 * "application.view_dispatch".
 */
using InstallerCommon;
using welderix.Util;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;

namespace drive_upgrade.controllers
{
    class control
    {
        public void initialize()
        {
            // Process / ServicePointManager
            System.Net.ServicePointManager.UseNagleAlgorithm = true;
            System.Net.ServicePointManager.DefaultConnectionLimit = 40;
            // The &= ~ steps clear the SSL3, TLS 1.0 and TLS 1.1 bits and the |= step sets TLS
            // 1.2, so any other protocol bits already in the mask stay as they were.
            System.Net.ServicePointManager.SecurityProtocol &= ~System.Net.SecurityProtocolType.Ssl3;
            System.Net.ServicePointManager.SecurityProtocol &= ~System.Net.SecurityProtocolType.Tls;
            System.Net.ServicePointManager.SecurityProtocol &= ~System.Net.SecurityProtocolType.Tls11;
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;


            InstallerConfig installerConfig = new InstallerConfig(Product.Package.BuildConfig.programfiles_install_folder);
            var app_data_user = installerConfig.systemPathUserProfile;
            var app_data_user_local = installerConfig.systemPathUserLocalAppdata;
            // This installed version is reported to Sentry as product_version below.
            var installed_version = installerConfig.installVersion.get_version();

            Dictionary<string, object> sentry_config = new Dictionary<string, object>(){
                {"diagnostics.sentry.enabled", Product.Package.BuildConfig.diagnosticsSentryEnabled},
                {"diagnostics.sentry.project.id", Product.Package.BuildConfig.diagnosticsSentryProjectId},
                {"diagnostics.sentry.project.name", Product.Package.BuildConfig.diagnosticsSentryProjectName},
                {"diagnostics.sentry.uri", Product.Package.BuildConfig.diagnosticsSentryUri},
                {"diagnostics.sentry.server.name", "upgrade.exe"},
                {"diagnostics.sentry.build.environment", "NA"},
                {"diagnostics.sentry.product_id", installerConfig.productId},
                {"diagnostics.sentry.product_version", installed_version},
                {"diagnostics.sentry.message.max", 25}
            };
            Sentry.update_config(sentry_config);

            // The log path is relative, so it resolves against the process's current working
            // directory rather than the executable's folder.
            Dictionary<string, object> logger_config = new Dictionary<string, object>(){
                {"log.path", @".\"+ "welderix_sync_upgrade.log"},
                {"operations.log.enabled", true}
            };
            Logger.update_config(logger_config);

            // install.cs casts services["logger"] back to Logger on every log call, so this key
            // and type must stay as they are.
            App.runtime.services["logger"] = new Logger();
            App.runtime.services["windows_support"] = new services.windows_support();

            App.runtime.handlers["application.view_dispatch"] = new drive_upgrade.handlers.dispatch();
            // The cast assumes the entry just stored is a dispatch instance; the loader receives
            // that instance's view_dispatch_delegate.
            drive_upgrade.ui.loader.Instance.initialize(((drive_upgrade.handlers.dispatch)App.runtime.handlers["application.view_dispatch"]).view_dispatch_delegate);

            // Reserves the window key with null; start replaces it with the real session window.
            App.runtime.windows["app.session.window"] = (Window)null;
        }

        public void start()
        {
            var runtime = App.runtime;
            runtime.windows["app.session.window"] = new drive_upgrade.ui.app_session_window.app_session_window();

            // The full array, including the executable path as its first element, is passed on to
            // command_arg_dispatcher.
            var cmd_args = Environment.GetCommandLineArgs();
            ((drive_upgrade.handlers.dispatch)runtime.handlers["application.view_dispatch"]).command_arg_dispatcher(cmd_args);
       }

        public void shutdown()
        {
            var runtime = App.runtime;
        }
    }
}

/*
 * Sets up process-wide state for the installer and then starts it. initialize sets global HTTP and
 * TLS defaults, builds the error-reporting and logger settings from the build configuration and
 * the installer config, and fills the shared App.runtime dictionaries with the logger, the
 * Windows-support service and the view dispatch handler. start must run after initialize, because
 * it looks the dispatch handler up by key. It then creates the session window and hands the
 * command-line arguments to that handler. Other code reads these string keys back from
 * App.runtime, so renaming a key means changing every place that uses it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Windows;
using drive_installer.handlers;

namespace drive_installer.controllers {
    class control {
        public void initialize() {
            // These ServicePointManager settings are process-wide and apply to requests made after
            // this point. The connection limit caps concurrent connections to any one host at 40.
            System.Net.ServicePointManager.UseNagleAlgorithm = true;
            System.Net.ServicePointManager.DefaultConnectionLimit = 40;

            // Each &= ~flag clears one protocol bit and leaves the others, and the final |= adds
            // TLS 1.2. For example, Ssl3|Tls|Tls11|Tls12 becomes just Tls12.
            System.Net.ServicePointManager.SecurityProtocol &= ~SecurityProtocolType.Ssl3;
            System.Net.ServicePointManager.SecurityProtocol &= ~SecurityProtocolType.Tls;     // TLSv1.0;
            System.Net.ServicePointManager.SecurityProtocol &= ~SecurityProtocolType.Tls11; // TLSv1.1
            System.Net.ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            
            drive_installer.controllers.runtime runtime = App.runtime;

            // The installer config is built from the Program Files install folder in the build
            // config, and supplies the product id and version used below.
            InstallerCommon.InstallerConfig installerConfig = new InstallerCommon.InstallerConfig(Product.Package.BuildConfig.programfiles_install_folder);

            string selectedUserProfile = installerConfig.systemPathUserProfile;
            string selectedAppDataPath = installerConfig.systemPathUserLocalAppdata;

            int version = installerConfig.installVersion.get_version();

            // These keys and values go to the shared error-reporting configuration before any
            // component that reports errors is created.
            Dictionary<string, object> config_properties = new Dictionary<string, object>();
            config_properties.Add("diagnostics.sentry.enabled", Product.Package.BuildConfig.diagnosticsSentryEnabled);
            config_properties.Add("diagnostics.sentry.project.id", Product.Package.BuildConfig.diagnosticsSentryProjectId);
            config_properties.Add("diagnostics.sentry.project.name", Product.Package.BuildConfig.diagnosticsSentryProjectName);
            config_properties.Add("diagnostics.sentry.uri", Product.Package.BuildConfig.diagnosticsSentryUri);
            config_properties.Add("diagnostics.sentry.server.name", "install.exe");
            config_properties.Add("diagnostics.sentry.build.environment", "NA");
            config_properties.Add("diagnostics.sentry.product_id", installerConfig.productId);
            config_properties.Add("diagnostics.sentry.product_version", version);
            config_properties.Add("diagnostics.sentry.message.max", 25);

            welderix.Util.Sentry.update_config(config_properties);

            Dictionary<string, object> logger_config = new Dictionary<string, object>();
            // This relative path resolves against the current working directory, which need not be
            // the folder the executable is in.
            logger_config.Add("log.path", @".\welderix_sync_install.log");
            logger_config.Add("operations.log.enabled", true);

            InstallerCommon.Logger.update_config(logger_config);

            runtime.services["logger"] = new InstallerCommon.Logger();
            runtime.services["windows_support"] = new drive_installer.services.windows_support();

            runtime.handlers["application.view_dispatch"] = new drive_installer.handlers.dispatch();

            // This cast needs the dispatch handler stored on the previous line. Without it the
            // lookup throws KeyNotFoundException.
            ui.loader.Instance.initialize(((handlers.dispatch)runtime.handlers["application.view_dispatch"]).view_dispatch_delegate);

            // This reserves the window key with null until start creates the window.
            // lifecycle.request_exit throws if it is called while this is still null.
            runtime.windows["app.session.window"] = null;
        }

        public void start() {
            drive_installer.controllers.runtime runtime = App.runtime;

            // The window is created before the arguments are dispatched, so views the handler
            // opens can find it in App.runtime.windows.
            runtime.windows["app.session.window"] = new ui.app_session_window.app_session_window();

            // The first element of GetCommandLineArgs is the program path, followed by the user
            // arguments.
            string[] args = Environment.GetCommandLineArgs();
            ((handlers.dispatch)runtime.handlers["application.view_dispatch"]).command_arg_dispatcher(args);
        }

        public void shutdown() {

            controllers.runtime runtime = drive_installer.App.runtime;            
        }
    }

}

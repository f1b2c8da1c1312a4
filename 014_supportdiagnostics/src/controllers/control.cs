using InstallerCommon;
using welderix.Util;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace support_diagnostics.controllers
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
                {"diagnostics.sentry.server.name", installerConfig.supportDiagnosticName},
                {"diagnostics.sentry.build.environment", "NA"},
                {"diagnostics.sentry.product_id", installerConfig.productId},
                {"diagnostics.sentry.product_version", installed_version},
                {"diagnostics.sentry.message.max", 25}
            };
            Sentry.update_config(sentry_config);

            // the tool logs beside the launcher's log, so the next diagnostics collects it
            Dictionary<string, object> logger_config = new Dictionary<string, object>(){
                {"log.path", Path.Combine(installerConfig.userInstallPath, "Launcher", "support_diagnostics.log")},
                {"operations.log.enabled", true}
            };
            Logger.update_config(logger_config);

            App.runtime.services["logger"] = new Logger();

            // the diagnostic log goes into the zip; it is written outside the user install path,
            // whose logs the run copies
            Dictionary<string, object> diagnostics_config = new Dictionary<string, object>(){
                {"diagnostics.log.path", Path.Combine(Path.GetTempPath(), installerConfig.productId + "_diagnostics.log")}
            };
            support_diagnostics.handlers.Diagnostics.update_config(diagnostics_config);

            // the sync daemon queries authenticate with the daemon's access token
            Dictionary<string, object> daemon_access_config = new Dictionary<string, object>(){
                {"daemon.sync.access.token.path", Path.Combine(installerConfig.userInstallPath, "Sync Dist", "sync_daemon", "access.token")}
            };
            Lanvanix.Util.AccessToken.update_config(daemon_access_config);

            App.runtime.handlers["application.view_dispatch"] = new support_diagnostics.handlers.dispatch();
            support_diagnostics.ui.loader.Instance.initialize(((support_diagnostics.handlers.dispatch)App.runtime.handlers["application.view_dispatch"]).view_dispatch_delegate);

            App.runtime.windows["app.session.window"] = (Window)null;
        }

        public void start()
        {
            App.runtime.windows["app.session.window"] = new welderix.framework.app_session_window();

            support_diagnostics.ui.diagnostics_view.window.show_support_diagnostics_dialog();
        }

        public void shutdown()
        {
        }
    }
}

using InstallerCommon;
using welderix.Util;
using System.Collections.Generic;

namespace verify_sentry.controllers
{
    class control
    {
        public void initialize()
        {
            // Only TLS 1.2 and later for the report sent to Sentry.
            System.Net.ServicePointManager.SecurityProtocol &= ~System.Net.SecurityProtocolType.Ssl3;
            System.Net.ServicePointManager.SecurityProtocol &= ~System.Net.SecurityProtocolType.Tls;
            System.Net.ServicePointManager.SecurityProtocol &= ~System.Net.SecurityProtocolType.Tls11;
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;

            InstallerConfig installerConfig = new InstallerConfig(Product.Package.BuildConfig.programfiles_install_folder);

            Dictionary<string, object> sentry_config = new Dictionary<string, object>(){
                {"diagnostics.sentry.enabled", Product.Package.BuildConfig.diagnosticsSentryEnabled},
                {"diagnostics.sentry.project.id", Product.Package.BuildConfig.diagnosticsSentryProjectId},
                {"diagnostics.sentry.project.name", Product.Package.BuildConfig.diagnosticsSentryProjectName},
                {"diagnostics.sentry.uri", Product.Package.BuildConfig.diagnosticsSentryUri},
                {"diagnostics.sentry.server.name", "verify_sentry.exe"},
                {"diagnostics.sentry.build.environment", "NA"},
                {"diagnostics.sentry.product_id", installerConfig.productId},
                {"diagnostics.sentry.product_version", installerConfig.installVersion.get_version()},
                {"diagnostics.sentry.message.max", 25}
            };
            Sentry.update_config(sentry_config);

            Dictionary<string, object> logger_config = new Dictionary<string, object>(){
                {"log.path", @".\verify_sentry.log"},
                {"operations.log.enabled", true}
            };
            Logger.update_config(logger_config);

            App.runtime.services["logger"] = new Logger();

            App.runtime.handlers["application.view_dispatch"] = new verify_sentry.handlers.dispatch();
            // The loader gets the dispatch delegate so that dialogs without their own handler route there.
            verify_sentry.ui.loader.Instance.initialize(((verify_sentry.handlers.dispatch)App.runtime.handlers["application.view_dispatch"]).view_dispatch_delegate);
        }

        public void start()
        {
            ((Logger)App.runtime.services["logger"]).log("Verify Sentry application starting.");
            verify_sentry.ui.verify_view.window.show_verify_sentry_dialog();
        }

        public void shutdown()
        {
            ((Logger)App.runtime.services["logger"]).log("Verify Sentry application exited.");
        }
    }
}

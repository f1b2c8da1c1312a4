using System;
using System.Windows;
using verify_sentry.controllers;

namespace verify_sentry
{
    /// <summary>
    /// Interaction logic for App.xaml. The verify dialog is closed and reopened between states, so
    /// the application ends only through handlers.VerifySentry.quit (ShutdownMode is explicit).
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Static helper property for getting the runtime from the applications resource manager.
        /// </summary>
        public static runtime runtime
        {
            get
            {
                if (cached_runtime == null)
                    cached_runtime = (runtime)Current.Resources["runtime"];

                return cached_runtime;
            }
        }
        private static runtime cached_runtime = null;

        control _control = new control();

        public App()
        {
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = (Exception)e.ExceptionObject;
            welderix.Util.Sentry.SendErrorToSentry(ex, "unhandledexception", this.GetType().Assembly.GetName().Version.Major.ToString(), sender.GetType().Assembly.GetName().Name);
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Stored before the control starts, so App.runtime resolves from this point on.
            Current.Resources["runtime"] = new runtime();

            _control.initialize();
            _control.start();
        }

        private void OnApplicationExit(object sender, ExitEventArgs e)
        {
            _control.shutdown();
        }
    }
}

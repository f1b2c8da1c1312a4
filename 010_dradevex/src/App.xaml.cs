using System;
using System.Windows;
using dradevex.controllers;

namespace dradevex
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        #region Static Members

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

        #endregion

        #region Members
        control _control = new control();
        #endregion

        #region Constructors
        public App()
        {
            AppDomain currentDomain = AppDomain.CurrentDomain;
            currentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = (Exception)e.ExceptionObject;
            var eventId = welderix.Util.Sentry.SendErrorToSentry(ex, "unhandledexception", this.GetType().Assembly.GetName().Version.Major.ToString(), sender.GetType().Assembly.GetName().Name);
        }

        #endregion

        #region Overrides
        protected override void OnStartup(StartupEventArgs e)
        {
            // Stored before the control starts, so App.runtime resolves from this point on.
            Current.Resources["runtime"] = new runtime();

            _control.initialize();
            _control.start();
        }
        #endregion

        #region Events
        private void OnApplicationExit(object sender, ExitEventArgs e)
        {
            _control.shutdown();
        }

        #endregion
    }
}

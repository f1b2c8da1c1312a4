using System.Windows;
using drive_installer.controllers;

namespace drive_installer
{
    /// <summary>
    /// Entry point of install.exe and launch.exe: stores the runtime, then initializes and starts
    /// the control.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The runtime stored by OnStartup. Cached on first read (on the UI thread), so the view
        /// handlers can read it from worker threads.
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

        protected override void OnStartup(StartupEventArgs e)
        {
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

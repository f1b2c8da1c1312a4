/*
 * Sets up the WPF application. The constructor hooks unhandled exceptions at the AppDomain level.
 * OnStartup stores a new runtime in the application resources and then initializes and starts the
 * control, and exit logs and shuts the control down. The static runtime property reads the stored
 * runtime once and caches it, so every logger lookup here and in the workers relies on OnStartup
 * having stored it first.
 */
using System;
using System.Windows;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.Net.Sockets;
using welderix;
using welderix.Util;
using Lanvanix;
using Lanvanix.Util;
using Microsoft.Win32;
using teams.services;
using teams.ui.confirm_window;
using SharpRaven.Data;
using System.Reflection;

namespace teams
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Filled on the first read of runtime, so later reads skip the resource lookup.
        /// </summary>
        private static teams.controllers.runtime cached_runtime = null;
        private teams.controllers.control _control = new teams.controllers.control();
        public App()
        {
            AppDomain currentDomain = AppDomain.CurrentDomain;  
            // Subscribing in the constructor means exceptions thrown during OnStartup already
            // reach this handler.
            currentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            logger l = (logger)runtime.services["logger"];
            l.log("CurrentDomain_UnhandledException [" + e.ToString() + "]");
            Exception exception = (Exception)e.ExceptionObject;
            // The report is sent at fatal level and tagged with the major version of this assembly
            // and the name of the assembly that declares the sender's type.
            string res = Sentry.SendErrorToSentry(exception, "unhandledexception", this.GetType().Assembly.GetName().Version.Major.ToString(), sender.GetType().Assembly.GetName().Name, ErrorLevel.Fatal);
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // The runtime has to be in the resources before initialize and start run, because the
            // runtime property and every logger lookup read it from there.
            Current.Resources["runtime"] = new teams.controllers.runtime();
            _control.initialize();
            _control.start();
        }

        private void OnApplicationExit(object sender, ExitEventArgs e)
        {
            logger l = (logger)runtime.services["logger"];
            l.log("OnApplicationExit()");
            _control.shutdown();
        }

        public static teams.controllers.runtime runtime
        {
            get
            {
                // The resource is read only while the cache is null.
                if (cached_runtime == null)
                    cached_runtime = (teams.controllers.runtime)Current.Resources["runtime"];
                return cached_runtime;
            }
        }

    }
}

using System;
using System.Windows;

namespace verify_sentry.handlers
{
    public static class VerifySentry
    {
        /// <summary>
        /// Sends a test error report through the shared reporter. eventId is the id the report was
        /// stored under; false (and a null id) when nothing was sent, e.g. reporting is disabled
        /// or the server cannot be reached.
        /// </summary>
        public static bool verify_sentry(out string eventId)
        {
            eventId = welderix.Util.Sentry.SendErrorToSentry(new Exception("Verify Sentry test alert."), "verify_sentry");
            return eventId != null;
        }

        /// <summary>
        /// Ends the application on its UI thread; App's exit handler then shuts the control down.
        /// </summary>
        public static void quit()
        {
            Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown());
        }
    }
}

namespace teams.controllers
{
    public class lifecycle
    {
        private static readonly lifecycle instance = new lifecycle();

        /// <summary>
        /// Set once the exit is requested; the HTTP listener loop polls it and stops.
        /// </summary>
        public static volatile bool application_shutdown = false;

        static lifecycle()
        {
        }

        private lifecycle()
        {
        }

        public static lifecycle Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Closing the session window ends the application, whatever windows are still open.
        /// </summary>
        public void request_exit()
        {
            application_shutdown = true;
            App.runtime.windows["app.session.window"].Dispatcher.Invoke(() =>
            {
                App.runtime.windows["app.session.window"].Close();
            });
        }
    }
}

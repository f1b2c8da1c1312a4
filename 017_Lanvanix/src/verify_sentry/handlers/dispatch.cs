using InstallerCommon;
using System.Collections.Generic;

namespace verify_sentry.handlers
{
    /// <summary>
    /// The application's view dispatcher, handed to the loader. The verify view handles its own
    /// requests; a request from any other dialog is logged.
    /// </summary>
    public class dispatch
    {
        public verify_sentry.ui.loader.view_dispatch_delegate_handler view_dispatch_delegate;

        public dispatch()
        {
            view_dispatch_delegate = new verify_sentry.ui.loader.view_dispatch_delegate_handler(view_dispatch);
        }

        private void view_dispatch(string window_name, string view_name, Dictionary<string, object> parameters)
        {
            object request = null;
            parameters.TryGetValue("request", out request);
            ((Logger)App.runtime.services["logger"]).log($"view dispatch [{window_name}][{view_name}] request [{request}]");
        }
    }
}

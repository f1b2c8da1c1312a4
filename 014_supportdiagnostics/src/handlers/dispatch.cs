using System.Collections.Generic;
using System.Diagnostics;
using support_diagnostics.controllers;
using static support_diagnostics.ui.loader;

namespace support_diagnostics.handlers
{
    /// <summary>
    /// Routes the loader's view requests that no window handles itself.
    /// </summary>
    class dispatch
    {
        public view_dispatch_delegate_handler view_dispatch_delegate = null;

        public dispatch()
        {
            view_dispatch_delegate = new view_dispatch_delegate_handler(view_dispatcher);
        }

        public void view_dispatcher(string window_name, string view_name, Dictionary<string, object> parameters)
        {
            switch (window_name)
            {
                case "exit":
                    lifecycle.Instance.request_exit();
                    break;
                case "NOP":
                    break;
                default:
                    Debug.Assert(false);
                    break;
            }
        }
    }
}

/*
 * Carries one error decision between threads. pending_resolution starts true and is volatile, so a
 * thread polling it sees the change when it is cleared. Retry and cancel both start false.
 */
using drive_repair.ui.error_window;
using System.Windows;
using System.Collections.Concurrent;

namespace drive_repair.ui
{
    public class error_resolution
    {
        public volatile bool pending_resolution;
        public bool retry_operation;
        public bool cancel_operation;

        public error_resolution()
        {
            pending_resolution = true;
            retry_operation = false;
            cancel_operation = false;
        }
    }
}

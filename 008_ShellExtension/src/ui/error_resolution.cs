/*
 * Holds the outcome of an error prompt. pending_resolution starts true and is volatile, so a
 * polling thread sees the latest write; retry and cancel start false.
 */
namespace ShellExtension.ui
{
    public class error_resolution
    {
        #region Constructors

        public error_resolution()
        {
            pending_resolution = true;
            retry_operation = false;
            cancel_operation = false;
        }

        #endregion

        #region Members

        public volatile bool pending_resolution;
        public bool retry_operation;
        public bool cancel_operation;

        #endregion
    }
}

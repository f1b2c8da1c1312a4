using System.Linq;

namespace teams.ui
{
    /// <summary>
    /// Starts in the pending state; the flags are read and reset elsewhere, so a new instance
    /// always means one unanswered prompt.
    /// </summary>
    public class error_resolution
    {
        // When creating an instance, this is set to true
        // indicating that there is work pending with error resolving
        // (from the user)
        public volatile bool pending_resolution;

        // The user picked the retry option
        public bool retry_operation;

        // The user picked the cancel option
        public bool cancel_operation; 

        public error_resolution()
        {
            // Set before any choice exists, so pending_resolution being true with both choice
            // flags false means the user has not answered yet.
            pending_resolution = true;
            retry_operation = false;
            cancel_operation = false;
        }
    }
}

/*
 * A view model that holds the display strings for the install dialog, plus two request
 * dictionaries for its continue and cancel actions. Each public property reads from a private
 * backing field. Each setter writes the field and then calls the inherited RaisePropertyChanged
 * with the property's own name.
 */
using System.Collections.Generic;
using System.Windows.Resources;
using System.Security.Policy;
using System.Windows.Media.Effects;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.IO.Compression;
using System.Web;
using SharpRaven;
using System.ServiceProcess;
using System.Windows.Threading;
using InstallerCommon;
using System.Windows.Interop;

namespace dradevex.ui.install_view
{
    /// <summary>
    /// Holds values only: it has no commands and no logic beyond change notification.
    /// </summary>
    public class install_vm : view_model
    {
        /// <summary>
        /// The setter assigns the field before raising the notification, so any code reading Title
        /// while handling the notification gets the new value. Assigning the same value again still
        /// raises the notification.
        /// </summary>
        public string Title { get { return _title; } set { _title = value; RaisePropertyChanged("Title"); } }
        public string ContinueButtonText { get { return _continue_button_text; } set { _continue_button_text = value; RaisePropertyChanged("ContinueButtonText"); } }
        public string CancelButtonText { get { return _cancel_button_text; } set { _cancel_button_text = value; RaisePropertyChanged("CancelButtonText"); } }
        /// <summary>
        /// Visibility state is held as a string, not a bool or Visibility. Its values are whatever
        /// the caller assigns.
        /// </summary>
        public string LargeButtonVisible { get { return _large_button_visible; } set { _large_button_visible = value; RaisePropertyChanged("LargeButtonVisible"); } }
        public string MediumButtonVisible { get { return _medium_button_visible; } set { _medium_button_visible = value; RaisePropertyChanged("MediumButtonVisible"); } }
        public string BoldMessageSubject { get { return _bold_message_subject; } set { _bold_message_subject = value; RaisePropertyChanged("BoldMessageSubject"); } }
        public string SimpleMessageVisible { get { return _simple_message_visible; } set { _simple_message_visible = value; RaisePropertyChanged("SimpleMessageVisible"); } }
        public string BoldMessageVisible { get { return _bold_message_visible; } set { _bold_message_visible = value; RaisePropertyChanged("BoldMessageVisible"); } }
        public string SpinnerVisible { get { return _spinner_visible; } set { _spinner_visible = value; RaisePropertyChanged("SpinnerVisible"); } }
        public string DisplayCancelButton { get { return _display_cancel_button; } set { _display_cancel_button = value; RaisePropertyChanged("DisplayCancelButton"); } }

        /// <summary>
        /// Backing fields start as empty strings rather than null, so every getter returns "" until
        /// its property is set.
        /// </summary>
        private string _title = "";
        private string _continue_button_text = "";
        private string _cancel_button_text = "";
        private string _bold_message_subject = "";
        private string _display_cancel_button = "";
        private string _simple_message_visible = "";
        private string _bold_message_visible = "";
        private string _large_button_visible = "";
        private string _medium_button_visible = "";
        private string _spinner_visible = "";

        /// <summary>
        /// Both contexts start null, and this class never assigns them. Code reading them must
        /// expect null until a caller sets them.
        /// </summary>
        public Dictionary<string, object> continue_process_context = null;
        public Dictionary<string, object> cancel_process_context = null;
        
        /// <summary>
        /// Only chains to the base constructor, so all state comes from the field initializers
        /// above.
        /// </summary>
        public install_vm() : base()
        {
        }

    }
}

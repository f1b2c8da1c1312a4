/*
 * Holds the bindable state of the progress dialog: each setter stores the value and raises a
 * change notification under the property's name, so bound views refresh. Visibility flags are kept
 * as strings, matching values such as "Visible" and "Collapsed" that the dialog's opener passes
 * in. Two dictionaries hold the context attached to the continue and cancel actions.
 */
using System.Collections.Generic;

namespace dradevex.ui.progress_view
{
    public class progress_vm : view_model
    {
        /// <summary>
        /// The name passed to RaisePropertyChanged must match the property name exactly or bound
        /// views will not refresh, so keep the two in step if a property is renamed.
        /// </summary>
        public string Title { get { return _title; } set { _title = value; RaisePropertyChanged("Title"); } }
        public string ContinueButtonText { get { return _continue_button_text; } set { _continue_button_text = value; RaisePropertyChanged("ContinueButtonText"); } }
        public string CancelButtonText { get { return _cancel_button_text; } set { _cancel_button_text = value; RaisePropertyChanged("CancelButtonText"); } }

        /// <summary>
        /// Visibility is typed as string rather than a Visibility enum, so any value assigned here
        /// is stored without checking.
        /// </summary>
        public string LargeButtonVisible { get { return _large_button_visible; } set { _large_button_visible = value; RaisePropertyChanged("LargeButtonVisible"); } }
        public string MediumButtonVisible { get { return _medium_button_visible; } set { _medium_button_visible = value; RaisePropertyChanged("MediumButtonVisible"); } }

        public string BoldMessageSubject { get { return _bold_message_subject; } set { _bold_message_subject = value; RaisePropertyChanged("BoldMessageSubject"); } }

        public string SimpleMessageVisible { get { return _simple_message_visible;  } set { _simple_message_visible = value; RaisePropertyChanged("SimpleMessageVisible"); } }
        public string BoldMessageVisible { get { return _bold_message_visible; } set { _bold_message_visible = value; RaisePropertyChanged("BoldMessageVisible"); } }
        public string SpinnerVisible { get { return _spinner_visible; } set { _spinner_visible = value; RaisePropertyChanged("SpinnerVisible"); } }
        public string DisplayCancelButton { get { return _display_cancel_button; } set { _display_cancel_button = value; RaisePropertyChanged("DisplayCancelButton"); } }


        /// <summary>
        /// Backing fields start as empty strings rather than null, so a read before any set returns
        /// "".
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
        /// Both stay null until a caller assigns them, so code reading them must handle the unset
        /// case.
        /// </summary>
        public Dictionary<string, object> continue_process_context = null;
        public Dictionary<string, object> cancel_process_context = null;
    }
}

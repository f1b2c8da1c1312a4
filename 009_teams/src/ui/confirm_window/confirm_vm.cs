/*
 * Holds the confirm dialog's display state as bindable properties: the title, button captions,
 * message texts and visibility flags, each kept as a string. Each property setter stores the value
 * and then calls RaisePropertyChanged from view_model with that property's own name. Two checkbox
 * states and three process-context dictionaries are plain public fields instead, so assigning them
 * goes through no setter and raises no notification. The class does no validation and no work of
 * its own beyond storing what it is given.
 */
using System.Collections.Generic;
using System.Windows;

namespace teams.ui.confirm_window {
    public class confirm_vm :view_model{
        /// <summary>
        /// Every backing string starts as "" rather than null, so a getter read before any setter
        /// returns an empty string.
        /// </summary>
        private string _title = "";
        private string _continue_button_text = "";
        private string _cancel_button_text = "";
        private string _third_action_button_text = "";
        private string _bold_message_subject = "";
        /// <summary>
        /// The Display* and *Visible fields hold visibility as text, not as bool; nothing here
        /// checks that text, so whatever a setter receives is passed on unchanged.
        /// </summary>
        private string _display_cancel_button = "";
        private string _display_continue_button = "";
        private string _display_third_action_button = "";
        private string _simple_message_visible = "";
        private string _error_message_visible = "";
        private string _error_message_body = "";
        private string _bold_message_visible = "";
        private string _large_button_visible = "";
        private string _medium_button_visible = "";
        private string _spinner_visible = "";

        //Checkbox
        private string _checkbox_one_visible = "";
        /// <summary>
        /// Each checkbox has a visibility, subject and detail string, set independently through its
        /// own property.
        /// </summary>
        private string _checkbox_one_subject = "";
        private string _checkbox_one_detail = "";
        /// <summary>
        /// _checkbox_one_checked is a public field with no property, so writes to it are not
        /// announced through RaisePropertyChanged; a reader gets only the last value written
        /// directly.
        /// </summary>
        public bool _checkbox_one_checked = false;
        private string _checkbox_two_visible = "";
        private string _checkbox_two_subject = "";
        private string _checkbox_two_detail = "";
        /// <summary>
        /// Like _checkbox_one_checked, this is a bare field that stays false until something writes
        /// it.
        /// </summary>
        public bool _checkbox_two_checked = false;

        /// <summary>
        /// The constructor adds nothing to the field initialisers; all state arrives later through
        /// the setters and the public fields.
        /// </summary>
        public confirm_vm() {

        }

        public string Title {
            get {
                return _title;
            }
            // The setter does not compare against the old value, so assigning the same text again
            // still raises a notification.
            set {
                _title = value;
                // The literal must match the property name; renaming Title without changing it
                // would send the notification under the old name. The same holds for every
                // property below.
                RaisePropertyChanged("Title");
            }
        }

        public string ContinueButtonText {
            get {
                return _continue_button_text;
            }
            set {
                _continue_button_text = value;
                RaisePropertyChanged("ContinueButtonText");
            }
        }

        public string CancelButtonText {
            get {
                return _cancel_button_text;
            }
            set {
                _cancel_button_text = value;
                RaisePropertyChanged("CancelButtonText");
            }
        }

        public string ThirdActionButtonText {
            get {
                return _third_action_button_text;
            }
            set {
                _third_action_button_text = value;
                RaisePropertyChanged("ThirdActionButtonText");
            }
        }

        /// <summary>
        /// LargeButtonVisible and MediumButtonVisible use the same store-then-notify pattern as
        /// Title.
        /// </summary>
        public string LargeButtonVisible {
            get {
                return _large_button_visible;
            }
            set {
                _large_button_visible = value;
                RaisePropertyChanged("LargeButtonVisible");
            }
        }

        public string MediumButtonVisible {
            get {
                return _medium_button_visible;
            }
            set {
                _medium_button_visible = value;
                RaisePropertyChanged("MediumButtonVisible");
            }
        }

        public string BoldMessageSubject {
            get {
                return _bold_message_subject;
            }
            set {
                _bold_message_subject = value;
                RaisePropertyChanged("BoldMessageSubject");
            }
        }

        public string SimpleMessageVisible {
            get {
                return _simple_message_visible;
            }
            set {
                _simple_message_visible = value;
                RaisePropertyChanged("SimpleMessageVisible");
            }
        }

        public string BoldMessageVisible {
            get {
                return _bold_message_visible;
            }
            set {
                _bold_message_visible = value;
                RaisePropertyChanged("BoldMessageVisible");
            }
        }

        public string ErrorMessageVisible {
            get {
                return _error_message_visible;
            }
            set {
                _error_message_visible = value;
                RaisePropertyChanged("ErrorMessageVisible");
            }
        }

        public string ErrorMessageBody {
            get {
                return _error_message_body;
            }
            set {
                _error_message_body = value;
                RaisePropertyChanged("ErrorMessageBody");
            }
        }

        public string SpinnerVisible {
            get {
                return _spinner_visible;
            }
            set {
                _spinner_visible = value;
                RaisePropertyChanged("SpinnerVisible");
            }
        }

        /// <summary>
        /// The Display*Button properties are separate from the *ButtonText properties, so a caption
        /// can be set while its button stays hidden, and the reverse.
        /// </summary>
        public string DisplayContinueButton {
            get {
                return _display_continue_button;
            }
            set {
                _display_continue_button = value;
                RaisePropertyChanged("DisplayContinueButton");
            }
        }

        public string DisplayCancelButton {
            get {
                return _display_cancel_button;
            }
            set {
                _display_cancel_button = value;
                RaisePropertyChanged("DisplayCancelButton");
            }
        }

        public string DisplayThirdActionButton {
            get {
                return _display_third_action_button;
            }
            set {
                _display_third_action_button = value;
                RaisePropertyChanged("DisplayThirdActionButton");
            }
        }

        /// <summary>
        /// Each checkbox property notifies on its own, so visibility, subject and detail can change
        /// one at a time.
        /// </summary>
        public string CheckboxOneVisible {
            get {
                return _checkbox_one_visible;
            }
            set {
                _checkbox_one_visible = value;
                RaisePropertyChanged("CheckboxOneVisible");
            }
        }

        public string CheckboxOneSubject {
            get {
                return _checkbox_one_subject;
            }
            set {
                _checkbox_one_subject = value;
                RaisePropertyChanged("CheckboxOneSubject");
            }
        }

        public string CheckboxOneDetail {
            get {
                return _checkbox_one_detail;
            }
            set {
                _checkbox_one_detail = value;
                RaisePropertyChanged("CheckboxOneDetail");
            }
        }

        public string CheckboxTwoVisible {
            get {
                return _checkbox_two_visible;
            }
            set {
                _checkbox_two_visible = value;
                RaisePropertyChanged("CheckboxTwoVisible");
            }
        }

        public string CheckboxTwoSubject {
            get {
                return _checkbox_two_subject;
            }
            set {
                _checkbox_two_subject = value;
                RaisePropertyChanged("CheckboxTwoSubject");
            }
        }

        public string CheckboxTwoDetail {
            get {
                return _checkbox_two_detail;
            }
            set {
                _checkbox_two_detail = value;
                RaisePropertyChanged("CheckboxTwoDetail");
            }
        }


        /// <summary>
        /// The three context dictionaries are public fields that stay null until assigned; reading
        /// one before it is set yields null, because none is created here.
        /// </summary>
        public Dictionary<string, object> continue_process_context = null;
        public Dictionary<string, object> cancel_process_context = null;
        public Dictionary<string, object> third_action_process_context = null;
    };
}

/*
 * Holds the display state of an update dialog as change-notifying string properties, plus the
 * request contexts tied to its continue and cancel actions. Each property setter stores the new
 * value and then raises a change notification carrying the property's own name. Every backing
 * field starts as an empty string, and the two context dictionaries start as null. Visibility is
 * kept as text, not as booleans.
 */
using welderix.framework;
using System.Collections.Generic;

namespace dradevex.ui.update_view
{
    /// <summary>
    /// Derives from view_model, which supplies RaisePropertyChanged; every setter below depends on
    /// it to announce new values.
    /// </summary>
    public class update_vm : view_model
    {
        public string Title
        {
            get
            {
                return this._title;
            }
            set
            {
                this._title = value;
                // The string passed here must match the property name exactly, or listeners
                // watching "Title" are never told of the change; the same pairing holds in every
                // setter below.
                this.RaisePropertyChanged("Title");
            }
        }
        public string ContinueButtonText
        {
            get
            {
                return this._continue_button_text;
            }
            set
            {
                this._continue_button_text = value;
                this.RaisePropertyChanged("ContinueButtonText");
            }
        }
        public string CancelButtonText
        {
            get
            {
                return this._cancel_button_text;
            }
            set
            {
                this._cancel_button_text = value;
                this.RaisePropertyChanged("CancelButtonText");
            }
        }
        /// <summary>
        /// Typed as string, not bool, like the other *Visible and Display* properties, so it holds
        /// a visibility word such as "Visible" or "Collapsed" rather than true or false.
        /// </summary>
        public string LargeButtonVisible
        {
            get
            {
                return this._large_button_visible;
            }
            set
            {
                this._large_button_visible = value;
                this.RaisePropertyChanged("LargeButtonVisible");
            }
        }
        public string MediumButtonVisible
        {
            get
            {
                return this._medium_button_visible;
            }
            set
            {
                this._medium_button_visible = value;
                this.RaisePropertyChanged("MediumButtonVisible");
            }
        }
        public string BoldMessageSubject
        {
            get
            {
                return this._bold_message_subject;
            }
            set
            {
                this._bold_message_subject = value;
                this.RaisePropertyChanged("BoldMessageSubject");
            }
        }
        public string SimpleMessageVisible
        {
            get
            {
                return this._simple_message_visible;
            }
            set
            {
                this._simple_message_visible = value;
                this.RaisePropertyChanged("SimpleMessageVisible");
            }
        }
        public string BoldMessageVisible
        {
            get
            {
                return this._bold_message_visible;
            }
            set
            {
                this._bold_message_visible = value;
                this.RaisePropertyChanged("BoldMessageVisible");
            }
        }
        public string SpinnerVisible
        {
            get
            {
                return this._spinner_visible;
            }
            set
            {
                this._spinner_visible = value;
                this.RaisePropertyChanged("SpinnerVisible");
            }
        }
        /// <summary>
        /// Holds a display setting for the continue button as text; it is separate from
        /// ContinueButtonText, which holds only the button's label.
        /// </summary>
        public string DisplayContinueButton
        {
            get
            {
                return this._display_continue_button;
            }
            set
            {
                this._display_continue_button = value;
                this.RaisePropertyChanged("DisplayContinueButton");
            }
        }
        public string DisplayCancelButton
        {
            get
            {
                return this._display_cancel_button;
            }
            set
            {
                this._display_cancel_button = value;
                this.RaisePropertyChanged("DisplayCancelButton");
            }
        }
        /// <summary>
        /// All backing fields start as "" rather than null, so every getter returns a non-null
        /// string until a caller assigns null.
        /// </summary>
        private string _title = "";
        private string _continue_button_text = "";
        private string _cancel_button_text = "";
        private string _bold_message_subject = "";
        private string _display_continue_button = "";
        private string _display_cancel_button = "";
        private string _simple_message_visible = "";
        private string _bold_message_visible = "";
        private string _large_button_visible = "";
        private string _medium_button_visible = "";
        private string _spinner_visible = "";
        /// <summary>
        /// Public fields with no change notification; they stay null until assigned, and each holds
        /// the request dictionary for its action.
        /// </summary>
        public Dictionary<string, object> continue_process_context = null;
        public Dictionary<string, object> cancel_process_context = null;
    }
}

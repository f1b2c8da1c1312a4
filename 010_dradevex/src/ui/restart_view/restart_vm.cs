/*
 * Holds the text and visibility settings for the restart dialog as string properties that a view
 * can bind to. Each setter stores the new value and then raises a change notification, using the
 * base class's RaisePropertyChanged, under the property's own name, even when the value is
 * unchanged. The visibility properties carry their states as strings; the window code in this
 * document passes "Visible" and "Collapsed". Two public dictionaries keep the contexts for the
 * continue and cancel actions.
 */
using System.Collections.Generic;
using System.Management;
using System.Windows;
using System.Windows.Threading;
using System.Runtime.CompilerServices;
using Product.Package;

namespace dradevex.ui.restart_view
{
    public class restart_vm : view_model
    {
        /// <summary>
        /// All backing fields start as empty strings rather than null, so a binding reads "" until
        /// a setter runs.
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

        public string Title 
        {
            get { return _title; }
            set 
            {
                _title = value;
                // The name passed here must match the property name exactly, or a bound view will
                // not refresh.
                this.RaisePropertyChanged("Title");
            }
        }
        
        public string ContinueButtonText
        {
            get { return _continue_button_text; }
            set
            {
                _continue_button_text = value;
                this.RaisePropertyChanged("ContinueButtonText");
            }
        }

        public string CancelButtonText
        {
            get { return _cancel_button_text; }
            set
            {
                _cancel_button_text = value;
                this.RaisePropertyChanged("CancelButtonText");
            }
        }

        /// <summary>
        /// Holds a visibility state as a string, not as a Visibility enum, so a caller may assign
        /// any text.
        /// </summary>
        public string LargeButtonVisible
        {
            get { return _large_button_visible; }
            set
            {
                _large_button_visible = value;
                this.RaisePropertyChanged("LargeButtonVisible");
            }
        }

        public string MediumButtonVisible
        {
            get { return _medium_button_visible; }
            set
            {
                _medium_button_visible = value;
                this.RaisePropertyChanged("MediumButtonVisible");
            }
        }

        public string BoldMessageSubject
        {
            get { return _bold_message_subject; }
            set
            {
                _bold_message_subject = value;
                this.RaisePropertyChanged("BoldMessageSubject");
            }
        }

        public string SimpleMessageVisible
        {
            get { return _simple_message_visible; }
            set
            {
                _simple_message_visible = value;
                this.RaisePropertyChanged("SimpleMessageVisible");
            }
        }

        public string BoldMessageVisible
        {
            get { return _bold_message_visible; }
            set
            {
                _bold_message_visible = value;
                this.RaisePropertyChanged("BoldMessageVisible");
            }
        }

        public string SpinnerVisible
        {
            get { return _spinner_visible; }
            set
            {
                _spinner_visible = value;
                this.RaisePropertyChanged("SpinnerVisible");
            }
        }

        /// <summary>
        /// Same string visibility convention as the other visibility properties; the window code
        /// passes "Visible" for the cancel button.
        /// </summary>
        public string DisplayCancelButton 
        {
            get { return _display_cancel_button; }
            set
            {
                _display_cancel_button = value;
                this.RaisePropertyChanged("DisplayCancelButton");
            }
        }

        /// <summary>
        /// Unlike the properties above, these two fields raise no change notification when
        /// reassigned, and they stay null until a caller sets them.
        /// </summary>
        public Dictionary<string, object> continue_process_context = null;
        public Dictionary<string, object> cancel_process_context = null;
    }
}

using System.Collections.Generic;

namespace support_diagnostics.ui.diagnostics_view
{
    /// <summary>
    /// View model for the diagnostics dialog; every setter raises PropertyChanged.
    /// </summary>
    public class diagnostic_vm : view_model
    {
        public string Title { get { return _title; } set { _title = value; RaisePropertyChanged("Title"); } }
        public string ContinueButtonText { get { return _continue_button_text; } set { _continue_button_text = value; RaisePropertyChanged("ContinueButtonText"); } }
        public string CancelButtonText { get { return _cancel_button_text; } set { _cancel_button_text = value; RaisePropertyChanged("CancelButtonText"); } }
        public string SpinnerVisible { get { return _spinner_visible; } set { _spinner_visible = value; RaisePropertyChanged("SpinnerVisible"); } }
        public string DisplayContinueButton { get { return _display_continue_button; } set { _display_continue_button = value; RaisePropertyChanged("DisplayContinueButton"); } }
        public string DisplayCancelButton { get { return _display_cancel_button; } set { _display_cancel_button = value; RaisePropertyChanged("DisplayCancelButton"); } }

        private string _title = "";
        private string _continue_button_text = "";
        private string _cancel_button_text = "";
        private string _spinner_visible = "";
        private string _display_continue_button = "";
        private string _display_cancel_button = "";
    }
}

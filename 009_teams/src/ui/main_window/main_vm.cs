using System.Collections.ObjectModel;
using teams.ui.main_window.components;

namespace teams.ui.main_window
{
    /// <summary>
    /// Bindable data of the main window: which screen shows (monitor list, message or
    /// connecting), the message texts and the pending rows.
    /// </summary>
    public class main_vm : view_model
    {
        public ObservableCollection<processing_item_vm> PendingItems { get; } = new ObservableCollection<processing_item_vm>();

        private string _title = "";
        public string Title { get { return _title; } set { _title = value; RaisePropertyChanged("Title"); } }

        private string _monitor_visibility = "Collapsed";
        public string MonitorVisibility { get { return _monitor_visibility; } set { _monitor_visibility = value; RaisePropertyChanged("MonitorVisibility"); } }

        private string _message_visibility = "Collapsed";
        public string MessageVisibility { get { return _message_visibility; } set { _message_visibility = value; RaisePropertyChanged("MessageVisibility"); } }

        private string _connecting_visibility = "Collapsed";
        public string ConnectingVisibility { get { return _connecting_visibility; } set { _connecting_visibility = value; RaisePropertyChanged("ConnectingVisibility"); } }

        private string _message_subject = "";
        public string MessageSubject { get { return _message_subject; } set { _message_subject = value; RaisePropertyChanged("MessageSubject"); } }

        private string _message = "";
        public string Message { get { return _message; } set { _message = value; RaisePropertyChanged("Message"); } }
    }
}

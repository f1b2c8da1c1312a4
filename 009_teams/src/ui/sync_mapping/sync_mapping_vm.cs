/*
 * Holds the text, button and visibility state for a sync mapping view as bindable string
 * properties on a view_model subclass. Each setter stores its backing field and then calls
 * RaisePropertyChanged with the property's own name, so a bound view can refresh. Visibility
 * states are kept as strings rather than Visibility values. ErrorMessage is the one setter that
 * touches another property: it sets ErrorDetailVisible from the message before announcing its own
 * change. SyncFolderLocal and SyncFolderRemote carry a local and a remote folder path.
 */
namespace teams.ui.sync_mapping
{
    public class sync_mapping_vm : view_model
    {
        /// <summary>
        /// The constructor sets nothing, so every property reads null until a caller assigns it.
        /// </summary>
        public sync_mapping_vm()
        {
        }

        private string _icon_path;

        public string IconPath
        {
            get { return _icon_path; }
            set
            {
                _icon_path = value;
                // The name is passed as a literal string, so renaming this property means updating
                // the string too, or listeners will be told about a name that no longer exists.
                RaisePropertyChanged("IconPath");
            }
        }

        private string _title;

        public string Title
        {
            get { return _title; }
            set { _title = value; RaisePropertyChanged("Title"); }
        }

        private string _subject;

        public string Subject
        {
            get { return _subject; }
            set { _subject = value; RaisePropertyChanged("Subject"); }
        }

        private string _body;

        public string Body
        {
            get { return _body; }
            set { _body = value; RaisePropertyChanged("Body"); }
        }

        private string _button_one_text;

        /// <summary>
        /// The handler and event properties for each button are plain strings that this class only
        /// stores and announces; nothing here interprets them.
        /// </summary>
        public string ButtonOneText {
            get { return _button_one_text; }
            set { _button_one_text = value; RaisePropertyChanged("ButtonOneText"); }
        }

        private string _button_one_handler;

        public string ButtonOneHandler {
            get { return _button_one_handler; }
            set { _button_one_handler = value; RaisePropertyChanged("ButtonOneHandler"); }
        }

        private string _button_one_event;

        public string ButtonOneEvent {
            get { return _button_one_event; }
            set { _button_one_event = value; RaisePropertyChanged("ButtonOneEvent"); }
        }

        /// <summary>
        /// Visibility properties hold text, such as the names Visibility.ToString produces as
        /// ErrorMessage shows, rather than the enum itself.
        /// </summary>
        private string _button_one_visibility;
        
        public string ButtonOneVisibility {
            get { return _button_one_visibility; }
            set { _button_one_visibility = value; RaisePropertyChanged("ButtonOneVisibility"); }
        }

        private string _button_two_text;

        public string ButtonTwoText {
            get { return _button_two_text; }
            set { _button_two_text = value; RaisePropertyChanged("ButtonTwoText"); }
        }

        private string _button_two_handler;

        public string ButtonTwoHandler {
            get { return _button_two_handler; }
            set { _button_two_handler = value; RaisePropertyChanged("ButtonTwoHandler"); }
        }

        private string _button_two_event;

        public string ButtonTwoEvent {
            get { return _button_two_event; }
            set { _button_two_event = value; RaisePropertyChanged("ButtonTwoEvent"); }
        }

        private string _button_two_visibility;

        public string ButtonTwoVisibility
        {
            get { return _button_two_visibility; }
            set { _button_two_visibility = value; RaisePropertyChanged("ButtonTwoVisibility"); }
        }

        private string _button_bar_visibility;

        public string ButtonBarVisibility
        {
            get { return _button_bar_visibility; }
            set
            {
                _button_bar_visibility = value;
                RaisePropertyChanged("ButtonBarVisibility");
            }
        }

        private string _processing_spinner_visibility;

        public string ProcessingSpinnerVisibility
        {
            get { return _processing_spinner_visibility; }
            set
            {
                _processing_spinner_visibility = value;
                RaisePropertyChanged("ProcessingSpinnerVisibility");
            }
        }

        /// <summary>
        /// Normally set through ErrorMessage; a value assigned directly lasts only until
        /// ErrorMessage is next set.
        /// </summary>
        private string _error_detail_visible;

        public string ErrorDetailVisible
        {
            get { return _error_detail_visible; }
            set
            {
                _error_detail_visible = value;
                RaisePropertyChanged("ErrorDetailVisible");
            }
        }

        private string _error_message;

        public string ErrorMessage
        {
            get { return _error_message; }
            set
            {
                _error_message = value;
                // Only the exact empty string hides the detail: null differs from "" under this
                // comparison, so assigning null makes it Visible, as does whitespace-only text
                // such as " ".
                if (_error_message == "") {
                    // ErrorDetailVisible raises its own change notice here, so listeners see the
                    // visibility update before the ErrorMessage notice below.
                    ErrorDetailVisible = System.Windows.Visibility.Hidden.ToString();
                } else {
                    ErrorDetailVisible = System.Windows.Visibility.Visible.ToString();
                }
                RaisePropertyChanged("ErrorMessage");
            }
        }

        /// <summary>
        /// Setters raise a change notice even when the new value equals the old one, since no
        /// comparison is made first.
        /// </summary>
        private string _sync_folder_local;

        public string SyncFolderLocal
        {
            get { return _sync_folder_local; }
            set
            {
                _sync_folder_local = value;
                RaisePropertyChanged("SyncFolderLocal");
            }
        }

        private string _sync_folder_remote;

        public string SyncFolderRemote
        {
            get { return _sync_folder_remote; }
            set
            {
                _sync_folder_remote = value;
                RaisePropertyChanged("SyncFolderRemote");
            }
        }
    }
}

/*
 * Backs an unregister view with bindable string properties that mirror those of sync_mapping_vm,
 * plus a folder to unregister and a list of selected items. Each setter writes its field and then
 * calls RaisePropertyChanged with the property name, so bindings refresh after every assignment,
 * including ones that repeat the current value. ErrorMessage drives ErrorDetailVisible, setting it
 * to the string form of a Visibility value before its own notice goes out. selectedItems is a bare
 * public field, so assigning it or changing its contents raises no notice at all.
 */
using System.Collections;
using System.ServiceProcess;
using System.Windows;

namespace teams.ui.sync_mapping
{
    public class unregister_vm : view_model
    {
        /// <summary>
        /// Left null by the constructor, so a caller must assign a list before adding to it; being
        /// an untyped ArrayList, its elements come back as object and need a cast.
        /// </summary>
        public ArrayList selectedItems;

        /// <summary>
        /// No defaults are set, so every string property starts null until assigned.
        /// </summary>
        public unregister_vm()
        {
        }

        private string _icon_path;

        public string IconPath
        {
            get { return _icon_path; }
            set
            {
                _icon_path = value;
                // Each property keeps this write-then-notify order; reversing it would let a
                // listener that reads the property back on notice see the old value.
                RaisePropertyChanged("IconPath");
            }
        }

        private string _title;

        public string Title
        {
            get { return _title; }
            set
            {
                _title = value;
                RaisePropertyChanged("Title");
            }
        }

        private string _subject;

        public string Subject
        {
            get { return _subject; }
            set
            {
                _subject = value;
                RaisePropertyChanged("Subject");
            }
        }

        private string _body;

        public string Body
        {
            get { return _body; }
            set
            {
                _body = value;
                RaisePropertyChanged("Body");
            }
        }

        private string _button_one_text;

        public string ButtonOneText
        {
            get { return _button_one_text; }
            set
            {
                _button_one_text = value;
                RaisePropertyChanged("ButtonOneText");
            }
        }

        private string _button_one_handler;

        /// <summary>
        /// Handler and event texts are only stored and announced; this class never reads them back.
        /// </summary>
        public string ButtonOneHandler
        {
            get { return _button_one_handler; }
            set
            {
                _button_one_handler = value;
                RaisePropertyChanged("ButtonOneHandler");
            }
        }

        private string _button_one_event;

        public string ButtonOneEvent
        {
            get { return _button_one_event; }
            set
            {
                _button_one_event = value;
                RaisePropertyChanged("ButtonOneEvent");
            }
        }

        private string _button_one_visibility;

        public string ButtonOneVisibility
        {
            get { return _button_one_visibility; }
            set
            {
                _button_one_visibility = value;
                RaisePropertyChanged("ButtonOneVisibility");
            }
        }

        private string _button_two_text;

        public string ButtonTwoText
        {
            get { return _button_two_text; }
            set
            {
                _button_two_text = value;
                RaisePropertyChanged("ButtonTwoText");
            }
        }

        private string _button_two_handler;

        public string ButtonTwoHandler
        {
            get { return _button_two_handler; }
            set
            {
                _button_two_handler = value;
                RaisePropertyChanged("ButtonTwoHandler");
            }
        }

        private string _button_two_event;

        public string ButtonTwoEvent
        {
            get { return _button_two_event; }
            set
            {
                _button_two_event = value;
                RaisePropertyChanged("ButtonTwoEvent");
            }
        }

        private string _button_two_visibility;

        public string ButtonTwoVisibility
        {
            get { return _button_two_visibility; }
            set
            {
                _button_two_visibility = value;
                RaisePropertyChanged("ButtonTwoVisibility");
            }
        }

        /// <summary>
        /// Unlike ErrorDetailVisible, the bar, button and spinner visibilities are never set from
        /// other properties here, so whoever drives the view must set each one itself.
        /// </summary>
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

        private string _error_detail_visible;

        /// <summary>
        /// Any value written here directly lasts only until ErrorMessage is next set.
        /// </summary>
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
                // Comparison is against the empty string alone: "" yields Hidden, while null or "
                // " yields Visible, so ErrorMessage = null leaves the detail shown.
                if (_error_message == "") {
                    // Visibility.Hidden.ToString() gives "Hidden", which is the string stored; in
                    // WPF, Hidden keeps the element's layout space, unlike Collapsed.
                    ErrorDetailVisible = Visibility.Hidden.ToString();
                } else {
                    ErrorDetailVisible = Visibility.Visible.ToString();
                }
                RaisePropertyChanged("ErrorMessage");
            }
        }

        /// <summary>
        /// Holds the folder the unregister view works on; this class only stores it and announces
        /// changes.
        /// </summary>
        private string _unregister_folder;

        public string UnregisterFolder
        {
            get { return _unregister_folder; }
            set
            {
                _unregister_folder = value;
                RaisePropertyChanged("UnregisterFolder");
            }
        }
    }
}

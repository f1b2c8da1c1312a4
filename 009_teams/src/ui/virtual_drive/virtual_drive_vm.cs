/*
 * A view model of string properties for the virtual drive view, built on view_model. Each setter
 * stores the value and then raises PropertyChanged with the property's own name, so a bound view
 * re-reads that one property. The visibility properties hold strings rather than Visibility
 * values. ErrorMessage also drives ErrorDetailVisible, so setting the message is enough to show or
 * hide the error detail.
 */
namespace teams.ui.virtual_drive
{
    using System.Windows;

    /// <summary>
    /// Setters do not compare old and new values, so assigning the same value again still raises
    /// PropertyChanged.
    /// </summary>
    public class virtual_drive_vm : view_model
    {
        private string _icon_path;
        public string IconPath
        {
            get { return _icon_path; }
            set
            {
                _icon_path = value;
                // The string passed to RaisePropertyChanged must match the property name exactly;
                // if it differs, listeners receive a name that does not exist and the view does
                // not refresh.
                this.RaisePropertyChanged("IconPath");
            }
        }

        private string _title;
        public string Title
        {
            get { return _title; }
            set
            {
                _title = value;
                this.RaisePropertyChanged("Title");
            }
        }

        private string _subject;
        public string Subject
        {
            get { return _subject; }
            set
            {
                _subject = value;
                this.RaisePropertyChanged("Subject");
            }
        }

        private string _body;
        public string Body
        {
            get { return _body; }
            set
            {
                _body = value;
                this.RaisePropertyChanged("Body");
            }
        }

        private string _button_one_text;
        public string ButtonOneText
        {
            get { return _button_one_text; }
            set
            {
                _button_one_text = value;
                this.RaisePropertyChanged("ButtonOneText");
            }
        }


        private string _button_one_handler;
        public string ButtonOneHandler
        {
            get { return _button_one_handler; }
            set
            {
                _button_one_handler = value;
                this.RaisePropertyChanged("ButtonOneHandler");
            }
        }

        private string _button_one_event;
        public string ButtonOneEvent
        {
            get { return _button_one_event; }
            set
            {
                _button_one_event = value;
                this.RaisePropertyChanged("ButtonOneEvent");
            }
        }

        /// <summary>
        /// Stored as text. The only values this class writes itself are
        /// Visibility.Hidden.ToString() and Visibility.Visible.ToString(), in ErrorMessage.
        /// </summary>
        private string _button_one_visibility;
        public string ButtonOneVisibility
        {
            get { return _button_one_visibility; }
            set
            {
                _button_one_visibility = value;
                this.RaisePropertyChanged("ButtonOneVisibility");
            }
        }

        private string _button_two_text;
        public string ButtonTwoText
        {
            get { return _button_two_text; }
            set
            {
                _button_two_text = value;
                this.RaisePropertyChanged("ButtonTwoText");
            }
        }

        private string _button_two_handler;
        public string ButtonTwoHandler
        {
            get { return _button_two_handler; }
            set
            {
                _button_two_handler = value;
                this.RaisePropertyChanged("ButtonTwoHandler");
            }
        }

        private string _button_two_event;
        public string ButtonTwoEvent
        {
            get { return _button_two_event; }
            set
            {
                _button_two_event = value;
                this.RaisePropertyChanged("ButtonTwoEvent");
            }
        }

        private string _button_two_visibility;
        public string ButtonTwoVisibility
        {
            get { return _button_two_visibility; }
            set
            {
                _button_two_visibility = value;
                this.RaisePropertyChanged("ButtonTwoVisibility");
            }
        }

        private string _button_bar_visibility;
        public string ButtonBarVisibility
        {
            get { return _button_bar_visibility; }
            set
            {
                _button_bar_visibility = value;
                this.RaisePropertyChanged("ButtonBarVisibility");
            }
        }


        private string _processing_spinner_visibility;
        public string ProcessingSpinnerVisibility
        {
            get { return _processing_spinner_visibility; }
            set
            {
                _processing_spinner_visibility = value;
                this.RaisePropertyChanged("ProcessingSpinnerVisibility");
            }
        }

        private string _error_detail_visible;
        /// <summary>
        /// Also set indirectly by ErrorMessage, so a direct assignment here is overwritten the next
        /// time the message changes.
        /// </summary>
        public string ErrorDetailVisible
        {
            get { return _error_detail_visible; }
            set
            {
                _error_detail_visible = value;
                this.RaisePropertyChanged("ErrorDetailVisible");
            }
        }

        private string _error_message;
        public string ErrorMessage
        {
            get { return _error_message; }
            set
            {
                _error_message = value;
                // Only exactly the empty string hides the detail. A null message is not equal to
                // "", so it makes the detail Visible; "disk full" also makes it Visible.
                if( "" == _error_message )
                {
                    this.ErrorDetailVisible = Visibility.Hidden.ToString();
                }
                else
                {
                    this.ErrorDetailVisible = Visibility.Visible.ToString();
                }

                // ErrorDetailVisible raises its notification first, then this one, so listeners
                // see two changes per assignment.
                this.RaisePropertyChanged("ErrorMessage");
            }
        }


        /// <summary>
        /// Every property stays null until it is set; nothing is raised at construction.
        /// </summary>
        public virtual_drive_vm()
        {
        }
    }
}

/*
 * Holds the text and visibility settings that an error dialog binds to. Each property's setter
 * stores the value and raises PropertyChanged so WPF bindings refresh.
 */
namespace drive_repair.ui.error_window
{
    public class error_vm : drive_repair.ui.view_model
    {
        public string Title {
            get { return this._title; }
            set
            {
                // The change notice is raised on every set, even when the new value equals the old
                // one.
                this._title = value;
                RaisePropertyChanged( "Title" );
            }
        }

        public string MessageBody {
            get { return this._message_body; }
            set
            {
                this._message_body = value;
                RaisePropertyChanged( "MessageBody" );
            }
        }

        public string ErrorDetail {
            get { return this._error_detail; }
            set
            {
                this._error_detail = value;
                RaisePropertyChanged( "ErrorDetail" );
            }
        }

        /// <summary>
        /// Visibility is kept as a string, which a WPF binding converts to a Visibility value. It
        /// starts as Collapsed, so the detail area takes no layout space until this is changed.
        /// </summary>
        public string ErrorDetailVisible {
            get { return this._error_detail_visible; }
            set
            {
                this._error_detail_visible = value;
                RaisePropertyChanged( "ErrorDetailVisible" );
            }
        }

        /// <summary>
        /// Starts as Hidden, which unlike Collapsed keeps the element's space reserved in the
        /// layout.
        /// </summary>
        public string MoreDetailsVisible {
            get { return this._more_details_visible; }
            set
            {
                this._more_details_visible = value;
                RaisePropertyChanged( "MoreDetailsVisible" );
            }
        }

        public string MoreDetailsMessage {
            get { return this._more_details_message; }
            set
            {
                this._more_details_message = value;
                RaisePropertyChanged( "MoreDetailsMessage" );
            }
        }

        private string _title = "";
        private string _message_body = "";
        private string _error_detail = "";
        private string _error_detail_visible = "Collapsed";
        private string _more_details_visible = "Hidden";
        private string _more_details_message = "More details";
    }
}

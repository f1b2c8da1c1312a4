/*
 * Holds the display state of one entry in a processing list for data binding. Each property setter
 * stores the new value in a private or public backing field and then calls RaisePropertyChanged
 * with the property's name as a string. Plain public fields such as monitor_id, model_type and
 * item_context change nothing when assigned. Visibility states are held as strings rather than
 * bools. A static helper turns a byte count into a KB, MB or GB label.
 */
using System;
using System.Windows.Media;

namespace teams.ui.main_window.components {
    public class processing_item_vm : view_model {
        public string monitor_id;
        public string model_type = "";

        public string ActionButtonVisibilty {
            set {
                // The field is written before the notification, so anything reading the property
                // in response already sees the new value.
                _action_button_visibilty = value;
                // The name string must match the property name exactly, so renaming the property
                // means updating this literal too.
                RaisePropertyChanged("ActionButtonVisibilty");
            }
            get {
                return _action_button_visibilty;
            }
        }
        public string TopBorderColor {
            set {
                _top_border_color = value;
                RaisePropertyChanged("TopBorderColor");
            }
            get {
                return _top_border_color;
            }
        }
        public string item_context = null;
        public bool ignore_option_valid = false;
        
        /// <summary>
        /// This bool is separate storage from the string property ItemNameLinkVisible; setting one
        /// leaves the other unchanged.
        /// </summary>
        public bool item_name_link_visible = false;

        public System.Windows.Media.ImageSource MyIcon {
            get {
                // GetMyIcon returns null, so myIcon stays null and this lazy load runs again on
                // every read until the setter assigns a real image.
                if (myIcon == null)
                    myIcon = GetMyIcon();
                return myIcon;
            }
            set {
                myIcon = value;
                RaisePropertyChanged("MyIcon");
            }
        }
        public System.Windows.Media.ImageSource GetMyIcon() {
            System.Windows.Media.ImageSource image = null;
            return image;
        }

        //The source status
        public string SourceStatus {
            set {
                _source_status = value;
                RaisePropertyChanged("SourceStatus");
            }
            get {
                return _source_status;
            }
        }
        public double SourceStatusWidth {
            set {
                _source_status_width = value;
                RaisePropertyChanged("SourceStatusWidth");
            }
            get {
                return _source_status_width;
            }
        }
        //The source name
        public string SourceName {
            set {
                _source_name = value;
                RaisePropertyChanged("SourceName");
            }
            get {
                return _source_name;
            }
        }

        //Format the size
        public static string formatted_size(ulong size_in_bytes) {
            var result = "";
            float size = 0;
            string type = "";
            if (size_in_bytes > 0) {
                // The division runs on ulong before the result becomes a float, so the remainder
                // is dropped: 1500 bytes gives 1, and 3,000,000 bytes gives 2929.
                size = size_in_bytes / 1024;
                // Any count from 1 to 1023 bytes divides to 0 and is shown as "1 KB", so only an
                // input of 0 produces "0 KB".
                if (size == 0) size = 1;
                type = "KB";
                // The test is strictly greater than, so 1,048,576 bytes (exactly 1024 KB) stays
                // "1024 KB". Later divisions are float, so 2929 KB becomes about 2.86 MB.
                if (size > 1024) {
                    size = size / 1024;
                    type = "MB";
                    // There is no unit above GB, so very large sizes keep growing as a GB figure.
                    if (size > 1024) {
                        size = size / 1024;
                        type = "GB";
                    }
                }
            }
            else {
                size = 0;
                type = "KB";
            }
            switch (type) {
                case "KB":
                    // KB values are cut to whole numbers, while MB and GB keep two decimals
                    // formatted with the current culture.
                    result = ((int)size).ToString() + " " + type;
                    break;
                case "MB":
                    result = size.ToString("0.00") + " " + type;
                    break;
                case "GB":
                    result = size.ToString("0.00") + " " + type;
                    break;
                // type is always one of the three units by this point, so this branch leaves
                // result empty only in theory.
                default:
                    break;
            }
            return result;
        }


        private string _action_button_visibilty = "";
        private string _top_border_color = "";
        private string _source_status = "";
        /// <summary>
        /// Both width properties start at 100 until a caller sets them.
        /// </summary>
        private double _source_status_width = 100;
        private string _source_name = "";
        public string ItemNameLinkVisible {
            set {
                _item_name_link_visible = value;
                RaisePropertyChanged("ItemNameLinkVisible");
            }
            get {
                return _item_name_link_visible;
            }
        }
        private string _item_name_link_visible = "";

        public string ItemNameVisible {
            set {
                _item_name_visible = value;
                RaisePropertyChanged("ItemNameVisible");
            }
            get {
                return _item_name_visible;
            }
        }
        private string _item_name_visible = "";


        public double SourceNameWidth {
            set {
                _source_name_width = value;
                RaisePropertyChanged("SourceNameWidth");
            }
            get {
                return _source_name_width;
            }
        }
        private double _source_name_width = 100;

        //Progress Message
        public string Message {
            set {
                _message = value;
                RaisePropertyChanged("Message");
            }
            get {
                return _message;
            }
        }
        public string action_processing_message = null;
        private string _message = "";
        protected System.Windows.Media.ImageSource myIcon = null;

        /// <summary>
        /// This backing field is public, so assigning it directly bypasses the property and raises
        /// no notification. The same holds for _inside_view_item and _ignore_option_visible.
        /// </summary>
        public string _list_item_select_color = "";
        public string ListItemSelectColor {
            set {
                _list_item_select_color = value;
                RaisePropertyChanged("ListItemSelectColor");
            }
            get {
                return _list_item_select_color;
            }
        }
        public bool _inside_view_item = false;
        public bool InsideViewItem {
            set {
                _inside_view_item = value;
                RaisePropertyChanged("InsideViewItem");
            }
            get {
                return _inside_view_item;
            }
        }
        public string _ignore_option_visible = "";
        public string IgnoreOptionVisible
        {
            set {
                _ignore_option_visible = value;
                RaisePropertyChanged("IgnoreOptionVisible");
            }
            get {
                return _ignore_option_visible;
            }
        }
    }


}

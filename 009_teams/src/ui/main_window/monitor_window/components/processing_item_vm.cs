/*
 * A WPF view model for one item in a monitor window's processing list. Each bindable property
 * stores its value in a backing field and calls RaisePropertyChanged with the property's name so
 * bound controls refresh. The static formatted_size helper turns a byte count into a KB, MB or GB
 * label.
 */
using Serilog;
using Serilog.Events;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace teams.ui.main_window.monitor_window.components
{
    public class processing_item_vm : view_model
    {
        /// <summary>
        /// These public fields raise no change notification, so bound controls do not update when
        /// they change.
        /// </summary>
        public string model_type = "";
        public string monitor_id;
        public string item_context;
        public bool ignore_option_valid;
        /// <summary>
        /// This bool is stored apart from the string ItemNameLinkVisible, so setting one leaves the
        /// other unchanged.
        /// </summary>
        public bool item_name_link_visible;
        public string action_processing_message;

        private string _action_button_visibilty = "";
        /// <summary>
        /// The string passed to RaisePropertyChanged must match the property name exactly,
        /// misspelling included, or bindings will not update.
        /// </summary>
        public string ActionButtonVisibilty
        {
            get { return _action_button_visibilty; }
            set { _action_button_visibilty = value; this.RaisePropertyChanged("ActionButtonVisibilty"); }
        }

        private string _top_border_color = "";
        public string TopBorderColor
        {
            get { return _top_border_color; }
            set { _top_border_color= value; this.RaisePropertyChanged("TopBorderColor"); }
        }

        protected  ImageSource myIcon = null;
        public ImageSource MyIcon
        {
            // GetMyIcon returns null, so the field stays null and every read calls it again; this
            // lazy fill raises no notification.
            get { if (myIcon == null) myIcon = GetMyIcon(); return myIcon; }
            set { myIcon = value; this.RaisePropertyChanged("MyIcon"); }
        }
        public ImageSource GetMyIcon() { ImageSource img = null; return img; }

        private string _source_status = "";
        public string SourceStatus
        {
            get { return _source_status; }
            set { _source_status = value; this.RaisePropertyChanged("SourceStatus"); }
        }
        /// <summary>
        /// Both widths start at 100 until a caller sets them.
        /// </summary>
        private double _source_status_width = 100;
        public double SourceStatusWidth
        {
            get { return _source_status_width; }
            set { _source_status_width = value; this.RaisePropertyChanged("SourceStatusWidth"); }
        }
        private string _source_name = "";
        public string SourceName
        {
            get { return _source_name; }
            set { _source_name = value; this.RaisePropertyChanged("SourceName"); }
        }
        private string _item_name_link_visible = "";
        public string ItemNameLinkVisible
        {
            get { return _item_name_link_visible; }
            set { _item_name_link_visible = value; this.RaisePropertyChanged("ItemNameLinkVisible"); }
        }
        private string _item_name_visible = "";
        public string ItemNameVisible
        {
            get { return _item_name_visible; }
            set { _item_name_visible = value; this.RaisePropertyChanged("ItemNameVisible"); }
        }
        private double _source_name_width = 100;
        public double SourceNameWidth
        {
            get { return _source_name_width; }
            set { _source_name_width = value; this.RaisePropertyChanged("SourceNameWidth"); }
        }

        private string _message = "";
        public string Message
        {
            get { return _message; }
            set { _message = value; this.RaisePropertyChanged("Message"); }
        }

        public string _list_item_select_color;
        public string ListItemSelectColor
        {
            get { return _list_item_select_color; }
            set { _list_item_select_color = value; this.RaisePropertyChanged("ListItemSelectColor"); }
        }

        public bool _inside_view_item = false;
        public bool InsideViewItem
        {
            get { return _inside_view_item; }
            set { _inside_view_item = value; this.RaisePropertyChanged("InsideViewItem"); }
        }

        public string _ignore_option_visible;
        public string IgnoreOptionVisible
        {
            get { return _ignore_option_visible; }
            set { _ignore_option_visible = value; this.RaisePropertyChanged("IgnoreOptionVisible"); }
        }

        /// <summary>
        /// Divides by 1024 up to twice and labels the result by how many divisions were made, so
        /// the result is never null.
        /// </summary>
        public static string formatted_size(ulong size_in_bytes)
        {
            string r = null;
            float size = 0;
            string unit = "";
            if (size_in_bytes > 0)
            {
                // This is whole-number ulong division, so any remainder is dropped before the
                // value reaches the float; 500 bytes gives 0, which the next line raises to "1
                // KB".
                size = size_in_bytes / 1024;
                if (size == 0) size = 1;
                unit = "KB";
                // The comparisons are strict, so 1024 KB stays "1024 KB"; 3,000,000 bytes gives
                // 2929 KB, then 2.86 MB. Values past 1024 GB still show as GB.
                if (size > 1024) { size = size / 1024; unit = "MB"; if (size > 1024) { size = size / 1024; unit = "GB"; } }
            }
            else { size = 0; unit = "KB"; }
            switch (unit)
            {
                // The KB value is cast to int, so it shows with no decimals; 0 bytes shows as "0
                // KB".
                case "KB": r = ((int)size).ToString() + " " + unit; break;
                case "MB": r = size.ToString("0.00") + " " + unit; break;
                case "GB": r = size.ToString("0.00") + " " + unit; break;
            }
            return r;
        }
    }
}

namespace teams.ui.link_storage
{
    /// <summary>
    /// Bindable data for the authorize and deauthorize views: the dialog fields of the virtual
    /// drive view model plus the optional checkbox.
    /// </summary>
    public class link_storage_vm : teams.ui.virtual_drive.virtual_drive_vm
    {
        private string _checkbox_one_visible = "Collapsed";
        public string CheckboxOneVisible
        {
            get { return _checkbox_one_visible; }
            set { _checkbox_one_visible = value; this.RaisePropertyChanged("CheckboxOneVisible"); }
        }

        private string _checkbox_one_subject = "";
        public string CheckboxOneSubject
        {
            get { return _checkbox_one_subject; }
            set { _checkbox_one_subject = value; this.RaisePropertyChanged("CheckboxOneSubject"); }
        }

        private bool _button_two_enabled = true;
        public bool ButtonTwoEnabled
        {
            get { return _button_two_enabled; }
            set { _button_two_enabled = value; this.RaisePropertyChanged("ButtonTwoEnabled"); }
        }
    }
}

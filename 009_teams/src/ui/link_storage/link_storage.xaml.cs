using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace teams.ui.link_storage
{
    /// <summary>
    /// Interaction logic for link_storage.xaml: the authorize and deauthorize views of the Canopy
    /// account. Buttons dispatch their configured handler and event.
    /// </summary>
    public partial class link_storage : Window
    {
        public delegate void view_dispatch_delegate_handler(string window_name, string view_name, Dictionary<string, object> parameters);
        public event view_dispatch_delegate_handler view_dispatch_event;

        /// <summary>
        /// Set when the user cancels the authorize view; the sync monitor then holds the
        /// reauthorize prompt back for a day.
        /// </summary>
        public static bool user_canceled_authorization = false;

        public link_storage_vm link_storage_viewmodel;
        public loader.dialog_instance dialog_instance = null;
        public string view_name;
        public ArrayList selectedItems = new ArrayList();
        /// <summary>Set by the controller before it closes the window itself.</summary>
        public bool closed_by_controller = false;
        private bool checkbox_controls_continue = false;

        public link_storage(loader.dialog_instance dialog_instance, string view_name)
        {
            this.dialog_instance = dialog_instance;
            this.view_name = view_name;

            InitializeComponent();
            link_storage_viewmodel = new link_storage_vm();
            this.DataContext = link_storage_viewmodel;

            Closing += OnWindowClosing;

            link_storage_viewmodel.ButtonBarVisibility = "Visible";
            link_storage_viewmodel.ProcessingSpinnerVisibility = "Collapsed";
        }

        public void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!closed_by_controller)
                user_canceled();
            loader.Instance.dialog_closed(dialog_instance);
            Dictionary<string, object> dlgParams = new Dictionary<string, object>();
            dlgParams.Add("dialogInstance", dialog_instance);
            view_dispatch_event("", "cancel_dialog", dlgParams);
        }

        /// <summary>
        /// The window stays enabled while busy, so it can still be closed, which cancels a
        /// running sign-in.
        /// </summary>
        public void SetBusy()
        {
            Cursor = Cursors.Wait;
            link_storage_viewmodel.ButtonBarVisibility = "Collapsed";
            link_storage_viewmodel.ProcessingSpinnerVisibility = "Visible";
        }

        public void ClearBusy()
        {
            Cursor = null;
            link_storage_viewmodel.ButtonBarVisibility = "Visible";
            link_storage_viewmodel.ProcessingSpinnerVisibility = "Collapsed";
            dialog_instance.processing_status = (int)loader.dialog_instance.DIALOG_INPUT_STATUS.READY;
        }

        public void SetErrorModel(string error_message)
        {
            link_storage_viewmodel.ErrorMessage = error_message;
        }

        /// <summary>
        /// With checkbox_controls_continue the second button ("Skip") is enabled only while the
        /// box is ticked.
        /// </summary>
        public void SetCheckbox(string checkbox_subject, bool checkbox_controls_continue)
        {
            this.checkbox_controls_continue = checkbox_controls_continue;
            link_storage_viewmodel.CheckboxOneSubject = checkbox_subject;
            link_storage_viewmodel.CheckboxOneVisible = (checkbox_subject == "") ? "Collapsed" : "Visible";
            checkbox_one.IsChecked = false;
            link_storage_viewmodel.ButtonTwoEnabled = !checkbox_controls_continue || checkbox_subject == "";
        }

        /// <summary>
        /// Partial update: an empty string keeps the current value and the literal "null" clears
        /// it. The busy state and the button visibility are always reapplied.
        /// </summary>
        public void PatchModel(string title, string iconPath, string subject, string body, string buttonOneText, string buttonOneHandler, string buttonOneEvent, string buttonTwoText, string buttonTwoHandler, string buttonTwoEvent, bool displaySpinner)
        {
            if (title != "") link_storage_viewmodel.Title = patch(title);
            if (iconPath != "") link_storage_viewmodel.IconPath = patch(iconPath);
            if (subject != "") link_storage_viewmodel.Subject = patch(subject);
            if (body != "") link_storage_viewmodel.Body = patch(body);
            if (buttonOneText != "") link_storage_viewmodel.ButtonOneText = patch(buttonOneText);
            if (buttonOneHandler != "") link_storage_viewmodel.ButtonOneHandler = patch(buttonOneHandler);
            if (buttonOneEvent != "") link_storage_viewmodel.ButtonOneEvent = patch(buttonOneEvent);
            if (buttonTwoText != "") link_storage_viewmodel.ButtonTwoText = patch(buttonTwoText);
            if (buttonTwoHandler != "") link_storage_viewmodel.ButtonTwoHandler = patch(buttonTwoHandler);
            if (buttonTwoEvent != "") link_storage_viewmodel.ButtonTwoEvent = patch(buttonTwoEvent);

            if (displaySpinner)
                SetBusy();
            else
                ClearBusy();

            link_storage_viewmodel.ButtonOneVisibility = (link_storage_viewmodel.ButtonOneText == null || link_storage_viewmodel.ButtonOneText == "") ? "Collapsed" : "Visible";
            link_storage_viewmodel.ButtonTwoVisibility = (link_storage_viewmodel.ButtonTwoText == null || link_storage_viewmodel.ButtonTwoText == "") ? "Collapsed" : "Visible";
        }

        private static string patch(string value)
        {
            return (value == "null") ? "" : value;
        }

        private void Firstbutton_Click(object sender, RoutedEventArgs e)
        {
            button_dispatch(link_storage_viewmodel.ButtonOneHandler, link_storage_viewmodel.ButtonOneEvent);
        }

        private void Secondbutton_Click(object sender, RoutedEventArgs e)
        {
            button_dispatch(link_storage_viewmodel.ButtonTwoHandler, link_storage_viewmodel.ButtonTwoEvent);
        }

        private void button_dispatch(string handler, string event_name)
        {
            if (event_name == "cancel_dialog")
                user_canceled();
            else if (view_name == "authorize")
                user_canceled_authorization = false;

            dialog_instance.processing_status = (int)loader.dialog_instance.DIALOG_INPUT_STATUS.PROCESSING;
            Dictionary<string, object> dlgParams = new Dictionary<string, object>();
            dlgParams.Add("dialogInstance", dialog_instance);
            dlgParams.Add("selectedItems", selectedItems);
            dlgParams.Add("checkboxOneChecked", checkbox_one.IsChecked == true);
            view_dispatch_event(handler, event_name, dlgParams);
        }

        /// <summary>
        /// Cancelling the authorize view also stops the gateway registration that polls the
        /// daemon while the browser sign-in runs.
        /// </summary>
        private void user_canceled()
        {
            if (view_name != "authorize")
                return;
            user_canceled_authorization = true;
            teams.handlers.view_handlers.canopyMount.moduleConfig.registerGatewayStopRequest = true;
        }

        private void Checkbox_one_Click(object sender, RoutedEventArgs e)
        {
            if (checkbox_controls_continue)
                link_storage_viewmodel.ButtonTwoEnabled = (checkbox_one.IsChecked == true);
        }
    }
}

/*
 * Runs a confirmation window for unregistering a set of items, holding the caller's selectedItems
 * list alongside titles, texts and per-button handler and event names. Callers fill it with
 * SetModel, which also takes the folder to display, or adjust it with PatchModel; both end by
 * setting the busy state and hiding any button without text. The first button dispatches its
 * handler and event with the dialog instance and the selected items, and the second with the
 * dialog instance only. Closing reports to loader and dispatches cancel_dialog, and the buttons
 * set the shared dialog_instance's processing_status to PROCESSING until ClearBusy returns it to
 * READY.
 */
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace teams.ui.sync_mapping
{
    /// <summary>
    /// Interaction logic for unregister.xaml
    /// </summary>
    public partial class unregister : System.Windows.Window
    {
        // events //
        #region

        // view_dispatch_delegate_handler
        public delegate void view_dispatch_delegate_handler(string window_name, string view_name, Dictionary<string, object> parameters);

        // view dispatch event
        public event view_dispatch_delegate_handler view_dispatch_event;

        // properties //
        #region

        // view model
        public unregister_vm unregister_viewmodel;

        /// <summary>
        /// Passed in by the caller and sent in every dispatch under dialogInstance. Its
        /// processing_status is PROCESSING after either button and READY after ClearBusy.
        /// </summary>
        public loader.dialog_instance dialog_instance = null;
        #endregion
        #endregion

        #region dialog

        // Dialog constructor
        public unregister(loader.dialog_instance dialog_instance)
        {
            // Kept for the window's lifetime, because the button handlers, ClearBusy and
            // OnWindowClosing all read it.
            this.dialog_instance = dialog_instance;
            // These lines must stay in this order - init UI then get viewmodel
            InitializeComponent();                              // call before initializing the viewmodel
            unregister_viewmodel = new unregister_vm();         // view model magic
            // XAML bindings resolve against this view model, so the setters below and in SetModel
            // drive what the window shows.
            this.DataContext = unregister_viewmodel;            // view model magic
            
            // view setup
            Closing += OnWindowClosing;

            // default model setting
            unregister_viewmodel.ButtonBarVisibility = "Visible";
            unregister_viewmodel.ProcessingSpinnerVisibility = "Collapsed";
        }

        #endregion

        // dialog_closed //
        #region
        public void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Runs on every close, whether a button was used or not, and never cancels it. Loader
            // hears of the close before listeners get cancel_dialog with an empty window name.
            loader.Instance.dialog_closed(dialog_instance);

            var dico = new Dictionary<string, object>();
            dico.Add("dialogInstance", dialog_instance);
            view_dispatch_event("", "cancel_dialog", dico);
        }
        #endregion

        // busy / clear busy //
        #region
        public void SetBusy()
        {
            // Invoke blocks until the UI thread has run the body, so the window is disabled and
            // the spinner visible by the time SetBusy returns, even when it is called from another
            // thread.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                IsEnabled = false;
                Cursor = Cursors.Wait;

                unregister_viewmodel.ButtonBarVisibility = "Collapsed";
                unregister_viewmodel.ProcessingSpinnerVisibility = "Visible";
            });
        }
        public void ClearBusy()
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                IsEnabled = true;
                Cursor = null;

                unregister_viewmodel.ButtonBarVisibility = "Visible";
                unregister_viewmodel.ProcessingSpinnerVisibility = "Collapsed";

                // Clearing busy also hands the dialog back to input by marking it READY; SetBusy
                // leaves the status alone.
                dialog_instance.processing_status = (int)loader.dialog_instance.DIALOG_INPUT_STATUS.READY;
            });
        }

        #endregion

        // SetErrorModel // 
        #region
        public void SetErrorModel(string error_message)
        {
            // Marshalled to the UI thread so background work can report an error; a selection
            // change in the list clears it again.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                unregister_viewmodel.ErrorMessage = error_message;
            });
        }
        #endregion

        // default model utilities //
        #region

        // global model setting
        public void SetModel(ArrayList selectedItems, string title, string subject, string body, string unregisterFolder, string buttonOneText, string buttonOneHandler, string buttonOneEvent, string buttonTwoText, string buttonTwoHandler, string buttonTwoEvent, bool displaySpinner)
        {
            // Stores the caller's ArrayList reference, not a copy, so the list the first button
            // later dispatches is that same object.
            unregister_viewmodel.selectedItems = selectedItems;
            unregister_viewmodel.Title = title;
            unregister_viewmodel.Subject = subject;
            unregister_viewmodel.Body = body;
            // Only SetModel sets the folder text; PatchModel has no parameter for it, so the
            // folder keeps this value.
            unregister_viewmodel.UnregisterFolder = unregisterFolder; 
            unregister_viewmodel.ButtonOneText = buttonOneText;
            unregister_viewmodel.ButtonOneHandler = buttonOneHandler;
            unregister_viewmodel.ButtonOneEvent = buttonOneEvent;
            unregister_viewmodel.ButtonTwoText = buttonTwoText;
            unregister_viewmodel.ButtonTwoHandler = buttonTwoHandler;
            unregister_viewmodel.ButtonTwoEvent = buttonTwoEvent;

            // Every SetModel call fixes the busy state, and passing false also resets
            // processing_status to READY through ClearBusy.
            if(displaySpinner)
                SetBusy();
            else
                ClearBusy();

            // An empty button text collapses that button; for example, buttonTwoText "" leaves
            // only the first button visible.
            if (unregister_viewmodel.ButtonOneText == "")
                unregister_viewmodel.ButtonOneVisibility = "Collapsed";
            else
                unregister_viewmodel.ButtonOneVisibility = "Visible";

            if (unregister_viewmodel.ButtonTwoText == "")
                unregister_viewmodel.ButtonTwoVisibility = "Collapsed";
            else
                unregister_viewmodel.ButtonTwoVisibility = "Visible";
        }
        public void PatchModel(ArrayList selectedItems, string title, string subject, string body, string buttonOneText, string buttonOneHandler, string buttonOneEvent, string buttonTwoText, string buttonTwoHandler, string buttonTwoEvent, bool displaySpinner)
        {
            // A null list keeps the current one, so PatchModel offers no way to remove the stored
            // list.
            if (selectedItems != null)
                unregister_viewmodel.selectedItems = selectedItems;

            // The strings follow two sentinels: "" keeps the current value and "null" clears it.
            // Title is the exception, where "null" is stored as the literal text.
            if (title != "")
                unregister_viewmodel.Title = title;

            if (subject != "")
            {
                if (subject == "null")
                    unregister_viewmodel.Subject = "";
                else
                    unregister_viewmodel.Subject = subject;
            }

            if (body != "")
            {
                if (body == "null")
                    unregister_viewmodel.Body = "";
                else
                    unregister_viewmodel.Body = body;
            }

            if (buttonOneText != "")
            {
                if (buttonOneText == "null")
                    unregister_viewmodel.ButtonOneText = "";
                else
                    unregister_viewmodel.ButtonOneText = buttonOneText;
            }

            if (buttonOneHandler != "")
            {
                if (buttonOneHandler == "null")
                    unregister_viewmodel.ButtonOneHandler = "";
                else
                    unregister_viewmodel.ButtonOneHandler = buttonOneHandler;
            }

            if (buttonOneEvent != "")
            {
                if (buttonOneEvent == "null")
                    unregister_viewmodel.ButtonOneEvent = "";
                else
                    unregister_viewmodel.ButtonOneEvent = buttonOneEvent;
            }

            if (buttonTwoText != "")
            {
                if (buttonTwoText == "null")
                    unregister_viewmodel.ButtonTwoText = "";
                else
                    unregister_viewmodel.ButtonTwoText = buttonTwoText;
            }

            if (buttonTwoHandler != "")
            {
                if (buttonTwoHandler == "null")
                    unregister_viewmodel.ButtonTwoHandler = "";
                else
                    unregister_viewmodel.ButtonTwoHandler = buttonTwoHandler;
            }

            if (buttonTwoEvent != "")
            {
                if (buttonTwoEvent == "null")
                    unregister_viewmodel.ButtonTwoEvent = "";
                else
                    unregister_viewmodel.ButtonTwoEvent = buttonTwoEvent;
            }

            // Busy state has no keep option, so each patch must pass the displaySpinner value it
            // wants.
            if (displaySpinner)
                SetBusy();
            else
                ClearBusy();

            // Visibility follows the patched text: "null" for a button text hides the button,
            // while "" keeps it as it was.
            if (unregister_viewmodel.ButtonOneText == "")
                unregister_viewmodel.ButtonOneVisibility = "Collapsed";
            else
                unregister_viewmodel.ButtonOneVisibility = "Visible";

            if (unregister_viewmodel.ButtonTwoText == "")
                unregister_viewmodel.ButtonTwoVisibility = "Collapsed";
            else
                unregister_viewmodel.ButtonTwoVisibility = "Visible";
        }


        #endregion

        // interactions //
        #region
        private void Firstbutton_Click(object sender, RoutedEventArgs e)
        {
            // There is no validation here, so the first button always dispatches, sending the
            // stored selectedItems reference together with the dialog instance.
            dialog_instance.processing_status = (int)loader.dialog_instance.DIALOG_INPUT_STATUS.PROCESSING;

            var dico = new Dictionary<string, object>();
            dico.Add("dialogInstance", dialog_instance);
            dico.Add("selectedItems", unregister_viewmodel.selectedItems);
            view_dispatch_event(unregister_viewmodel.ButtonOneHandler, unregister_viewmodel.ButtonOneEvent, dico);
        }
        private void Secondbutton_Click(object sender, RoutedEventArgs e)
        {
            // Marks the same dialog instance as PROCESSING but adds no selectedItems entry to the
            // dictionary.
            dialog_instance.processing_status = (int)loader.dialog_instance.DIALOG_INPUT_STATUS.PROCESSING;

            var dico = new Dictionary<string, object>();
            dico.Add("dialogInstance", dialog_instance);
            view_dispatch_event(unregister_viewmodel.ButtonTwoHandler, unregister_viewmodel.ButtonTwoEvent, dico);
        }
        private void StorageProviders_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only clears the error text. The list's selection is not read here, and the items
            // dispatched are whatever selectedItems holds.
            unregister_viewmodel.ErrorMessage = "";
        }




        #endregion

    }
}

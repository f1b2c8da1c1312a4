/*
 * Runs a window where the user pairs a local folder with a storage path, then passes the result by
 * name to whoever listens on view_dispatch_event. Callers fill the window through SetModel or
 * PatchModel. These set the titles, texts and the handler and event names each button dispatches,
 * then set the busy state and hide any button that has no text. Return in either field and the
 * first button both go through process, which checks both paths before raising the first button's
 * handler and event; the second button raises its own names without checks. The dialog_instance
 * given to the constructor is shared state: handlers flip its processing_status, every dispatched
 * dictionary carries it, and closing reports it to loader.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;

namespace teams.ui.sync_mapping
{
    /// <summary>
    /// Interaction logic for sync_mapping.xaml
    /// </summary>
    public partial class sync_mapping : System.Windows.Window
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
        public sync_mapping_vm sync_mapping_viewmodel;

        /// <summary>
        /// Shared with the caller and with loader: handlers set its processing_status to PROCESSING
        /// before dispatching, and ClearBusy or any keystroke sets it back to READY. It travels in
        /// every dispatched dictionary under the key dialogInstance.
        /// </summary>
        public loader.dialog_instance dialog_instance = null;
        #endregion
        #endregion

        #region dialog

        // Dialog constructor
        public sync_mapping(loader.dialog_instance dialog_instance)
        {
            // Kept for the window's lifetime, because the handlers, ClearBusy and OnWindowClosing
            // all read or write it.
            this.dialog_instance = dialog_instance;
            // These lines must stay in this order - init UI then get viewmodel
            InitializeComponent();                              // call before initializing the viewmodel
            sync_mapping_viewmodel = new sync_mapping_vm();         // view model magic
            // Bindings in the XAML resolve against this view model, so later writes to its
            // properties are what change the visible window.
            this.DataContext = sync_mapping_viewmodel;            // view model magic

            // view setup
            Closing += OnWindowClosing;

            // default model setting
            sync_mapping_viewmodel.ButtonBarVisibility = "Visible";
            // A new window starts idle, with the buttons shown and the spinner hidden until a
            // caller asks for SetBusy.
            sync_mapping_viewmodel.ProcessingSpinnerVisibility = "Collapsed";
        }

        #endregion

        // dialog_closed //
        #region
        public void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Reports the close to loader first, then tells listeners with the fixed event name
            // cancel_dialog and an empty window name. This runs on every close, whatever closed
            // the window, and the close is never cancelled here.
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
            // Dispatcher.Invoke runs the body synchronously on the UI thread, so SetBusy can be
            // called from a worker thread. Disabling the whole window blocks further clicks and
            // keystrokes while the spinner replaces the button bar.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                IsEnabled = false;
                Cursor = Cursors.Wait;

                sync_mapping_viewmodel.ButtonBarVisibility = "Collapsed";
                sync_mapping_viewmodel.ProcessingSpinnerVisibility = "Visible";
            });
        }
        public void ClearBusy()
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                IsEnabled = true;
                Cursor = null;

                sync_mapping_viewmodel.ButtonBarVisibility = "Visible";
                sync_mapping_viewmodel.ProcessingSpinnerVisibility = "Collapsed";

                // Only ClearBusy, not SetBusy, touches processing_status: clearing busy also marks
                // the dialog READY for new input.
                dialog_instance.processing_status = (int)loader.dialog_instance.DIALOG_INPUT_STATUS.READY;
            });
        }

        #endregion

        // SetErrorModel // 
        #region
        public void SetErrorModel(string error_message)
        {
            // Marshalled to the UI thread like SetBusy, so a background task can report an error.
            // The text stays until a keystroke or the folder button clears it.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                sync_mapping_viewmodel.ErrorMessage = error_message;
            });
        }
        #endregion

        // default model utilities //
        #region

        // global model setting
        public void SetModel(string title, string subject, string body, string buttonOneText, string buttonOneHandler, string buttonOneEvent, string buttonTwoText, string buttonTwoHandler, string buttonTwoEvent, bool displaySpinner)
        {
            // Overwrites every field unconditionally, empty strings included; PatchModel is the
            // way to change only some of them.
            sync_mapping_viewmodel.Title = title;
            sync_mapping_viewmodel.Subject = subject;
            sync_mapping_viewmodel.Body = body;
            sync_mapping_viewmodel.ButtonOneText = buttonOneText;
            sync_mapping_viewmodel.ButtonOneHandler = buttonOneHandler;
            sync_mapping_viewmodel.ButtonOneEvent = buttonOneEvent;
            sync_mapping_viewmodel.ButtonTwoText = buttonTwoText;
            sync_mapping_viewmodel.ButtonTwoHandler = buttonTwoHandler;
            sync_mapping_viewmodel.ButtonTwoEvent = buttonTwoEvent;

            // Every call ends in one of the two, so the last call decides the busy state, and a
            // false value also resets processing_status to READY through ClearBusy.
            if(displaySpinner)
                SetBusy();
            else
                ClearBusy();

            // A button is shown only when it has text; for example, SetModel with buttonTwoText ""
            // collapses the second button and leaves a one-button dialog.
            if (sync_mapping_viewmodel.ButtonOneText == "")
                sync_mapping_viewmodel.ButtonOneVisibility = "Collapsed";
            else
                sync_mapping_viewmodel.ButtonOneVisibility = "Visible";

            if (sync_mapping_viewmodel.ButtonTwoText == "")
                sync_mapping_viewmodel.ButtonTwoVisibility = "Collapsed";
            else
                sync_mapping_viewmodel.ButtonTwoVisibility = "Visible";
        }
        /// <summary>
        /// An empty string means keep the current value, and the literal string "null" means clear
        /// it to empty. For example, PatchModel("", "null", "Done", ...) keeps Title, blanks
        /// Subject and sets Body to Done.
        /// </summary>
        public void PatchModel(string title, string subject, string body, string buttonOneText, string buttonOneHandler, string buttonOneEvent, string buttonTwoText, string buttonTwoHandler, string buttonTwoEvent, bool displaySpinner)
        {
            // Title has no clear case: passing "null" sets the title to the text null.
            if (title != "")
                sync_mapping_viewmodel.Title = title;

            if (subject != "")
            {
                if (subject == "null")
                    sync_mapping_viewmodel.Subject = "";
                else
                    sync_mapping_viewmodel.Subject = subject;
            }

            if (body != "")
            {
                if (body == "null")
                    sync_mapping_viewmodel.Body = "";
                else
                    sync_mapping_viewmodel.Body = body;
            }

            if (buttonOneText != "")
            {
                if (buttonOneText == "null")
                    sync_mapping_viewmodel.ButtonOneText = "";
                else
                    sync_mapping_viewmodel.ButtonOneText = buttonOneText;
            }

            if (buttonOneHandler != "")
            {
                if (buttonOneHandler == "null")
                    sync_mapping_viewmodel.ButtonOneHandler = "";
                else
                    sync_mapping_viewmodel.ButtonOneHandler = buttonOneHandler;
            }

            if (buttonOneEvent != "")
            {
                if (buttonOneEvent == "null")
                    sync_mapping_viewmodel.ButtonOneEvent = "";
                else
                    sync_mapping_viewmodel.ButtonOneEvent = buttonOneEvent;
            }

            if (buttonTwoText != "")
            {
                if (buttonTwoText == "null")
                    sync_mapping_viewmodel.ButtonTwoText = "";
                else
                    sync_mapping_viewmodel.ButtonTwoText = buttonTwoText;
            }

            if (buttonTwoHandler != "")
            {
                if (buttonTwoHandler == "null")
                    sync_mapping_viewmodel.ButtonTwoHandler = "";
                else
                    sync_mapping_viewmodel.ButtonTwoHandler = buttonTwoHandler;
            }

            if (buttonTwoEvent != "")
            {
                if (buttonTwoEvent == "null")
                    sync_mapping_viewmodel.ButtonTwoEvent = "";
                else
                    sync_mapping_viewmodel.ButtonTwoEvent = buttonTwoEvent;
            }

            // Unlike the text fields, busy state has no keep option, so every patch either sets it
            // or clears it.
            if (displaySpinner)
                SetBusy();
            else
                ClearBusy();

            // Visibility is recomputed from the patched text, so passing "null" for a button text
            // hides that button, while "" keeps its previous visibility.
            if (sync_mapping_viewmodel.ButtonOneText == "")
                sync_mapping_viewmodel.ButtonOneVisibility = "Collapsed";
            else
                sync_mapping_viewmodel.ButtonOneVisibility = "Visible";

            if (sync_mapping_viewmodel.ButtonTwoText == "")
                sync_mapping_viewmodel.ButtonTwoVisibility = "Collapsed";
            else
                sync_mapping_viewmodel.ButtonTwoVisibility = "Visible";
        }


        #endregion

        // interactions //
        #region
        private void Firstbutton_Click(object sender, RoutedEventArgs e)
        {
            // The first button and Return in either field share process, so both paths validate
            // the same way.
            process();
        }
        private void Secondbutton_Click(object sender, RoutedEventArgs e)
        {
            // Dispatches the second button's configured handler and event with only the dialog
            // instance, without looking at the folder fields.
            dialog_instance.processing_status = (int)loader.dialog_instance.DIALOG_INPUT_STATUS.PROCESSING;

            var dico = new Dictionary<string, object>();
            dico.Add("dialogInstance", dialog_instance);
            view_dispatch_event(sync_mapping_viewmodel.ButtonTwoHandler, sync_mapping_viewmodel.ButtonTwoEvent, dico);
        }
        private void AuthField1_KeyUp(object sender, KeyEventArgs e)
        {
            // Any key, not only Return, clears the error and marks the dialog READY, so the user
            // can retry after a rejected attempt.
            sync_mapping_viewmodel.ErrorMessage = "";
            dialog_instance.processing_status = (int)loader.dialog_instance.DIALOG_INPUT_STATUS.READY;
            if(e.Key == System.Windows.Input.Key.Return)
            {
                // Copies the box's text into the view model before process reads it, so Return
                // submits exactly what is typed in this field.
                sync_mapping_viewmodel.SyncFolderLocal = ((System.Windows.Controls.TextBox)sender).Text;
                process();
            }            
        }
        private void AuthField2_KeyUp(object sender, KeyEventArgs e)
        {
            sync_mapping_viewmodel.ErrorMessage = "";
            dialog_instance.processing_status = (int)loader.dialog_instance.DIALOG_INPUT_STATUS.READY;
            if (e.Key == System.Windows.Input.Key.Return)
            {
                // Same as the first field but for the remote path, which process checks first.
                sync_mapping_viewmodel.SyncFolderRemote = ((System.Windows.Controls.TextBox)sender).Text;
                process();
            }
        }

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure: remote path, then local path,
        /// then whether the local folder exists on disk. For example, both fields empty gives
        /// "Storage Path is required", and a typed but missing local folder gives "Folder Path is
        /// not valid".
        /// </summary>
        private void process()
        {
            var syncFolderLocal = sync_mapping_viewmodel.SyncFolderLocal;
            var syncFolderRemote = sync_mapping_viewmodel.SyncFolderRemote;

            if (syncFolderRemote == null || syncFolderRemote.Length == 0)
            {
                sync_mapping_viewmodel.ErrorMessage = "Storage Path is required";
            }
            else if (syncFolderLocal == null || syncFolderLocal.Length == 0)
            {
                sync_mapping_viewmodel.ErrorMessage = "Folder Path is required";
            }
            else if (!System.IO.Directory.Exists(@syncFolderLocal))
            {
                sync_mapping_viewmodel.ErrorMessage = "Folder Path is not valid";
            }
            else
            {
                // Only a fully valid pair reaches here. The status goes to PROCESSING, and the
                // first button's handler and event receive both paths plus the dialog instance.
                dialog_instance.processing_status = (int)loader.dialog_instance.DIALOG_INPUT_STATUS.PROCESSING;
                var dico = new Dictionary<string, object>();
                dico.Add("dialogInstance", dialog_instance);
                dico.Add("syncFolderLocal", syncFolderLocal);
                dico.Add("syncFolderRemote", syncFolderRemote);
                view_dispatch_event(sync_mapping_viewmodel.ButtonOneHandler, sync_mapping_viewmodel.ButtonOneEvent, dico);
            }
        }

        private void FolderSelectButton_Click(object sender, RoutedEventArgs e)
        {
            sync_mapping_viewmodel.ErrorMessage = "";
            dialog_instance.processing_status = (int)loader.dialog_instance.DIALOG_INPUT_STATUS.READY;

            var selectedPath = sync_mapping_viewmodel.SyncFolderLocal;

            // Only the empty string is replaced by the desktop folder; any other stored path is
            // offered as the starting folder as it is.
            if (sync_mapping_viewmodel.SyncFolderLocal == "")
            {
                selectedPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + System.IO.Path.DirectorySeparatorChar;
            }

            System.Windows.Forms.FolderBrowserDialog folderDlg = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Select the Folder Path",
                SelectedPath = selectedPath,
                ShowNewFolderButton = true
            };

            // Cancelling the browser leaves SyncFolderLocal as it was. The chosen folder is not
            // checked here, because process checks it on submit.
            if (folderDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                sync_mapping_viewmodel.SyncFolderLocal = folderDlg.SelectedPath;
            }
        }

        private void FolderSelectButton_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Cursor = Cursors.Hand;
        }

        private void FolderSelectButton_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Setting Cursor to null drops the hover hand and returns to the window's default
            // cursor.
            Cursor = null;
        }

        
        #endregion

    }
}

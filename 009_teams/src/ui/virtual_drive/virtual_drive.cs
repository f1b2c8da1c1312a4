/*
 * Shows a drive-letter picker for a virtual drive, with two configurable buttons whose handler and
 * event names are forwarded through view_dispatch_event. SetModel or PatchModel fill the
 * viewmodel's text and button routing, and SetModelVirtualDrive builds the picker entries from
 * volume information. The shared dialog_instance goes into every dispatched parameter dictionary.
 * Its processing_status is set to 1 when a button dispatches and reset to 0 by ClearBusy.
 * view_dispatch_event is raised without a check, so a handler must be attached before a button is
 * clicked or the window closes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using teams.services;
using welderix.Util;

namespace teams.ui.virtual_drive
{
    /// <summary>
    /// Interaction logic for virtual_drive.xaml
    /// </summary>
    public partial class virtual_drive : Window
    {
        /// <summary>
        /// Button clicks pass the viewmodel's ButtonOneHandler or ButtonTwoHandler as window_name
        /// and the matching event as view_name; closing passes an empty window name and
        /// "cancel_dialog".
        /// </summary>
        public delegate void view_dispatch_delegate_handler(string window_name, string view_name, Dictionary<string, Object> parameters);
        public event view_dispatch_delegate_handler view_dispatch_event;

        /// <summary>
        /// Set as the DataContext in the constructor, so the window's bindings read the visibility
        /// strings, texts and error message from it.
        /// </summary>
        public virtual_drive_vm virtual_drive_viewmodel;

        /// <summary>
        /// Handed to loader.Instance.dialog_closed on closing and sent under the key
        /// "dialogInstance" with every dispatch.
        /// </summary>
        public loader.dialog_instance dialog_instance = null;

        /// <summary>
        /// Holds the last list given to SetModelVirtualDrive; each entry must be a
        /// DevicePathMapper.VolumeInfo, since entries are cast to that type.
        /// </summary>
        private ArrayList volumeInformation;

        public virtual_drive(loader.dialog_instance dialog_instance)
        {
            this.dialog_instance = dialog_instance;

            InitializeComponent();

            // The viewmodel is created after InitializeComponent and then set as DataContext, so
            // bindings attach to this instance.
            virtual_drive_viewmodel = new virtual_drive_vm();
            this.DataContext = virtual_drive_viewmodel;

            // Register for the Closing event so we can notify the viewmodel
            // that the window is going away.
            Closing += OnWindowClosing;

            // Starts in the idle state: buttons shown, spinner hidden, matching what ClearBusy
            // sets.
            virtual_drive_viewmodel.ButtonBarVisibility = "Visible";
            virtual_drive_viewmodel.ProcessingSpinnerVisibility = "Collapsed";
        }

        /// <summary>
        /// Notifies the loader first, then dispatches "cancel_dialog"; e.Cancel is never set, so
        /// the close always proceeds.
        /// </summary>
        public void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            loader.Instance.dialog_closed(dialog_instance);
            Dictionary<string, System.Object> dlgParams = new Dictionary<string, Object>();
            dlgParams.Add("dialogInstance", dialog_instance);
            view_dispatch_event("", "cancel_dialog", dlgParams);
        }

        public void SetBusy()
        {
            // Dispatcher.Invoke lets background code call this; it blocks until the UI thread has
            // disabled the window and swapped the button bar for the spinner.
            Application.Current.Dispatcher.Invoke(delegate
            {
                IsEnabled = false;
                Cursor = Cursors.Wait;
                
                virtual_drive_viewmodel.ButtonBarVisibility = "Collapsed";
                virtual_drive_viewmodel.ProcessingSpinnerVisibility = "Visible";
            });
        }

        public void ClearBusy()
        {
            Application.Current.Dispatcher.Invoke(delegate
            {
                IsEnabled = true;
                Cursor = null;

                virtual_drive_viewmodel.ButtonBarVisibility = "Visible";
                virtual_drive_viewmodel.ProcessingSpinnerVisibility = "Collapsed";
                // Resets the flag that the click handlers set to 1, marking the dialog as no
                // longer processing.
                dialog_instance.processing_status = 0;
            });
        }

        /// <summary>
        /// Marshals onto the UI thread so the error text can be set from any thread.
        /// </summary>
        public void SetErrorModel(string error_message)
        {
            Application.Current.Dispatcher.Invoke(delegate
            {
                virtual_drive_viewmodel.ErrorMessage = error_message;
            });
        }

        /// <summary>
        /// Replaces every text and routing field, even with empty strings, unlike PatchModel.
        /// </summary>
        public void SetModel(
            string title,
            string subject,
            string body,
            string buttonOneText,
            string buttonOneHandler,
            string buttonOneEvent,
            string buttonTwoText,
            string buttonTwoHandler,
            string buttonTwoEvent,
            bool displaySpinner)
        {
            virtual_drive_viewmodel.Title = title;
            virtual_drive_viewmodel.Subject = subject;
            virtual_drive_viewmodel.Body = body;

            virtual_drive_viewmodel.ButtonOneText = buttonOneText;
            virtual_drive_viewmodel.ButtonOneHandler = buttonOneHandler;
            virtual_drive_viewmodel.ButtonOneEvent = buttonOneEvent;

            virtual_drive_viewmodel.ButtonTwoText = buttonTwoText;
            virtual_drive_viewmodel.ButtonTwoHandler = buttonTwoHandler;
            virtual_drive_viewmodel.ButtonTwoEvent = buttonTwoEvent;

            if (displaySpinner)
                SetBusy();
            else
                ClearBusy();

            // Button visibility comes only from its text: an empty text collapses the button.
            if (virtual_drive_viewmodel.ButtonOneText == "") 
                virtual_drive_viewmodel.ButtonOneVisibility = "Collapsed";
            else
                virtual_drive_viewmodel.ButtonOneVisibility = "Visible";

            if (virtual_drive_viewmodel.ButtonTwoText == "")
                virtual_drive_viewmodel.ButtonTwoVisibility = "Collapsed";
            else
                virtual_drive_viewmodel.ButtonTwoVisibility = "Visible";
        }

        /// <summary>
        /// Builds the picker entries on the UI thread and preselects either the mounted drive or
        /// "O:".
        /// </summary>
        public void SetModelVirtualDrive(
            ArrayList volumeInformation,
            string virtualDriveMounted)
        {
            Application.Current.Dispatcher.Invoke(delegate
            {
                string virtualDriveMountedString = "";

                this.volumeInformation = volumeInformation;

                // Reserves one extra slot for a "None" entry when a drive is mounted. For example,
                // three volumes with a mounted path give four entries: "None" at index 0 and the
                // volumes at 1 to 3.
                int slotForVirtualDriveMounted = 0;
                if ((virtualDriveMounted != "") && (virtualDriveMounted != "None"))
                    slotForVirtualDriveMounted = 1;

                // Make an array to hold it
                string[] myDriveList = new string[this.volumeInformation.Count + slotForVirtualDriveMounted];

                // k is only 0 or 1 and is fixed before the loop, acting as the offset that places
                // volumes after the optional "None".
                int k = 0;

                // Put in virtual drive None option if already mounted
                if ((virtualDriveMounted != "") && (virtualDriveMounted != "None"))
                {
                    myDriveList[k++] = "None";
                }

                // Put in the option slots
                for (int i = 0; i < volumeInformation.Count; i++)
                {
                    DevicePathMapper.VolumeInfo v = (DevicePathMapper.VolumeInfo)volumeInformation[i];

                    string driveDescription = "";

                    // For any locked volumes, mark them as (Unavailable)
                    if (v.volumeType == DevicePathMapper.VolumeInfo.VolumeTypeEnum.vte_device)
                    {
                        driveDescription = "(Unavailable)";
                        // The tab-separated label is kept in the entry text, and process() rejects
                        // any entry that contains "Unavailable" or "Current".
                        myDriveList[k + i] = string.Format("{0}\t{1}", v.driveLetter, driveDescription);
                    }

                    // For any subst volumes, mark them as (Unavailable), unless it's what is currently mounted
                    else if (v.volumeType == DevicePathMapper.VolumeInfo.VolumeTypeEnum.vte_symbolic)
                    {
                        // The match is against devicePath, not the drive letter, so
                        // virtualDriveMounted must carry the device path.
                        if (virtualDriveMounted == v.devicePath)
                        {
                            driveDescription = "(Current)";
                            // If no symbolic volume matches, this string stays "", and the picker
                            // is later given "" as its selected value.
                            virtualDriveMountedString = string.Format("{0}\t{1}", v.driveLetter, driveDescription);
                        }
                        else
                        {
                            driveDescription = "(Unavailable)";
                        }

                        myDriveList[k + i] = string.Format("{0}\t{1}", v.driveLetter, driveDescription);
                    }

                    // Everything else is available
                    else
                    {
                        // Only unlabelled entries are plain drive letters, so these are the only
                        // ones process() dispatches.
                        myDriveList[k + i] = string.Format("{0}", v.driveLetter);
                    }
                }

                // Set it in the picker
                VirtualDrivePicker.ItemsSource = myDriveList;

                // If virtual drive not yet mounted, use default fallback
                if ((virtualDriveMounted == "") || (virtualDriveMounted == "None"))
                {
                    // By default, set to O:
                    VirtualDrivePicker.SelectedValue = "O:";
                }
                else
                {
                    VirtualDrivePicker.SelectedValue = virtualDriveMountedString;
                }

                // A fresh list clears any earlier validation message.
                virtual_drive_viewmodel.ErrorMessage = "";
            });
        }

        /// <summary>
        /// Merges into the current model: "" leaves a field unchanged and the literal "null" clears
        /// it to "". Title has no "null" case, so passing "null" sets the title to the text null.
        /// </summary>
        public void PatchModel(
            string title,
            string subject,
            string body,
            string buttonOneText,
            string buttonOneHandler,
            string buttonOneEvent,
            string buttonTwoText,
            string buttonTwoHandler,
            string buttonTwoEvent,
            bool displaySpinner)
        {
            if (title != "") virtual_drive_viewmodel.Title = title;

            if (subject != "")
            {
                if (subject == "null") virtual_drive_viewmodel.Subject = "";
                else virtual_drive_viewmodel.Subject = subject;
            }

            if (body != "")
            {
                if (body == "null") virtual_drive_viewmodel.Body = "";
                else virtual_drive_viewmodel.Body = body;
            }

            if (buttonOneText != "")
            {
                if (buttonOneText == "null") virtual_drive_viewmodel.ButtonOneText = "";
                else virtual_drive_viewmodel.ButtonOneText = buttonOneText;
            }

            if (buttonOneHandler != "")
            {
                if (buttonOneHandler == "null") virtual_drive_viewmodel.ButtonOneHandler = "";
                else virtual_drive_viewmodel.ButtonOneHandler = buttonOneHandler;
            }

            if (buttonOneEvent != "")
            {
                if (buttonOneEvent == "null") virtual_drive_viewmodel.ButtonOneEvent = "";
                else virtual_drive_viewmodel.ButtonOneEvent = buttonOneEvent;
            }

            if (buttonTwoText != "")
            {
                if (buttonTwoText == "null") virtual_drive_viewmodel.ButtonTwoText = "";
                else virtual_drive_viewmodel.ButtonTwoText = buttonTwoText;
            }

            if (buttonTwoHandler != "")
            {
                if (buttonTwoHandler == "null") virtual_drive_viewmodel.ButtonTwoHandler = "";
                else virtual_drive_viewmodel.ButtonTwoHandler = buttonTwoHandler;
            }

            if (buttonTwoEvent != "")
            {
                if (buttonTwoEvent == "null") virtual_drive_viewmodel.ButtonTwoEvent = "";
                else virtual_drive_viewmodel.ButtonTwoEvent = buttonTwoEvent;
            }

            // Unlike the text fields, the spinner state is always applied.
            if (displaySpinner)
                SetBusy();
            else
                ClearBusy();

            // Visibility is recomputed from the merged text, so clearing a button's text with
            // "null" hides that button.
            if (virtual_drive_viewmodel.ButtonOneText == "")
                virtual_drive_viewmodel.ButtonOneVisibility = "Collapsed";
            else
                virtual_drive_viewmodel.ButtonOneVisibility = "Visible";

            if (virtual_drive_viewmodel.ButtonTwoText == "")
                virtual_drive_viewmodel.ButtonTwoVisibility = "Collapsed";
            else
                virtual_drive_viewmodel.ButtonTwoVisibility = "Visible";

        }

        /// <summary>
        /// The first button goes through validation in process() instead of dispatching directly.
        /// </summary>
        private void Firstbutton_Click(object sender, RoutedEventArgs e)
        {
            process();
        }

        /// <summary>
        /// The second button dispatches without validation and without the selected drive; its
        /// parameters hold only the dialog instance.
        /// </summary>
        private void Secondbutton_Click(object sender, RoutedEventArgs e)
        {
            dialog_instance.processing_status = 1;
            Dictionary<string, System.Object> dlgParams = new Dictionary<string, object>();
            dlgParams.Add("dialogInstance", dialog_instance);
            view_dispatch_event(virtual_drive_viewmodel.ButtonTwoHandler, 
                                virtual_drive_viewmodel.ButtonTwoEvent, 
                                dlgParams);
}

    /// <summary>
    /// Validation order matters: "Current" is tested before "Unavailable". The "None" entry passes
    /// and is dispatched as the text "None".
    /// </summary>
    private void process()
        {
            String selectedVirtualDrive = VirtualDrivePicker.SelectedValue as string;

            // Don't accept nothing
            if (selectedVirtualDrive == null || selectedVirtualDrive.Length == 0)
            {
                virtual_drive_viewmodel.ErrorMessage = "Virtual Drive is required";
            }

            // If it's current, don't allow the change
            else if (selectedVirtualDrive.Contains("Current"))
            {
                virtual_drive_viewmodel.ErrorMessage = "Cannot change to the currently assigned drive mount.";
            }

            // If it's unavailable, don't allow the selection
            else if (selectedVirtualDrive.Contains("Unavailable"))
            {
                virtual_drive_viewmodel.ErrorMessage = "Cannot assign to an unavailable drive letter.";
            }

            else
            {
                // Set that we're doing processing
                dialog_instance.processing_status = 1;

                // Invoke the action from the viewmodel
                Dictionary<string, System.Object> dlgParams = new Dictionary<string, object>();
                dlgParams.Add("dialogInstance", dialog_instance);
                dlgParams.Add("selectedVirtualDrive", selectedVirtualDrive);
                // A valid selection such as "O:" is sent as-is under "selectedVirtualDrive",
                // routed by button one's handler and event.
                view_dispatch_event(virtual_drive_viewmodel.ButtonOneHandler, virtual_drive_viewmodel.ButtonOneEvent, dlgParams);
            }
        }

        /// <summary>
        /// Clears the validation message as soon as any entry is selected, before the user clicks
        /// again.
        /// </summary>
        private void VirtualDrivePicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            String selectedVirtualDrive = VirtualDrivePicker.SelectedValue as string;
            if (selectedVirtualDrive != null)
            {
                virtual_drive_viewmodel.ErrorMessage = "";
            }
        }
    }
}

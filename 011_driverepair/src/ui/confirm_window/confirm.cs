/*
 * Shows a topmost confirmation dialog whose text, buttons, checkboxes and spinner are bound to a
 * confirm_vm view model. A controller fills it through SetModel, which stores one context
 * dictionary per button naming the window and view to open next. Message text may carry
 * /RunNormal, /RunBold and /RunItalic markers, which format_text_block turns into styled runs.
 * Each button handler writes a status code into the shared loader dialog instance (1 continue, -1
 * cancel or third action, -2 closed by the window) and raises view_dispatch_event with the target
 * window, view and parameters. The event_processed flag keeps a cancel click and the Closing event
 * that follows it from dispatching twice, and the loader is told each time the window closes.
 */
using drive_repair.ui.confirm_window;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace drive_repair.ui.confirm_window
{
    //Confirm Class
    //  confirm dialog
    public partial class confirm : Window
    {
        /// <summary>
        /// Signature used to hand a follow-up request on: the name of the window to open, the view
        /// inside it and the parameters for that view.
        /// </summary>
        public delegate void view_dispatch_delegate_handler(string window_name, string view_name, Dictionary<string, object> parameters);

        /// <summary>
        /// Raised by the continue, cancel, third action and closing handlers; it is invoked without
        /// a null check, so a subscriber must be attached before any of these can run.
        /// </summary>
        public event view_dispatch_delegate_handler view_dispatch_event;

        /// <summary>
        /// Bound as DataContext, so every property set on it in SetModel drives visibility and text
        /// in the XAML; it also holds the three process context dictionaries and the checkbox
        /// states.
        /// </summary>
        public confirm_vm confirm_viewmodel;

        /// <summary>
        /// Shared with the loader: handlers write processing_successful and processing_status into
        /// it, and it is passed back to loader.Instance.dialog_closed and inside the continue and
        /// third action parameters.
        /// </summary>
        public loader.dialog_instance dialog_instance = null;

        // used to stop both event handlers from having an effect
        public bool event_processed = false;

        //Constructor
        //  param name = instance
        //      dialog instance tracked by the loader
        public confirm(loader.dialog_instance instance)
        {
            // store instance in Window
            dialog_instance = instance;

            // Must run before anything touches named controls such as add_folder_button or the
            // text blocks used later by SetModel.
            InitializeComponent();
            // Routes every close, including the Close() issued by the cancel handler, through
            // OnWindowClosing so the loader always hears about it.
            Closing += OnWindowClosing;

            // The view model is created after InitializeComponent and only then assigned as
            // DataContext, so bindings see the default button texts set next.
            confirm_viewmodel = new confirm_vm();

            // start with default values
            confirm_viewmodel.ContinueButtonText = "Continue";
            // These defaults stay in place when SetModel is called with null button texts.
            confirm_viewmodel.CancelButtonText = "Cancel";

            // From here on, XAML bindings resolve against confirm_viewmodel.
            this.DataContext = confirm_viewmodel;

            // this keeps it at the top. needed to debug items that block one their invocation. a dialog dispatching another window for example
            Topmost = true;

            // Cleared so the first close that is not preceded by a cancel click still sends the
            // cancel dispatch.
            event_processed = false;
        }

        // Forces closure before termination
        //  config when applications is abnormitally terminated
        public void OnWindowClosing(object sender, CancelEventArgs e)
        {
            // ensures cancel event is sent to windows controller
            if (!event_processed)
            {
                // Set before dispatching so that a re-entrant close during the dispatch cannot run
                // this block a second time.
                event_processed = true;

                // update the dispatched instance with cancel status
                dialog_instance.processing_successful = false;
                // -2 marks a close by the window itself, distinct from -1 for the cancel button.
                // The continue handler does not set event_processed, so a close after a continue
                // click still comes through here and overwrites status 1 with -2.
                dialog_instance.processing_status = -2;

                // Requires SetModel to have stored a cancel context holding cancelWindow,
                // cancelView and cancelParameters; the casts assume a string, a string and a
                // Dictionary<string, Object>.
                string cancel_window = (string)confirm_viewmodel.cancel_process_context["cancelWindow"];
                string cancel_view = (string)confirm_viewmodel.cancel_process_context["cancelView"];
                // This is the caller's own dictionary, so the entry added below stays in it after
                // the dialog closes.
                Dictionary<string, Object> cancel_parameters = (Dictionary<string, Object>)confirm_viewmodel.cancel_process_context["cancelParameters"];

                // record closing event
                cancel_parameters.Add("OnWindowClosing", "userClosedDialog");

                // The same cancel target as the cancel button receives, but its parameters carry
                // the extra OnWindowClosing entry so the receiver can tell the two apart.
                view_dispatch_event(cancel_window, cancel_view, cancel_parameters);

            }

            // let loader know dialog instance has closed
            loader.Instance.dialog_closed(dialog_instance);

        }

        // Used by Window Controller for initalizing window with state information
        public void SetModel(string title,
                             string message_body = null,
                             string bold_message_subject = null,
                             string display_cancel_button = null,
                             string continue_button_text = null,
                             string cancel_button_text = null,
                             Dictionary<string, Object> continue_process_context = null,
                             Dictionary<string, Object> cancel_process_context = null,
                             string spinner_visible = null,
                             Dictionary<string, Object> third_action_process_context = null,
                             string third_action_button_text = null,
                             string display_third_action_button = null,
                             string checkbox_one_subect = null,
                             string checkbox_one_detail = null,
                             string checkbox_two_subect = null,
                             string checkbox_two_detail = null )
        {
          

            // Every argument follows the same rule: null leaves the current view model value as it
            // is, so SetModel can be called again to change only some fields.
            if (title != null)
                confirm_viewmodel.Title = title;

            // Button text is stored here; the width choice further down checks only the arguments
            // of this call.
            if (continue_button_text != null)
                confirm_viewmodel.ContinueButtonText = continue_button_text;

            if (third_action_button_text != null)
                confirm_viewmodel.ThirdActionButtonText = third_action_button_text;

            // Body and subject are rendered into separate text blocks; each call to
            // format_text_block clears its own block first.
            if (message_body != null)
                format_text_block(message_body, false, true);

            if (bold_message_subject != null)
                format_text_block(bold_message_subject, true, false);

            // An empty or null subject hides the checkbox, and the detail text is then left as it
            // was.
            if (checkbox_one_subect != null && checkbox_one_subect != "")
            {
                confirm_viewmodel.CheckboxOneVisible = "Visible";
                confirm_viewmodel.CheckboxOneSubject = checkbox_one_subect;
                confirm_viewmodel.CheckboxOneDetail = checkbox_one_detail;
            }
            else
            {
                confirm_viewmodel.CheckboxOneVisible = "Collapsed";
            }


            // Same rule as the first checkbox.
            if (checkbox_two_subect != null && checkbox_two_subect != "")
            {
                confirm_viewmodel.CheckboxTwoVisible = "Visible";
                confirm_viewmodel.CheckboxTwoSubject = checkbox_two_subect;
                confirm_viewmodel.CheckboxTwoDetail = checkbox_two_detail;

                // Makes room for the second checkbox row; the height grows by 30 on every call
                // that shows it, so repeated calls keep enlarging the window.
                this.Height = this.Height + 30;
            }
            else
            {
                confirm_viewmodel.CheckboxTwoVisible = "Collapsed";
            }

            // Assigned before the button width logic below, which reads DisplayCancelButton to
            // pick a margin.
            if (display_cancel_button != null)
                confirm_viewmodel.DisplayCancelButton = display_cancel_button;

            if (display_third_action_button != null)
                confirm_viewmodel.DisplayThirdActionButton = display_third_action_button;

            if (cancel_button_text != null)
                confirm_viewmodel.CancelButtonText = cancel_button_text;

            // store okay data
            if (continue_process_context != null)
                confirm_viewmodel.continue_process_context = continue_process_context;

            // store cancel data
            if (cancel_process_context != null)
                confirm_viewmodel.cancel_process_context = cancel_process_context;

            // store third action data
            if (third_action_process_context != null)
                confirm_viewmodel.third_action_process_context = third_action_process_context;

            // default to simple message
            if (bold_message_subject != null)
            {
                // With a bold subject present, the subject layout replaces the simple message
                // layout.
                confirm_viewmodel.BoldMessageVisible = "Visible";
                confirm_viewmodel.SimpleMessageVisible = "Collapsed";
            }
            else
            {
                confirm_viewmodel.BoldMessageVisible = "Collapsed";
                confirm_viewmodel.SimpleMessageVisible = "Visible";
            }

            // set the width of button
            if (continue_button_text != null && continue_button_text.Length > 11
                    || cancel_button_text != null && cancel_button_text.Length > 11)
            {
                // Large buttons are chosen when either text is longer than 11 characters:
                // "Continue" (8) keeps medium buttons, while "Repair and restart" (18) switches to
                // large.
                confirm_viewmodel.LargeButtonVisible = "Visible";
                confirm_viewmodel.MediumButtonVisible = "Collapsed";
            }
            else
            {
                confirm_viewmodel.LargeButtonVisible = "Collapsed";
                confirm_viewmodel.MediumButtonVisible = "Visible";

                // With the cancel button collapsed, add_folder_button gets a 20 unit right margin
                // instead of 5.
                if (confirm_viewmodel.DisplayCancelButton == "Collapsed")
                    add_folder_button.Margin = new Thickness(0, 0, 20, 0);
                else
                    add_folder_button.Margin = new Thickness(0, 0, 5, 0);

            }

            // spinner defaults to be invisible - should be always invisible until Okay button is clicked
            if (spinner_visible != null)
                confirm_viewmodel.SpinnerVisible = spinner_visible;
        }

        // formats message_body based on run tags
        private void format_text_block(string message_body, bool format_subject, bool format_body)
        {
            // Body takes precedence: if both flags were true only the body block would be cleared
            // and filled.
            if (format_body)
                textblock_message_body.Inlines.Clear();
            else if (format_subject)
                textblock_message_subject.Inlines.Clear();

            // A leading /RunNormal marker makes the first pass emit an empty normal run and leaves
            // the first real fragment styled as normal. Each marker styles the text that follows
            // it, up to the next marker.
            string temp_string = "/RunNormal" + message_body;
            string transition_tag = "/RunNormal";

            // Each pass finds the earliest marker, emits the text before it using the style of the
            // previous marker, then continues after it. Trace for "Delete /RunBoldall
            // files/RunNormal now": runs "" normal, "Delete " normal, "all files" bold, " now"
            // normal.
            do
            {
                string _message = "";
                string _temp_string = "";
                string _transition_tag = "";

                // No two markers can start at the same index because their texts differ within the
                // first five characters, so the comparisons below always find one earliest marker.
                int RunNormal_location = temp_string.IndexOf("/RunNormal");
                int RunItalic_location = temp_string.IndexOf("/RunItalic");
                int RunBold_location = temp_string.IndexOf("/RunBold");

                // get fragement to write
                if (RunNormal_location == -1 && RunItalic_location == -1 && RunBold_location == -1)
                {
                    // Last fragment: with no markers left, the whole remainder is emitted and the
                    // loop ends.
                    _message = temp_string;
                    temp_string = "";
                }
                else if (RunNormal_location != -1 && RunItalic_location != -1 && RunBold_location != -1)
                {
                    if (RunNormal_location < RunItalic_location && RunNormal_location < RunBold_location)
                    {
                        _message = temp_string.Substring(0, RunNormal_location);
                        // 10 is the length of "/RunNormal" and of "/RunItalic"; 8 is the length of
                        // "/RunBold".
                        _temp_string = temp_string.Substring(RunNormal_location + 10);
                        _transition_tag = "/RunNormal";
                    }
                    else if (RunItalic_location < RunBold_location)
                    {
                        _message = temp_string.Substring(0, RunItalic_location);
                        _temp_string = temp_string.Substring(RunItalic_location + 10);
                        _transition_tag = "/RunItalic";
                    }
                    else
                    {
                        _message = temp_string.Substring(0, RunBold_location);
                        _temp_string = temp_string.Substring(RunBold_location + 8);
                        _transition_tag = "/RunBold";
                    }
                }
                else if (RunNormal_location != -1 && RunItalic_location != -1)
                {
                    if (RunNormal_location < RunItalic_location)
                    {
                        _message = temp_string.Substring(0, RunNormal_location);
                        _temp_string = temp_string.Substring(RunNormal_location + 10);
                        _transition_tag = "/RunNormal";
                    }
                    else
                    {
                        _message = temp_string.Substring(0, RunItalic_location);
                        _temp_string = temp_string.Substring(RunItalic_location + 10);
                        _transition_tag = "/RunItalic";
                    }
                }
                else if (RunNormal_location != -1 && RunBold_location != -1)
                {
                    if (RunNormal_location < RunBold_location)
                    {
                        _message = temp_string.Substring(0, RunNormal_location);
                        _temp_string = temp_string.Substring(RunNormal_location + 10);
                        _transition_tag = "/RunNormal";
                    }
                    else
                    {
                        _message = temp_string.Substring(0, RunBold_location);
                        _temp_string = temp_string.Substring(RunBold_location + 8);
                        _transition_tag = "/RunBold";
                    }
                }
                else if (RunItalic_location != -1 && RunBold_location != -1)
                {
                    if (RunItalic_location < RunBold_location)
                    {
                        _message = temp_string.Substring(0, RunItalic_location);
                        _temp_string = temp_string.Substring(RunItalic_location + 10);
                        _transition_tag = "/RunItalic";
                    }
                    else
                    {
                        _message = temp_string.Substring(0, RunBold_location);
                        _temp_string = temp_string.Substring(RunBold_location + 8);
                        _transition_tag = "/RunBold";
                    }

                }
                else if (RunItalic_location == -1 && RunBold_location == -1)
                {
                    // Only /RunNormal remains.
                    _message = temp_string.Substring(0, RunNormal_location);
                    _temp_string = temp_string.Substring(RunNormal_location + 10);
                    _transition_tag = "/RunNormal";
                }

                else if (RunNormal_location == -1 && RunBold_location == -1)
                {
                    // Only /RunItalic remains.
                    _message = temp_string.Substring(0, RunItalic_location);
                    _temp_string = temp_string.Substring(RunItalic_location + 10);
                    _transition_tag = "/RunItalic";
                }
                else if (RunNormal_location == -1 && RunItalic_location == -1)
                {
                    // Only /RunBold remains.
                    _message = temp_string.Substring(0, RunBold_location);
                    _temp_string = temp_string.Substring(RunBold_location + 8);
                    _transition_tag = "/RunBold";
                }


                // Switches on the marker found in the previous pass, not the one just located,
                // which is why text is styled by the marker before it.
                switch (transition_tag)
                {
                    case "/RunNormal":
                        if (format_body)
                            textblock_message_body.Inlines.Add(new Run { Text = _message });
                        else if (format_subject)
                                textblock_message_subject.Inlines.Add(new Run { Text = _message });

                        break;
                    case "/RunBold":
                        if (format_body)
                            textblock_message_body.Inlines.Add(new Run { Text = _message, FontWeight = FontWeights.Bold });
                        else if (format_subject)
                            textblock_message_subject.Inlines.Add(new Run { Text = _message, FontWeight = FontWeights.Bold });

                        break;
                    // Italic runs also use medium weight.
                    case "/RunItalic":
                        if (format_body)
                            textblock_message_body.Inlines.Add(new Run { Text = _message, FontWeight = FontWeights.Medium, FontStyle = FontStyles.Italic });
                        else if (format_subject)
                            textblock_message_subject.Inlines.Add(new Run { Text = _message, FontWeight = FontWeights.Medium, FontStyle = FontStyles.Italic });

                        break;
                }

                // check for anymore fragments
                temp_string = _temp_string;
                // If a marker ends the string, the remainder is empty and the loop stops without
                // emitting anything more; an empty message yields a single empty run.
                transition_tag = _transition_tag;
            }
            while (temp_string.Length > 0);
        }


        /////// Callbacks for buttons in the window /////////

        // Callback for okay button being pressed
        private void okay_button_click(object sender, RoutedEventArgs e)
        {
            // update the dispatched instance with success status
            dialog_instance.processing_successful = true;
            // 1 is the success status; this handler does not close the window or set
            // event_processed.
            dialog_instance.processing_status = 1;

            // Requires SetModel to have stored a continue context with continueWindow and
            // continueView.
            string continue_window = (string)confirm_viewmodel.continue_process_context["continueWindow"];
            string continue_view = (string)confirm_viewmodel.continue_process_context["continueView"];

            // inject button state
            confirm_viewmodel.continue_process_context["checkboxOneChecked"] = confirm_viewmodel._checkbox_one_checked;
            // These entries are written into the stored context dictionary itself, so the caller's
            // dictionary gains them, and a repeated click overwrites them with the current state.
            confirm_viewmodel.continue_process_context["checkboxTwoChecked"] = confirm_viewmodel._checkbox_two_checked;
            // Puts the dialog instance in the parameters so the receiving view can act on this
            // dialog.
            confirm_viewmodel.continue_process_context["dialogInstance"] = dialog_instance;

            // Unlike the cancel paths, the whole continue context, including its window and view
            // keys, is passed as the parameters.
            view_dispatch_event(continue_window, continue_view, confirm_viewmodel.continue_process_context);

        }

        // Callback for cancel button being pressed
        private void cancel_button_click(object sender, RoutedEventArgs e)
        {
            // disable other event handlers
            event_processed = true;

            // update the dispatched instance with cancel status
            dialog_instance.processing_successful = false;
            // Set before Close() below, so OnWindowClosing skips its cancel dispatch and keeps -1
            // instead of -2.
            dialog_instance.processing_status = -1;

            // Reads the same three keys as OnWindowClosing, but these parameters do not get the
            // OnWindowClosing entry.
            string cancel_window = (string)confirm_viewmodel.cancel_process_context["cancelWindow"];
            string cancel_view = (string)confirm_viewmodel.cancel_process_context["cancelView"];
            Dictionary<string, Object> cancel_parameters = (Dictionary<string, Object>)confirm_viewmodel.cancel_process_context["cancelParameters"];

            view_dispatch_event(cancel_window, cancel_view, cancel_parameters);

            // Closing still calls loader.Instance.dialog_closed, because that call in
            // OnWindowClosing sits outside the event_processed check.
            Close();
        }

        // Callback for third action button being pressed
        private void third_action_button_click(object sender, RoutedEventArgs e)
        {
            // update the dispatched instance with cancel status
            dialog_instance.processing_successful = false;
            // The third action reports the same status as cancel (-1, not successful), but it does
            // not close the window or set event_processed.
            dialog_instance.processing_status = -1;

            // Requires SetModel to have stored a third action context with thirdActionWindow,
            // thirdActionView and thirdActionParameters.
            string third_action_window = (string)confirm_viewmodel.third_action_process_context["thirdActionWindow"];
            string third_action_view = (string)confirm_viewmodel.third_action_process_context["thirdActionView"];
            Dictionary<string, Object> third_action_parameters = (Dictionary<string, Object>)confirm_viewmodel.third_action_process_context["thirdActionParameters"];

            // As with continue, this adds into the stored parameter dictionary. A repeated click
            // replaces the "dialogInstance" entry already present.
            third_action_parameters["dialogInstance"] = dialog_instance;

            // Only the nested parameter dictionary is passed, as on the cancel path.
            view_dispatch_event(third_action_window, third_action_view, third_action_parameters);
        }



        // Callback for the checkboxes
        private void Checkbox_one_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool; comparing with true maps both unchecked and
            // indeterminate to false.
            confirm_viewmodel._checkbox_one_checked = (checkbox_one.IsChecked == true);
        }
        /// <summary>
        /// Same mapping as the first checkbox; the stored value is read only when continue is
        /// clicked.
        /// </summary>
        private void Checkbox_two_Click(object sender, RoutedEventArgs e)
        {
            confirm_viewmodel._checkbox_two_checked = (checkbox_two.IsChecked == true);
        }
        


    }

}

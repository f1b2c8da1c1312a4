/*
 * Shows a WPF confirmation dialog with up to three buttons, two optional checkboxes and a message
 * built from simple inline markup. The static show_confirm_dialog helpers build a string-keyed
 * model dictionary. The partial window class fills in missing optional keys, creates or updates
 * the confirm window on the application dispatcher, and passes the model to SetModel, which sets
 * the bound properties of confirm_vm. Each button click records a status on the shared
 * dialog_instance and raises view_dispatch_event with the window and view names read from its
 * context dictionary; the window class forwards these to the loader's handler on a thread-pool
 * task. Closing the window without a processed button sends the cancel context with an extra
 * marker, and every close reports dialog_closed to the loader.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using drive_installer.services;

namespace drive_installer.ui.confirm_window
{
	/// <summary>
	/// Interaction logic for confirm.xaml
	/// </summary>
	public partial class confirm : Window
	{
		/// <summary>
		/// View model set as DataContext in the constructor; SetModel writes to it and the click
		/// handlers read its context dictionaries and checkbox flags.
		/// </summary>
		public confirm_vm confirm_viewmodel;

		/// <summary>
		/// The instance is stored first so OnWindowClosing and the click handlers always have it.
		/// The default button texts set here stay in place until a SetModel call passes non-null
		/// replacements.
		/// </summary>
		public confirm(loader.dialog_instance instance)
		{
			dialog_instance = instance;
			InitializeComponent();

			// Runs on every close, whether from the title bar, cancel_button_click, view_close or
			// view_close_no_exit.
			Closing += OnWindowClosing;
			confirm_viewmodel = new confirm_vm();
			confirm_viewmodel.ContinueButtonText = "Continue";
			confirm_viewmodel.CancelButtonText = "Cancel";


			this.DataContext = confirm_viewmodel;

			this.Topmost = true;

			// Starts false so a close that no button or close_no_exit has handled falls into the
			// cancel path of OnWindowClosing.
			event_processed = false;
		}

		/// <summary>
		/// When no button or close_no_exit has handled the close, marks the dialog failed with
		/// status -2 (the cancel button uses -1) and dispatches the cancel context. SetModel must
		/// have stored cancel_process_context with the keys cancelWindow, cancelView and
		/// cancelParameters before this can run. event_processed is set first, so a second Closing
		/// event does not dispatch again.
		/// </summary>
		public void OnWindowClosing(object sender, CancelEventArgs e)
		{
			if (event_processed == false)
			{
				event_processed = true;
				dialog_instance.processing_successful = false;
				dialog_instance.processing_status = -2;
 
				var window_name = (string)confirm_viewmodel.cancel_process_context["cancelWindow"];
				var view_name = (string)confirm_viewmodel.cancel_process_context["cancelView"];
				var parameters = (Dictionary<string, object>)confirm_viewmodel.cancel_process_context["cancelParameters"];
				// The marker is added to the caller's own cancelParameters dictionary, so the
				// receiver can tell a window close from a cancel click. Dictionary.Add throws if
				// that key is already there.
				parameters.Add("OnWindowClosing", "userClosedDialog");

				view_dispatch_event(window_name, view_name, parameters);
			}
			// Outside the if, so the loader is told of every close, including those the cancel
			// button already dispatched.
			loader.Instance.dialog_closed(dialog_instance);
		} //End OnWindowClosing function

		public delegate void view_dispatch_delegate_handler(string window_name, string view_name, Dictionary<string, object> parameters);
		//Define events
		public event view_dispatch_delegate_handler view_dispatch_event;

		/// <summary>
		/// Shared with the loader: the click handlers write processing_successful and
		/// processing_status on it, and open wires its view_close delegates.
		/// </summary>
		public loader.dialog_instance dialog_instance = null;
		/// <summary>
		/// Set to true by cancel_button_click and view_close_no_exit so OnWindowClosing skips its
		/// own cancel dispatch. The continue and third-action buttons leave it false.
		/// </summary>
		public bool event_processed = false;

		/// <summary>
		/// Can be called again through update. A null argument leaves the current view-model value
		/// unchanged, but the checkbox visibility, message layout and button size are worked out
		/// again on every call. Visibility arguments are the strings "Visible" or "Collapsed".
		/// </summary>
		public void SetModel(string title, string message_body, string bold_message_subject, string display_cancel_button, string continue_button_text, string cancel_button_text, Dictionary<string, object> continue_process_context, Dictionary<string, object> cancel_process_context, string spinner_visible, Dictionary<string, object> third_action_process_context, string third_action_button_text, string display_third_action_button, string checkbox_one_subect, string checkbox_one_detail, string checkbox_two_subect, string checkbox_two_detail)
		{
			if (title != null) confirm_viewmodel.Title = title;
			if (continue_button_text != null) confirm_viewmodel.ContinueButtonText = continue_button_text;
			if (third_action_button_text != null) confirm_viewmodel.ThirdActionButtonText = third_action_button_text;

			// Both texts go through the markup parser. format_text_block clears only the block it
			// targets, so a null argument keeps that block's earlier inlines.
			if (message_body != null) format_text_block(message_body, false, true);
			if (bold_message_subject != null) format_text_block(bold_message_subject, true, false);

			// If we have text for checkbox one then create it.
			if (checkbox_one_subect != null && checkbox_one_subect != "") {
				confirm_viewmodel.CheckboxOneVisible = "Visible";
				confirm_viewmodel.CheckboxOneSubject = checkbox_one_subect;
				confirm_viewmodel.CheckboxOneDetail = checkbox_one_detail;
				
			}
			else {
				confirm_viewmodel.CheckboxOneVisible = "Collapsed";
			}

			// If we have text for checkbox two then create it.
			if (checkbox_two_subect != null && checkbox_two_subect != "") {
				confirm_viewmodel.CheckboxTwoVisible = "Visible";
				confirm_viewmodel.CheckboxTwoSubject = checkbox_two_subect;
				confirm_viewmodel.CheckboxTwoDetail = checkbox_two_detail;

				// We want to make the window bigger so the check boxes don't overlap text and the buttons.
				Height = Height + 30;
			}
			else {
				confirm_viewmodel.CheckboxTwoVisible = "Collapsed";
			}


			// Set before the button-size branch below, which reads DisplayCancelButton to choose
			// the button margin.
			if (display_cancel_button != null)  confirm_viewmodel.DisplayCancelButton = display_cancel_button;
			if (display_third_action_button != null) confirm_viewmodel.DisplayThirdActionButton = display_third_action_button;

			if (cancel_button_text != null) confirm_viewmodel.CancelButtonText = cancel_button_text;

			if (continue_process_context != null) confirm_viewmodel.continue_process_context = continue_process_context;
			if (cancel_process_context != null) confirm_viewmodel.cancel_process_context = cancel_process_context;
			if (third_action_process_context != null) confirm_viewmodel.third_action_process_context = third_action_process_context;

			// A non-null subject picks the subject-plus-body layout; otherwise only the simple
			// message is shown.
			if (bold_message_subject != null)
			{
				confirm_viewmodel.BoldMessageVisible = "Visible";
				confirm_viewmodel.SimpleMessageVisible = "Collapsed";
			}
			else
			{
				confirm_viewmodel.BoldMessageVisible = "Collapsed";
				confirm_viewmodel.SimpleMessageVisible = "Visible";
			}


			// Only the texts passed in this call are measured. For example, "Install now" (11
			// characters) keeps the medium buttons, but "Continue now" (12) switches to the large
			// set.
			if ( (continue_button_text != null && continue_button_text.Length > 11) || (cancel_button_text != null && cancel_button_text.Length > 11) )
			{
				confirm_viewmodel.LargeButtonVisible = "Visible";
				confirm_viewmodel.MediumButtonVisible = "Collapsed";
			}
			else
			{
				// With medium buttons, add_folder_button gets a right margin of 20 when the cancel
				// button is collapsed, or 5 when it is shown.
				confirm_viewmodel.LargeButtonVisible = "Collapsed";
				confirm_viewmodel.MediumButtonVisible = "Visible";

				// Adjust position if no cancel button.
				if (confirm_viewmodel.DisplayCancelButton == "Collapsed") add_folder_button.Margin = new Thickness(0, 0, 20, 0);
				else add_folder_button.Margin = new Thickness(0, 0, 5, 0);
			
			}

			if (spinner_visible != null) confirm_viewmodel.SpinnerVisible = spinner_visible;


		}
		/// <summary>
		/// Parses the markers /RunNormal, /RunBold and /RunItalic, and appends one Run per chunk to
		/// either the body (format_body wins) or the subject block. On each pass the text before
		/// the earliest marker gets the style of the marker before it. Prepending /RunNormal makes
		/// unmarked leading text normal. For example, "Click /RunBoldNext/RunNormal to go" gives an
		/// empty normal run, then "Click " normal, "Next" bold and " to go" normal.
		/// </summary>
		private void format_text_block(string message_body, bool format_subject, bool format_body)
		{
			if (format_body) textblock_message_body.Inlines.Clear();
			else if (format_subject) textblock_message_subject.Inlines.Clear();

			///Parse text to find Run commands
			string to_parse = "/RunNormal" + message_body;
			string prev_current_run = "/RunNormal";
			// Each pass removes one marker and the text before it. The pass that finds no marker
			// consumes the rest, so the loop always ends.
			while (to_parse.Length > 0)
			{
				var text_chunk = "";
				var new_to_parse = "";
				string current_run = "";
				int index_run_normal = to_parse.IndexOf("/RunNormal");
				int index_run_italic = to_parse.IndexOf("/RunItalic");
				int index_run_bold = to_parse.IndexOf("/RunBold");

				// If no runs found then parse is done.
				if (index_run_normal == -1 && index_run_italic == -1 && index_run_bold == -1)
				{
					// No markers are left, so the rest is the last chunk in the previous style.
					// current_run stays "", but the loop exits before it is used.
					text_chunk = to_parse;
					to_parse = "";
				}
				// Only have 1 run in the string
				else if (index_run_normal == -1 && index_run_italic == -1)
				{
					// The offsets 8 and 10 are the lengths of "/RunBold" and "/RunNormal" or
					// "/RunItalic", so new_to_parse starts just after the marker.
					text_chunk = to_parse.Substring(0, index_run_bold);
					new_to_parse = to_parse.Substring(index_run_bold + 8);
					current_run = @"/RunBold";
				}
				else if (index_run_normal == -1 && index_run_bold == -1)
				{
					text_chunk = to_parse.Substring(0, index_run_italic);
					new_to_parse = to_parse.Substring(index_run_italic + 10);
					current_run = @"/RunItalic";
				}
				else if (index_run_italic == -1 && index_run_bold == -1)
				{
					text_chunk = to_parse.Substring(0, index_run_normal);
					new_to_parse = to_parse.Substring(index_run_normal + 10);
					current_run = @"/RunNormal";
				}
				// Have 2 runs in the string.
				else if (index_run_normal != -1 && index_run_italic != -1 && index_run_bold == -1)
				{
					// With two markers present, the one nearer the start is cut first. The other
					// is found again on the next pass.
					if (index_run_normal < index_run_italic)
					{
						text_chunk = to_parse.Substring(0, index_run_normal);
						new_to_parse = to_parse.Substring(index_run_normal + 10);
						current_run = @"/RunNormal";
					}
					else
					{
						text_chunk = to_parse.Substring(0, index_run_italic);
						new_to_parse = to_parse.Substring(index_run_italic + 10);
						current_run = @"/RunItalic";
					}
				}
				else if (index_run_normal != -1 && index_run_bold != -1 && index_run_italic == -1)
				{
					if (index_run_normal < index_run_bold)
					{
						text_chunk = to_parse.Substring(0, index_run_normal);
						new_to_parse = to_parse.Substring(index_run_normal + 10);
						current_run = @"/RunNormal";
					}
					else
					{
						text_chunk = to_parse.Substring(0, index_run_bold);
						new_to_parse = to_parse.Substring(index_run_bold + 8);
						current_run = @"/RunBold";
					}
				}
				else if (index_run_italic != -1 && index_run_bold != -1 && index_run_normal == -1)
				{
					if (index_run_italic < index_run_bold)
					{
						text_chunk = to_parse.Substring(0, index_run_italic);
						new_to_parse = to_parse.Substring(index_run_italic + 10);
						current_run = @"/RunItalic";
					}
					else
					{
						text_chunk = to_parse.Substring(0, index_run_bold);
						new_to_parse = to_parse.Substring(index_run_bold + 8);
						current_run = @"/RunBold";
					}
				}
				// Have all 3 runs in the string, take the first one.
				else
				{
					// With all three markers present, the smallest index wins. The three markers
					// differ at their fifth character, so two cannot share an index.
					if (index_run_bold < index_run_normal && index_run_bold < index_run_italic)
					{
						text_chunk = to_parse.Substring(0, index_run_bold);
						new_to_parse = to_parse.Substring(index_run_bold + 8);
						current_run = @"/RunBold";
					}
					else if (index_run_italic < index_run_normal)
					{
						text_chunk = to_parse.Substring(0, index_run_italic);
						new_to_parse = to_parse.Substring(index_run_italic + 10);
						current_run = @"/RunItalic";
					}
					else
					{
						text_chunk = to_parse.Substring(0, index_run_normal);
						new_to_parse = to_parse.Substring(index_run_normal + 10);
						current_run = @"/RunNormal";
					}
				}

				
				//Append text to TextBlock
				switch (prev_current_run)
				{
					// Styles the chunk by the marker that came before it, not the one just found.
					// Italic runs also get Medium weight.
					case @"/RunNormal":

						if (format_body) this.textblock_message_body.Inlines.Add(new System.Windows.Documents.Run() { Text = text_chunk });
						else if (format_subject) textblock_message_subject.Inlines.Add(new System.Windows.Documents.Run() { Text = text_chunk });
						break;
					case @"/RunBold":
						if (format_body) this.textblock_message_body.Inlines.Add(new System.Windows.Documents.Run() { Text = text_chunk, FontWeight = FontWeights.Bold });
						else if (format_subject) this.textblock_message_subject.Inlines.Add(new System.Windows.Documents.Run() { Text = text_chunk, FontWeight = FontWeights.Bold });
						break;
					case @"/RunItalic":
						if (format_body) this.textblock_message_body.Inlines.Add(new System.Windows.Documents.Run() { Text = text_chunk, FontWeight = FontWeights.Medium, FontStyle = FontStyles.Italic });
						else if (format_subject) this.textblock_message_subject.Inlines.Add(new System.Windows.Documents.Run() { Text = text_chunk, FontWeight = FontWeights.Medium, FontStyle = FontStyles.Italic });
						break;
				}

				// The marker just found becomes the style for the next chunk.
				to_parse = new_to_parse;
				prev_current_run = current_run;
			}


		}
		/// <summary>
		/// Records success (status 1) and sends the whole continue context, not its
		/// continueParameters entry, after adding both checkbox states and the dialog instance to
		/// it. The window stays open and event_processed stays false, so a later close by the title
		/// bar or view_close still runs the cancel path; view_close_no_exit avoids that.
		/// </summary>
		private void okay_button_click(object sender, System.Windows.RoutedEventArgs e)
		{
			/// Capture success.
			dialog_instance.processing_successful = true;
			dialog_instance.processing_status = 1;

			var window_name = (string)confirm_viewmodel.continue_process_context["continueWindow"];
			var view_name = (string)confirm_viewmodel.continue_process_context["continueView"];

			confirm_viewmodel.continue_process_context["checkboxOneChecked"] = confirm_viewmodel._checkbox_one_checked;
			confirm_viewmodel.continue_process_context["checkboxTwoChecked"] = confirm_viewmodel._checkbox_two_checked;
			confirm_viewmodel.continue_process_context["dialogInstance"] = dialog_instance;

			view_dispatch_event(window_name, view_name, confirm_viewmodel.continue_process_context);
		}
		/// <summary>
		/// event_processed is set before Close, so the OnWindowClosing raised by Close skips its
		/// cancel dispatch but still reports dialog_closed. Status is -1, unlike the -2 of a plain
		/// window close.
		/// </summary>
		private void cancel_button_click(object sender, System.Windows.RoutedEventArgs e)
		{
			event_processed = true;

			/// Capture failure.
			dialog_instance.processing_successful = false;
			dialog_instance.processing_status = -1;

			var window_name = (string)confirm_viewmodel.cancel_process_context["cancelWindow"];
			var view_name = (string)confirm_viewmodel.cancel_process_context["cancelView"];
			var parameters = (Dictionary<string, object>)confirm_viewmodel.cancel_process_context["cancelParameters"];

			view_dispatch_event(window_name, view_name, parameters);
			this.Close();
		}
		/// <summary>
		/// Records the same failure status as cancel and passes the dialog instance in the
		/// third-action parameters. The indexer replaces any earlier entry on repeat clicks. The
		/// window is not closed here.
		/// </summary>
		private void third_action_button_click(object sender, System.Windows.RoutedEventArgs e)
		{
			/// Capture failure.
			dialog_instance.processing_successful = false;
			dialog_instance.processing_status = -1;

			var window_name = (string)confirm_viewmodel.third_action_process_context["thirdActionWindow"];
			var view_name = (string)confirm_viewmodel.third_action_process_context["thirdActionView"];
			var parameters = (Dictionary<string, object>)confirm_viewmodel.third_action_process_context["thirdActionParameters"];
			parameters["dialogInstance"] = dialog_instance;

			view_dispatch_event(window_name, view_name, parameters);
			
		}

		private void Checkbox_one_Click(object sender, RoutedEventArgs e)
		{
			// IsChecked is a nullable bool, and comparing to true maps an indeterminate (null)
			// state to false.
			confirm_viewmodel._checkbox_one_checked = checkbox_one.IsChecked == true;
		}

		private void Checkbox_two_Click(object sender, RoutedEventArgs e)
		{
			confirm_viewmodel._checkbox_two_checked = checkbox_two.IsChecked == true;
		}
	}//End Class

	/// <summary>
	/// Bindable state for the confirm window. Each property setter raises change notification
	/// through view_model's RaisePropertyChanged. Visibility values are kept as the strings
	/// "Visible" or "Collapsed" rather than Visibility values.
	/// </summary>
	public class confirm_vm : view_model
	{
		public confirm_vm()
		{
		}

		private string _title = "";
		public string Title
		{
			get
			{
				return _title;
			}

			set
			{

				_title = value;
				this.RaisePropertyChanged("Title");
			}
		}

		private string _continue_button_text = "";
		public string ContinueButtonText
		{
			get
			{
				return _continue_button_text;
			}

			set
			{

				_continue_button_text = value;
				this.RaisePropertyChanged("ContinueButtonText");
			}
		}

		private string _cancel_button_text = "";
		public string CancelButtonText
		{
			get
			{
				return _cancel_button_text;
			}

			set
			{

				_cancel_button_text = value;
				this.RaisePropertyChanged("CancelButtonText");
			}
		}

		private string _third_action_button_text = "";
		public string ThirdActionButtonText
		{
			get
			{
				return _third_action_button_text;
			}

			set
			{

				_third_action_button_text = value;
				this.RaisePropertyChanged("ThirdActionButtonText");
			}
		}

		private string _large_button_visible = "";
		public string LargeButtonVisible
		{
			get
			{
				return _large_button_visible;
			}

			set
			{
				_large_button_visible = value;
				this.RaisePropertyChanged("LargeButtonVisible");
			}
		}

		private string _medium_button_visible = "";
		public string MediumButtonVisible
		{
			get
			{
				return _medium_button_visible;
			}

			set
			{
				_medium_button_visible = value;
				this.RaisePropertyChanged("MediumButtonVisible");
			}
		}

		private string _bold_message_subject = "";
		public string BoldMessageSubject
		{
			get
			{
				return _bold_message_subject;
			}

			set
			{

				_bold_message_subject = value;
				this.RaisePropertyChanged("BoldMessageSubject");
			}
		}

		// Tells us if we are displaying the simple message or the subject/message pair in the UI.
		private string _simple_message_visible = "";
		public string SimpleMessageVisible
		{
			get
			{
				return _simple_message_visible;
			}

			set
			{

				_simple_message_visible = value;
				this.RaisePropertyChanged("SimpleMessageVisible");
			}
		}

		// Tells us if we are displaying the simple message or the subject/message pair in the UI.
		private string _bold_message_visible = "";
		public string BoldMessageVisible
		{
			get
			{
				return _bold_message_visible;
			}

			set
			{

				_bold_message_visible = value;
				this.RaisePropertyChanged("BoldMessageVisible");
			}
		}


		// Flag to control the spinner
		private string _spinner_visible = "";
		public string SpinnerVisible
		{
			get
			{
				return _spinner_visible;
			}

			set
			{

				_spinner_visible = value;
				this.RaisePropertyChanged("SpinnerVisible");
			}
		}

		// Controls the visibility of the cancel button.
		private string _display_cancel_button = "";
		public string DisplayCancelButton
		{
			get
			{
				return _display_cancel_button;
			}

			set
			{

				_display_cancel_button = value;
				this.RaisePropertyChanged("DisplayCancelButton");
			}
		}

		private string _display_third_action_button = "";
		public string DisplayThirdActionButton
		{
			get
			{
				return _display_third_action_button;
			}

			set
			{

				_display_third_action_button = value;
				this.RaisePropertyChanged("DisplayThirdActionButton");
			}
		}

		// Controls the visibility of checkbox one.
		private string _checkbox_one_visible = "";
		public string CheckboxOneVisible
		{
			get
			{
				return _checkbox_one_visible;
			}

			set
			{
				_checkbox_one_visible = value;
				this.RaisePropertyChanged("CheckboxOneVisible");
			}
		}

		// Checkbox one's bold subject text
		private string _checkbox_one_subject = "";
		public string CheckboxOneSubject
		{
			get
			{
				return _checkbox_one_subject;
			}

			set
			{

				_checkbox_one_subject = value;
				this.RaisePropertyChanged("CheckboxOneSubject");
			}
		}

		// Checkbox one's detail text.
		private string _checkbox_one_detail = "";
		public string CheckboxOneDetail
		{
			get
			{
				return _checkbox_one_detail;
			}

			set
			{

				_checkbox_one_detail = value;
				this.RaisePropertyChanged("CheckboxOneDetail");
			}
		}
		/// <summary>
		/// Plain field, not a bound property: written by Checkbox_one_Click and copied into the
		/// continue context by okay_button_click.
		/// </summary>
		public bool _checkbox_one_checked = false;

		// Controls the visibility of checkbox two.
		private string _checkbox_two_visible = "";
		public string CheckboxTwoVisible
		{
			get
			{
				return _checkbox_two_visible;
			}

			set
			{
				_checkbox_two_visible = value;
				this.RaisePropertyChanged("CheckboxTwoVisible");
			}
		}

		// Checkbox two's bold subject text
		private string _checkbox_two_subject = "";
		public string CheckboxTwoSubject
		{
			get
			{
				return _checkbox_two_subject;
			}

			set
			{

				_checkbox_two_subject = value;
				this.RaisePropertyChanged("CheckboxTwoSubject");
			}
		}

		// Checkbox two's detail text.
		private string _checkbox_two_detail = "";
		public string CheckboxTwoDetail
		{
			get
			{
				return _checkbox_two_detail;
			}

			set
			{

				_checkbox_two_detail = value;
				this.RaisePropertyChanged("CheckboxTwoDetail");
			}
		}
		public bool _checkbox_two_checked = false;


		/// <summary>
		/// Set by SetModel from the confirmContext, cancelContext and thirdActionContext model
		/// entries. Each click handler casts the keys it expects (for example
		/// continueWindow/continueView or cancelWindow/cancelView/cancelParameters) out of its own
		/// dictionary.
		/// </summary>
		public Dictionary<string, object> continue_process_context = null;
		public Dictionary<string, object> cancel_process_context = null;
		public Dictionary<string, object> third_action_process_context = null;

	}//End Class VM


	partial class window
	{
		/// <summary>
		/// Starts with no dialog and id 0, which get_dialog_id reports as not found.
		/// </summary>
		public window(loader.view_dispatch_delegate_handler view_dispatch_handler)
		{
			confirm_option_dialog = null;
			current_window_dialog_id = 0;
			initialize(view_dispatch_handler);
		}

		~window()
		{
		}

		public void initialize(loader.view_dispatch_delegate_handler view_dispatch_handler)
		{
			// Every button or close dispatch from the confirm window ends in this loader handler,
			// by way of view_dispatch.
			view_dispatch_event += view_dispatch_handler.Invoke;
		}

		/// <summary>
		/// Runs the loader handler on a thread-pool task, so the UI-thread click handler or Closing
		/// handler returns without waiting. The parameters dictionary is passed on as the same
		/// object.
		/// </summary>
		private void view_dispatch(string window_name, string view_name, Dictionary<string, object> parameters)
		{
			Task.Run(() =>
			{
				view_dispatch_event(window_name, view_name, parameters); // Report back to loader.
			});

			return;
		}

		public delegate void view_dispatch_delegate_handler(string window_name, string view_name, Dictionary<string, object> parameters);
		//Define events
		public event view_dispatch_delegate_handler view_dispatch_event;

		/// <summary>
		/// Returns false for every model.
		/// </summary>
		public bool allow_multiple_windows(Dictionary<string, object> model)
		{
			return false;
		}

		public confirm confirm_option_dialog;
		private int current_window_dialog_id;

		/// <summary>
		/// Ignores view_name and reports the id of the last dialog open created; 0 means no dialog
		/// has been opened yet.
		/// </summary>
		public bool get_dialog_id(string view_name, out int dialog_id)
		{
			dialog_id = current_window_dialog_id;
			if (dialog_id == 0) return false;
			else return true;
		}
		/// <summary>
		/// Dispatcher.Invoke blocks until the window is closed on the UI thread. event_processed is
		/// left as it is, so an unhandled dialog still dispatches its cancel context with the
		/// userClosedDialog marker.
		/// </summary>
		public bool view_close()
		{
			System.Windows.Application.Current.Dispatcher.Invoke(() =>
			{
				confirm_option_dialog.Close();
			});
			return true;
		}

		/// <summary>
		/// Sets event_processed before closing, so OnWindowClosing skips the cancel dispatch but
		/// still reports dialog_closed.
		/// </summary>
		public bool view_close_no_exit()
		{
			System.Windows.Application.Current.Dispatcher.Invoke(() =>
			{
				confirm_option_dialog.event_processed = true;
				confirm_option_dialog.Close();
			});
			return true;
		}

		/// <summary>
		/// Adds defaults into the caller's model dictionary itself, hands the loader the two close
		/// delegates, then creates, fills and shows the window on the UI thread. Invoke waits, so
		/// confirm_option_dialog and the dialog id are set before this returns.
		/// </summary>
		public loader.dialog_instance open(loader.dialog_instance instance, Dictionary<string, object> model)
		{
			add_model_defaults(model);

			instance.view_close = view_close;
			instance.view_close_no_exit = view_close_no_exit;

			System.Windows.Application.Current.Dispatcher.Invoke(() =>
			{
				confirm_option_dialog = new confirm(instance);
				current_window_dialog_id = confirm_option_dialog.dialog_instance.dialog_id;
				confirm_option_dialog.view_dispatch_event += view_dispatch;
				apply_model(model);
				confirm_option_dialog.Show();
			});
			return instance;
		}

		/// <summary>
		/// apply_model indexes every key, so the patch must still carry all of them; a missing key
		/// throws KeyNotFoundException. Keys with null values leave the shown values as they are.
		/// </summary>
		public loader.dialog_instance update(loader.dialog_instance instance, Dictionary<string, object> patch_model)
		{
			add_model_defaults(patch_model);

			System.Windows.Application.Current.Dispatcher.Invoke(() =>
			{
				apply_model(patch_model);
			});
			return instance;
		}

		// Fill in the optional entries the dialog expects when the caller left them out.
		private void add_model_defaults(Dictionary<string, object> model)
		{
			// The third-action defaults use the text "NA" with a collapsed button and an empty
			// context. They are added only when get_string_value does not report a
			// thirdActionButton string.
			string existing_value = null;
			if (!windows_support.get_string_value(model, "thirdActionButton", out existing_value))
			{
				model.Add("thirdActionButton", "NA");
				model.Add("thirdActionButtonVisible", "Collapsed");
				model.Add("thirdActionContext", new Dictionary<string, object>());
			}

			existing_value = null;
			if (!windows_support.get_string_value(model, "checkboxOneSubject", out existing_value))
			{
				model.Add("checkboxOneSubject", "");
				model.Add("checkboxOneDetail", "");
			}

			existing_value = null;
			if (!windows_support.get_string_value(model, "checkboxTwoSubject", out existing_value))
			{
				model.Add("checkboxTwoSubject", "");
				model.Add("checkboxTwoDetail", "");
			}
		}

		/// <summary>
		/// Casts each model entry to the type SetModel takes. show_confirm_dialog plus
		/// add_model_defaults supply every key read here.
		/// </summary>
		private void apply_model(Dictionary<string, object> model)
		{
			confirm_option_dialog.SetModel(
				(string)model["title"],
				(string)model["messageBody"],
				(string)model["messageSubject"],
				(string)model["cancelButtonVisible"],
				(string)model["continueButton"],
				(string)model["cancelButton"],
				(Dictionary<string, object>)model["confirmContext"],
				(Dictionary<string, object>)model["cancelContext"],
				(string)model["spinnerVisible"],
				(Dictionary<string, object>)model["thirdActionContext"],
				(string)model["thirdActionButton"],
				(string)model["thirdActionButtonVisible"],
				(string)model["checkboxOneSubject"],
				(string)model["checkboxOneDetail"],
				(string)model["checkboxTwoSubject"],
				(string)model["checkboxTwoDetail"]);
		}


		/// <summary>
		/// The continue button reads "Exit" and the cancel button is hidden with empty text. Both
		/// contexts route to window and view "exit" with request "exit".
		/// </summary>
		public static loader.dialog_instance show_confirm_dialog_with_cancel(string title, string messageSubject, string messageBody, bool displaySpinner = false, loader.dialog_instance instance = null, bool use_existing_dialog = true)
		{
			var confirmExitContext = new Dictionary<string, object>();
			confirmExitContext.Add("request", "exit");

			var confirmContext = new Dictionary<string, object>();
			confirmContext.Add("continueWindow", "exit");
			confirmContext.Add("continueView", "exit");
			confirmContext.Add("continueParameters", confirmExitContext);

			var cancelParameters = new Dictionary<string, object>();
			cancelParameters.Add("request", "exit");

			var cancelContext = new Dictionary<string, object>();
			cancelContext.Add("cancelWindow", "exit");
			cancelContext.Add("cancelView", "exit");
			cancelContext.Add("cancelParameters", cancelParameters);



			// The unnamed "" after a named argument is legal because every argument here is in its
			// own position.
			return show_confirm_dialog(title, messageSubject, messageBody, continueButton: "Exit", "", cancelButtonVisible: false, displaySpinner, confirmContext, cancelContext, instance, use_existing_dialog);

		} //End function

		/// <summary>
		/// Same layout as show_confirm_dialog_with_cancel, but both contexts route to window and
		/// view "exception" with request "exception".
		/// </summary>
		public static loader.dialog_instance show_confirm_dialog_for_exception(string title, string messageSubject, string messageBody, bool displaySpinner = false, loader.dialog_instance instance = null, bool use_existing_dialog = true)
		{
			var confirmExitContext = new Dictionary<string, object>();
			confirmExitContext.Add("request", "exception");

			var confirmContext = new Dictionary<string, object>();
			confirmContext.Add("continueWindow", "exception");
			confirmContext.Add("continueView", "exception");
			confirmContext.Add("continueParameters", confirmExitContext);

			var cancelParameters = new Dictionary<string, object>();
			cancelParameters.Add("request", "exception");

			var cancelContext = new Dictionary<string, object>();
			cancelContext.Add("cancelWindow", "exception");
			cancelContext.Add("cancelView", "exception");
			cancelContext.Add("cancelParameters", cancelParameters);



			return show_confirm_dialog(title, messageSubject, messageBody, continueButton: "Exit", "", cancelButtonVisible: false, displaySpinner, confirmContext, cancelContext, instance, use_existing_dialog);
		} //End function




		/// <summary>
		/// Builds the full model, then follows one of three paths: update the given instance,
		/// update the open confirm window in place, or open a new one. Third-action entries are
		/// added only when text is given; otherwise add_model_defaults keeps that button collapsed.
		/// </summary>
		public static loader.dialog_instance show_confirm_dialog(string title, string messageSubject, string messageBody, string continueButton, string cancelButton, bool cancelButtonVisible, bool displaySpinner, Dictionary<string, object> confirm_context, Dictionary<string, object> cancel_context, loader.dialog_instance instance, bool use_existing_dialog, string third_action_button_text = null, Dictionary<string, object> third_action_context = null)
		{

			var model = new Dictionary<string, object>();
			model.Add("title", title);
			model.Add("messageSubject", messageSubject);
			model.Add("messageBody", messageBody);
			model.Add("continueButton", continueButton);
			model.Add("cancelButton", cancelButton);
			if (cancelButtonVisible) model.Add("cancelButtonVisible", "Visible");
			else model.Add("cancelButtonVisible", "Collapsed");
			if (displaySpinner) model.Add("spinnerVisible", "Visible");
			else model.Add("spinnerVisible", "Collapsed");
			model.Add("confirmContext", confirm_context);
			model.Add("cancelContext", cancel_context);

			// If a window provided a third action button then include it. Not used on all displays. Won't display if we don't do this.
			if (third_action_button_text != null)
			{
				model.Add("thirdActionButton", third_action_button_text);
				model.Add("thirdActionButtonVisible", "Visible");
				model.Add("thirdActionContext", third_action_context);
			}

			// With no instance, the open confirm dialog is reused when allowed; otherwise any old
			// one is closed and a new one is opened.
			if (instance == null)
			{
				if (use_existing_dialog)
				{
					int dialog_id;
					// When a confirm dialog is found, it is updated in place and null is returned,
					// so the caller gets no instance back on this path.
					var dialog_found = loader.Instance.get_dialog_id("confirm_window","confirm_window",  out dialog_id);
					if (dialog_found) // If true the view is in the window, update the existing window.
					{
						loader.Instance.update(dialog_id, model);
						return null;
					}
				}

				// New window needed.
				int old_dialog_id;
				// Reached when reuse is off or no dialog was found. Any open dialog is closed
				// without the cancel dispatch, then the thread pauses 300 ms before open is
				// called.
				var old_dialog_found = loader.Instance.get_dialog_id("confirm_window", "confirm_window", out old_dialog_id);
				if (old_dialog_found) // If true an old window is still open, close it first.
				{
					loader.Instance.close_no_exit(old_dialog_id);
					Thread.Sleep(300);
				}

				return loader.Instance.open("confirm_window", model);
			}
			// We already have a window and are updating it, just update it and return the same instance to the caller.
			else
			{
				// Updates by the id of the instance the caller holds and returns that same
				// instance.
				loader.Instance.update(instance.dialog_id, model);
				return instance;
			}
		}
	} //End Class



}

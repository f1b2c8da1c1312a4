using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

// The confirm window's view model and its loader adapter, as install.exe has them
// (005_driveinstaller/src/drive_installer/ui/confirm_window/confirm.xaml.cs), for repair.exe's own
// confirm view (confirm.xaml / confirm.cs) and loader.
namespace drive_repair.ui.confirm_window
{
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
		/// Written by the click handlers and sent with the continue context; the dialog never reads
		/// it back.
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
		/// Set only through SetModel. These stay null until a model supplies them, and then the
		/// matching button handler throws when it reads them.
		/// </summary>
		public Dictionary<string, object> continue_process_context = null;
		public Dictionary<string, object> cancel_process_context = null;
		public Dictionary<string, object> third_action_process_context = null;

	}//End Class VM


	/// <summary>
	/// Adapter the loader uses to open, update and close one confirm dialog at a time. Every UI
	/// change goes through the application dispatcher, so callers may use any thread.
	/// </summary>
	class window
	{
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
			view_dispatch_event += view_dispatch_handler.Invoke;
		}

		private void view_dispatch(string window_name, string view_name, Dictionary<string, object> parameters)
		{
			// The dispatch runs on a thread-pool thread, so a button click returns to the UI
			// thread without waiting for the loader. The loader is called off the UI thread.
			Task.Run(() =>
			{
				view_dispatch_event(window_name, view_name, parameters); // Report back to loader.
			});

			return;
		}

		public delegate void view_dispatch_delegate_handler(string window_name, string view_name, Dictionary<string, object> parameters);
		//Define events
		public event view_dispatch_delegate_handler view_dispatch_event;

		public bool allow_multiple_windows(Dictionary<string, object> model)
		{
			return false;
		}

		public confirm confirm_option_dialog;
		private int current_window_dialog_id;

		/// <summary>
		/// An id of 0 means no dialog has been opened yet. The id is not reset when the dialog
		/// closes.
		/// </summary>
		public bool get_dialog_id(string view_name, out int dialog_id)
		{
			dialog_id = current_window_dialog_id;
			if (dialog_id == 0) return false;
			else return true;
		}
		public bool view_close()
		{
			System.Windows.Application.Current.Dispatcher.Invoke(() =>
			{
				confirm_option_dialog.Close();
			});
			return true;
		}

		/// <summary>
		/// Closes the dialog without sending the cancel context, by marking the event as processed
		/// first.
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

		public loader.dialog_instance open(loader.dialog_instance instance, Dictionary<string, object> model)
		{
			// The defaults go into the caller's dictionary before it is applied.
			add_model_defaults(model);

			instance.view_close = view_close;
			instance.view_close_no_exit = view_close_no_exit;

			System.Windows.Application.Current.Dispatcher.Invoke(() =>
			{
				confirm_option_dialog = new confirm(instance);
				// The id is taken from the instance the loader passed in.
				current_window_dialog_id = confirm_option_dialog.dialog_instance.dialog_id;
				confirm_option_dialog.view_dispatch_event += view_dispatch;
				// The model is applied before Show, so the first frame already has its texts and
				// layout.
				apply_model(model);
				confirm_option_dialog.Show();
			});
			return instance;
		}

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
			if (!model.ContainsKey("thirdActionButton"))
			{
				model.Add("thirdActionButton", "NA");
				model.Add("thirdActionButtonVisible", "Collapsed");
				model.Add("thirdActionContext", new Dictionary<string, object>());
			}

			if (!model.ContainsKey("checkboxOneSubject"))
			{
				model.Add("checkboxOneSubject", "");
				model.Add("checkboxOneDetail", "");
			}

			if (!model.ContainsKey("checkboxTwoSubject"))
			{
				model.Add("checkboxTwoSubject", "");
				model.Add("checkboxTwoDetail", "");
			}
		}

		/// <summary>
		/// Every key read here must be present, even with a null value. Otherwise the indexer
		/// throws KeyNotFoundException. The open and update paths both rely on show_confirm_dialog
		/// and add_model_defaults to supply them.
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
		/// Shows a single Exit button, with the cancel button collapsed. Both the continue and the
		/// cancel contexts send the request "exit" to the "exit" window and view, so closing the
		/// window ends up in the same place as pressing Exit.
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



			return show_confirm_dialog(title, messageSubject, messageBody, continueButton: "Exit", "", cancelButtonVisible: false, displaySpinner, confirmContext, cancelContext, instance, use_existing_dialog);

		} //End function

		/// <summary>
		/// Builds the model and picks one of three paths. With an instance, it updates that
		/// instance and returns it. With no instance, use_existing_dialog set and a confirm dialog
		/// already open, it updates that dialog and returns null. Otherwise it closes any open
		/// dialog without the exit dispatch, opens a new one and returns its instance. Callers must
		/// be ready for the null result.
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

			if (instance == null)
			{
				if (use_existing_dialog)
				{
					int dialog_id;
					var dialog_found = loader.Instance.get_dialog_id("confirm_window","confirm_window",  out dialog_id);
					if (dialog_found) // If true the view is in the window, update the existing window.
					{
						loader.Instance.update(dialog_id, model);
						return null;
					}
				}

				// New window needed.
				int old_dialog_id;
				// This lookup runs again even when use_existing_dialog is false, so an open dialog
				// is never left next to a new one.
				var old_dialog_found = loader.Instance.get_dialog_id("confirm_window", "confirm_window", out old_dialog_id);
				if (old_dialog_found) // If true an old window is still open, close it first.
				{
					// close_no_exit suppresses the cancel dispatch that OnWindowClosing would
					// otherwise send for the closing dialog.
					loader.Instance.close_no_exit(old_dialog_id);
					// The new dialog is opened only after a 300 ms pause following the close
					// request.
					Thread.Sleep(300);
				}

				return loader.Instance.open("confirm_window", model);
			}
			// We already have a window and are updating it, just update it and return the same instance to the caller.
			else
			{
				loader.Instance.update(instance.dialog_id, model);
				return instance;
			}
		}
	} //End Class



}

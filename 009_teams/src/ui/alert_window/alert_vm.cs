/*
 * Holds the display state of an alert dialog as bindable string properties: the title, button
 * captions, message and checkbox text, and a set of visibility values. Each value lives in a
 * private field that starts as an empty string. Every setter stores the value and then calls
 * RaisePropertyChanged with the property's own name, so a view listening for change notifications
 * can refresh that one element. The two checkbox checked flags and the three per-button context
 * dictionaries are plain public fields without notification, so changing them sends no signal to
 * the view. The class adds no logic beyond this storage: callers fill it in and read it back.
 */
using System.Collections.Generic;


namespace teams.ui.alert_window
{
	public class alert_vm : view_model
	{
		public string Title
		{
			get
			{
				return _title;
			}
			set
			{
				// No equality check comes before the notification, so assigning the same value
				// again still raises a change event.
				_title = value;
				// The string must match the property name exactly; a misspelling would notify a
				// nonexistent property, and a view bound to Title would not refresh.
				RaisePropertyChanged("Title");
			}
		}

		public string ContinueButtonText
		{
			get
			{
				return _continue_button_text;
			}
			set
			{
				_continue_button_text = value;
				RaisePropertyChanged("ContinueButtonText");
			}
		}
		public string CancelButtonText
		{
			get
			{
				return _cancel_button_text;
			}
			set
			{
				_cancel_button_text = value;
				RaisePropertyChanged("CancelButtonText");
			}
		}

		public string ThirdActionButtonText
		{
			get
			{
				return _third_action_button_text;
			}
			set
			{
				_third_action_button_text = value;
				RaisePropertyChanged("ThirdActionButtonText");
			}
		}

		/// <summary>
		/// Visibility-style properties are strings rather than booleans; the dialog model built in
		/// this folder uses "Visible" and "Collapsed" for its visibility entries.
		/// </summary>
		public string LargeButtonVisible
		{
			get
			{
				return _large_button_visible;
			}
			set
			{
				_large_button_visible = value;
				RaisePropertyChanged("LargeButtonVisible");
			}
		}

		public string MediumButtonVisible
		{
			get
			{
				return _medium_button_visible;
			}
			set
			{
				_medium_button_visible = value;
				RaisePropertyChanged("MediumButtonVisible");
			}
		}

		public string BoldMessageSubject
		{
			get
			{
				return _bold_message_subject;
			}
			set
			{
				_bold_message_subject = value;
				RaisePropertyChanged("BoldMessageSubject");
			}
		}

		public string SimpleMessageVisible
		{
			get
			{
				return _simple_message_visible;
			}
			set
			{
				_simple_message_visible = value;
				RaisePropertyChanged("SimpleMessageVisible");
			}
		}

		public string BoldMessageVisible
		{
			get
			{
				return _bold_message_visible;
			}
			set
			{
				_bold_message_visible = value;
				RaisePropertyChanged("BoldMessageVisible");
			}
		}

		public string SpinnerVisible
		{
			get
			{
				return _spinner_visible;
			}
			set
			{
				_spinner_visible = value;
				RaisePropertyChanged("SpinnerVisible");
			}
		}

		public string DisplayContinueButton
		{
			get
			{
				return _display_continue_button;
			}
			set
			{
				_display_continue_button = value;
				RaisePropertyChanged("DisplayContinueButton");
			}
		}
		public string DisplayCancelButton
		{
			get
			{
				return _display_cancel_button;
			}
			set
			{
				_display_cancel_button = value;
				RaisePropertyChanged("DisplayCancelButton");
			}
		}

		public string DisplayThirdActionButton
		{
			get
			{
				return _display_third_action_button;
			}
			set
			{
				_display_third_action_button = value;
				RaisePropertyChanged("DisplayThirdActionButton");
			}
		}

		public string CheckboxOneVisible
		{
			get
			{
				return _checkbox_one_visible;
			}
			set
			{
				_checkbox_one_visible = value;
				RaisePropertyChanged("CheckboxOneVisible");
			}
		}

		public string CheckboxOneSubject
		{
			get
			{
				return _checkbox_one_subject;
			}
			set
			{
				_checkbox_one_subject = value;
				RaisePropertyChanged("CheckboxOneSubject");
			}
		}

		public string CheckboxOneDetail
		{
			get
			{
				return _checkbox_one_detail;
			}
			set
			{
				_checkbox_one_detail = value;
				RaisePropertyChanged("CheckboxOneDetail");
			}
		}

		public string CheckboxTwoVisible
		{
			get
			{
				return _checkbox_two_visible;
			}
			set
			{
				_checkbox_two_visible = value;
				RaisePropertyChanged("CheckboxTwoVisible");
			}
		}

		public string CheckboxTwoSubject
		{
			get
			{
				return _checkbox_two_subject;
			}
			set
			{
				_checkbox_two_subject = value;
				RaisePropertyChanged("CheckboxTwoSubject");
			}
		}

		public string CheckboxTwoDetail
		{
			get
			{
				return _checkbox_two_detail;
			}
			set
			{
				_checkbox_two_detail = value;
				RaisePropertyChanged("CheckboxTwoDetail");
			}
		}

		/// <summary>
		/// Text and visibility fields start as empty strings rather than null, so a view that binds
		/// before anything is set reads an empty value.
		/// </summary>
		private string _title = "";
		private string _continue_button_text = "";
		private string _cancel_button_text = "";
		private string _third_action_button_text = "";
		private string _bold_message_subject = "";
		private string _display_cancel_button = "";
		private string _display_continue_button = "";
		private string _display_third_action_button = "";
		private string _simple_message_visible = "";
		private string _bold_message_visible = "";
		private string _large_button_visible = "";
		private string _medium_button_visible = "";
		private string _spinner_visible = "";
		private string _checkbox_one_visible = "";
		private string _checkbox_one_subject = "";
		private string _checkbox_one_detail = "";
		/// <summary>
		/// A public bool with no wrapping property: writes here raise no change notification. Both
		/// checked flags start false.
		/// </summary>
		public bool _checkbox_one_checked = false;
		private string _checkbox_two_visible = "";
		private string _checkbox_two_subject = "";
		private string _checkbox_two_detail = "";
		public bool _checkbox_two_checked = false;

		/// <summary>
		/// The per-button contexts stay null until a caller assigns them, so code that reads them
		/// must allow for null.
		/// </summary>
		public Dictionary<string, object> continue_process_context = null;
		public Dictionary<string, object> cancel_process_context = null;
		public Dictionary<string, object> third_action_process_context = null;

		/// <summary>
		/// Only chains to the view_model constructor; all state comes from the field initialisers
		/// above.
		/// </summary>
		public alert_vm() : base()
		{
		}
	}
}

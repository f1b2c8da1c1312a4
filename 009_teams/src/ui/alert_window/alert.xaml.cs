using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using teams;

namespace teams.ui.alert_window
{
	/// <summary>
	/// Interaction logic for alert.xaml
	/// </summary>
	public partial class alert : Window
	{
		public delegate void view_dispatch_delegate_handler(
			string window_name, 
			string view_name, 
			Dictionary<string, 
			object> parameters
		);
		public event view_dispatch_delegate_handler view_dispatch_event;

		public alert_vm confirm_viewmodel;
		public loader.dialog_instance dialog_instance = null;
		public bool event_processed = false;

		/// <summary>
		/// The window reports its result through dialog_instance and view_dispatch_event. A handler
		/// must be attached before any button click or close, since the event is invoked without a
		/// null check.
		/// </summary>
		public alert(loader.dialog_instance instance)
		{
			// set the dialog instance
			dialog_instance = instance;

			InitializeComponent();

			// create the view model
			confirm_viewmodel = new alert_vm();
			// These defaults apply until SetModel supplies other text.
			confirm_viewmodel.ContinueButtonText = "Continue";
			confirm_viewmodel.CancelButtonText = "Cancel";

			// set the view model as the data context
			this.DataContext = this.confirm_viewmodel;

			// add an on window close event
			this.Closing += new CancelEventHandler(OnWindowClosing);

			// always make it on top
			this.Topmost = true;
			// The flag stays false until a cancel click or the first X-button close, so Closing
			// dispatches the cancel view at most once.
			this.event_processed = false;
		}

		public void OnWindowClosing(object sender, CancelEventArgs e) {
			if (this.event_processed == false) {
				// then the user has clicked in the x button, so act like a cancel
				this.event_processed = true;

				// indicate the dialog was dismissed
				dialog_instance.processing_successful = false;
				// -2 marks the window being closed with the X button. Cancel and the third action
				// use -1, and continue uses 1.
				dialog_instance.processing_status = -2;

				// The cancel context must hold cancelWindow, cancelView and cancelParameters, or
				// closing throws KeyNotFoundException.
				string window_name_c = (string)confirm_viewmodel.cancel_process_context["cancelWindow"];
				string view_name_c = (string)confirm_viewmodel.cancel_process_context["cancelView"];
				Dictionary<string, object> parameters = (Dictionary<string, object>)confirm_viewmodel.cancel_process_context["cancelParameters"];
				// The handler tells an X-button close apart from a cancel click by this extra key.
				// Dictionary.Add throws if the key is already present.
				parameters.Add("OnWindowClosing", "userClosedDialog");

				view_dispatch_event(window_name_c, view_name_c, parameters);
			}
			// This runs on every close, including after a cancel click or a continue click, so the
			// loader always hears the dialog ended.
			loader.Instance.dialog_closed(dialog_instance);

		}

		/* Sets the properties for the pop up menu */
		public void SetModel(string title, string message_body, string bold_message_subject, string display_cancel_button, string continue_button_text, string cancel_button_text, Dictionary<string, object> continue_process_context, Dictionary<string, object> cancel_process_context, string spinner_visible, Dictionary<string, object> third_action_process_context, string third_action_button_text, string display_third_action_button, string checkbox_one_subect, string checkbox_one_detail, string checkbox_two_subect, string checkbox_two_detail)
		{
			/* Depending on what is passed into the show modal menu, use certain defaults in place */
			if (title != null)
				confirm_viewmodel.Title = title;

			// A null continue text hides the continue button instead of keeping the default
			// "Continue" label.
			if (continue_button_text != null)
			{
				confirm_viewmodel.ContinueButtonText = continue_button_text;
				confirm_viewmodel.DisplayContinueButton = "Visible";
			}
			else
			{
				confirm_viewmodel.DisplayContinueButton = "Collapsed";
			}

			if(third_action_button_text != null)
			{
				confirm_viewmodel.ThirdActionButtonText = third_action_button_text;
			}

			// use the markup to format the message body and message subject
			if (message_body != null)
				this.format_text_block(message_body, false, true);
			if (bold_message_subject != null)
				this.format_text_block(bold_message_subject, true, false);

			/* see if checkboxes are required first */
			if (checkbox_one_subect != null && checkbox_one_subect != "")
			{
				// set to visible
				this.confirm_viewmodel.CheckboxOneVisible = "Visible";

				//populate the text
				this.confirm_viewmodel.CheckboxOneSubject = checkbox_one_subect;
				this.confirm_viewmodel.CheckboxOneDetail = checkbox_one_detail;
			}
			else
			{
				// set to collapsed
				this.confirm_viewmodel.CheckboxOneVisible = "Collapsed";
			}

			if(checkbox_two_subect != null && checkbox_two_subect != "")
			{
				// set to visible
				this.confirm_viewmodel.CheckboxTwoVisible = "Visible";

				//populate the text
				this.confirm_viewmodel.CheckboxTwoSubject = checkbox_two_subect;
				this.confirm_viewmodel.CheckboxTwoDetail = checkbox_two_detail;
				// Only the second checkbox enlarges the window, by 30 from the fixed 200 height.
				this.Height += 30;
			}
			else
			{
				// set to collapsed
				this.confirm_viewmodel.CheckboxTwoVisible = "Collapsed";
			}

				/* Display the appropriate buttons */
			if (display_cancel_button != null)
			{
				// display cancel button
				this.confirm_viewmodel.DisplayCancelButton = display_cancel_button;
			}
			if (display_third_action_button != null)
			{
				// display third action button
				this.confirm_viewmodel.DisplayThirdActionButton = display_third_action_button;
			}

			/* Set the cancel button text */
			if(cancel_button_text != null)
				this.confirm_viewmodel.CancelButtonText = cancel_button_text; 

			/* set the process contexts */
			if (continue_process_context != null)
				this.confirm_viewmodel.continue_process_context = continue_process_context;

			// A null cancel context keeps whatever the view model already holds. Cancel and window
			// close both read from it.
			if (cancel_process_context != null)
				this.confirm_viewmodel.cancel_process_context = cancel_process_context;

			if (third_action_process_context != null)
				this.confirm_viewmodel.third_action_process_context = third_action_process_context;

			/* Determine if its a simple confirmation or a more complicated one where subject is bold */
			if (bold_message_subject != null)
			{
				// The subject TextBlock is bound to BoldMessageVisible, so it shows only when a
				// subject was passed.
				this.confirm_viewmodel.BoldMessageVisible = "Visible";
				this.confirm_viewmodel.SimpleMessageVisible = "Collapsed";
			}
			else
			{
				this.confirm_viewmodel.BoldMessageVisible = "Collapsed";
				this.confirm_viewmodel.SimpleMessageVisible = "Visible";
			}


			/* check for button size */
			if ((continue_button_text != null && continue_button_text.Length > 11) || cancel_button_text != null && cancel_button_text.Length > 11)
			{
				this.confirm_viewmodel.LargeButtonVisible = "Visible";
				this.confirm_viewmodel.MediumButtonVisible = "Collapsed";
			}
			else
			{
				this.confirm_viewmodel.LargeButtonVisible = "Collapsed";
				this.confirm_viewmodel.MediumButtonVisible = "Visible";
				
				// The margin tweaks below apply only to the medium row. The large row keeps its
				// XAML margins.
				if(confirm_viewmodel.DisplayContinueButton == "Collapsed" && confirm_viewmodel.DisplayCancelButton == "Collapsed")
                {
					// With no continue or cancel button, the spinner is pushed left by 240.
					this.mediumSpinnerRow.Margin = new Thickness(0, 0, 240, 0);
				}
                else if (confirm_viewmodel.DisplayCancelButton == "Collapsed") {
                    // When the continue button is the last one shown, it gets a 20 right margin
                    // instead of 5.
                    this.add_folder_button.Margin = new Thickness(0, 0, 20, 0);
                } else
                {
                    this.add_folder_button.Margin = new Thickness(0, 0, 5, 0);
                }
            }
			// Spinner visibility applies to both rows, since both bind to SpinnerVisible.
			if (spinner_visible != null)
				confirm_viewmodel.SpinnerVisible = spinner_visible;
        }

		// uses the xaml markup tags present in the message bopy, parse it into runs
		private void format_text_block(string message_body, bool format_subject, bool format_body)
		{
			// if this is the body then clear all values from the block
			if (format_body == true)
				textblock_message_body.Inlines.Clear();
			else if (format_subject == true)
				this.textblock_message_subject.Inlines.Clear();

			// first find the first tag

			string subtext = "/RunNormal" + message_body;
			// The body is prefixed with this tag so any text before the first tag gets the normal
			// style. The first pass then adds an empty normal run.
			string nextTag = "/RunNormal";

			// Each pass removes one tag and the text before it, so the loop ends once no tags
			// remain.
			while (subtext.Length > 0)
			{
				string beforeTagText = "";
				string afterTagText = "";
				string currentTag = "";

				// find the next tag
				int nextNormal = subtext.IndexOf("/RunNormal");
				int nextItalic = subtext.IndexOf("/RunItalic");
				int nextBold = subtext.IndexOf("/RunBold");

				// With no tags left, the remaining text takes the style of the last tag found, not
				// necessarily the normal style.
				if (nextNormal == -1 && nextItalic == -1 && nextBold == -1)
				{
					// then theres no remaining tags, just add the remaining text as a normal run and end
					beforeTagText = subtext;
					subtext = "";
				}
				else if (nextNormal != -1 && nextItalic != -1 && nextBold != -1)
				{
					// if normal was first
					if (nextNormal < nextItalic && nextNormal < nextBold)
					{
						beforeTagText = subtext.Substring(0, nextNormal);
						// The offsets 10 and 8 are the tag lengths. They skip the tag itself so it
						// never appears in the output.
						afterTagText = subtext.Substring(nextNormal + 10); //length of '/RunNormal'
						currentTag = "/RunNormal";
					}
					else if (nextItalic < nextNormal && nextItalic < nextBold)
					{
						beforeTagText = subtext.Substring(0, nextItalic);
						afterTagText = subtext.Substring(nextItalic + 10); //length of '/RunItalic'
						currentTag = "/RunItalic";
					}
					else
					{
						beforeTagText = subtext.Substring(0, nextBold);
						afterTagText = subtext.Substring(nextBold + 8); //length of '/RunBold'
						currentTag = "/RunBold";
					}
				}
				else if (nextNormal != -1 && nextItalic != -1)
				{
					if (nextNormal < nextItalic)
					{
						beforeTagText = subtext.Substring(0, nextNormal);
						afterTagText = subtext.Substring(nextNormal + 10); //length of '/RunNormal'
						currentTag = "/RunNormal";
					}
					else
					{
						beforeTagText = subtext.Substring(0, nextItalic);
						afterTagText = subtext.Substring(nextItalic + 10); //length of '/RunItalic'
						currentTag = "/RunItalic";
					}
				}
				else if (nextNormal != -1 && nextBold != -1)
				{
					if (nextNormal < nextBold)
					{
						beforeTagText = subtext.Substring(0, nextNormal);
						afterTagText = subtext.Substring(nextNormal + 10); //length of '/RunNormal'
						currentTag = "/RunNormal";
					}
					else
					{
						beforeTagText = subtext.Substring(0, nextBold);
						afterTagText = subtext.Substring(nextBold + 8); //length of '/RunBold'
						currentTag = "/RunBold";
					}
				}
				else if (nextItalic != -1 && nextBold != -1)
				{
					if (nextItalic < nextBold)
					{
						beforeTagText = subtext.Substring(0, nextItalic);
						afterTagText = subtext.Substring(nextItalic + 10); //length of '/RunItalic'
						currentTag = "/RunItalic";
					}
					else
					{
						beforeTagText = subtext.Substring(0, nextBold);
						afterTagText = subtext.Substring(nextBold + 8); //length of '/RunBold'
						currentTag = "/RunBold";
					}
				}
				else if (nextItalic == -1 && nextBold == -1)
				{
					beforeTagText = subtext.Substring(0, nextNormal);
					afterTagText = subtext.Substring(nextNormal + 10); //length of '/RunNormal'
					currentTag = "/RunNormal";
				}
				else if (nextNormal == -1 && nextBold == -1)
				{
					beforeTagText = subtext.Substring(0, nextItalic);
					afterTagText = subtext.Substring(nextItalic + 10); //length of '/RunItalic'
					currentTag = "/RunItalic";
				}
				else if (nextNormal == -1 && nextItalic == -1)
				{
					beforeTagText = subtext.Substring(0, nextBold);
					afterTagText = subtext.Substring(nextBold + 8); //length of '/RunBold'
					currentTag = "/RunBold";
				}

				// process before tag text using the before tag that was matched
				switch (nextTag)
				{
					case ("/RunNormal"):
						{
							if (format_body == true)
							{
								this.textblock_message_body.Inlines.Add(new Run
								{
									Text = beforeTagText,
								});
							}
							else if (format_subject == true)
							{
								this.textblock_message_subject.Inlines.Add(new Run
								{
									Text = beforeTagText,
								});
							}
							break;
						}
					case ("/RunBold"):
						{
							if (format_body == true)
							{
								this.textblock_message_body.Inlines.Add(new Run
								{
									Text = beforeTagText,
									FontWeight = FontWeights.Bold,
								});
							}
							else if (format_subject == true)
							{
								this.textblock_message_subject.Inlines.Add(new Run
								{
									Text = beforeTagText,
									FontWeight = FontWeights.Bold,
								});
							}
							break;
						}
					case ("/RunItalic"):
						{
							if (format_body == true)
							{
								this.textblock_message_body.Inlines.Add(new Run
								{
									Text = beforeTagText,
									FontWeight = FontWeights.Medium,
									FontStyle = FontStyles.Italic,
								});
							}
							else if (format_subject == true)
							{
								this.textblock_message_subject.Inlines.Add(new Run
								{
									Text = beforeTagText,
									FontWeight = FontWeights.Medium,
									FontStyle = FontStyles.Italic,
								});
							}
							break;
						}
				}

				subtext = afterTagText;
				// A tag styles the text that follows it, up to the next tag. For
				// "a/RunBoldb/RunNormalc" the runs are "" (normal), "a" (normal), "b" (bold) and
				// "c" (normal).
				nextTag = currentTag;
			}
		}

		/* Handle click of the action to perform (which will dismiss the window) */
		private void okay_button_click(object sender, RoutedEventArgs e)
		{
			// indicate success
			dialog_instance.processing_successful = true;
			// The continue click does not close the window or set event_processed. Closing the
			// window afterwards still runs the cancel dispatch in OnWindowClosing.
			dialog_instance.processing_status = 1;

			string window_name =(string) confirm_viewmodel.continue_process_context["continueWindow"];
			string view_name = (string) confirm_viewmodel.continue_process_context["continueView"];
			// These keys are set on the shared continue context, replacing any values from an
			// earlier click.
			confirm_viewmodel.continue_process_context["checkboxOneChecked"] = confirm_viewmodel._checkbox_one_checked;
			confirm_viewmodel.continue_process_context["checkboxTwoChecked"] = confirm_viewmodel._checkbox_two_checked;
			confirm_viewmodel.continue_process_context["dialogInstance"] = dialog_instance;

			// dispatch the process succeeded event
			view_dispatch_event(window_name, view_name, confirm_viewmodel.continue_process_context);
		}

		/* handle the user clicking cancel */
		private void cancel_button_click(object sender, RoutedEventArgs e)
		{
			// Setting the flag before Close stops the Closing handler from dispatching the cancel
			// view a second time.
			this.event_processed = true;

			// indicate failure
			dialog_instance.processing_successful = false;

			string window_name = (string)confirm_viewmodel.cancel_process_context["cancelWindow"];
			string view_name = (string)confirm_viewmodel.cancel_process_context["cancelView"];
			Dictionary<string, object> parameters = (Dictionary<string, object>)confirm_viewmodel.cancel_process_context["cancelParameters"];

			// dispatch the process failed event
			view_dispatch_event(window_name, view_name, parameters);

			// With doNotClose set to true, the window stays open after the cancel dispatch and
			// processing_status is left unchanged.
			if (confirm_viewmodel.cancel_process_context.ContainsKey("doNotClose"))
            {
                bool doNotClose = (bool)confirm_viewmodel.cancel_process_context["doNotClose"];
				if (doNotClose)
                {
					return;
                }
               
            }
            // This is only reached when the window will actually close.
            dialog_instance.processing_status = -1;
			this.Close();
		}

		/* handle the user clicking third action button , useful for temporary status happenings */
		private void third_action_button_click(object sender, RoutedEventArgs e)
		{
			// The third action leaves the window open and reports failure status.
			dialog_instance.processing_successful = false;
			dialog_instance.processing_status = -1;

			string window_name = (string)confirm_viewmodel.third_action_process_context["thirdActionWindow"];
			string view_name = (string)confirm_viewmodel.third_action_process_context["thirdActionView"];
			// The caller's parameters dictionary is changed in place. Any existing dialogInstance
			// entry is replaced.
			Dictionary<string, object> parameters = (Dictionary<string, object>)confirm_viewmodel.third_action_process_context["thirdActionParameters"];
			// The handler gets the dialog instance so it can close or update the still-open window
			// itself.
			parameters["dialogInstance"] = dialog_instance;

			// dispatch the third action event
			view_dispatch_event(window_name, view_name, parameters);
		}

		private void Checkbox_one_Click(object sender, RoutedEventArgs e)
		{
			// IsChecked is nullable, and comparing with true maps the indeterminate state to
			// false.
			this.confirm_viewmodel._checkbox_one_checked = (this.checkbox_one.IsChecked == true);
		}

		private void Checkbox_two_Click(object sender, RoutedEventArgs e)
		{
			this.confirm_viewmodel._checkbox_two_checked = (this.checkbox_two.IsChecked == true);
		}
	}
}

/*
 * Opens, updates and closes one alert dialog on the WPF UI thread and passes the dialog's actions
 * back to a caller-supplied dispatch handler. open and update first add defaults for the optional
 * third-action and checkbox keys, then read every model key into alert.SetModel inside
 * Application.Current.Dispatcher.Invoke. Only one dialog is tracked at a time, in
 * confirm_option_dialog and current_window_dialog_id, and cleanup_on_close clears both after a
 * close. The static helpers build the model dictionary and call loader.Instance.open when no
 * instance is given, or loader.Instance.update when one is.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Web.Script.Serialization;

using teams.services;

namespace teams.ui.alert_window
{
    /**
     * Basic window class to display a confirm dialog with two options.
     * Continue/Cancel
     */
    class window
    {
        public delegate void view_dispatch_delegate_handler(string window_name, string view_name, Dictionary<string, object> parameters);

        public alert confirm_option_dialog;

		/// <summary>
		/// Zero means no dialog is open; get_dialog_id relies on this.
		/// </summary>
		private int current_window_dialog_id = 0;

        public event view_dispatch_delegate_handler view_dispatch_event;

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
            // The loader delegate has the same signature but a different type, so its Invoke
            // method is wrapped in this class's delegate type. Each call to initialize adds
            // another subscription, and the handler then runs once per subscription.
            view_dispatch_event += new view_dispatch_delegate_handler(view_dispatch_handler.Invoke);
		}

		private void view_dispatch(string window_name, string view_name, Dictionary<string, object> parameters)
		{
            //send to event handler -- back to main.
            Task.Run(() =>
				{
					// This runs on a thread-pool task, so the alert's call returns without waiting
					// for the main handler. Only TaskCanceledException is caught here.
					try
					{
						view_dispatch_event.Invoke(window_name, view_name, parameters);

					}
					catch (TaskCanceledException)
					{
						//End of task
					}
				}
			);
		}

		public bool allow_multiple_windows(Dictionary<string, object> model)
        {
            // Always false, because the class keeps only a single dialog reference.
            return false;
        }

        public bool get_dialog_id(string view_name, out int dialog_id)
        {
            // view_name is not consulted. The result is the id of the current dialog, and false
            // while that id is still 0.
            dialog_id = current_window_dialog_id;
            if (dialog_id == 0) return false;

            return true;
        }

        public bool view_close(int dialog_id)
        {
            // dialog_id is ignored and the current dialog is closed. Invoke runs the close on the
            // UI thread and blocks until it finishes, so callers may be on a background thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                confirm_option_dialog.Close();
            });

            return true;
        }

		public bool view_close_no_exit(int dialog_id)
		{
			Application.Current.Dispatcher.Invoke(() =>
			{
				// The flag is set before Close, so it is already true while the alert handles its
				// own closing.
				confirm_option_dialog.event_processed = true;

				confirm_option_dialog.Close();
			});

			return true;
		}

		public void cleanup_on_close(int dialog_id)
        {
            // Resetting both fields makes get_dialog_id report no dialog and clears the way for
            // the next open.
            confirm_option_dialog = null;
            current_window_dialog_id = 0;
        }

		public loader.dialog_instance open(loader.dialog_instance instance, Dictionary<string, object> model)
		{
			//For easy legacy -- fill in these to default values if not specified in model.
			{
				//Third Action
				string third_action_text = null;
				
				// A model with no third-action caption gets a collapsed "NA" button and an empty
				// context, so the casts below find every key they read; the checkbox blocks do the
				// same with empty text.
				if (teams.services.windows_support.get_string_value(model, "thirdActionButton", out third_action_text) == false)
				{
					model.Add("thirdActionButton", "NA");
					model.Add("thirdActionButtonVisible", "Collapsed");
					model.Add("thirdActionContext", new Dictionary<string, object>());
				}
			}

			{
				//Checkbox One
				string checkbox_one_subject_text = null;

				if (teams.services.windows_support.get_string_value(model, "checkboxOneSubject", out checkbox_one_subject_text) == false)
				{
					model.Add("checkboxOneSubject", "");
					model.Add("checkboxOneDetail", "");
				}
			}

			{
				//Checkbox Two
				string checkbox_two_subject_text = null;

				if (teams.services.windows_support.get_string_value(model, "checkboxTwoSubject", out checkbox_two_subject_text) == false)
				{
					model.Add("checkboxTwoSubject", "");
					model.Add("checkboxTwoDetail", "");
				}
			}

			//Set close function for other windows to call
			instance.view_close = view_close;
			// Both close callbacks are attached before the dialog is created, so instance carries
			// them even if creation below fails.
			instance.view_close_no_exit = view_close_no_exit;
			
			try
			{
				Application.Current.Dispatcher.Invoke(() =>
				{
					try
					{
						confirm_option_dialog = new alert(instance);
						
						current_window_dialog_id = confirm_option_dialog.dialog_instance.dialog_id;

						// Subscribing view_dispatch routes the alert's actions through the
						// background task above to the handler given to initialize.
						confirm_option_dialog.view_dispatch_event += new alert.view_dispatch_delegate_handler(this.view_dispatch);

						// Each key is cast directly, so a missing key or a wrong value type
						// throws. The required keys are title, messageBody, messageSubject,
						// cancelButtonVisible, continueButton, cancelButton, confirmContext,
						// cancelContext and spinnerVisible.
						confirm_option_dialog.SetModel((string)model["title"], 
							(string)model["messageBody"], (string)model["messageSubject"],
							(string)model["cancelButtonVisible"],
							(string)model["continueButton"],
							(string)model["cancelButton"],
							(Dictionary<string, object>)model["confirmContext"],
							(Dictionary<string, object>)model["cancelContext"],
							(string)model["spinnerVisible"],
							(Dictionary<string, object>)model["thirdActionContext"],
							(string)model["thirdActionButton"],
							(string)model["thirdActionButtonVisible"],
							(string)model["checkboxOneSubject"], (string)model["checkboxOneDetail"],
							(string)model["checkboxTwoSubject"], (string)model["checkboxTwoDetail"]
						);

						confirm_option_dialog.Show();
					}
					catch
					{
					}

				});
			}
			catch
			{
			}

			// Both empty catch blocks swallow any failure while building or showing the dialog,
			// and instance is returned either way.
			return instance;
		}

        public loader.dialog_instance update(loader.dialog_instance instance, Dictionary<string, object> patch_model)
		{
			//For easy legacy -- fill in these to default values if not specified in model.
			{
				//Third Action
				string third_action_text = null;

				// The patch goes through the same defaults and is read key by key like a full
				// model, so it must hold every key that open requires.
				if (teams.services.windows_support.get_string_value(patch_model, "thirdActionButton", out third_action_text) == false)
				{
					patch_model.Add("thirdActionButton", "NA");
					patch_model.Add("thirdActionButtonVisible", "Collapsed");
					patch_model.Add("thirdActionContext", new Dictionary<string, object>());
				}
			}

			{
				//Checkbox One
				string checkbox_one_subject_text = null;

				if (teams.services.windows_support.get_string_value(patch_model, "checkboxOneSubject", out checkbox_one_subject_text) == false)
				{
					patch_model.Add("checkboxOneSubject", "");
					patch_model.Add("checkboxOneDetail", "");
				}
			}

			{
				//Checkbox Two
				string checkbox_two_subject_text = null;

				if (teams.services.windows_support.get_string_value(patch_model, "checkboxTwoSubject", out checkbox_two_subject_text) == false)
				{
					patch_model.Add("checkboxTwoSubject", "");
					patch_model.Add("checkboxTwoDetail", "");
				}
			}


			Application.Current.Dispatcher.Invoke(() =>
            {
                    // This needs an open dialog, because confirm_option_dialog is used without a
                    // null check. Unlike open, there is no catch here, so a failure propagates out
                    // of Dispatcher.Invoke to the caller.
                    confirm_option_dialog.SetModel((string)patch_model["title"],
							(string)patch_model["messageBody"], (string)patch_model["messageSubject"],
							(string)patch_model["cancelButtonVisible"],
							(string)patch_model["continueButton"],
							(string)patch_model["cancelButton"],
							(Dictionary<string, object>)patch_model["confirmContext"],
							(Dictionary<string, object>)patch_model["cancelContext"],
							(string)patch_model["spinnerVisible"],
						(Dictionary<string, object>)patch_model["thirdActionContext"],
							(string)patch_model["thirdActionButton"],
							(string)patch_model["thirdActionButtonVisible"],
						(string)patch_model["checkboxOneSubject"], (string)patch_model["checkboxOneDetail"],
							(string)patch_model["checkboxTwoSubject"], (string)patch_model["checkboxTwoDetail"]
					);
            });

			return instance;
		}

		public static loader.dialog_instance show_confirm_dialog_with_cancel(string title, string messageSubject,
           string messageBody, bool displaySpinner = false, loader.dialog_instance instance = null, string button_text = "Exit")
        {
            // Both buttons route to window "exit" and view "exit" with parameters { request: exit
            // }. The continue path uses the continue* keys and the cancel path uses the cancel*
            // keys.
            Dictionary<string, object> context = new Dictionary<string, object>();
            context.Add("request", "exit");

            Dictionary<string, object> confirm_context = new Dictionary<string, object>();
            confirm_context.Add("continueWindow", "exit");
            confirm_context.Add("continueView", "exit");
            confirm_context.Add("continueParameters", context);

            Dictionary<string, object> cancel_context = new Dictionary<string, object>();
            cancel_context.Add("request", "exit");

            Dictionary<string, object> exit_cancel_context = new Dictionary<string, object>();
            exit_cancel_context.Add("cancelWindow", "exit");
            exit_cancel_context.Add("cancelView", "exit");
            exit_cancel_context.Add("cancelParameters", cancel_context);

            // The cancel caption is empty and cancelButtonVisible is false, so the cancel button
            // is "Collapsed". Only the button_text button, "Exit" by default, is offered.
            return show_confirm_dialog(title, messageSubject, messageBody, button_text, "", false, displaySpinner, confirm_context,
                        exit_cancel_context, instance);
        }

        /**
		 * Load Window -- access this class.
		 */
        public static loader.dialog_instance show_confirm_dialog(string title, string messageSubject,
            string messageBody, string continueButton, string cancelButton, bool cancelButtonVisible, bool displaySpinner,
            Dictionary<string, object> confirm_context, Dictionary<string, object> cancel_context, loader.dialog_instance instance)
        {
            // Only the nine required keys are added here; open and update supply the third-action
            // and checkbox defaults.
            Dictionary<string, object> model = new Dictionary<string, object>();
            model.Add("title", title);
            model.Add("messageSubject", messageSubject);
            model.Add("messageBody", messageBody);
            model.Add("continueButton", continueButton);
            model.Add("cancelButton", cancelButton);

            // Booleans become visibility strings. For example, cancelButtonVisible false with
            // displaySpinner true gives "Collapsed" and "Visible".
            if (cancelButtonVisible)
            {
                model.Add("cancelButtonVisible", "Visible");
            }
            else
            {
                model.Add("cancelButtonVisible", "Collapsed");
            }

            if (displaySpinner)
            {
                model.Add("spinnerVisible", "Visible");
            }
            else
            {
                model.Add("spinnerVisible", "Collapsed");
            }

            model.Add("confirmContext", confirm_context);
            model.Add("cancelContext", cancel_context);

            if (instance == null)
            {
                // With no instance, a new dialog is opened under "confirm_window" and the loader's
                // instance is returned.
                return loader.Instance.open("confirm_window", model);
            }

            // Otherwise the existing dialog gets the full model and the caller's instance is
            // returned; update's own return value is unused.
            loader.Instance.update(instance.dialog_id, model);

            return instance;
        }
    }
}

/*
 * View-model for the status dialog: each property stores a string and raises a change notification
 * through the base class's RaisePropertyChanged under the property's own name, so bound controls
 * refresh. The visibility-style properties are kept as text rather than booleans, so the caller
 * supplies the bound value itself. The two context dictionaries are plain fields with no
 * notification.
 */
using System.Collections.Generic;

namespace dradevex.ui.status_view {
   public class status_vm:view_model {
      /// <summary>
      /// Every backing field starts as an empty string, not null, so a binding that reads before
      /// any set gets text.
      /// </summary>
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
            // The notification is raised on every set, even when the new value equals the old one.
            RaisePropertyChanged("Title");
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
            RaisePropertyChanged("ContinueButtonText");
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
            RaisePropertyChanged("CancelButtonText");
         }
      }

      /// <summary>
      /// Like the other visibility members below, this holds a string rather than a bool, so a
      /// value such as "Visible" or "Collapsed" reaches the binding unchanged.
      /// </summary>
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
            RaisePropertyChanged("LargeButtonVisible");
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
            RaisePropertyChanged("MediumButtonVisible");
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
            RaisePropertyChanged("BoldMessageSubject");
         }
      }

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
            RaisePropertyChanged("SimpleMessageVisible");
         }
      }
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
            RaisePropertyChanged("BoldMessageVisible");
         }
      }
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
            RaisePropertyChanged("SpinnerVisible");
         }
      }

      /// <summary>
      /// Unlike the other flags, this is named as a cancel-button display setting, not as a
      /// visibility value; it is still a plain string passed through as given.
      /// </summary>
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
            RaisePropertyChanged("DisplayCancelButton");
         }
      }

      /// <summary>
      /// These payloads start as null and raise no change notification, so a view reading them must
      /// do so after they are assigned.
      /// </summary>
      public Dictionary<string, object> continue_process_context = null;
      public Dictionary<string, object> cancel_process_context = null;

   }

}

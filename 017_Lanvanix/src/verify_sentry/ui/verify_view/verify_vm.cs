/*
 * Holds the verify dialog's display state as string properties. Each setter stores the value and
 * then calls RaisePropertyChanged with the property's own name, so anything bound to it refreshes.
 * Visibility-style properties are plain strings rather than bools, so whatever is written must be
 * a value the binding side can convert. The two context dictionaries are public fields with no
 * change notification, and they start as null.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation;

namespace verify_sentry.ui.verify_view { 
  // view model class
  public class verify_vm : view_model {

    // view model
    private string _title = "";
    public string Title {
      get { return _title; }
      // There is no equality check, so assigning the same value still raises the notification;
      // every setter in this class follows the same pattern.
      set { _title = value; RaisePropertyChanged("Title");  }
     }

    private string _continue_button_text = "";
    public string ContinueButtonText {
      get { return _continue_button_text; }
      set { _continue_button_text = value; RaisePropertyChanged("ContinueButtonText");  }
     }

    private string _cancel_button_text = "";
    public string CancelButtonText {
      get { return _cancel_button_text; }
      set { _cancel_button_text = value; RaisePropertyChanged("CancelButtonText");  }
     }

    /// <summary>
    /// The backing fields for this property and for MediumButtonVisible, BoldMessageSubject and
    /// SpinnerVisible are declared below DisplayCancelButton, not beside their properties.
    /// </summary>
    public string LargeButtonVisible {
      get { return _large_button_visible; }
      set { _large_button_visible = value; RaisePropertyChanged("LargeButtonVisible");  }
     }

    public string MediumButtonVisible {
      get { return _medium_button_visible; }
      set { _medium_button_visible = value; RaisePropertyChanged("MediumButtonVisible"); }
     }

    public string BoldMessageSubject {
      get { return _bold_message_subject; }
      set { _bold_message_subject = value; RaisePropertyChanged("BoldMessageSubject");  }
    }

    private string _simple_message_visible = "";
    public string SimpleMessageVisible {
      get { return _simple_message_visible; }
      set { _simple_message_visible = value; RaisePropertyChanged("SimpleMessageVisible");  }
     }

    private string _bold_message_visible = "";
    public string BoldMessageVisible {
      get { return _bold_message_visible; }
      set { _bold_message_visible = value; RaisePropertyChanged("BoldMessageVisible");  }
     }

    /// <summary>
    /// Set this to a string the binding can turn into a visibility, as with the other *Visible
    /// properties; an empty string is the starting value.
    /// </summary>
    public string SpinnerVisible {
      get { return _spinner_visible; }
      set { _spinner_visible = value; RaisePropertyChanged("SpinnerVisible"); }
    }

    private string _display_continue_button = "";
    public string DisplayContinueButton {
      get { return _display_continue_button; }
      set { _display_continue_button = value; RaisePropertyChanged("DisplayContinueButton"); }
    }

    private string _display_cancel_button = "";
    public string DisplayCancelButton {
      get { return _display_cancel_button; }
      set { _display_cancel_button = value; RaisePropertyChanged("DisplayCancelButton"); }
    }

    /// <summary>
    /// Backing fields for the four properties above, each starting as an empty string.
    /// </summary>
    private string _large_button_visible = "";
    private string _medium_button_visible = "";
    private string _spinner_visible = "";
    private string _bold_message_subject = "";

    // model state -- request contexts for continue and cancel
    public Dictionary<string, object> continue_process_context = null;
    /// <summary>
    /// Both contexts stay null until assigned, so code reading them must check for null first.
    /// Assigning either one raises no property change.
    /// </summary>
    public Dictionary<string, object> cancel_process_context = null;

    /// <summary>
    /// The constructor sets nothing, so every string starts as "" and both contexts as null.
    /// </summary>
    public verify_vm() {
    }

  }
}

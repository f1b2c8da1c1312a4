using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;

namespace welderix.framework
{
    /// <summary>
    /// The dialog window the view controllers open: title, bold subject, body, spinner and a
    /// continue and a cancel button, bound to the window's view model (Title, ContinueButtonText,
    /// CancelButtonText, DisplayContinueButton, DisplayCancelButton, SpinnerVisible). A button
    /// raises view_dispatch_event with its context; closing the window by hand raises
    /// "&lt;view_key&gt;.event.user.closed.dialog" unless event_processed is set.
    /// </summary>
    public class dialog : Window
    {
        public delegate void view_dispatch_delegate_handler(string window_name, string view_name, Dictionary<string, object> parameters);
        public event view_dispatch_delegate_handler view_dispatch_event;

        // used to stop the closing handler from dispatching
        public bool event_processed = false;

        protected Dictionary<string, object> continue_context;
        protected Dictionary<string, object> cancel_context;
        // set by the derived window: tells its loader that the dialog has closed
        protected Action closed;

        private readonly string view_key;
        private readonly TextBlock textblock_message_subject = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        private readonly TextBlock textblock_message_body = new TextBlock { TextWrapping = TextWrapping.Wrap };

        // the derived window sets its view model as DataContext
        protected dialog(string view_key)
        {
            this.view_key = view_key;
            Width = 460;
            Height = 220;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Topmost = true;
            SetBinding(TitleProperty, "Title");

            var spinner = new ProgressBar { Width = 80, Height = 10, IsIndeterminate = true, HorizontalAlignment = HorizontalAlignment.Left };
            spinner.SetBinding(VisibilityProperty, "SpinnerVisible");
            var continue_button = new Button { MinWidth = 90, Height = 26, Margin = new Thickness(0, 0, 5, 0) };
            continue_button.SetBinding(ContentControl.ContentProperty, "ContinueButtonText");
            continue_button.SetBinding(VisibilityProperty, "DisplayContinueButton");
            continue_button.Click += (sender, e) => continue_button_click();
            var cancel_button = new Button { MinWidth = 90, Height = 26 };
            cancel_button.SetBinding(ContentControl.ContentProperty, "CancelButtonText");
            cancel_button.SetBinding(VisibilityProperty, "DisplayCancelButton");
            cancel_button.Click += (sender, e) => cancel_button_click();

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(continue_button);
            buttons.Children.Add(cancel_button);
            var status = new Grid();
            status.Children.Add(spinner);
            status.Children.Add(buttons);
            DockPanel.SetDock(status, Dock.Bottom);
            var messages = new StackPanel();
            messages.Children.Add(textblock_message_subject);
            messages.Children.Add(textblock_message_body);
            var layout = new DockPanel { Margin = new Thickness(20, 15, 20, 15) };
            layout.Children.Add(status);
            layout.Children.Add(messages);
            Content = layout;

            Closing += OnWindowClosing;
        }

        // applies the texts and the button contexts of a SetModel
        protected void set_messages(string message_subject, string message_body, Dictionary<string, object> continue_context, Dictionary<string, object> cancel_context)
        {
            if (message_subject != null) format_text_block(textblock_message_subject, message_subject);
            if (message_body != null) format_text_block(textblock_message_body, message_body);
            if (continue_context != null) this.continue_context = continue_context;
            if (cancel_context != null) this.cancel_context = cancel_context;
        }

        // "/RunBold", "/RunItalic" and "/RunNormal" switch the style of the text that follows
        private static void format_text_block(TextBlock text_block, string text)
        {
            text_block.Inlines.Clear();
            string tag = "/RunNormal";
            foreach (string part in Regex.Split(text, "(/RunBold|/RunItalic|/RunNormal)"))
            {
                if (part == "/RunBold" || part == "/RunItalic" || part == "/RunNormal") { tag = part; continue; }
                if (part.Length == 0) continue;
                var run = new Run(part);
                if (tag == "/RunBold") run.FontWeight = FontWeights.Bold;
                if (tag == "/RunItalic") run.FontStyle = FontStyles.Italic;
                text_block.Inlines.Add(run);
            }
        }

        protected void dispatch(string window_name, string view_name, Dictionary<string, object> parameters)
        {
            view_dispatch_event?.Invoke(window_name, view_name, parameters);
        }

        protected virtual void continue_button_click()
        {
            dispatch(view_key, view_key, continue_context);
        }

        protected virtual void cancel_button_click()
        {
            dispatch(view_key, view_key, cancel_context);
        }

        protected virtual void user_closed_dialog()
        {
            dispatch(view_key, view_key, new Dictionary<string, object> { { "request", view_key + ".event.user.closed.dialog" } });
        }

        private void OnWindowClosing(object sender, CancelEventArgs e)
        {
            // ensures the close is sent to the window controller once
            if (!event_processed)
            {
                event_processed = true;
                user_closed_dialog();
            }
            closed?.Invoke();
        }
    }
}

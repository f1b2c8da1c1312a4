/*
 * Base class for view models: it raises PropertyChanged for bound views. Its virtual
 * event-notification, animation-tick and single-click hooks throw NotSupportedException unless a
 * subclass overrides them.
 */
namespace verify_sentry.ui
{
    using System;
    using System.ComponentModel;

    using static verify_sentry.ui.loader;

    public class view_model : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void handle_event_notification(string event_key)
        {
            throw new NotSupportedException();
        }

        public virtual void animation_tick()
        {
            throw new NotSupportedException();
        }

        public void RaisePropertyChanged(string propertyName)
        {
            // Copying the delegate into a local before the null check means a handler removed on
            // another thread between the check and the call cannot cause a NullReferenceException.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public virtual void handle_single_click_event(object selected_item)
        {
            throw new NotSupportedException();
        }
    }
}

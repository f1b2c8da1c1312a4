/*
 * Base view model that raises PropertyChanged for bindings; its event, animation and click
 * handlers throw NotImplementedException unless a subclass overrides them.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace support_diagnostics.ui
{
    public class view_model : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public virtual void handle_event_notification(string event_key)
        {
            throw new NotImplementedException();
        }
        public virtual void animation_tick()
        {
            throw new NotImplementedException();
        }
        public void RaisePropertyChanged(string propertyName)
        {
            // Does nothing when no handler is subscribed.
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        public virtual void handle_single_click_event(object selected_item)
        {
            throw new NotImplementedException();
        }
    }

}

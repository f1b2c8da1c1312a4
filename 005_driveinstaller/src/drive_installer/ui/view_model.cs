namespace drive_installer.ui {
    using System;
    using System.ComponentModel;

    /// <summary>
    /// Base for the dialog view models. Subclasses override only the hooks they use; the rest throw
    /// NotImplementedException if called.
    /// </summary>
    public class view_model : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void handle_event_notification( string event_key ) => throw new NotImplementedException();
       
        public virtual void animation_tick() => throw new NotImplementedException();

        public void RaisePropertyChanged( string propertyName )
        {
            // The handler is copied to a local so an unsubscribe on another thread cannot null it
            // between the check and the call.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if( handler != null ) handler( this , new PropertyChangedEventArgs( propertyName ) );
        }

        public virtual void handle_single_click_event( Object selected_item ) => throw new NotImplementedException();
    }
}

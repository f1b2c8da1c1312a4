namespace teams.ui
{
    using System.ComponentModel;

    public class view_model : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Helper function that stages and issues the notifier that a property has changed, and the UI will need to be updated.</summary>
        public void RaisePropertyChanged(string propertyName)
        {
            // Copy to a local so that a handler removed between the null check and the call cannot
            // leave a null delegate to invoke.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}

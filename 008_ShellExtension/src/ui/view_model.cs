/*
 * Base view model that raises INotifyPropertyChanged notifications. Subclasses override the event,
 * animation and click hooks, whose base versions throw NotImplementedException.
 */
using System;
using System.ComponentModel;

namespace ShellExtension.ui
{
	public class view_model : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		public virtual void handle_event_notification(String event_key)
		{
			throw new NotImplementedException();
		}

		public virtual void animation_tick()
		{
			throw new NotImplementedException();
		}

		public void RaisePropertyChanged(string propertyName)
		{
			// The handler is copied to a local first, so a subscriber that unsubscribes between
			// the null check and the call cannot cause a null invocation.
			PropertyChangedEventHandler handler = this.PropertyChanged;
			if (handler != null)
			{
				handler(this, new PropertyChangedEventArgs(propertyName));
			}
		}
		public virtual void handle_single_click_event(object selected_item)
		{
			throw new NotImplementedException();
		}
	}
}

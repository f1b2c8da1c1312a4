/*
 * Closes the status window through its own dispatcher, so a worker thread can request exit.
 */
using System.Windows;


namespace icon.controllers
{
	public class lifecycle
	{
		public void request_exit()
		{
			var runtime = App.get_runtime();

			runtime.windows["server_status"].Dispatcher.Invoke(() =>
			{
				runtime.windows["server_status"].Close();
			});
		}
	}
}

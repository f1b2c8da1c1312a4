/*
 * A background thread waits four seconds, then asks the lifecycle to close the status window.
 */
using icon.controllers;

using System.Threading;


namespace icon.controllers.worker
{
	internal class icon
	{
		volatile bool stop_request = false;
		Thread worker_thread = null;

		public void start()
		{
			worker_thread = new Thread(_worker);
			worker_thread.Start();

			// Busy-waits until the new thread reports alive.
			while (worker_thread.IsAlive == false) { }
		}

		public void stop()
		{
			if (worker_thread.IsAlive)
				stop_request = true;
		}


		private void _worker()
		{
			Thread.Sleep(4000);
			App.get_runtime().application_lifecycle.request_exit();
		}
	}
}

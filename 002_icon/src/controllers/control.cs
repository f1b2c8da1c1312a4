/*
 * Registers the product id, lifecycle, worker and view model in the shared runtime, then starts
 * the worker and shows the status window. Later calls look these entries up by key, so initialize
 * must run first.
 */
using System.Windows;

using icon.controllers.model.view_model;
using icon.controllers.worker;
using icon.windows;


namespace icon.controllers
{
    internal class control
    {
		public void initialize()
		{
			var runtime = App.get_runtime();

			runtime.properties["product_id"] = "icon";
			runtime.application_lifecycle = new lifecycle();
			runtime.workers["icon_worker"] = new worker.icon();
			runtime.view_models["icon"] = new icon_model();
		}

		public void start()
		{
			var runtime = App.get_runtime();
			((worker.icon)runtime.workers["icon_worker"]).start();

			// The window is created after the view model exists, since its constructor binds to
			// the "icon" entry.
			runtime.windows["server_status"] = new server_status();
			runtime.windows["server_status"].Show();
		}

		public void shutdown()
		{
			var runtime = App.get_runtime();
			((worker.icon)runtime.workers["icon_worker"]).stop();
		}
    }
}

/*
 * Stores a shared runtime object as an application resource, has the controller fill and start it,
 * and stops its worker on exit.
 */
using icon.controllers;

using System.Windows;


namespace icon
{
	public partial class App : Application
	{
		control _control = new control();


		protected override void OnStartup(StartupEventArgs e)
		{
			// This must come first, because the controller reads the runtime back through
			// get_runtime.
			Current.Resources["runtime"] = new controllers.runtime();

			_control.initialize();
			_control.start();
		}

		private void OnApplicationExit(object sender, ExitEventArgs e)
		{
			_control.shutdown();
		}


		public static controllers.runtime get_runtime()
		{
			return (controllers.runtime)Current.Resources["runtime"];
		}
	}
}

/*
 * A window whose bindings read the shared "icon" view model.
 */
using System.Windows;


namespace icon.windows
{
	public partial class server_status : Window
	{
		public server_status()
		{
            InitializeComponent();

			this.DataContext = App.get_runtime().view_models["icon"];
		}
	}
}

/*
 * Holds status text that grows by one line per change and notifies bound views.
 */
namespace icon.controllers.model.view_model
{
	internal class icon_model : view_model
	{
		private string _depoy_status = "Icons";

		public string deploy_status
		{
			get
			{
				return _depoy_status;
			}
			set
			{
				if (_depoy_status != value)
				{
					// Setting "Done" turns "Icons" into "Icons\r\nDone".
					_depoy_status = _depoy_status + "\r\n" + value;
					RaisePropertyChanged(nameof(deploy_status));
				}
			}
		}
	}
}

namespace teams.controllers
{
    /// <summary>
    /// The app's menu items and their state. The main window shows them in its menu bar bound to
    /// model; each item dispatches to the sync_menu handler.
    /// </summary>
    class menu
    {
        public static menu_model model = new menu_model();

        public class menu_model : teams.ui.view_model
        {
            private string _open_sync_folder = "Collapsed";
            private string _app_signin = "Collapsed";
            private string _app_signout = "Collapsed";
            private string _app_reauthorize = "Collapsed";
            private string _add_gateway = "Collapsed";
            private string _remove_gateway = "Collapsed";
            private string _open_gateway_folder = "Collapsed";
            private bool _explorer_access = true;

            public string OpenSyncFolderVisibility { get { return _open_sync_folder; } set { _open_sync_folder = value; RaisePropertyChanged("OpenSyncFolderVisibility"); } }
            public string AppSigninVisibility { get { return _app_signin; } set { _app_signin = value; RaisePropertyChanged("AppSigninVisibility"); } }
            public string AppSignoutVisibility { get { return _app_signout; } set { _app_signout = value; RaisePropertyChanged("AppSignoutVisibility"); } }
            public string AppReauthorizeVisibility { get { return _app_reauthorize; } set { _app_reauthorize = value; RaisePropertyChanged("AppReauthorizeVisibility"); } }
            public string AddGatewayVisibility { get { return _add_gateway; } set { _add_gateway = value; RaisePropertyChanged("AddGatewayVisibility"); } }
            public string RemoveGatewayVisibility { get { return _remove_gateway; } set { _remove_gateway = value; RaisePropertyChanged("RemoveGatewayVisibility"); } }
            public string OpenGatewayFolderVisibility { get { return _open_gateway_folder; } set { _open_gateway_folder = value; RaisePropertyChanged("OpenGatewayFolderVisibility"); } }
            public bool ExplorerAccessEnabled { get { return _explorer_access; } set { _explorer_access = value; RaisePropertyChanged("ExplorerAccessEnabled"); } }
        }

        private static string visibility(bool visible)
        {
            return visible ? "Visible" : "Collapsed";
        }

        /// <summary>
        /// The state before the start-up worker has asked the daemon: taken from the stored
        /// sign-in state, with no gateway.
        /// </summary>
        public static void setInitialMenuState()
        {
            bool signedIn = canopyState.getCanopySignin();
            setOpenSyncFolder(signedIn);
            setAppSigninVisibility(!signedIn);
            setAppSignoutVisibility(signedIn);
            setAppReauthorizeVisibility(signedIn);
            setAddGatewayVisibility(true);
            setRemoveGatewayVisibility(false);
            setOpenGatewayFolder(false);
        }

        public static void setOpenSyncFolder(bool visible) { model.OpenSyncFolderVisibility = visibility(visible); }
        public static void setAppSigninVisibility(bool visible) { model.AppSigninVisibility = visibility(visible); }
        public static void setAppSignoutVisibility(bool visible) { model.AppSignoutVisibility = visibility(visible); }
        public static void setAppReauthorizeVisibility(bool visible) { model.AppReauthorizeVisibility = visibility(visible); }
        public static void setAddGatewayVisibility(bool visible) { model.AddGatewayVisibility = visibility(visible); }
        public static void setRemoveGatewayVisibility(bool visible) { model.RemoveGatewayVisibility = visibility(visible); }
        public static void setOpenGatewayFolder(bool visible) { model.OpenGatewayFolderVisibility = visibility(visible); }
        public static void setEnableExplorerAccess(bool enabled) { model.ExplorerAccessEnabled = enabled; }
    }
}

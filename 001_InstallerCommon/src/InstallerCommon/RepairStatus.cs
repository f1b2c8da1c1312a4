namespace InstallerCommon
    {
    /// <summary>
    /// Snapshot of the installed state that a repair works from. Every flag defaults to false
    /// except the filter unregister flag.
    /// </summary>
    public class RepairStatus
        { 
        /// <summary>
        /// Version numbers default to 0, which stands for "none detected".
        /// </summary>
        public int installed_version;
        public int installed_galmetix_version;
        public int upgrade_galmetix_version;
        
        public bool galmetix_service_running; 
        public bool install_galmetix;

        public bool gateway_running;
        public bool sync_daemon_running;

        public bool sync_daemon_operational;

        public bool sync_app_exists;   
        public bool sync_app_running;

        public bool shell_extension_app_exists;   
        public bool shell_extension_app_running;

        public bool autoupdate_app_exists;
        public bool autoupdate_app_running;

        public bool welderix_auth_app_exists;       // welderix_auth.exe 
        public bool welderix_auth_app_running;

        public bool sync_mount_exists;

        /// <summary>
        /// Defaults to true, so the filter is unregistered unless a status check clears this flag.
        /// </summary>
        public bool syncmf_requires_unregistering;

        public RepairStatus()
            {
            this.installed_version = 0;
            this.installed_galmetix_version = 0;
            this.upgrade_galmetix_version = 0;

            this.galmetix_service_running = false;    // valmelor running
            this.install_galmetix = false;             // install_galmetix

            this.gateway_running = false;                   // sync daemon gateway process is up
            this.sync_daemon_running = false;               // the sync daemon process is up
            this.sync_daemon_operational = false;           // the sync daemon operational status is true 

            this.sync_app_exists = false;                   // the sync app exists
            this.sync_app_running = false;                  // the sync app is running

            this.shell_extension_app_exists = false;        // the shell extension app exists
            this.shell_extension_app_running = false;       // the shell extension is running

            this.autoupdate_app_exists = false;
            this.autoupdate_app_running = false;

            this.welderix_auth_app_exists = false;       // welderix_auth.exe 
            this.welderix_auth_app_running = false;

            this.sync_mount_exists = false;                  // the sync mount exists 

            // The only flag that starts true, so a repair unregisters the filter unless told
            // otherwise.
            this.syncmf_requires_unregistering = true;      // syncmf filter requires unregistering 
            }
        }
    }

/*
 * Runs a startup check on a background thread that sets the menu's entries from the sync daemon,
 * the registry and the server's download exclusions. start launches _startupStatus on a new thread
 * unless one is still alive, and stop only raises a volatile flag that the loop checks before each
 * pass. A pass that succeeds sets sync-folder, gateway, sign-in and explorer entries and then ends
 * the loop, so the thread exits after one good pass. On failure the caught exception decides the
 * outcome: socket errors and web errors without a response set sign-in from canopyState and retry.
 * Web errors with a response, cancellations and welderixStartupException end the loop, and any
 * other exception is logged and retried after a long pause.
 */
using welderix;
using welderix.Util;
using Lanvanix;
using Lanvanix.Util;
using SharpRaven.Data;
using System;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Sockets;
using System.Net;
using teams.services;
using teams.controllers;
using Microsoft.Win32;

namespace teams.workers
{
    class startupWorker
    {
        /// ////////////////////////////////////////////////////////////////////
        /// //////////////////////////////////////////////////////////////////// private members
        /// //////////////////////////////////////////////////////////////////// 
        private volatile bool stopRequest = false;
        /// <summary>
        /// Counts reported errors for the worker's whole life and is never reset, and both the
        /// WebException and general paths share it. With sentryAlertMax at 5, only the first four
        /// counted errors (counter values 1 to 4) are sent to Sentry.
        /// </summary>
        int sentryAlertCtr = 0;
        int sentryAlertMax = 5;
        private System.Threading.Thread menuStartupWorkerThread = null;
        private string syncDaemonUrl = "";
        private string galmeTixUrl = "";
        private string productId = "";
        private string productName = "";
        private string windowsGatewayRegistryKey = "";
        private string appGatewayPath = "";

        /// ////////////////////////////////////////////////////////////////////
        /// //////////////////////////////////////////////////////////////////// ctor
        /// //////////////////////////////////////////////////////////////////// 
        public startupWorker(
            Dictionary<string, object> config
        )
        {
            // Each entry is indexed and cast directly, so all six keys must be present and hold
            // strings (or null), or the constructor throws.
            productName = (string)config["product.name"];
            productId = (string)config["product.id"];
            syncDaemonUrl = (string)config["server.url"];
            galmeTixUrl = (string)config["galmetix.server.url"];
            windowsGatewayRegistryKey = (string)config["windows.gateway.registry.key"];
            appGatewayPath = (string)config["gateway.path"];
        }


        /// ////////////////////////////////////////////////////////////////////
        /// //////////////////////////////////////////////////////////////////// public functions
        /// //////////////////////////////////////////////////////////////////// 
        public void start()
        {
            // start the startup worker thread
            if (menuStartupWorkerThread == null || !menuStartupWorkerThread.IsAlive)
            {
                // Clearing the flag lets a worker that was stopped earlier be started again. The
                // IsAlive check above keeps a second thread from starting while one still runs.
                stopRequest = false;
                menuStartupWorkerThread = new System.Threading.Thread(_startupStatus);
                menuStartupWorkerThread.Start();

                // Reads the logger through App.runtime, so start must not be called before
                // OnStartup has stored the runtime.
                logger l = (logger)App.runtime.services["logger"];
                l.log("Startup Worker has started.");
            }
        }

        public void stop()
        {
            // The thread is neither joined nor interrupted. It sees the flag only at the top of
            // the next pass, so a pass in progress finishes first, including its sleeps of up to
            // ten seconds.
            if( menuStartupWorkerThread != null && menuStartupWorkerThread.IsAlive )
                stopRequest = true;
         
        }

        public void _startupStatus()
        {
            // The menu begins in the signed-in state. The logged-in check or an error path
            // overwrites it later.
            teams.controllers.menu.setAppSigninVisibility(false);
            teams.controllers.menu.setAppSignoutVisibility(true);
            teams.controllers.menu.setAppReauthorizeVisibility(true);

            // Added after each catch block's own pause. A socket error waits 100 + 500 = 600 ms
            // before retrying, and an unexpected exception waits 10000 + 500 = 10.5 s.
            int sleepInterval = 500;

            while (!stopRequest)
            {
                try
                {
			        /// //////////////////////////////////////////////////////////////////// gateway state
			        /// //////////////////////////////////////////////////////////////////// 
			        ArrayList syncFolders = SyncFolder.GetSyncFolders(syncDaemonUrl);
			        // This only ever enables the entry. An empty or null list leaves it as it was.
			        if (syncFolders != null && syncFolders.Count > 0)
			        {
			      
			            teams.controllers.menu.setOpenSyncFolder(true);
			        }
			
			        /// //////////////////////////////////////////////////////////////////// access state
			        object gatewayPath = services.windows_support.update_registry.windows_registry_read(
			            Microsoft.Win32.RegistryHive.CurrentUser,
			            windowsGatewayRegistryKey, "GatewayRemotePath"
			        );
			        // Any non-null GatewayRemotePath value under the configured current-user key
			        // counts as a gateway being present and swaps Add for Remove. If the value is
			        // absent, these entries are left alone.
			        if (gatewayPath != null)
			        {
			            teams.controllers.menu.setAddGatewayVisibility(false);
			            teams.controllers.menu.setRemoveGatewayVisibility(true);
			            teams.controllers.menu.setOpenGatewayFolder(true);
			        }


                    /// //////////////////////////////////////////////////////////////////// logged in state
                    /// //////////////////////////////////////////////////////////////////// 
                    ArrayList syncFolders_check = SyncFolder.GetSyncFolders(syncDaemonUrl);
                    // A null result skips the sign-in decision and keeps the signed-in state set
                    // at the start of the thread.
                    if (syncFolders_check != null)
                    {
                        bool app_gateway = false;
                        foreach (Dictionary<string, object> s in syncFolders)
                        {
                            // Exact, case-sensitive comparison. With gateway.path "/a" and folders
                            // "/b" and "/a", the loop stops at "/a" and the menu shows signed in.
                            if (s["sync.folder.remote.path"].ToString() == appGatewayPath)
                            {
                                app_gateway = true;
                                break;
                            }
                        }
                   
                        if (app_gateway)
                        {
                            teams.controllers.menu.setAppSigninVisibility(false);
                            teams.controllers.menu.setAppSignoutVisibility(true);
                            teams.controllers.menu.setAppReauthorizeVisibility(true);
                        }
                        else
                        {
                            teams.controllers.menu.setAppSigninVisibility(true);
                            teams.controllers.menu.setAppSignoutVisibility(false);
                            teams.controllers.menu.setAppReauthorizeVisibility(false);
                        }
                    }

			        /// //////////////////////////////////////////////////////////////////// ListDownloadExclusions
	        		ArrayList exclList = Infinity.Util.DownloadExclusion.ListDownloadExclusions( galmeTixUrl );
	        		// Explorer access stays on unless an exclusion's name, lower-cased, equals
	        		// "explorer". "Explorer" and "EXPLORER" both turn it off.
	        		bool enableExplorerAccess = true;
	        		foreach (Dictionary<string, object> x in exclList)
	        		{
	        			if (x["name"].ToString().ToLower() == "explorer")
	        			{
	        				enableExplorerAccess = false;
	        				break;
	        			}
	        		}
	        
	        		teams.controllers.menu.setEnableExplorerAccess(enableExplorerAccess);
	
				    logger l = (logger)App.runtime.services["logger"];
				    l.log("Startup Worker has completed.");
				    
                    // Ends the loop after one full successful pass, so the worker does not keep
                    // polling.
                    break;
                }
                
                catch( SocketException )
                {
                    // The daemon could not be reached, so sign-in falls back to canopyState's
                    // stored flag and the pass is retried.
                    bool canopySync = canopyState.getCanopySignin();
                    if (canopySync)
                    {
                        teams.controllers.menu.setAppSigninVisibility(false);
                        teams.controllers.menu.setAppSignoutVisibility(true);
                        teams.controllers.menu.setAppReauthorizeVisibility(true);
                    }
                    else
                    {
                        teams.controllers.menu.setAppSigninVisibility(true);
                        teams.controllers.menu.setAppSignoutVisibility(false);
                        teams.controllers.menu.setAppReauthorizeVisibility(false);
                    }

                    Thread.Sleep(100);
                }
                catch (WebException we)
                {
                    // A response means the server answered with an HTTP status, and this branch
                    // always ends the loop.
                    if (we.Response != null)
                    {
                        int statusCode = (int)((HttpWebResponse)we.Response).StatusCode;
                        string message = we.Message;
                        logger l = (logger)App.runtime.services["logger"];

                        // 401 and 403 are treated as expected and are neither logged as unexpected
                        // nor reported. Any other status is logged and reported while under the
                        // cap. The unauthorized line below is logged for every status.
                        if (statusCode != 401 && statusCode != 403)
                        {
                            l.log("(2) _menu_startup_status unexpected error from sync daemon : " + we.Message);

                            sentryAlertCtr++;
                            if (sentryAlertCtr < sentryAlertMax)
                            {
                                Sentry.SendErrorToSentry(we, "(2) _startup_status web exception", ErrorLevel.Error);
                            }
                        }

                        l.log("_menu_startup_status unauthorized error from sync daemon : " + we.Message);

                        // Sign-in state comes from canopyState, which the log lines describe as
                        // the user's registry.
                        bool canopySync = canopyState.getCanopySignin();
                        if (canopySync)
                        {
                            l.log("_menu_startup_status setting Signed In state based on user's Window Registry.");

                            teams.controllers.menu.setAppSigninVisibility(false);
                            teams.controllers.menu.setAppSignoutVisibility(true);
                            teams.controllers.menu.setAppReauthorizeVisibility(true);

                        }
                        else
                        {
                            l.log("_menu_startup_status setting Signed Out state based on user's Window Registry.");

                            teams.controllers.menu.setAppSigninVisibility(true);
                            teams.controllers.menu.setAppSignoutVisibility(false);
                            teams.controllers.menu.setAppReauthorizeVisibility(false);
                        }

                        break;
                    }
                    else
                    {

                        // No response object, so the failure is handled like a socket error: set
                        // state from canopyState and retry.
                        bool canopySync = canopyState.getCanopySignin();
                        if (canopySync)
                        {
                            teams.controllers.menu.setAppSigninVisibility(false);
                            teams.controllers.menu.setAppSignoutVisibility(true);
                            teams.controllers.menu.setAppReauthorizeVisibility(true);
                        }
                        else
                        {
                            teams.controllers.menu.setAppSigninVisibility(true);
                            teams.controllers.menu.setAppSignoutVisibility(false);
                            teams.controllers.menu.setAppReauthorizeVisibility(false);
                        }

                        Thread.Sleep(100);
                    }
                }
                catch( TaskCanceledException )
                {
                    // Cancellation ends the worker quietly without touching the menu.
                    break;
                }
                catch( welderixStartupException ose )
                {
                    // Status 4 and 3 are reported to Sentry, 2 is not, and any other status gets
                    // the generic message and is reported.
                    bool sentryAlert = true;
                    String displayMessage = null;
                    String subMessage = null;
                    switch (ose.status)
                    {
                        case 4:
                            displayMessage = String.Format("/RunBoldUnable to Configure {0}./RunNormal", productName);
                            subMessage = String.Format("Cannot register sync daemon with ValmeLor.");
                            break;
                        case 2:
                            sentryAlert = false;
                            displayMessage = String.Format("/RunBoldUnable to Configure {0}./RunNormal", productName);
                            subMessage = String.Format("Cannot create the access sync folder.");
                            break;
                        case 3:
                            displayMessage = String.Format("/RunBoldUnable to Configure {0}./RunNormal", productName);
                            subMessage = String.Format("Cannot create the Cloud Storage Provider.");
                            break;
                        default:
                            displayMessage = "/RunBoldUnable to initialize welderix Sync [D1]/RunNormal";
                            subMessage = "Please restart your computer.";
                            break;
                    }

                    if( sentryAlert )
                        Sentry.SendErrorToSentry(ose, "welderix _startupStatus error during configuration. [" + subMessage + "]", ErrorLevel.Error);

                    // The dialog appears only when the property is exactly the string "True". The
                    // loop ends either way.
                    if( App.runtime.global_properties["operations.show.splash"] == "True" )
                    {
                        teams.ui.confirm_window.window.show_confirm_dialog_with_cancel(productName, displayMessage, subMessage, false, null, "Close", true, false);
                    }

                    break;
                }
                catch (Exception x)
                {
                    logger l = (logger)App.runtime.services["logger"];
                    l.log("_startup_status : " + x.Message);
                    l.log("Stack Trace : " + x.StackTrace);

                    sentryAlertCtr++;
                    if (sentryAlertCtr < sentryAlertMax)
                    {
                        Sentry.SendErrorToSentry(x, "_menu_startup_status unexpected exception", ErrorLevel.Error);
                    }
                    // Unexpected errors retry without limit until stop is requested.
                    Thread.Sleep(10000);
                }
                
                Thread.Sleep(sleepInterval);
            }
        }
        /// <summary>
        /// Mounts the sync folder from canopyState as the configured virtual drive, unless a volume
        /// with that drive letter and a non-empty device path already exists, in which case it logs
        /// and returns.
        /// </summary>
        private static void mountVirtualDrive()
		{
			try
			{
				string virtual_drive = canopyState.getCanopyVirtualDrive();
			    string virtual_drive_mount = canopyState.getCanopyVirtualDriveMount();
			    string sync_folder = canopyState.getCanopySyncFolder();
			    
			    if((virtual_drive != null) && (virtual_drive_mount != null))
				{
					// The text "None" in either value skips mounting, the same as null.
					if ((virtual_drive != "None") && virtual_drive_mount != "None")
					{
						ArrayList configurations = DevicePathMapper.GetVolumes();
						bool foundit = false;
						string volumePath = "";
						foreach (DevicePathMapper.VolumeInfo v in  configurations)
						{
							// Drive letters are compared as exact strings, so canopyState's value
							// must be in the same form as VolumeInfo.driveLetter.
							if ((virtual_drive == v.driveLetter) && (v.devicePath != null && v.devicePath != ""))
							{
								foundit = true;
								volumePath = v.devicePath;
								break;
							}
						}
				
						if (foundit)
						{
							logger l = (logger)App.runtime.services["logger"];
					        l.log(String.Format("Virtual drive already mounted [{0}] [{1}]", virtual_drive, volumePath));
							return;
						}
				        
				        bool res = DevicePathMapper.MountVirtualDrive(virtual_drive, sync_folder);
				        logger lg = (logger)App.runtime.services["logger"];
					    lg.log(String.Format("Virtual drive mounted [{0}] [{1}]", virtual_drive, virtual_drive_mount));
				    }
				}
			}
			
			catch (Exception x)
			{
	            // Tags the report so this subcomponent can be told apart from other startup
	            // errors.
	            string subcomponent = "[sw-mountvirtualdrive-x]";
	            Sentry.SendErrorToSentry(x, "startup", "mountVirtualDrive Unexpected exception " + subcomponent, null, ErrorLevel.Error);
	            // Every failure is reported and then rethrown as status 4, which the startup loop
	            // shows as the GalmeTix registration message.
	            throw new welderixStartupException(4, x.Message);
			}
		}
		
        /// <summary>
        /// Carries an int status that the catch in _startupStatus maps to a dialog message and a
        /// reporting choice.
        /// </summary>
        public class welderixStartupException : Exception
        {
            public int status;

            public welderixStartupException(int status, string message)
                : base(message)
            {
                this.status = status;
            }

        };
    }
}

/*
 * Carries out the launch and relaunch commands. startup decides how to present the main window
 * from the sign-in state and the display entries in App.runtime.global_properties, opens or reuses
 * that window, and then starts the sync monitor and the startup worker, in that order. reopen only
 * shows an existing main window, and exit forwards to the controller's request_exit. update_config
 * must have supplied ui.title before startup or reopen read it. Dialogs appear only when
 * operations.show.splash is "True"; the numeric status of odriveteamsInitilizeException selects
 * the message shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using teams;
using teams.ui;
using teams.services;

using teams.controllers;



namespace teams.handlers.commandargs
{
    class lifecycle
    {
        /// <summary>
        /// Filled by update_config. ui.title supplies window titles and dialog captions, and Add
        /// throws on a repeated key.
        /// </summary>
        public static Dictionary<string, object> _config = new Dictionary<string, object>();

        static public void exit()
        {
            teams.controllers.lifecycle.Instance.request_exit();
        }


        static public void startup()
        {
            try
            {
                // The initial state has to be set before the sign-in check below reads it.
                teams.controllers.canopyState.setInitialCanopyState();

                bool canopy_not_signedin = !teams.controllers.canopyState.getCanopySignin();

                // normal opening - show the splash screen
                if (((String)App.runtime.global_properties["operations.show.splash"] == "True") ||
                    (canopy_not_signedin))
                {
                    int main_window_id;

                    // Not being signed in forces this branch even when the splash is off. An
                    // existing main window is reused: without sign-in the sign-in view opens and
                    // the window is minimized, otherwise the window is shown. Example: splash
                    // "False" while signed in goes to the else branch further down.
                    if (teams.ui.loader.Instance.get_dialog_id("main_window", "main_view", out main_window_id))
                    {
                        if (canopy_not_signedin)
                        {
                            teams.handlers.view_handlers.canopyMount.openCanopySignin();
                            teams.ui.loader.Instance.minimize(main_window_id);
                        }                        
                        else
                        {
                            teams.ui.loader.Instance.show(main_window_id);
                        }
                    }
                    else
                    {
                        // On first registration the main window will startup minimized until
                        // the user signin into Canopy.

                        Dictionary<string, object> main_params = new Dictionary<string, object>();
                        // A new main window starts on the Monitor screen. titleBar is the title
                        // with a leading underscore, e.g. "_Sync" for the title "Sync".
                        main_params.Add("screen", "Monitor");
                        main_params.Add("displayMonitor", true);
                        main_params.Add("title", (string)_config["ui.title"]);
                        main_params.Add("titleBar", String.Format("_{0}", (string)_config["ui.title"]));
                        if (canopy_not_signedin)
                            main_params.Add("showMinimized", true);

                        // The returned instance is stored so that later error dialogs can be given
                        // it.
                        App.runtime.dialogs["ui.main.instance"] = teams.ui.loader.Instance.open("main_window", main_params);

                        if (canopy_not_signedin)
                            teams.handlers.view_handlers.canopyMount.openCanopySignin();

                        // Each of the three open paths sets the menu state only after open has
                        // returned and the same 250 ms pause has passed.
                        System.Threading.Thread.Sleep(250);
                        teams.controllers.menu.setInitialMenuState();
                    }
                }
                else
                {
                    // With the splash off, show.hidden chooses the mode: "False" opens the window
                    // minimized and any other value opens it hidden. The command-line flags
                    // showsplashoff and showhidden set these pairs.
                    if ((String)App.runtime.global_properties["operations.show.hidden"] == "False")
                    {
                        Dictionary<string, object> main_params = new Dictionary<string, object>();
                        main_params.Add("screen", "Monitor");
                        main_params.Add("displayMonitor", true);
                        main_params.Add("showMinimized", true);
                        main_params.Add("title", (string)_config["ui.title"]);
                        main_params.Add("titleBar", String.Format("_{0}", (string)_config["ui.title"]));

                        App.runtime.dialogs["ui.main.instance"] = teams.ui.loader.Instance.open("main_window", main_params);

                        System.Threading.Thread.Sleep(250);
                        teams.controllers.menu.setInitialMenuState();
                        ((logger)App.runtime.services["logger"]).log("welderix Sync main window is opened minimized.");
                    }
                    else
                    {
                        Dictionary<string, object> main_params = new Dictionary<string, object>();
                        main_params.Add("screen", "Monitor");
                        main_params.Add("displayMonitor", true);
                        main_params.Add("showHidden", true);
                        main_params.Add("title", (string)_config["ui.title"]);
                        main_params.Add("titleBar", String.Format("_{0}", (string)_config["ui.title"]));

                        App.runtime.dialogs["ui.main.instance"] = teams.ui.loader.Instance.open("main_window", main_params);

                        System.Threading.Thread.Sleep(250);
                        teams.controllers.menu.setInitialMenuState();
                        ((logger)App.runtime.services["logger"]).log("welderix Sync main window is opened hidden.");
                    }
                }

                // start monitoring for Sync events
                ((teams.workers.sync_monitor)App.runtime.workers["sync.monitor"]).start_sync_monitor();


                // start the startup worker
                ((teams.workers.startupWorker)App.runtime.workers["startup.worker"]).start();

            }
            catch (teams.handlers.commandargs.odriveteamsInitilizeException e)
            {
                ((logger)App.runtime.services["logger"]).log("InitilizeException error during configuration [" + e.status + "] " + e.Message);

                // Error dialogs appear only on a visible launch. With the splash off, the failure
                // is only logged and possibly reported.
                if ((String)App.runtime.global_properties["operations.show.splash"] == "True")
                {
                    // Status 14 is the only case kept out of error reporting. Each known status
                    // picks a fixed pair of message lines, and any other value falls through to
                    // the default text. Example: status 7 gives the session message and is
                    // reported.
                    Boolean post_sentry = true;
                    string title1 = null;
                    string title2 = null;

                    switch (e.status)
                    {
                        case  1:
                            title1 = "/RunBoldUnable to configure the welderix Sync gateway [1]./RunNormal";
                            title2 = "Please restart your computer.";
                            break;
                        case 2:
                            title1 = "/RunBoldUnable to configure the welderix Sync gateway [2]./RunNormal";
                            title2 = "Please restart your computer.";
                            break;
                        case 3:
                            title1 = "/RunBoldUnable to verify the welderix Sync gateway is operating [3]./RunNormal";
                            title2 = "Please restart your computer.";
                            break;

                        case 7:
                            title1 = "/RunBoldUnable to get welderix session for the application [7]./RunNormal";
                            title2 = "Verify the Internet connection and please try again.";
                            break;

                        case 14:
                            post_sentry = false;
                            title1 = "/RunBoldGateway Not Found/RunNormal";
                            title2 = "A Gateway is required to register.  Please configure your gateway [14].";
                            break;

                        default:
                            title1 = "/RunBoldUnable to initialize welderix Sync [D1]/RunNormal";
                            title2 = "Please restart your computer.";
                            break;
                    }

                    if (post_sentry)
                        welderix.Util.Sentry.SendErrorToSentry(e, "welderix Sync InitilizeException error during configuration. [" + title1 + "]", SharpRaven.Data.ErrorLevel.Error);

                    // The dialog receives the current main instance, and its return value replaces
                    // that entry in App.runtime.dialogs.
                    App.runtime.dialogs["ui.main.instance"] = teams.ui.confirm_window.window.show_confirm_dialog_with_cancel((string)_config["ui.title"],
                                                                                        title1,
                                                                                        title2,
                                                                                        false,
                                                                                        App.runtime.dialogs["ui.main.instance"],
                                                                                        "Close",
                                                                                        true,
                                                                                        false);
                }
            }
            catch (teams.controllers.infinity.InfinityException e)
            {
                ((logger)App.runtime.services["logger"]).log("InfinityException error during configuration " + e.Message);

                // Failures with status 500 are logged, and may show a dialog, but are not
                // reported.
                if (e.status != 500)
                    welderix.Util.Sentry.SendErrorToSentry(e, "InfinityException error during configuration", SharpRaven.Data.ErrorLevel.Error);

                if ((String)App.runtime.global_properties["operations.show.splash"] == "True")
                {
                    teams.ui.confirm_window.window.show_confirm_dialog_with_cancel((string)_config["ui.title"],
                                                                                    "Sorry. There was an unexpected error.",
                                                                                    "",
                                                                                    false,
                                                                                    App.runtime.dialogs["ui.main.instance"],
                                                                                    "Close",
                                                                                    true,
                                                                                    false);
                }
            }
            catch (velravio.util.DebugAssertException e)
            {
                ((logger)App.runtime.services["logger"]).log("DebugAssertException error during configuration " + e.Message);
                welderix.Util.Sentry.SendErrorToSentry(e, "DebugAssertException during configuration", SharpRaven.Data.ErrorLevel.Error);

                // Unlike the handlers above, this one and the next pass null instead of the main
                // instance.
                if ((String)App.runtime.global_properties["operations.show.splash"] == "True")
                {
                    teams.ui.confirm_window.window.show_confirm_dialog_with_cancel((string)_config["ui.title"],
                                                                                    "Sorry. There was a configuration preventing the app from running.",
                                                                                    "",
                                                                                    false,
                                                                                    null,
                                                                                    "Close",
                                                                                    true,
                                                                                    false);
                }
            }
            catch (Exception e)
            {
                ((logger)App.runtime.services["logger"]).log("Unexpected error during configuration " + e.Message);
                welderix.Util.Sentry.SendErrorToSentry(e, "Unexpected error during configuration", SharpRaven.Data.ErrorLevel.Error);

                if ((String)App.runtime.global_properties["operations.show.splash"] == "True")
                {
                    teams.ui.confirm_window.window.show_confirm_dialog_with_cancel((string)_config["ui.title"],
                                                                                    "Sorry. There was an unexpected error.",
                                                                                    "",
                                                                                    false,
                                                                                    null,
                                                                                    "Close",
                                                                                    true,
                                                                                    false);
                }
            }
        }


        /// <summary>
        /// Used when the app is relaunched while already running. If show.splash is "True" and a
        /// main window dialog exists, that window is shown; otherwise nothing happens, and no new
        /// window is ever opened here.
        /// </summary>
        static public void reopen()
        {

            try
            {
                // Just show the main window incase something later could fail the startup after has started.
                // re-open with UI frontend state
                if ((String)App.runtime.global_properties["operations.show.splash"] == "True")
                {
                    int main_window_id;
                    if (teams.ui.loader.Instance.get_dialog_id("main_window", "main_view", out main_window_id))
                    {
                        teams.ui.loader.Instance.show(main_window_id);
                        ((logger)App.runtime.services["logger"]).log("Canopy Sync main window is reopened.");
                    }
                }
            }
            catch (Exception e)
            {
                ((logger)App.runtime.services["logger"]).log("Unexpected error during reopen " + e.Message);
                welderix.Util.Sentry.SendErrorToSentry(e, "Unexpected error during reopen", SharpRaven.Data.ErrorLevel.Error);

                if ((String)App.runtime.global_properties["operations.show.splash"] == "True")
                {
                    teams.ui.confirm_window.window.show_confirm_dialog_with_cancel((string)_config["ui.title"],
                                                                                    "Sorry. There was an unexpected error.",
                                                                                    "",
                                                                                    false,
                                                                                    null,
                                                                                    "Close",
                                                                                    true,
                                                                                    false);
                }
            }
        }




        /// <summary>
        /// Copies each entry with Add, so a repeated key throws ArgumentException. It must run
        /// before startup, which reads ui.title.
        /// </summary>
        static public void update_config(Dictionary<string, object> config)
        {
            foreach (string key in config.Keys)
            {
                _config.Add(key, config[key]);
            }
        }

    }


    /// <summary>
    /// Thrown with a status code that startup maps to text for the user: 1, 2, 3, 7 and 14 have
    /// their own messages, and any other value gets the default one.
    /// </summary>
    public class odriveteamsInitilizeException : Exception
    {
        /// <summary>
        /// Most messages show the code in brackets, e.g. status 3 appears as [3].
        /// </summary>
        public int status;

        public odriveteamsInitilizeException(int status, string message) : base(message)
        {
            this.status = status;
        }
    }



}

/*
 * Handles the process command line. The command is read from the second argument and defaults to
 * startup, and display flags among the later arguments are turned into string entries in
 * App.runtime.global_properties. handlers.commandargs.lifecycle.startup later reads those entries
 * to decide whether the main window opens shown, minimized or hidden. The startup command runs
 * that method on a background thread, so this call returns at once, and exit goes to
 * lifecycle.exit. Exceptions raised on this thread are logged and shown in a confirm dialog
 * instead of propagating.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using teams.handlers.commandargs;
using teams.services;
using teams.ui;

using teams.workers;

namespace teams.dispatch
{
    static class dispatchCommandArg
    {
        /// <summary>
        /// configurationFault only affects the startup command, which then shows an error dialog
        /// instead of launching anything.
        /// </summary>
        static public void command_arg_dispatcher(String[] command_args, bool configurationFault)
        {
            // command_args[0] is the name of the app
            // command_args[1] is the command
            // command_args[2..n+2] are the paramters being passed into the command

            String command = "startup";
            // When only the executable name is given, or no arguments at all, the command stays
            // startup.
            if (command_args.Length > 1)
                command = command_args[1];

            List<String> command_params = new List<String>();
            // Flags are matched exactly and case-sensitively from index 2 onward, in order, so a
            // later flag overrides an earlier one. Example: showsplashoff followed by showhidden
            // ends with operations.show.hidden "True", and the reverse order ends with "False".
            // Any other parameter is only collected.
            for (int i = 2; i < command_args.Length; i++)
            {
                command_params.Add(command_args[i]);

                if (command_args[i] == "showexploreroff")
                {
                    // Values are stored as the strings "True" and "False", and startup compares
                    // them as strings.
                    App.runtime.global_properties["operations.start.explorer"] = "False";
                    ((logger)App.runtime.services["logger"]).log("showexploreroff command argument");
                }
                else if (command_args[i] == "showsplashoff")
                {
                    // Turning off the splash also sets show.hidden to "False", which makes startup
                    // open the main window minimized rather than hidden.
                    App.runtime.global_properties["operations.show.splash"] = "False";
                    App.runtime.global_properties["operations.show.hidden"] = "False";
                    ((logger)App.runtime.services["logger"]).log("showsplashoff command arg");
                }
                else if (command_args[i] == "showhidden")
                {
                    App.runtime.global_properties["operations.show.splash"] = "False";
                    App.runtime.global_properties["operations.show.hidden"] = "True";
                    ((logger)App.runtime.services["logger"]).log("showhidden command arg");
                }
            }

            try
            {
                switch (command)
                {
                    case "exit":
                        {
                            // Through the using directives this resolves to
                            // handlers.commandargs.lifecycle, which forwards to the controller's
                            // request_exit.
                            lifecycle.exit();
                        }
                        break;

                    case "startup":
                        {
                            // Configuration files or something wasn't found.
                            if (configurationFault)
                            {
                                // The dialog takes the place of the startup: no thread is created,
                                // so the sync monitor and the startup worker are not started.
                                ui.confirm_window.window.show_confirm_dialog_with_cancel("Launch",
                                                                                    "Sorry. The application could not be configured correctly.",
                                                                                    "",
                                                                                    false,
                                                                                    null,
                                                                                    "Close",
                                                                                    true,
                                                                                    true);
                                break;
                            }

                            // post to a new thread to open UI
                            System.Threading.ThreadStart startup_main_method = () => lifecycle.startup();
                            System.Threading.Thread startup_main = new System.Threading.Thread(startup_main_method);
                            // A background thread does not keep the process alive by itself.
                            // Exceptions inside lifecycle.startup are handled by that method's own
                            // catch blocks, not by the try here.
                            startup_main.IsBackground = true;
                            startup_main.Start();
                        }
                        break;

                    default:
                        // An unknown command trips the assertion in debug builds and otherwise
                        // does nothing.
                        System.Diagnostics.Debug.Assert(false);
                        break;
                }
            }
            catch (System.Net.WebException e)
            {
                // A null Response means no reply came back from the server, so the error is shown
                // as a connectivity problem. A WebException that carries a response is handled
                // like any other unexpected error.
                if (e.Response == null)
                {
                    teams.ui.confirm_window.window.show_confirm_dialog_with_cancel("Network Error",
                                                                                    "Network Error",
                                                                                    "Cannot connect to Nimbara services.\r\n\r\nPlease check your internet connection and settings.",
                                                                                    false,
                                                                                    null,
                                                                                    "Exit",
                                                                                    true,
                                                                                    false);
                }
                else
                {
                    ((logger)App.runtime.services["logger"]).log("command_arg_dispatcher : " + e.Message);
                    ((logger)App.runtime.services["logger"]).log("Stack Trace : " + e.StackTrace);

                    teams.ui.confirm_window.window.show_confirm_dialog_with_cancel("Launch",
                                                                                    "Sorry. There was an unexpected error.",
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
                ((logger)App.runtime.services["logger"]).log("command_arg_dispatcher : " + e.Message);
                ((logger)App.runtime.services["logger"]).log("Stack Trace : " + e.StackTrace);

                teams.ui.confirm_window.window.show_confirm_dialog_with_cancel("Launch",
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
}

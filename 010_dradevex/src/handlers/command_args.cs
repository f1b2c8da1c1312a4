using System;
using System.Threading;
using InstallerCommon;

namespace dradevex.handlers
{
    /// <summary>
    /// The command-line modes dispatch.command_arg_dispatcher routes to.
    /// </summary>
    static class command_args
    {
        //
        // started by the user: check for an update now, in the status dialog
        //
        public static void startup()
        {
            dradevex.ui.update_view.window.show_status_dialog();
        }

        //
        // started by the launcher with --background: check for an update every
        // autoUpdateCheckIntervalMinutesMin to autoUpdateCheckIntervalMinutesMax minutes, and
        // when one is available open the dialog that offers it
        //
        public static void background()
        {
            Thread checker = new Thread(() =>
            {
                Random random = new Random();
                while (true)
                {
                    int minutes = random.Next(Product.Package.BuildConfig.autoUpdateCheckIntervalMinutesMin, Product.Package.BuildConfig.autoUpdateCheckIntervalMinutesMax + 1);
                    Thread.Sleep(TimeSpan.FromMinutes(minutes));
                    try
                    {
                        Update.UpdateState updateState = Update.get_status(true);
                        // a major upgrade already downloaded goes straight to the install dialog
                        if (!updateState.downloadPending && updateState.updateInstallState == Update.UpdateState.UpdateInstallState.MajorUpgrade)
                            dradevex.ui.update_view.window.driver_major_update();
                        else if (updateState.updateInstallState != Update.UpdateState.UpdateInstallState.NoUpgrade)
                            dradevex.ui.update_view.window.show_status_dialog();
                    }
                    catch (Exception e)
                    {
                        // a failed check is tried again at the next interval
                        ((Logger)App.runtime.services["logger"]).log(string.Format("Background update check failed [{0}]", e.Message));
                    }
                }
            });
            checker.IsBackground = true;
            checker.Start();
        }

        public static void exit()
        {
            Update.quit();
        }
    }
}

using System;
using System.Diagnostics;

namespace ShellExtension.Tests
{
    /// <summary>
    /// WinForms under Mono needs an X display even for a menu that is never shown. Without one
    /// (no DISPLAY), the tests start their own Xvfb, ended once the test process is gone.
    /// </summary>
    static class x_display
    {
        public static void ensure()
        {
            lock (typeof(x_display))
            {
                if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
                    return;
                // -displayfd: Xvfb picks a free display number and prints it once it is ready
                string script = "Xvfb -displayfd 3 -nolisten tcp 3>&1 2>/dev/null & x=$!; " +
                    "while kill -0 " + Process.GetCurrentProcess().Id + " 2>/dev/null; do sleep 1; done; kill $x";
                Process xvfb = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"" + script + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                });
                Environment.SetEnvironmentVariable("DISPLAY", ":" + xvfb.StandardOutput.ReadLine().Trim());
            }
        }
    }
}

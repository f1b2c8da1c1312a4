extern alias install_script;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace CommandScripts.Tests
{
    /// <summary>
    /// Runs copies of the four built console programs under Mono in fresh folders, with shell
    /// scripts standing in for the installers and the minifilter tools; each script records its
    /// name and arguments in a trace file and exits with a given code.
    /// </summary>
    public class CommandScriptsTests : IDisposable
    {
        readonly List<string> folders = new List<string>();

        public void Dispose()
        {
            foreach (string dir in folders)
                try { Directory.Delete(dir, true); } catch (Exception) { }
        }

        string Folder(params string[] files)
        {
            string dir = Path.Combine(Path.GetTempPath(), "command_scripts_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            folders.Add(dir);
            foreach (string file in files)
                File.Copy(Path.Combine(Path.GetDirectoryName(new Uri(typeof(CommandScriptsTests).Assembly.CodeBase).LocalPath), file), Path.Combine(dir, file));
            return dir;
        }

        static void Tool(string path, int exitCode, string trace)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, $"#!/bin/sh\necho \"$(basename \"$0\") $*\" >> '{trace}'\nexit {exitCode}\n");
            Process.Start("chmod", $"+x \"{path}\"").WaitForExit();
        }

        static Process Start(string file, string args, string cwd, Dictionary<string, string> env)
        {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, WorkingDirectory = cwd, RedirectStandardInput = true };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            foreach (var e in env ?? new Dictionary<string, string>())
                psi.EnvironmentVariables[e.Key] = e.Value;
            return Process.Start(psi);
        }

        static int Mono(string dir, string exe, string args, Dictionary<string, string> env = null)
        {
            using (Process p = Start("mono", $"\"{Path.Combine(dir, exe)}\" {args}", dir, env))
            {
                // Children inherit this stdin; closing it lets a restarted shell end.
                p.StandardInput.Close();
                Assert.True(p.WaitForExit(60000), exe + " did not exit");
                return p.ExitCode;
            }
        }

        static string[] Trace(string trace, int lines)
        {
            for (int i = 0; i < 100 && (!File.Exists(trace) || File.ReadAllLines(trace).Length < lines); i++)
                Thread.Sleep(50);
            return File.Exists(trace) ? File.ReadAllLines(trace) : new string[0];
        }

        static readonly string[] Coordinator = { "install_coordinator.exe", "InstallerCommon.dll", "SharpRaven.dll", "Serilog.dll" };

        [Fact]
        public void Coordinator_follows_upgrade_then_repair_then_success_to_launch()
        {
            string dir = Folder(Coordinator), dist = Path.Combine(dir, "dist"), trace = Path.Combine(dir, "trace");
            Tool(Path.Combine(dist, "setup.exe"), 88, trace);
            Tool(Path.Combine(dist, "upgrade.exe"), 77, trace);
            Tool(Path.Combine(dist, "repair.exe"), 99, trace);
            // Program Files is "" under Mono, so the installed build 0 lies under the working folder.
            Tool(Path.Combine(dir, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Product.Package.BuildConfig.programfiles_install_folder, "0", "Installer", "launch.exe"), 0, trace);

            int code = Mono(dir, "install_coordinator.exe", $"setup.exe \"{dist}\" quiet", new Dictionary<string, string> { { "HOME", Path.Combine(dir, "home") } });

            Assert.Equal(0, code);
            Assert.Equal(new[] { $"setup.exe {dist} quiet", $"upgrade.exe {dist}", $"repair.exe {dist}", "launch.exe " }, Trace(trace, 4));
        }

        [Fact]
        public void Coordinator_repairs_after_unexpected_error_and_passes_the_code_on()
        {
            string dir = Folder(Coordinator), dist = Path.Combine(dir, "dist"), trace = Path.Combine(dir, "trace");
            Tool(Path.Combine(dist, "setup.exe"), 66, trace);
            Tool(Path.Combine(dist, "repair.exe"), 5, trace);

            int code = Mono(dir, "install_coordinator.exe", $"setup.exe \"{dist}\"", new Dictionary<string, string> { { "HOME", Path.Combine(dir, "home") } });

            Assert.Equal(5, code);
            Assert.Equal(new[] { $"setup.exe {dist}", $"repair.exe {dist}" }, Trace(trace, 2));
        }

        [Fact]
        public void Coordinator_exits_3_when_the_installed_launch_exe_is_missing()
        {
            string dir = Folder(Coordinator), dist = Path.Combine(dir, "dist"), trace = Path.Combine(dir, "trace");
            Tool(Path.Combine(dist, "setup.exe"), 99, trace);

            Assert.Equal(3, Mono(dir, "install_coordinator.exe", $"setup.exe \"{dist}\"", new Dictionary<string, string> { { "HOME", Path.Combine(dir, "home") } }));
        }

        [Fact]
        public void Coordinator_exits_4_on_missing_arguments()
        {
            string dir = Folder(Coordinator);
            Assert.Equal(4, Mono(dir, "install_coordinator.exe", "setup.exe", new Dictionary<string, string> { { "HOME", Path.Combine(dir, "home") } }));
        }

        [Fact]
        public void Start_process_ends_the_running_copy_and_starts_it_from_its_folder()
        {
            string dir = Folder("start_process.exe"), app = Path.Combine(dir, "app"), trace = Path.Combine(dir, "trace");
            Directory.CreateDirectory(app);
            // A native program (a copy of bash) keeps its own process name under Mono; bash runs
            // BASH_ENV first, which records its pid and working folder.
            string helper = Path.Combine(app, "helper_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
            File.Copy("/bin/bash", helper);
            File.WriteAllText(Path.Combine(dir, "rc"), $"echo \"$$ $PWD\" >> '{trace}'\n");
            var env = new Dictionary<string, string> { { "BASH_ENV", Path.Combine(dir, "rc") } };
            // It waits for commands on its open stdin until it is ended.
            Process running = Start(helper, "", dir, env);
            Assert.Single(Trace(trace, 1));

            int code = Mono(dir, "start_process.exe", $"--process \"{helper}\"", env);

            Assert.Equal(0, code);
            Assert.True(running.WaitForExit(5000));
            string[] lines = Trace(trace, 2);
            Assert.Equal(2, lines.Length);
            Assert.NotEqual(lines[0].Split(' ')[0], lines[1].Split(' ')[0]);
            Assert.Equal(app, lines[1].Substring(lines[1].IndexOf(' ') + 1));
        }

        [Theory]
        [InlineData(0, 0)]
        [InlineData(3, 1)]
        [InlineData(null, 1)]
        public void Install_script_runs_the_minifilter_install_tool(int? toolCode, int expected)
        {
            string dir = Folder("Install.exe", "SharpRaven.dll"), trace = Path.Combine(dir, "trace");
            // The test's own dist.dat, made from test values by the script's own encrypt helper.
            string plain = Path.Combine(dir, "plain.json");
            File.WriteAllText(plain, "{\"win.drive.install.script\": {\"log.path\": \".\\\\Install.log\", \"product.name\": \"Install\", \"product.version\": \"1\"," +
                " \"diagnostics.sentry.enabled\": false, \"diagnostics.sentry.project.id\": \"1\", \"diagnostics.sentry.project.name\": \"test\", \"diagnostics.sentry.uri\": \"http://key@127.0.0.1:1/1\"}}");
            Type main = typeof(install_script::command_script.handlers.command_args).Assembly.GetType("command_script.script_main");
            Assert.True((bool)main.GetMethod("encrypt_dist_dat").Invoke(null, new object[] { plain, main.GetField("ddk").GetValue(null), dir, "dist.dat" }));
            File.Delete(plain);
            if (toolCode != null)
                Tool(Path.Combine(dir, "syncminifilter_install.exe"), toolCode.Value, trace);

            Assert.Equal(expected, Mono(dir, "Install.exe", ""));
            Assert.Equal(toolCode != null, File.Exists(trace));
            Assert.Contains("exit : " + expected, File.ReadAllText(Path.Combine(dir, "Install.log")));
        }

        [Theory]
        [InlineData(0, 0)]
        [InlineData(2, 1)]
        [InlineData(null, 1)]
        public void Uninstall_script_runs_the_minifilter_uninstall_tool(int? toolCode, int expected)
        {
            string dir = Folder("Uninstall.exe", "SharpRaven.dll"), trace = Path.Combine(dir, "trace");
            if (toolCode != null)
                Tool(Path.Combine(dir, "syncminifilter_uninstall.exe"), toolCode.Value, trace);

            Assert.Equal(expected, Mono(dir, "Uninstall.exe", ""));
            Assert.Equal(toolCode != null, File.Exists(trace));
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using InstallerCommon;
using Product.Package;
using Xunit;

// The library's paths are relative under Mono and the tests change the current folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InstallerCommon.Tests
{
    /// <summary>
    /// A temporary current folder (where InstallerConfig's system paths land under Mono) holding a
    /// distribution folder made from the package's own component list.
    /// </summary>
    public class TestPackage : IDisposable
    {
        public readonly string root;
        public readonly string dist;
        private readonly string previousFolder;

        public TestPackage()
        {
            root = Path.Combine(Path.GetTempPath(), "ic_" + Guid.NewGuid().ToString("n"));
            dist = Path.Combine(root, "dist");
            Directory.CreateDirectory(dist);
            previousFolder = Environment.CurrentDirectory;
            Environment.CurrentDirectory = root;
            Logger.update_config(new Dictionary<string, object> { { "log.path", Path.Combine(root, "log", "test.log") }, { "operations.log.enabled", true } });
        }

        public InstallerConfig Config()
        {
            return new InstallerConfig(BuildConfig.programfiles_install_folder);
        }

        /// <summary>The package as install.exe builds it, with distribution build numbers.</summary>
        public ProductPackage Package(InstallerConfig config, int build, int minorBuild = 0)
        {
            ProductPackage package = new ProductPackage(config.productId, config.installFolderNameGalmeTix, build, minorBuild, build,
                dist, config.systemPathProgram, Path.Combine(root, "appdata"), minorBuild != 0);
            package.SetDistFileNames(config.syncApplicationName, config.galmeTixServceName, config.syncDaemonName, config.syncShellName,
                config.gatewayShellName, config.shellExtName, config.syncmfInfFileName, config.syncmfCatFileName, config.syncmfSysFileName,
                config.autoUpgraderName, config.supportDiagnosticName);
            package.ConfigurePackage();
            return package;
        }

        /// <summary>Writes every distribution file; the helper programs succeed and leave a trace.</summary>
        public void WriteDistribution(ProductPackage package)
        {
            foreach (PackageComponent component in package.components)
            {
                foreach (PackageFile file in component.files)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file.resolvedDistPath));
                    string name = Path.GetFileName(file.resolvedDistPath);
                    if (name == "buildnum.txt")
                        File.WriteAllText(file.resolvedDistPath, package.packageBuild.ToString());
                    else if (name == "config.json")
                        File.WriteAllText(file.resolvedDistPath, "{\"sync_dist.deploy.dir\": \"\"}");
                    else if (name == "syncmf.inf")
                        File.WriteAllText(file.resolvedDistPath, "PortKey = 0\r\nDriverName = \"syncmf\"\r\n");
                    else if (name.EndsWith("register.exe") || name == "RegisterInfinity.exe")
                        WriteScript(file.resolvedDistPath, "echo ran >> '" + Path.Combine(root, name + ".trace") + "'; exit 0");
                    else
                        File.WriteAllText(file.resolvedDistPath, name);
                }
            }
        }

        public static void WriteScript(string path, string body)
        {
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            Process.Start("chmod", "+x \"" + path.Replace('\\', '/') + "\"").WaitForExit();
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = previousFolder;
            try { Directory.Delete(root, true); } catch (Exception) { }
        }
    }

    /// <summary>An HTTP listener on 127.0.0.1 at a free port that records each request's path and body.</summary>
    public class Listener : IDisposable
    {
        public readonly string url;
        public readonly List<string> requests = new List<string>();
        private readonly HttpListener listener = new HttpListener();
        private readonly string answer;

        public Listener(string answer)
        {
            this.answer = answer;
            url = "http://127.0.0.1:" + Utils.get_random_port();
            listener.Prefixes.Add(url + "/");
            listener.Start();
            listener.BeginGetContext(Serve, null);
        }

        private void Serve(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                listener.BeginGetContext(Serve, null);
            }
            catch (Exception)
            {
                return;
            }
            using (StreamReader reader = new StreamReader(context.Request.InputStream))
                lock (requests) requests.Add(context.Request.Url.AbsolutePath + " " + reader.ReadToEnd());
            byte[] body = Encoding.UTF8.GetBytes(answer);
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}

using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;
using Update = dradevex.controllers.Update;

namespace Updater.Tests
{
    /// <summary>
    /// dradevex.controllers.Update against an update server on 127.0.0.1 (a listener on a free
    /// port serving the manifest and the bundle); BuildConfig.manifestUrl points at it.
    /// </summary>
    public class UpdateTests : IDisposable
    {
        readonly HttpListener server = new HttpListener();
        readonly string baseUrl;
        readonly string folder = Path.Combine(Path.GetTempPath(), "updater_tests_" + Guid.NewGuid().ToString("N"));
        byte[] bundle;
        string manifest;

        public UpdateTests()
        {
            Directory.CreateDirectory(folder);
            baseUrl = string.Format("http://127.0.0.1:{0}/", InstallerCommon.Utils.get_random_port());
            server.Prefixes.Add(baseUrl);
            server.Start();
            new Thread(serve) { IsBackground = true }.Start();
            Product.Package.BuildConfig.manifestUrl = baseUrl + "dist.manifest";

            // a bundle as install_major_update expects it: the coordinator and infinity\ inside
            string content = Path.Combine(folder, "content");
            Directory.CreateDirectory(Path.Combine(content, "infinity"));
            File.WriteAllText(Path.Combine(content, "install_coordinator.exe"), "coordinator");
            File.WriteAllText(Path.Combine(content, "infinity", "buildnum"), "120");
            ZipFile.CreateFromDirectory(content, Path.Combine(folder, "bundle.zip"));
            bundle = File.ReadAllBytes(Path.Combine(folder, "bundle.zip"));
        }

        void serve()
        {
            while (server.IsListening)
            {
                HttpListenerContext context;
                try { context = server.GetContext(); } catch (Exception) { return; }
                byte[] body = null;
                if (context.Request.Url.AbsolutePath == "/dist.manifest" && manifest != null) body = Encoding.UTF8.GetBytes(manifest);
                if (context.Request.Url.AbsolutePath == "/bundle.zip") body = bundle;
                context.Response.StatusCode = body == null ? 404 : 200;
                if (body != null)
                {
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            server.Close();
            Directory.Delete(folder, true);
        }

        static string sha256(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
        }

        [Fact]
        public void Manifest_is_read_and_its_bundle_downloaded_checked_and_unpacked()
        {
            manifest = "{\"updateBuildLatest\": 120, \"updateBuildMinMajor\": 100, \"updateBuildMinMinor\": 110, " +
                       "\"updateBundleUrl\": \"" + baseUrl + "bundle.zip\", \"updateBundleHash\": \"" + sha256(bundle).ToLowerInvariant() + "\"}";

            Update.UpdateManifest updateManifest;
            Update.get_manifest(out updateManifest);
            Assert.Equal(120, updateManifest.updateBuildLatest);
            Assert.Equal(100, updateManifest.updateBuildMinMajor);
            Assert.Equal(110, updateManifest.updateBuildMinMinor);
            Assert.Equal(baseUrl + "bundle.zip", updateManifest.updateBundleUrl);

            string payload = Path.Combine(folder, "Build", "120", "Payload");
            Update.download(payload, updateManifest.updateBundleUrl, updateManifest.updateBundleHash);

            Assert.Equal(100, Update.get_progress());
            Assert.Equal("coordinator", File.ReadAllText(Path.Combine(payload, "install_coordinator.exe")));
            Assert.True(File.Exists(Path.Combine(payload, "infinity", "buildnum")));
        }

        [Fact]
        public void Missing_manifest_and_wrong_bundle_hash_give_their_exceptions()
        {
            manifest = null;
            Update.UpdateManifest updateManifest;
            var manifestError = Assert.Throws<Update.DownloadManifestException>(() => Update.get_manifest(out updateManifest));
            Assert.Equal(404, manifestError.errorCode);

            string payload = Path.Combine(folder, "Build", "121", "Payload");
            var payloadError = Assert.Throws<Update.DownloadPayloadException>(() => Update.download(payload, baseUrl + "bundle.zip", sha256(new byte[] { 1 })));
            Assert.Equal(Update.ERROR_HASH_MISMATCH, payloadError.errorCode);
            Assert.False(Directory.Exists(payload));
        }
    }
}

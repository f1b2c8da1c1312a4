using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace dradevex.controllers
{
    /// <summary>
    /// Talks to the update server: reads the update manifest from BuildConfig.manifestUrl and
    /// downloads, checks and unpacks the update bundle it names.
    /// </summary>
    public static class Update
    {
        //
        // The manifest is plain JSON:
        //  { "updateBuildLatest": 120, "updateBuildMinMajor": 100, "updateBuildMinMinor": 110,
        //    "updateBundleUrl": "https://.../bundle.zip", "updateBundleHash": "<sha256 hex>" }
        // The pending flags and payload_download_path are filled in by handlers.Update.
        //
        public class UpdateManifest
        {
            public int updateBuildLatest;
            public int updateBuildMinMajor;
            public int updateBuildMinMinor;
            public string updateBundleUrl;
            public string updateBundleHash;

            public string payload_download_path;
            public bool noUpgradePending;
            public bool majorUpgradePendingInstall;
            public bool majorUpgradePendingDownload;
            public bool minorRequiredUpgradePendingDownload;
            public bool minorOptionalUpgradePendingDownload;
        }

        //
        // errorCode: the HTTP status when the server answered, otherwise one of the codes below
        //
        public const int ERROR_NETWORK = -1;
        public const int ERROR_INVALID_MANIFEST = -2;
        public const int ERROR_HASH_MISMATCH = -3;
        public const int ERROR_UNPACK = -4;

        public class DownloadManifestException : Exception
        {
            public int errorCode;
            public DownloadManifestException(string message, int errorCode) : base(message)
            {
                this.errorCode = errorCode;
            }
        }

        public class DownloadPayloadException : Exception
        {
            public int errorCode;
            public DownloadPayloadException(string message, int errorCode) : base(message)
            {
                this.errorCode = errorCode;
            }
        }

        // percent of the current bundle download
        private static volatile int progress = 0;

        public static int get_progress()
        {
            return progress;
        }

        //
        // get_manifest
        //      Throws DownloadManifestException when the manifest cannot be read.
        //
        public static void get_manifest(out UpdateManifest manifest)
        {
            string manifestJson;
            try
            {
                using (WebClient client = new WebClient())
                    manifestJson = client.DownloadString(Product.Package.BuildConfig.manifestUrl);
            }
            catch (WebException e)
            {
                throw new DownloadManifestException(string.Format("Unable to download the update manifest [{0}]", e.Message), error_code(e));
            }

            try
            {
                manifest = new JavaScriptSerializer().Deserialize<UpdateManifest>(manifestJson);
            }
            catch (Exception e)
            {
                throw new DownloadManifestException(string.Format("Invalid update manifest [{0}]", e.Message), ERROR_INVALID_MANIFEST);
            }
            if (manifest == null || manifest.updateBuildLatest <= 0 || string.IsNullOrEmpty(manifest.updateBundleUrl))
                throw new DownloadManifestException("Invalid update manifest [no build or bundle]", ERROR_INVALID_MANIFEST);
        }

        //
        // download
        //      Downloads the bundle (a zip) beside path, checks its SHA-256 against hash and
        //      unpacks it into path. Throws DownloadPayloadException on failure.
        //
        public static void download(string path, string url, string hash)
        {
            progress = 0;
            string bundlePath = path.TrimEnd('\\', '/') + ".zip";
            Directory.CreateDirectory(Path.GetDirectoryName(bundlePath));

            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream input = response.GetResponseStream())
                using (FileStream output = File.Create(bundlePath))
                {
                    long total = response.ContentLength;
                    long received = 0;
                    byte[] buffer = new byte[81920];
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, read);
                        received += read;
                        if (total > 0) progress = (int)(received * 99 / total);
                    }
                }
            }
            catch (WebException e)
            {
                throw new DownloadPayloadException(string.Format("Unable to download the update [{0}]", e.Message), error_code(e));
            }

            string bundleHash;
            using (SHA256 sha = SHA256.Create())
            using (FileStream bundle = File.OpenRead(bundlePath))
                bundleHash = BitConverter.ToString(sha.ComputeHash(bundle)).Replace("-", "");
            if (!string.Equals(bundleHash, hash, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(bundlePath);
                throw new DownloadPayloadException(string.Format("The update download is corrupt [hash {0}]", bundleHash), ERROR_HASH_MISMATCH);
            }

            try
            {
                // a payload left by an earlier attempt is replaced
                if (Directory.Exists(path)) Directory.Delete(path, true);
                ZipFile.ExtractToDirectory(bundlePath, path);
                File.Delete(bundlePath);
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is UnauthorizedAccessException)
            {
                throw new DownloadPayloadException(string.Format("Unable to unpack the update [{0}]", e.Message), ERROR_UNPACK);
            }
            progress = 100;
        }

        private static int error_code(WebException e)
        {
            HttpWebResponse response = e.Response as HttpWebResponse;
            return response != null ? (int)response.StatusCode : ERROR_NETWORK;
        }
    }
}

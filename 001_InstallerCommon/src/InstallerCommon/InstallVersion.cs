/*
 * Keeps the installed version number in install_data.json under the program files folder named by
 * InstallerConfig. The constructor loads the file and caches the number in version; set_version
 * writes the file and refreshes that cache. A missing, malformed or null file falls back to an
 * empty record, so version starts at 0.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;

namespace InstallerCommon
{
    public class InstallVersion
    {
        private string installDataPath;
        private InstalledProgramData installedProgramData;
        /// <summary>
        /// Cache of get_version's result, refreshed only by the constructor and set_version;
        /// assigning it directly does not change the file.
        /// </summary>
        public int version;

        public InstallVersion(InstallerConfig installerConfig)
        {
            installDataPath = Path.Combine(installerConfig.systemPathProgram, installerConfig.programFilesX86FolderName, "install_data.json");
            // Read the system install data if it exist or load defaults
            installedProgramData = read_installed_data();
            this.version = get_version();
        }

        public void set_version(string version)
        {
            // Throws NullReferenceException if the file held a null installInfo.
            installedProgramData.installInfo.installedVersion = version;
            save_installed_data();
            this.version = get_version();
        }

        /// <summary>
        /// Convert.ToInt16 accepts -32768 to 32767: "12" gives 12, "40000" throws OverflowException
        /// and "1.2" throws FormatException. Because the constructor calls this method, it throws
        /// in the same cases.
        /// </summary>
        public int get_version()
        {
            if (installedProgramData != null)
            {
                string version = installedProgramData.installInfo.installedVersion;
                if (version != null)
                    return Convert.ToInt16(version);
            }
            return 0;
        }

        /// <summary>
        /// A failed CreateDirectory is ignored, and the error then comes from the FileStream open.
        /// </summary>
        public void save_installed_data()
        {
            JavaScriptSerializer json = new JavaScriptSerializer();
            json.MaxJsonLength = int.MaxValue;
            string serialized = json.Serialize(installedProgramData);
            string outputSerialized = Utils.FormatOutput(serialized);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(installDataPath));
            }
            catch (Exception) { }

            using (FileStream fs = new FileStream(installDataPath, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (StreamWriter sw = new StreamWriter(fs))
            {
                sw.WriteLine(outputSerialized);
            }
        }

        /// <summary>
        /// Missing paths, and JSON that fails to parse or convert, give a fresh record; other I/O
        /// errors, such as access denied, propagate.
        /// </summary>
        public InstalledProgramData read_installed_data()
        {
            InstalledProgramData programData = new InstalledProgramData();
            string raw = "";
            try
            {
                using (FileStream fs = new FileStream(installDataPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (StreamReader sr = new StreamReader(fs))
                {
                    raw = sr.ReadToEnd();
                }
            }
            catch (DirectoryNotFoundException)
            {
                return programData;
            }
            catch (FileNotFoundException)
            {
                return programData;
            }

            JavaScriptSerializer ser = new JavaScriptSerializer();
            ser.MaxJsonLength = int.MaxValue;
            try
            {
                programData = ser.Deserialize<InstalledProgramData>(raw);
            }
            catch (ArgumentException)
            {
                return new InstalledProgramData();
            }
            catch (InvalidOperationException)
            {
                return new InstalledProgramData();
            }
            // A null result from Deserialize is replaced by a fresh record.
            return programData ?? new InstalledProgramData();
        }
    }
}

/*
 * Keeps one installed-version string in install_data.json under the program folder taken from the
 * installer settings. The constructor loads the file once into memory. set_version changes the
 * in-memory copy and rewrites the whole file. get_version reads only the in-memory copy, so
 * changes made to the file after construction are not seen.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;

namespace InstallerCommon
{
    public class InstallVersion
    {
        /// <summary>
        /// Full path of install_data.json, fixed at construction.
        /// </summary>
        private string installDataPath;

        private InstalledProgramData installedProgramData;
        /// <summary>
        /// Loading here means read errors other than a missing file or folder, such as access
        /// errors, surface from the constructor.
        /// </summary>
        public InstallVersion(InstallerConfig installerConfig)
        {
            this.installDataPath = System.IO.Path.Combine(installerConfig.systemPathProgram, installerConfig.programFilesX86FolderName, "install_data.json");
            this.installedProgramData = this.read_installed_data();
        }
        // install_data.json
        public void set_version(string version)
        {
            // installedProgramData is not null after construction, because read_installed_data
            // returns a new object in every fallback case.
            this.installedProgramData.installInfo.installedVersion = version;

            save_installed_data();
        }

        public int get_version()
        {
            if (installedProgramData != null && installedProgramData.installInfo.installedVersion != null)
            {
                // Convert.ToInt16 throws for non-numeric text or for values above 32767, such as
                // "40000". The string "7" gives 7.
                return Convert.ToInt16(installedProgramData.installInfo.installedVersion);
            }
            return 0;
        }

        public void save_installed_data()
        {
            // create missing directory
            try
            {
                // CreateDirectory does nothing if the folder exists. Errors are ignored here, so a
                // folder that cannot be created instead shows up as an exception from the
                // FileStream below.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(this.installDataPath));
            }
            catch (Exception)
            {
                //eat it to alleviate access denied issues/nonexistent issues
            }
            string appConfig = Utils.FormatOutput(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(this.installedProgramData));

            // FileMode.Create truncates the file, so it holds only the latest serialized object.
            using (var stream = new FileStream(this.installDataPath, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (StreamWriter writer = new StreamWriter(stream))
                writer.WriteLine(appConfig);

        }
        /// <summary>
        /// A missing file or folder, invalid JSON, or a null result all yield a default object with
        /// a null installedVersion, for which get_version returns 0.
        /// </summary>
        public InstalledProgramData read_installed_data()
        {
            InstalledProgramData _dataFile = new InstalledProgramData();
            string appConfig = "";
            try
            {
                using (var stream = new FileStream(this.installDataPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (StreamReader reader = new StreamReader(stream))
                {
                    appConfig = reader.ReadToEnd();
                }
            }
            catch (DirectoryNotFoundException)
            {
                //
                // The directory may not exist yet so not to worry.
                //
                return _dataFile;
            }
            catch (FileNotFoundException)
            {
                //
                // The file may not exist yet so not to worry.
                //
                return _dataFile;
            }
            try
            {
                _dataFile = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<InstalledProgramData>(appConfig);
            }
            catch (ArgumentException)
            {
                return new InstalledProgramData();
            }
            catch (InvalidOperationException)
            {
                return new InstalledProgramData();
            }
            return _dataFile ?? new InstalledProgramData();
        }

    }
    public class InstalledProgramData
    {
        public InstallInfo installInfo;
        public InstalledProgramData()
        {
            installInfo = new InstallInfo();
        }

    }
    public class InstallInfo
    {
        public string installedVersion;
    }
}

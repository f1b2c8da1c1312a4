/*
 * Persists two build numbers as JSON at a caller-given path. The file is read once in the
 * constructor, and every setter updates the in-memory copy and then rewrites the whole file. A
 * missing file or folder yields empty defaults, so both getters return 0 until a value is set.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
using Serilog;

namespace InstallerCommon
{
    public class AutoUpdateData
    {
        private string configDataPath;
        private AutoUpdateProgramData autoUpdateProgramData;

        /// <summary>
        /// Throws when the file exists but holds malformed JSON, because read_autoupdate_data
        /// catches only missing-path errors.
        /// </summary>
        public AutoUpdateData(string path)
        {
            configDataPath = path;
            // Read the system install data if it exist or load defaults
            autoUpdateProgramData = read_autoupdate_data();
        }

        /// <summary>
        /// The string is stored unchecked, so a non-numeric value saves fine but makes
        /// get_build_nbr throw later.
        /// </summary>
        public void set_build_nbr(string version)
        {
            // The null check covers a null result passed through from read_autoupdate_data's
            // Deserialize call.
            if (autoUpdateProgramData == null)
                autoUpdateProgramData = new AutoUpdateProgramData();
            autoUpdateProgramData.buildNbr = version;
            save_autoupdate_data();
        }

        /// <summary>
        /// Non-numeric values, or values outside the int range, throw. Unset returns 0.
        /// </summary>
        public int get_build_nbr()
        {
            if (autoUpdateProgramData != null)
            {
                string version = autoUpdateProgramData.buildNbr;
                if (version != null)
                    return Convert.ToInt32(version);
            }
            return 0;
        }

        public void set_pending_install_build_nbr(string version)
        {
            if (autoUpdateProgramData == null)
                autoUpdateProgramData = new AutoUpdateProgramData();
            autoUpdateProgramData.pendingInstallBuildNbr = version;
            save_autoupdate_data();
        }

        /// <summary>
        /// Same rules as get_build_nbr: unset gives 0, and Convert.ToInt32 throws for text that
        /// isn't an int, such as "1.5".
        /// </summary>
        public int get_pending_install_build_nbr()
        {
            if (autoUpdateProgramData != null)
            {
                string version = autoUpdateProgramData.pendingInstallBuildNbr;
                if (version != null)
                    return Convert.ToInt32(version);
            }
            return 0;
        }

        /// <summary>
        /// Writes both fields together. A failed CreateDirectory is ignored, and the error then
        /// comes from the FileStream open.
        /// </summary>
        public void save_autoupdate_data()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(configDataPath));
            }
            catch (Exception) { }

            JavaScriptSerializer json = new JavaScriptSerializer();
            json.MaxJsonLength = int.MaxValue;
            string serialized = json.Serialize(autoUpdateProgramData);
            string outputSerialized = Utils.FormatOutput(serialized);
            using (FileStream fs = new FileStream(configDataPath, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (StreamWriter sw = new StreamWriter(fs))
            {
                sw.WriteLine(outputSerialized);
            }
        }

        /// <summary>
        /// Returns defaults only when the file or its folder is missing; other I/O errors and JSON
        /// errors propagate to the caller.
        /// </summary>
        public AutoUpdateProgramData read_autoupdate_data()
        {
            AutoUpdateProgramData programData = new AutoUpdateProgramData();
            string raw = "";
            try
            {
                using (FileStream fs = new FileStream(configDataPath, FileMode.Open, FileAccess.Read, FileShare.Read))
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
            programData = ser.Deserialize<AutoUpdateProgramData>(raw);
            return programData;
        }
    }
}

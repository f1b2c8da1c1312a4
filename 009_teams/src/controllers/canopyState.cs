using System.Collections.Generic;
using Microsoft.Win32;
using teams.services;

namespace teams.controllers
{
    /// <summary>
    /// The Canopy sign-in state of this user: signed in or not, "Active"/"Default", the sync
    /// folder and the virtual drive ("None" when there is none). It is kept as values under the
    /// HKCU key "&lt;app key&gt;\&lt;product guid&gt;", so it survives a restart.
    /// </summary>
    class canopyState
    {
        private static string registryKey = null;

        public static void module_static_config(Dictionary<string, string> config)
        {
            registryKey = $"{config["windows.registry.key.app"]}\\{config["product.guid"]}";
        }

        /// <summary>Writes the defaults for every value not stored yet.</summary>
        public static void setInitialCanopyState()
        {
            if (read("CanopySignin") == null) setCanopySignin(false);
            if (read("CanopyState") == null) setCanopyState("Default");
            if (read("CanopySyncFolder") == null) setCanopySyncFolder("");
            if (read("CanopyVirtualDrive") == null) setCanopyVirtualDrive("None");
            if (read("CanopyVirtualDriveMount") == null) setCanopyVirtualDriveMount("None");
        }

        public static bool getCanopySignin()
        {
            return read("CanopySignin") == "True";
        }

        public static void setCanopySignin(bool signedIn)
        {
            write("CanopySignin", signedIn.ToString());
        }

        public static void setCanopyState(string state)
        {
            write("CanopyState", state);
        }

        public static string getCanopySyncFolder()
        {
            return read("CanopySyncFolder");
        }

        public static void setCanopySyncFolder(string folder)
        {
            write("CanopySyncFolder", folder);
        }

        public static string getCanopyVirtualDrive()
        {
            return read("CanopyVirtualDrive");
        }

        public static void setCanopyVirtualDrive(string driveLetter)
        {
            write("CanopyVirtualDrive", driveLetter);
        }

        public static string getCanopyVirtualDriveMount()
        {
            return read("CanopyVirtualDriveMount");
        }

        public static void setCanopyVirtualDriveMount(string devicePath)
        {
            write("CanopyVirtualDriveMount", devicePath);
        }

        private static string read(string name)
        {
            object value = windows_support.update_registry.windows_registry_read(RegistryHive.CurrentUser, registryKey, name);
            return value == null ? null : value.ToString();
        }

        private static void write(string name, string value)
        {
            windows_support.update_registry.windows_registry_update(RegistryHive.CurrentUser, registryKey, name, value);
        }
    }
}

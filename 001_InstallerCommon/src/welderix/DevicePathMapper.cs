using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;

namespace welderix
{
namespace Util
{

/// <summary>
/// Maps drive letters to the kernel's device paths and back, and mounts a folder as a drive letter
/// (subst). The filter driver reports paths as "\Device\HarddiskVolumeN\...", the rest of the
/// suite uses "C:\..." paths. On Windows this reads and defines the DOS device names
/// (QueryDosDevice/DefineDosDevice).
///
/// Under Mono on Linux there are no DOS devices and no drive letters: the file system root "/"
/// stands as the one volume "\Device\HarddiskVolume1", so "/home/a/b" and
/// "\Device\HarddiskVolume1\home\a\b" map to each other (this is what the syncmf stand-in hands
/// the service). There GetVolumes lists no letters and MountVirtualDrive returns false.
/// </summary>
public class DevicePathMapper
{
    public class VolumeInfo
    {
        public enum VolumeTypeEnum
        {
            vte_device,     // a letter of a volume ("\Device\HarddiskVolume3")
            vte_symbolic,   // a letter mounted on a folder (subst: "\??\C:\folder")
            vte_none        // a free letter
        }

        public string driveLetter;      // "O:"
        public string devicePath;       // "" for a free letter
        public VolumeTypeEnum volumeType;
    }

    public const string UnixRootDevice = @"\Device\HarddiskVolume1";

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint QueryDosDevice(string lpDeviceName, StringBuilder lpTargetPath, int ucchMax);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool DefineDosDevice(int dwFlags, string lpDeviceName, string lpTargetPath);

    private static bool is_windows()
    {
        return Environment.OSVersion.Platform != PlatformID.Unix && Environment.OSVersion.Platform != PlatformID.MacOSX;
    }

    /// <summary>
    /// The first target of the DOS device name "O:", or "" when the letter is free.
    /// </summary>
    public static string GetDevicePath(string driveLetter)
    {
        if (!is_windows())
            return "";
        var target = new StringBuilder(1024);
        if (QueryDosDevice(driveLetter.TrimEnd('\\'), target, target.Capacity) == 0)
            return "";
        return target.ToString();
    }

    /// <summary>
    /// Every letter A: to Z: with its device path and kind.
    /// </summary>
    public static ArrayList GetVolumes()
    {
        var volumes = new ArrayList();
        if (!is_windows())
            return volumes;
        for (char c = 'A'; c <= 'Z'; c++)
        {
            var v = new VolumeInfo();
            v.driveLetter = c + ":";
            v.devicePath = GetDevicePath(v.driveLetter);
            if (v.devicePath == "")
                v.volumeType = VolumeInfo.VolumeTypeEnum.vte_none;
            else if (v.devicePath.StartsWith(@"\??\"))
                v.volumeType = VolumeInfo.VolumeTypeEnum.vte_symbolic;
            else
                v.volumeType = VolumeInfo.VolumeTypeEnum.vte_device;
            volumes.Add(v);
        }
        return volumes;
    }

    /// <summary>
    /// Mounts folder as the drive letter "O:" (as subst does). False when the letter cannot be
    /// defined.
    /// </summary>
    public static bool MountVirtualDrive(string driveLetter, string folder)
    {
        if (!is_windows())
            return false;
        return DefineDosDevice(0, driveLetter.TrimEnd('\\'), folder);
    }

    /// <summary>
    /// "\Device\HarddiskVolume3\a\b" → "C:\a\b". A path on no lettered volume comes back unchanged.
    /// </summary>
    public static string FromDevicePath(string devicePath)
    {
        if (devicePath == null)
            return null;
        if (!is_windows())
        {
            if (devicePath.Equals(UnixRootDevice, StringComparison.OrdinalIgnoreCase))
                return "/";
            if (devicePath.StartsWith(UnixRootDevice + @"\", StringComparison.OrdinalIgnoreCase))
                return devicePath.Substring(UnixRootDevice.Length).Replace('\\', '/');
            return devicePath;
        }
        foreach (VolumeInfo v in GetVolumes())
        {
            if (v.volumeType != VolumeInfo.VolumeTypeEnum.vte_device)
                continue;
            if (devicePath.Equals(v.devicePath, StringComparison.OrdinalIgnoreCase))
                return v.driveLetter + @"\";
            if (devicePath.StartsWith(v.devicePath + @"\", StringComparison.OrdinalIgnoreCase))
                return v.driveLetter + devicePath.Substring(v.devicePath.Length);
        }
        return devicePath;
    }

    public static string ToDOSPath(string devicePath)
    {
        return FromDevicePath(devicePath);
    }

    /// <summary>
    /// "C:\a\b" → "\Device\HarddiskVolume3\a\b". A path whose letter has no device comes back
    /// unchanged.
    /// </summary>
    public static string ToDevicePath(string dosPath)
    {
        if (dosPath == null)
            return null;
        if (!is_windows())
        {
            if (!dosPath.StartsWith("/"))
                return dosPath;
            return (UnixRootDevice + dosPath.Replace('/', '\\')).TrimEnd('\\');
        }
        if (dosPath.Length < 2 || dosPath[1] != ':')
            return dosPath;
        string device = GetDevicePath(dosPath.Substring(0, 2));
        if (device == "")
            return dosPath;
        return device + dosPath.Substring(2);
    }
}

}
}

using welderix.Util;

namespace ValmeLor
{
    /// <summary>
    /// DOS path to the device path the filter driver works with: "C:\a" → "\Device\HarddiskVolume3\a"
    /// (see welderix.Util.DevicePathMapper).
    /// </summary>
    static class PathConverter
    {
        public static string ReplaceDriveLetter(string dos_path)
        {
            return DevicePathMapper.ToDevicePath(dos_path);
        }
    }
}

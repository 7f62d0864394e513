// Stand-in of the Plugin.DeviceInfo package: Version and Model come from this machine's OS.
using System;
using System.IO;
using System.Runtime.InteropServices;
using Plugin.DeviceInfo.Abstractions;

namespace Plugin.DeviceInfo.Abstractions
{
    public interface IDeviceInfo
    {
        string Version { get; }
        string Model { get; }
    }
}

namespace Plugin.DeviceInfo
{
    public static class CrossDeviceInfo
    {
        public static IDeviceInfo Current { get; } = new MachineDeviceInfo();
    }

    class MachineDeviceInfo : IDeviceInfo
    {
        /// <summary>
        /// Version gives the whole OS description, name and version together. The package gives
        /// only the OS version number.
        /// </summary>
        public string Version => RuntimeInformation.OSDescription;

        public string Model => ReadFirst("/sys/firmware/devicetree/base/model", "/sys/class/dmi/id/product_name")
            ?? RuntimeInformation.OSArchitecture + " " + Environment.MachineName;

        static string ReadFirst(params string[] paths)
        {
            foreach (var path in paths)
            {
                try
                {
                    string text = File.ReadAllText(path).Trim('\0', ' ', '\n', '\r', '\t');
                    if (text.Length > 0)
                    {
                        return text;
                    }
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                }
            }
            return null;
        }
    }
}

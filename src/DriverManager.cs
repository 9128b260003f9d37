using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace VBCableModernInstaller
{
    internal sealed class DriverRemovalResult
    {
        internal bool RestartRequired { get; set; }
        internal string Warning { get; set; }
    }

    internal static class DriverManager
    {
        internal const string HardwareId = "VBAudioVACWDM";
        internal static readonly string InfName = Environment.Is64BitOperatingSystem ? "vbMmeCable64_win7.inf" : "vbMmeCable_win7.inf";

        private const uint DIGCF_PRESENT = 0x2;
        private const uint DIGCF_ALLCLASSES = 0x4;
        private const uint DICD_GENERATE_ID = 0x1;
        private const uint DIF_REGISTERDEVICE = 0x19;
        private const uint SPDRP_HARDWAREID = 0x1;
        private const uint INSTALLFLAG_FORCE = 0x1;
        private const int ERROR_INSUFFICIENT_BUFFER = 122;
        private const int ERROR_NO_MORE_ITEMS = 259;
        private static readonly IntPtr InvalidHandle = new IntPtr(-1);

        private delegate void DeviceAction(IntPtr deviceSet, SpDevInfoData device);

        [StructLayout(LayoutKind.Sequential)]
        private struct SpDevInfoData
        {
            internal uint CbSize;
            internal Guid ClassGuid;
            internal uint DevInst;
            internal IntPtr Reserved;
        }

        internal static bool IsInstalled()
        {
            return ForEachCableDevice(null) > 0;
        }

        internal static bool InstallOrRepair(string driverRoot)
        {
            string infPath = Path.Combine(driverRoot, InfName);
            if (ForEachCableDevice(null) == 0)
            {
                CreateRootDevice(infPath);
            }

            bool rebootRequired;
            Check(UpdateDriverForPlugAndPlayDevices(IntPtr.Zero, HardwareId, infPath, INSTALLFLAG_FORCE, out rebootRequired));
            return rebootRequired;
        }

        internal static DriverRemovalResult Uninstall()
        {
            DriverRemovalResult result = new DriverRemovalResult();
            ForEachCableDevice(delegate(IntPtr deviceSet, SpDevInfoData device)
            {
                bool deviceReboot;
                Check(DiUninstallDevice(IntPtr.Zero, deviceSet, ref device, 0, out deviceReboot));
                result.RestartRequired |= deviceReboot;
            });

            try
            {
                bool driverReboot;
                if (DiUninstallDriver(IntPtr.Zero, Path.Combine(Payload.InstallRoot, InfName), 0, out driverReboot))
                {
                    result.RestartRequired |= driverReboot;
                }
                else
                {
                    result.Warning = "设备已移除，但驱动包仍保留在系统驱动库中：" + new Win32Exception(Marshal.GetLastWin32Error()).Message;
                }
            }
            catch (EntryPointNotFoundException)
            {
                result.Warning = "设备已移除。此版本的 Windows 不支持自动删除驱动包，驱动包仍保留在系统驱动库中。";
            }

            return result;
        }

        private static int ForEachCableDevice(DeviceAction action)
        {
            IntPtr deviceSet = SetupDiGetClassDevs(IntPtr.Zero, null, IntPtr.Zero, DIGCF_ALLCLASSES | DIGCF_PRESENT);
            if (deviceSet == InvalidHandle)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            try
            {
                int found = 0;
                SpDevInfoData device = NewDeviceData();
                for (uint index = 0; SetupDiEnumDeviceInfo(deviceSet, index, ref device); index++)
                {
                    if (HasCableHardwareId(deviceSet, ref device))
                    {
                        found++;
                        if (action != null)
                        {
                            action(deviceSet, device);
                        }
                    }
                }

                int error = Marshal.GetLastWin32Error();
                if (error != ERROR_NO_MORE_ITEMS)
                {
                    throw new Win32Exception(error);
                }

                return found;
            }
            finally
            {
                SetupDiDestroyDeviceInfoList(deviceSet);
            }
        }

        private static bool HasCableHardwareId(IntPtr deviceSet, ref SpDevInfoData device)
        {
            uint valueType;
            uint required;
            if (!SetupDiGetDeviceRegistryProperty(deviceSet, ref device, SPDRP_HARDWAREID, out valueType, null, 0, out required) &&
                Marshal.GetLastWin32Error() != ERROR_INSUFFICIENT_BUFFER)
            {
                return false;
            }

            byte[] buffer = new byte[required];
            Check(SetupDiGetDeviceRegistryProperty(deviceSet, ref device, SPDRP_HARDWAREID, out valueType, buffer, required, out required));
            foreach (string id in Encoding.Unicode.GetString(buffer).Split('\0'))
            {
                if (string.Equals(id, HardwareId, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        private static void CreateRootDevice(string infPath)
        {
            Guid classGuid;
            StringBuilder className = new StringBuilder(32);
            uint required;
            Check(SetupDiGetINFClass(infPath, out classGuid, className, (uint)className.Capacity, out required));

            IntPtr deviceSet = SetupDiCreateDeviceInfoList(ref classGuid, IntPtr.Zero);
            if (deviceSet == InvalidHandle)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            try
            {
                SpDevInfoData device = NewDeviceData();
                Check(SetupDiCreateDeviceInfo(deviceSet, className.ToString(), ref classGuid, null, IntPtr.Zero, DICD_GENERATE_ID, ref device));
                byte[] hardwareIds = Encoding.Unicode.GetBytes(HardwareId + "\0\0");
                Check(SetupDiSetDeviceRegistryProperty(deviceSet, ref device, SPDRP_HARDWAREID, hardwareIds, (uint)hardwareIds.Length));
                Check(SetupDiCallClassInstaller(DIF_REGISTERDEVICE, deviceSet, ref device));
            }
            finally
            {
                SetupDiDestroyDeviceInfoList(deviceSet);
            }
        }

        private static SpDevInfoData NewDeviceData()
        {
            SpDevInfoData device = new SpDevInfoData();
            device.CbSize = (uint)Marshal.SizeOf(typeof(SpDevInfoData));
            return device;
        }

        private static void Check(bool succeeded)
        {
            if (!succeeded)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevs(IntPtr classGuid, string enumerator, IntPtr parent, uint flags);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(IntPtr deviceSet, uint index, ref SpDevInfoData device);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupDiGetDeviceRegistryProperty(IntPtr deviceSet, ref SpDevInfoData device, uint property,
            out uint valueType, byte[] buffer, uint bufferSize, out uint requiredSize);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceSet);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupDiGetINFClass(string infName, out Guid classGuid, StringBuilder className,
            uint classNameSize, out uint requiredSize);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr SetupDiCreateDeviceInfoList(ref Guid classGuid, IntPtr parent);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupDiCreateDeviceInfo(IntPtr deviceSet, string deviceName, ref Guid classGuid,
            string description, IntPtr parent, uint flags, ref SpDevInfoData device);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupDiSetDeviceRegistryProperty(IntPtr deviceSet, ref SpDevInfoData device, uint property,
            byte[] buffer, uint bufferSize);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupDiCallClassInstaller(uint installFunction, IntPtr deviceSet, ref SpDevInfoData device);

        [DllImport("newdev.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool UpdateDriverForPlugAndPlayDevices(IntPtr parent, string hardwareId, string fullInfPath,
            uint installFlags, out bool rebootRequired);

        [DllImport("newdev.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool DiUninstallDevice(IntPtr parent, IntPtr deviceSet, ref SpDevInfoData device, uint flags,
            out bool needReboot);

        [DllImport("newdev.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool DiUninstallDriver(IntPtr parent, string infPath, uint flags, out bool needReboot);
    }
}

using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace VBCableModernInstaller
{
    internal static class Payload
    {
        internal static readonly string InstallRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "VB-CABLE_lorlelia");
        internal static readonly string InstalledControlPanelPath = Path.Combine(InstallRoot, "VBCABLE_ControlPanel.exe");

        private const string UninstallKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\VB-CABLE_lorlelia";
        private const uint MOVEFILE_DELAY_UNTIL_REBOOT = 0x4;
        private static readonly string InstallerPath = typeof(Payload).Assembly.Location;
        private static readonly string InstalledInstallerPath = Path.Combine(InstallRoot, Path.GetFileName(InstallerPath));

        internal static string InstallFiles(string packageRoot)
        {
            Directory.CreateDirectory(InstallRoot);
            foreach (string file in Directory.GetFiles(packageRoot))
            {
                File.Copy(file, Path.Combine(InstallRoot, Path.GetFileName(file)), true);
            }

            File.Copy(InstallerPath, InstalledInstallerPath, true);
            return InstallRoot;
        }

        internal static void RegisterUninstall()
        {
            using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = machine.CreateSubKey(UninstallKeyPath))
            {
                key.SetValue("DisplayName", "VB-CABLE_lorlelia");
                key.SetValue("DisplayVersion", "1.0.3.5");
                key.SetValue("Publisher", "VB-Audio Software");
                key.SetValue("InstallLocation", InstallRoot);
                key.SetValue("DisplayIcon", InstalledControlPanelPath);
                key.SetValue("UninstallString", "\"" + InstalledInstallerPath + "\" --uninstall");
                key.SetValue("QuietUninstallString", "\"" + InstalledInstallerPath + "\" --uninstall --quiet");
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }

        internal static void UnregisterAndScheduleCleanup()
        {
            using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                machine.DeleteSubKeyTree(UninstallKeyPath, false);
            }

            if (!Directory.Exists(InstallRoot))
            {
                return;
            }

            foreach (string file in Directory.GetFiles(InstallRoot))
            {
                try
                {
                    File.Delete(file);
                }
                catch (IOException)
                {
                    MoveFileEx(file, null, MOVEFILE_DELAY_UNTIL_REBOOT);
                }
                catch (UnauthorizedAccessException)
                {
                    MoveFileEx(file, null, MOVEFILE_DELAY_UNTIL_REBOOT);
                }
            }

            try
            {
                Directory.Delete(InstallRoot);
            }
            catch (IOException)
            {
                MoveFileEx(InstallRoot, null, MOVEFILE_DELAY_UNTIL_REBOOT);
            }
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool MoveFileEx(string existingFileName, string newFileName, uint flags);
    }
}

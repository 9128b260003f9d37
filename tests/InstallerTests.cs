using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using VBCableModernInstaller;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VBCableModernInstaller.Tests
{
    // Runs HeadlessInstaller as Main does, against stubs/windows.c and the stand-in package beside this assembly.
    public sealed class InstallerTests : IDisposable
    {
        private const string UninstallKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\VB-CABLE_lorlelia";
        private static readonly string PackageRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, PackageLocator.PackageFolderName);
        private readonly string statePath = Path.Combine(Path.GetTempPath(), "windows-standin-" + Guid.NewGuid().ToString("N") + ".txt");

        public InstallerTests()
        {
            Environment.SetEnvironmentVariable("WINDOWS_STANDIN_STATE", statePath);
            RemoveInstallation();
        }

        public void Dispose()
        {
            RemoveInstallation();
            File.Delete(statePath);
        }

        [Fact]
        public void InstallThenUninstallRoundTrips()
        {
            Assert.Equal(HeadlessInstaller.Success, HeadlessInstaller.Run(false));
            Assert.Contains("安装完成。", Log());
            Assert.True(DriverManager.IsInstalled());
            Assert.True(File.Exists(Payload.InstalledControlPanelPath));
            string installedExe = Path.Combine(Payload.InstallRoot, "VBCableModernInstaller.exe");
            Assert.True(File.Exists(installedExe));
            Assert.Equal("\"" + installedExe + "\" --uninstall", UninstallValue("UninstallString"));
            Assert.Equal("\"" + installedExe + "\" --uninstall --quiet", UninstallValue("QuietUninstallString"));
            Assert.Equal("VBAudioVACWDM", Records("device").Single()[2]);
            Assert.Equal(new[] { "render\t十三Audio音频_播放", "capture\t十三Audio音频_录音" },
                Records("endpoint").Select(delegate(string[] fields) { return fields[2] + "\t" + fields[5]; }));
            Assert.Single(Records("driver"));

            Assert.Equal(HeadlessInstaller.Success, HeadlessInstaller.Run(true));
            Assert.Contains("卸载完成。", Log());
            Assert.False(DriverManager.IsInstalled());
            Assert.Empty(Records("device"));
            Assert.Empty(Records("endpoint"));
            Assert.Empty(Records("driver"));
            Assert.Null(UninstallValue("UninstallString"));
            Assert.False(Directory.Exists(Payload.InstallRoot));
        }

        [Fact]
        public void InstallTwiceRepairsTheSameDevice()
        {
            Assert.Equal(HeadlessInstaller.Success, HeadlessInstaller.Run(false));
            Assert.Equal(HeadlessInstaller.Success, HeadlessInstaller.Run(false));
            Assert.Single(Records("device"));
            Assert.Equal(2, Records("endpoint").Length);
        }

        [Fact]
        public void UninstallWithNothingInstalledSucceeds()
        {
            Assert.Equal(HeadlessInstaller.Success, HeadlessInstaller.Run(true));
            Assert.Contains("未安装虚拟声卡，无需卸载。", Log());
        }

        [Fact]
        public void UninstallWarnsWhenTheDriverPackageCannotBeRemoved()
        {
            Assert.Equal(HeadlessInstaller.Success, HeadlessInstaller.Run(false));
            File.WriteAllLines(statePath, File.ReadAllLines(statePath).Where(delegate(string line) { return !line.StartsWith("driver\t"); }));

            DriverRemovalResult removal = DriverManager.Uninstall();

            Assert.Contains("驱动包", removal.Warning);
            Assert.Empty(Records("device"));
        }

        [Fact]
        public void RenameWithoutCableEndpointsWarns()
        {
            EndpointRenameResult result = AudioEndpointManager.ApplyCustomNames();
            Assert.False(result.Success);
            Assert.Contains("未能把设备名称设为", result.Warning);
        }

        [Theory]
        [InlineData("vbMmeCable64_win7.sys", false)]
        [InlineData("vbMmeCable64_win7.sys", true)]
        [InlineData("SHA256SUMS", false)]
        public void DamagedPackageIsRefusedBeforeAnythingIsInstalled(string name, bool delete)
        {
            string path = Path.Combine(PackageRoot, name);
            byte[] original = File.ReadAllBytes(path);
            try
            {
                if (delete)
                {
                    File.Delete(path);
                }
                else
                {
                    byte[] changed = name == "SHA256SUMS" ? new byte[0] : (byte[])original.Clone();
                    if (changed.Length > 0)
                    {
                        changed[0] ^= 1;
                    }

                    File.WriteAllBytes(path, changed);
                }

                Assert.Equal(HeadlessInstaller.Failure, HeadlessInstaller.Run(false));
            }
            finally
            {
                File.WriteAllBytes(path, original);
            }

            Assert.Contains(name, Log());
            Assert.False(Directory.Exists(Payload.InstallRoot));
            Assert.Null(UninstallValue("UninstallString"));
            Assert.Empty(Records("device"));
        }

        [Fact]
        public void MissingPackageIsReported()
        {
            string moved = PackageRoot + ".moved";
            Directory.Move(PackageRoot, moved);
            try
            {
                Assert.Equal(HeadlessInstaller.Failure, HeadlessInstaller.Run(false));
            }
            finally
            {
                Directory.Move(moved, PackageRoot);
            }

            Assert.Contains("找不到原版驱动包", Log());
            Assert.Contains(PackageRoot, Log());
        }

        private static string Log()
        {
            return File.ReadAllText(HeadlessInstaller.LogPath);
        }

        private static object UninstallValue(string name)
        {
            using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = machine.OpenSubKey(UninstallKeyPath))
            {
                return key == null ? null : key.GetValue(name);
            }
        }

        private string[][] Records(string kind)
        {
            if (!File.Exists(statePath))
            {
                return new string[0][];
            }

            return File.ReadAllLines(statePath)
                .Where(delegate(string line) { return line.StartsWith(kind + "\t"); })
                .Select(delegate(string line) { return line.Split('\t'); })
                .ToArray();
        }

        private static void RemoveInstallation()
        {
            using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                machine.DeleteSubKeyTree(UninstallKeyPath, false);
            }

            if (Directory.Exists(Payload.InstallRoot))
            {
                Directory.Delete(Payload.InstallRoot, true);
            }
        }
    }
}

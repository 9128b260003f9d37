/*
 * Runs a driver installer either as a WPF window or, when given --install or --uninstall, without
 * a window, reporting the outcome as a numeric exit code. Main first claims a named mutex so that
 * only one instance goes on, then picks a mode. The windowless path checks the OS version and
 * administrator rights before any work. An install then runs in a fixed order: find the package
 * folder, check every file in its SHA256SUMS manifest, copy the payload, install or repair the
 * driver, rename audio endpoints and register the uninstaller. Run turns any exception into a log
 * line and the Failure code.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows;

namespace VBCableModernInstaller
{
    internal static class Program
    {
        /// <summary>
        /// Stored in a static field so the mutex stays owned for the whole run; the finally block
        /// in Main keeps it reachable until Main returns.
        /// </summary>
        private static Mutex instanceMutex;

        [STAThread]
        private static int Main(string[] args)
        {
            bool install = HasSwitch(args, "--install");
            bool uninstall = HasSwitch(args, "--uninstall");
            // The quiet switch only hides message boxes on the early-exit paths; Run never shows
            // one.
            bool quiet = HasSwitch(args, "--quiet") || HasSwitch(args, "-q") || HasSwitch(args, "/S");
            bool createdNew;

            try
            {
                // The Global\ prefix makes the name visible across sessions. If that is denied,
                // the fallback uses the session's own namespace, so instances in other sessions
                // are no longer detected.
                instanceMutex = new Mutex(true, "Global\\VB-CABLE-Modern-Installer-8D91D27A", out createdNew);
            }
            catch (UnauthorizedAccessException)
            {
                instanceMutex = new Mutex(true, "VB-CABLE-Modern-Installer-8D91D27A", out createdNew);
            }

            // createdNew is false when the name already exists, so this instance exits with code 2
            // and does nothing else.
            if (!createdNew)
            {
                HeadlessInstaller.WriteLog("安装程序已经在运行。");
                if (!quiet)
                {
                    MessageBox.Show("安装程序已经在运行。", "VB-CABLE_lorlelia", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                return HeadlessInstaller.AlreadyRunning;
            }

            try
            {
                // Conflicting switches are rejected before any work, with exit code 1.
                if (install && uninstall)
                {
                    HeadlessInstaller.WriteLog("不能同时指定 --install 和 --uninstall。");
                    if (!quiet)
                    {
                        MessageBox.Show("不能同时指定 --install 和 --uninstall。", "VB-CABLE_lorlelia", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    return HeadlessInstaller.Failure;
                }

                if (install || uninstall)
                {
                    // With only --install, uninstall is false and Run installs; Run's code becomes
                    // the process exit code.
                    return HeadlessInstaller.Run(uninstall);
                }

                // The crash dialog is attached only for the windowed path; the windowless path
                // catches errors inside Run.
                AppDomain.CurrentDomain.UnhandledException += delegate(object sender, UnhandledExceptionEventArgs eventArgs)
                {
                    Exception ex = eventArgs.ExceptionObject as Exception;
                    MessageBox.Show(ex == null ? "发生未知错误。" : ex.Message, "VB-CABLE_lorlelia 安装错误", MessageBoxButton.OK, MessageBoxImage.Error);
                };

                Application app = new Application();
                // The app ends when the installer window closes. The window's outcome is not
                // passed on, so this path always exits with Success.
                app.ShutdownMode = ShutdownMode.OnMainWindowClose;
                app.Run(new InstallerWindow());
                return HeadlessInstaller.Success;
            }
            finally
            {
                GC.KeepAlive(instanceMutex);
            }
        }

        /// <summary>
        /// Matches whole arguments ignoring case: "--INSTALL" matches "--install", but
        /// "--install=1" does not.
        /// </summary>
        private static bool HasSwitch(string[] args, string name)
        {
            if (args == null)
            {
                return false;
            }

            for (int i = 0; i < args.Length; i++)
            {
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Exit codes for the windowless mode. 3010 is the usual Windows code for success with a
    /// restart needed.
    /// </summary>
    internal static class HeadlessInstaller
    {
        internal const int Success = 0;
        internal const int Failure = 1;
        internal const int AlreadyRunning = 2;
        internal const int NotAdmin = 3;
        internal const int RebootRequired = 3010;
        internal static readonly string LogPath = Path.Combine(Path.GetTempPath(), "vbcable-modern-install.log");

        /// <summary>
        /// Writes a line prefixed with a local timestamp as UTF-8 without a byte-order mark. Every
        /// exception is swallowed, so logging can never change the exit code.
        /// </summary>
        internal static void WriteLog(string message)
        {
            try
            {
                File.WriteAllText(
                    LogPath,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine,
                    new UTF8Encoding(false));
            }
            catch
            {
            }
        }

        internal static int Run(bool uninstall)
        {
            try
            {
                // Versions below 6.1 stop here with Failure before the admin check.
                if (Environment.OSVersion.Version < new Version(6, 1))
                {
                    WriteLog("此现代安装器支持 Windows 7 SP1 及更高版本。");
                    return Failure;
                }

                if (!IsAdministrator())
                {
                    WriteLog("安装器没有获得管理员权限。");
                    return NotAdmin;
                }

                // Cleanup runs whether or not the driver is found, so leftover files and the
                // uninstall entry are removed either way.
                if (uninstall)
                {
                    if (DriverManager.IsInstalled())
                    {
                        DriverRemovalResult uninstallResult = DriverManager.Uninstall();
                        Payload.UnregisterAndScheduleCleanup();
                        WriteLog(uninstallResult.RestartRequired ? "卸载完成，需要重启。" : "卸载完成。");
                        return uninstallResult.RestartRequired ? RebootRequired : Success;
                    }

                    Payload.UnregisterAndScheduleCleanup();
                    WriteLog("未安装虚拟声卡，无需卸载。");
                    return Success;
                }

                // Each step throws on error, so a failed check stops the install before any files
                // are copied or the driver is touched.
                string packageRoot = PackageLocator.FindPackageRoot();
                PackageIntegrity.Verify(packageRoot);
                string installRoot = Payload.InstallFiles(packageRoot);
                bool reboot = DriverManager.InstallOrRepair(installRoot);
                EndpointRenameResult endpoints = AudioEndpointManager.ApplyCustomNames();
                Payload.RegisterUninstall();
                string result = reboot ? "安装完成，需要重启。" : "安装完成。";
                // An endpoint rename failure is not fatal: its warning is added to the log line
                // and the exit code still reflects only the reboot flag.
                if (!endpoints.Success && !string.IsNullOrEmpty(endpoints.Warning))
                {
                    result += " " + endpoints.Warning;
                }

                WriteLog(result);
                return reboot ? RebootRequired : Success;
            }
            catch (Exception ex)
            {
                WriteLog("失败：" + ex.Message);
                return Failure;
            }
        }

        private static bool IsAdministrator()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    internal static class PackageLocator
    {
        internal const string PackageFolderName = "VBCABLE_Driver_Pack43";

        internal static string FindPackageRoot()
        {
            string installerFolder = AppDomain.CurrentDomain.BaseDirectory;
            string packageFolder = Path.Combine(installerFolder, PackageFolderName);
            // The named subfolder is tried before the installer's own folder. The first one that
            // contains the INF file becomes the root for verifying and copying.
            foreach (string candidate in new string[] { packageFolder, installerFolder })
            {
                if (File.Exists(Path.Combine(candidate, DriverManager.InfName)))
                {
                    return candidate;
                }
            }

            throw new DirectoryNotFoundException("找不到原版驱动包。请把 " + PackageFolderName + " 文件夹（含 " +
                DriverManager.InfName + "）放在安装程序旁边：" + packageFolder);
        }
    }

    internal static class PackageIntegrity
    {
        internal const string ManifestName = "SHA256SUMS";

        /// <summary>
        /// Each non-blank manifest line must be a 64-character hex SHA-256 digest, a space, then a
        /// path relative to root. A missing file or a mismatched digest throws, as does a manifest
        /// with no entries.
        /// </summary>
        internal static void Verify(string root)
        {
            string manifest = Path.Combine(root, ManifestName);
            if (!File.Exists(manifest))
            {
                throw new FileNotFoundException("驱动包缺少校验清单 " + ManifestName + "。", manifest);
            }

            int verified = 0;
            using (SHA256 sha256 = SHA256.Create())
            {
                foreach (string line in File.ReadAllLines(manifest))
                {
                    string entry = line.Trim();
                    if (entry.Length == 0)
                    {
                        continue;
                    }

                    int separator = entry.IndexOf(' ');
                    // Trim has already removed leading spaces, so the first space must come right
                    // after the 64 hex digits. For example, "ab12… " with the space at index 64
                    // passes, while a 63-character digest gives 63 and throws.
                    if (separator != 64)
                    {
                        throw new InvalidDataException("校验清单 " + ManifestName + " 格式错误：" + entry);
                    }

                    // Taking the text from the separator onward and trimming spaces and '*'
                    // accepts both the "hash  name" and "hash *name" forms.
                    string name = entry.Substring(separator).TrimStart(' ', '*');
                    string path = Path.Combine(root, name);
                    if (!File.Exists(path))
                    {
                        throw new FileNotFoundException("驱动包缺少文件：" + name, path);
                    }

                    byte[] hash;
                    using (FileStream stream = File.OpenRead(path))
                    {
                        hash = sha256.ComputeHash(stream);
                    }

                    // BitConverter gives "AB-12-…", so dashes are removed and the comparison
                    // ignores case to match either-case hex in the manifest.
                    if (!string.Equals(BitConverter.ToString(hash).Replace("-", ""), entry.Substring(0, separator), StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("驱动文件校验失败，文件已被修改或损坏：" + name);
                    }

                    verified++;
                }
            }

            // A manifest with only blank lines would otherwise pass without checking anything.
            if (verified == 0)
            {
                throw new InvalidDataException("校验清单 " + ManifestName + " 是空的。");
            }
        }
    }
}

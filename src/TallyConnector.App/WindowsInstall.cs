using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Win32;
using TallyConnector.Core;

namespace TallyConnector.App
{
    /// <summary>
    /// Per-user install without an installer: the exe copies itself under %LOCALAPPDATA%, adds a
    /// Start-menu shortcut and an Apps &amp; features entry, and swaps itself for an update.
    /// </summary>
    internal static class WindowsInstall
    {
        private const string Name = "TallyConnector";
        /// <summary>
        /// Under HKCU the Apps &amp; features entry is per user, so registering needs no
        /// administrator rights.
        /// </summary>
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Name;
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>Where the data lives; it outlives the program.</summary>
        public static string HomeDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Name);
        public static string InstallDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", Name);
        public static string InstalledExe => Path.Combine(InstallDir, Name + ".exe");
        private static string OldExe => InstalledExe + ".old";
        private static string Shortcut => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Tally Connector.lnk");
        private static string ThisExe => Assembly.GetEntryAssembly().Location;

        /// <summary>
        /// Full paths are compared case-insensitively, as Windows paths are. When this is already
        /// the installed copy, the copy step is skipped because a running exe cannot overwrite
        /// itself.
        /// </summary>
        public static bool IsInstalledCopy => string.Equals(Path.GetFullPath(ThisExe), Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase);

        /// <summary>Copies this exe into place and registers it; returns the installed exe.</summary>
        public static async Task<string> InstallAsync(Func<Task> stopRunning)
        {
            await stopRunning();
            Directory.CreateDirectory(InstallDir);
            if (!IsInstalledCopy)
            {
                // The copy that was just asked to quit may hold the file a moment longer.
                for (var i = 0; ; i++)
                {
                    // The filter lets attempts 0 to 9 wait 500 ms each. The eleventh failure (i =
                    // 10) propagates, after about 5 s of waiting in all.
                    try { File.Copy(ThisExe, InstalledExe, true); break; }
                    catch (IOException) when (i < 10) { await Task.Delay(500); }
                }
            }
            Register();
            return InstalledExe;
        }

        /// <summary>The Start-menu shortcut and the Apps &amp; features entry.</summary>
        public static void Register()
        {
            var shell = Type.GetTypeFromProgID("WScript.Shell");
            var instance = Activator.CreateInstance(shell);
            // WScript.Shell is late-bound through reflection, so no COM interop reference is
            // needed. Save writes the .lnk file.
            var link = shell.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, instance, new object[] { Shortcut });
            link.GetType().InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { InstalledExe });
            link.GetType().InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { InstallDir });
            link.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);

            using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                key.SetValue("DisplayName", "Tally Connector");
                key.SetValue("DisplayVersion", App.VERSION);
                key.SetValue("Publisher", "Cashflow OS");
                key.SetValue("DisplayIcon", InstalledExe);
                key.SetValue("InstallLocation", InstallDir);
                // The path is quoted because it may contain spaces, for example in the user
                // profile name.
                key.SetValue("UninstallString", $"\"{InstalledExe}\" --uninstall");
                // These hide the Modify and Repair buttons in Apps & features, since only
                // uninstall is handled.
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }

        /// <summary>Starts in the tray at sign-in, or not.</summary>
        public static void SetAutostart(bool on)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (on) key.SetValue(Name, $"\"{InstalledExe}\" --background");
                else key.DeleteValue(Name, false);
            }
        }

        public static void LaunchDetached(string exe, string args)
        {
            Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) });
        }

        public static async Task UninstallAsync(Func<Task> stopRunning, bool removeData)
        {
            await stopRunning();
            SetAutostart(false);
            if (File.Exists(Shortcut)) File.Delete(Shortcut);
            // With false, a missing key does not throw, so uninstalling twice still works.
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            if (removeData && Directory.Exists(HomeDir)) Directory.Delete(HomeDir, true);
            // A running exe cannot delete itself: a helper does it once this one has exited.
            Process.Start(new ProcessStartInfo("powershell.exe",
                $"-NoProfile -WindowStyle Hidden -Command \"Start-Sleep 3; Remove-Item -Recurse -Force -LiteralPath '{InstallDir.Replace("'", "''")}'\"")
            { UseShellExecute = false, CreateNoWindow = true });
        }

        /// <summary>
        /// Swaps the installed exe for the downloaded one and starts it with --after-update. When it
        /// does not come up, the old exe is put back and started again, and <paramref name="rollback"/> runs.
        /// </summary>
        public static async Task ApplyUpdateAsync(string exe, string version, Func<Task> beforeReplace, Action rollback)
        {
            App.Log($"{DateTime.UtcNow:o} INFO updating to {version}");
            await beforeReplace();
            // File.Move throws when the target exists, so an .old left by an earlier update is
            // removed first.
            if (File.Exists(OldExe)) File.Delete(OldExe);
            File.Move(InstalledExe, OldExe);   // a running exe may be renamed, not overwritten
            Process started = null;
            try
            {
                File.Copy(exe, InstalledExe, true);
                started = Process.Start(new ProcessStartInfo(InstalledExe, "--after-update --background")
                { UseShellExecute = false, WorkingDirectory = InstallDir });
            }
            // A failed copy goes straight to putting the old exe back: the shortcut, autostart and uninstall entry name it.
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
            // When the new exe started, this waits up to 60 × 500 ms, about 30 s plus the probe
            // time, for it to come up.
            for (var i = 0; started != null && i < 60; i++)
            {
                // The new exe counts as up once a local server answers on one of Meta.Ports. This
                // process then quits and leaves the new exe running.
                if (await LocalServer.FindRunningAsync(Meta.Ports) != null)
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() => System.Windows.Application.Current.Shutdown());
                    return;
                }
                await Task.Delay(500);
            }
            // Killing and waiting up to 5 s releases the new exe's file before it is deleted. The
            // caught exception covers a process that already exited.
            try { if (started?.HasExited == false) started.Kill(); started?.WaitForExit(5000); }
            catch (InvalidOperationException) { }
            // File.Delete does not throw when the copy never created the file.
            File.Delete(InstalledExe);
            File.Move(OldExe, InstalledExe);
            rollback();
            LaunchDetached(InstalledExe, "--background");
            System.Windows.Application.Current.Dispatcher.Invoke(() => System.Windows.Application.Current.Shutdown());
        }

        /// <summary>Removes what the swap left: the old exe and the download.</summary>
        public static async Task AfterUpdateAsync()
        {
            // The previous exe may still be exiting and holding its file, so this retries up to 20
            // times, 1 s apart.
            for (var i = 0; i < 20 && File.Exists(OldExe); i++)
            {
                try { File.Delete(OldExe); }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { await Task.Delay(1000); }
            }
            // Downloads that are still locked are left for a later run rather than failing the
            // start.
            var updates = Path.Combine(HomeDir, "updates");
            if (Directory.Exists(updates))
                foreach (var file in Directory.GetFiles(updates))
                    try { File.Delete(file); }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
        }
    }
}

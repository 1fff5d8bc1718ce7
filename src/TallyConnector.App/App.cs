/*
 * Startup for a desktop connector that runs as one background process with a tray icon and a
 * loopback HTTP server. OnStartup picks one path from the command-line flags: stop a running copy,
 * register, uninstall, install, or start normally. A normal start probes Meta.Ports for a running
 * copy and, if one answers, hands over and exits; otherwise it builds the Engine and the server,
 * wires the updater, and shows the window. StopRunningAsync is passed to the install, uninstall
 * and update helpers so they can stop a running copy first.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using TallyConnector.Core;

namespace TallyConnector.App
{
    public partial class App : System.Windows.Application
    {
        public const string VERSION = Meta.Version;
        /// <summary>
        /// Stays null until the normal start path assigns it, so Quit uses null-conditional access.
        /// </summary>
        public static TallyConnector.Core.Engine Engine { get; private set; } = null!;
        /// <summary>Where the database, settings and logs live.</summary>
        public static string Home { get; private set; } = "";

        private LocalServer? _server;
        private Tray? _tray;
        private MainWindow? _window;
        /// <summary>
        /// Empty until OnStartup sets it, so any Log call made before then throws inside Log and is
        /// silently dropped.
        /// </summary>
        private static string _logPath = "";

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var args = e.Args;
            // Matches whole arguments, ignoring case, so "--QUIT" counts but "--quit=1" does not.
            bool Has(string flag) => args.Contains(flag, StringComparer.OrdinalIgnoreCase);

            Home = WindowsInstall.HomeDir;
            Directory.CreateDirectory(Path.Combine(Home, "logs"));
            _logPath = Path.Combine(Home, "logs", "connector.log");

            AppDomain.CurrentDomain.UnhandledException += (_, ex) =>
                Log($"{DateTime.UtcNow:o} ERROR uncaught: {ex.ExceptionObject}");
            TaskScheduler.UnobservedTaskException += (_, ex) =>
            {
                Log($"{DateTime.UtcNow:o} ERROR unhandled: {ex.Exception}");
                // Marking these exceptions observed and handled keeps the app running after a
                // logged error instead of letting it end.
                ex.SetObserved();
            };
            DispatcherUnhandledException += (_, ex) =>
            {
                Log($"{DateTime.UtcNow:o} ERROR ui: {ex.Exception}");
                ex.Handled = true;
            };

            try
            {
                // Flags are checked in this order, so --quit wins over every other flag.
                if (Has("--quit"))           { await StopRunningAsync(); Shutdown(); return; }
                if (Has("--register"))
                {
                    // A failed registration is only written to the log, with no dialog.
                    try { WindowsInstall.Register(); Log($"{DateTime.UtcNow:o} INFO registered {VERSION} at {WindowsInstall.InstalledExe}"); }
                    catch (Exception ex) { Log($"{DateTime.UtcNow:o} ERROR register: {ex.Message}"); }
                    Shutdown(); return;
                }
                if (Has("--uninstall"))
                {
                    await WindowsInstall.UninstallAsync(StopRunningAsync, removeData: Has("--remove-data"));
                    MessageBox.Show($"Tally Connector has been removed.\n\nThe copy of your Tally data is still in:\n{Home}\nDelete that folder if you no longer need it.",
                                    "Tally Connector", MessageBoxButton.OK, MessageBoxImage.Information);
                    Shutdown(); return;
                }
                // --portable skips the install offer and runs from wherever this executable is.
                if (!Has("--portable") && !WindowsInstall.IsInstalledCopy)
                {
                    // Not yet installed: offer to install, or install without asking when --silent is given.
                    if (Has("--silent"))
                    {
                        try
                        {
                            var exePath = await WindowsInstall.InstallAsync(StopRunningAsync);
                            Log($"{DateTime.UtcNow:o} INFO installed {VERSION} to {exePath}");
                            // The installed copy starts with --background, so it opens no window
                            // and, if another copy is running, exits without asking that copy to
                            // show itself.
                            WindowsInstall.LaunchDetached(exePath, "--background");
                        }
                        catch (Exception ex) { Log($"{DateTime.UtcNow:o} ERROR install: {ex.Message}"); }
                        Shutdown(); return;
                    }
                    var setup = new SetupWindow(StopRunningAsync);
                    setup.Closed += (_, _) => Shutdown();   // declining closes without running portable
                    setup.Show();
                    return;
                }

                // Single instance. If one is already running, hand over and exit.
                var existing = await LocalServer.FindRunningAsync(Meta.Ports);
                if (existing is not null)
                {
                    // With --background, a copy that is already running is left as it is.
                    if (!Has("--background")) await LocalServer.PostAsync(existing, "/api/show");
                    Shutdown();
                    return;
                }

                Engine = new Engine(Home, Log);
                _server = LocalServer.Start(Meta.Ports);
                // Dispatcher.Invoke runs these on the UI thread, which owns the window and the
                // tray.
                _server.OnShow += () => Dispatcher.Invoke(ShowWindow);
                _server.OnQuit += () => Dispatcher.Invoke(Quit);

                var installed = WindowsInstall.IsInstalledCopy;
                Engine.Updater = new TallyConnector.Core.Update.Updater(
                    Engine, VERSION, Path.Combine(Home, "updates"), installed,
                    applyUpdate: (exe, m) => WindowsInstall.ApplyUpdateAsync(exe, m.Version,
                        beforeReplace: () =>
                        {
                            // Before the executable is replaced, this stops the engine and
                            // updater, disposes the tray on the UI thread, then releases the
                            // server.
                            Engine.Stop();
                            Engine.Updater?.Stop();
                            Dispatcher.Invoke(() => { _tray?.Dispose(); _tray = null; });
                            _server?.Dispose();
                            return Task.CompletedTask;
                        },
                        rollback: () =>
                        {
                            // Saving errors are swallowed so the rollback is still logged; the
                            // version saved here is cleared again at the next --after-update
                            // start.
                            try { Engine.SaveSettings(s => s.FailedUpdate = m.Version); } catch { }
                            Log($"{DateTime.UtcNow:o} ERROR update to {m.Version} did not start; rolled back");
                        }),
                    publicKeyBase64: "MCowBQYDK2VwAyEAbdInI+1qRf7i6uViKSye6r007TGTda1y/JVg987TYFk=");

                Engine.Start();
                Engine.Updater.Start();
                if (Has("--after-update"))
                {
                    Engine.Note("ok", $"Updated to version {VERSION}.");
                    if (Engine.Settings.FailedUpdate is not null)
                        Engine.SaveSettings(s => s.FailedUpdate = null);
                    // The returned task is not awaited, so startup goes on at once and its errors
                    // are not seen here.
                    WindowsInstall.AfterUpdateAsync();   // fire-and-forget
                }
                Log($"{DateTime.UtcNow:o} INFO Tally Connector {VERSION} listening on 127.0.0.1:{_server.Port} (data in {Home})");

                _tray = new Tray(Engine, ShowWindow, () =>
                {
                    // Passing null asks the engine to sync everything.
                    Engine.RequestSync(null);   // "Sync now" from the tray: sync everything
                }, Quit);
                // Autostart is updated only for the installed copy.
                if (installed) WindowsInstall.SetAutostart(Engine.Settings.Autostart);

                if (!Has("--background"))
                    ShowWindow();
            }
            catch (Exception ex)
            {
                Log($"{DateTime.UtcNow:o} ERROR {ex}");
                MessageBox.Show($"Tally Connector could not start.\n\n{ex.Message}", "Tally Connector",
                                MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
            }
        }

        public void ShowWindow()
        {
            // Only one window exists at a time; the Closed handler clears the field so the next
            // call builds a new one.
            if (_window is null)
            {
                _window = new MainWindow(Engine);
                _window.Closed += (_, _) => _window = null;
            }
            _window.Show();
            // Restores the window from minimized before bringing it to the front.
            if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
            _window.Activate();
        }

        public void Quit()
        {
            Engine?.Note("info", "Stopped from the tray.");
            // Shuts down in this order: engine, updater, tray, server, then the app itself.
            Engine?.Stop();
            Engine?.Updater?.Stop();
            _tray?.Dispose();
            _server?.Dispose();
            Shutdown();
        }

        internal static async Task StopRunningAsync()
        {
            var existing = await LocalServer.FindRunningAsync(Meta.Ports);
            if (existing is null) return;
            await LocalServer.PostAsync(existing, "/api/quit");
            // Polls up to 20 times with 250 ms between tries, so it waits about 5 seconds at most
            // and then returns even if the old copy still answers.
            for (int i = 0; i < 20 && await LocalServer.FindRunningAsync(Meta.Ports) is not null; i++)
                await Task.Delay(250);
        }

        public static void Log(string line)
        {
            try
            {
                // Keep the log bounded: when it grows past ~2 MB, roll it over once.
                if (File.Exists(_logPath) && new FileInfo(_logPath).Length > 2 * 1024 * 1024)
                    TallyConnector.Core.Compat.MoveOver(_logPath, _logPath + ".1");
                // All errors are ignored, so logging can never stop the caller.
                File.AppendAllText(_logPath, line + Environment.NewLine);
            }
            catch { }
        }
    }
}

/*
 * Shows a notification-area icon whose image and tooltip reflect an Engine's state, polled on the
 * UI dispatcher. The constructor loads three icons, builds a context menu wired to caller-supplied
 * open, sync and quit actions, and starts a three-second timer that calls Refresh. Refresh also
 * runs once right away so the state shows without waiting for the first tick. Dispose stops the
 * timer before hiding and releasing the icon and images.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using TallyConnector.Core;

namespace TallyConnector.App
{
    /// <summary>
    /// Tray presence. The icon and tooltip follow the engine's state —
    /// syncing, connected or not connected — and are refreshed every three
    /// seconds. The context menu offers open, sync now and quit.
    /// </summary>
    public sealed class Tray : IDisposable
    {
        private readonly NotifyIcon _icon;
        private readonly Icon _ok, _off, _sync;
        private readonly Engine _engine;
        private readonly DispatcherTimer _timer;

        /// <summary>
        /// Reads the named icon from the application's Assets resources through a pack URI.
        /// </summary>
        private static Icon Load(string name)
        {
            var uri = new Uri("pack://application:,,,/Assets/" + name);
            using (var s = System.Windows.Application.GetResourceStream(uri).Stream) return new Icon(s);
        }

        public Tray(Engine engine, Action open, Action sync, Action quit)
        {
            _engine = engine;
            _ok = Load("tray-ok.ico");
            _off = Load("tray-off.ico");
            _sync = Load("tray-sync.ico");

            var menu = new ContextMenuStrip();
            var openItem = menu.Items.Add("Open Tally Connector");
            openItem.Font = new Font(openItem.Font, System.Drawing.FontStyle.Bold);
            openItem.Click += (_, _) => open();
            menu.Items.Add("Sync now").Click += (_, _) => sync();
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Quit (stop syncing)").Click += (_, _) => quit();

            // Starts with the not-connected image until the Refresh call below picks the real one.
            _icon = new NotifyIcon
            {
                Icon = _off,
                Text = "Tally Connector",
                Visible = true,
                ContextMenuStrip = menu,
            };
            // Only a left click opens the window; the right click is left to the context menu.
            _icon.MouseClick += (_, e) =>
            {
                if (e.Button == MouseButtons.Left) open();
            };

            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _timer.Tick += (_, _) => Refresh();
            _timer.Start();
            Refresh();
        }

        private void Refresh()
        {
            Icon icon;
            string tip;
            // A running sync is checked before the connection, so the sync icon shows even while
            // Tally is connected.
            if (_engine.SyncRunning)
            {
                icon = _sync;
                tip = "Tally Connector — " +
                      (_engine.SyncProgress?.Phase == "upload" ? "sending to ZenviVo…" : "syncing…");
            }
            else if (_engine.TallyConnected)
            {
                icon = _ok;
                // With 1 company this reads "1 company connected"; with 3 it reads "3 companies
                // connected".
                tip = $"Tally Connector — {_engine.TallyCompanies.Count} " +
                      $"compan{(_engine.TallyCompanies.Count == 1 ? "y" : "ies")} connected";
            }
            else
            {
                icon = _off;
                tip = "Tally Connector — Tally not connected";
            }
            // A reference check is enough because icon is one of the three cached instances, and
            // it skips re-assigning on every tick.
            if (!ReferenceEquals(_icon.Icon, icon)) _icon.Icon = icon;
            // NotifyIcon.Text is capped at 63 characters.
            if (tip.Length > 63) tip = tip.Substring(0, 63);
            if (_icon.Text != tip) _icon.Text = tip;
        }

        public void Dispose()
        {
            // The timer is stopped first so that no Tick reaches Refresh after the icon is
            // disposed.
            _timer.Stop();
            _icon.Visible = false;
            _icon.Dispose();
            _ok.Dispose();
            _off.Dispose();
            _sync.Dispose();
        }
    }
}

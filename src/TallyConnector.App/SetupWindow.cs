using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace TallyConnector.App
{
    /// <summary>
    /// Installer window with stages in one window — intro (Install / Not now),
    /// a progress bar that walks through the install steps, and a success
    /// screen with "Open Tally Connector" on (or a failure screen).
    ///
    /// Nothing here talks to Tally or uploads, and "Not now" exits without
    /// writing anything.
    /// </summary>
    public partial class SetupWindow : Window
    {
        /// Stops a running previous version BEFORE the files are copied;
        /// supplied by the caller.
        private readonly Func<Task> _stopRunning;
        /// <summary>
        /// Show and Primary_Click match on these exact strings. An unknown value hides every panel
        /// and labels the button "Close".
        /// </summary>
        private string _stage = "intro"; // intro | progress | done | failed
        private string _installed;       // the just-installed tray binary, if any

        public SetupWindow(Func<Task> stopRunning)
        {
            _stopRunning = stopRunning;
            InitializeComponent();
            Version.Text = "Version " + App.VERSION;
            Where.Text = "Installs to " + WindowsInstall.InstallDir;
            // An existing install only changes the wording; the install steps are the same.
            if (File.Exists(WindowsInstall.InstalledExe))
            {
                Heading.Text = "Update Tally Connector";
                Primary.Content = "Update";
            }
        }

        private void Show(string stage)
        {
            _stage = stage;
            Intro.Visibility    = stage == "intro"    ? Visibility.Visible : Visibility.Collapsed;
            Progress.Visibility = stage == "progress" ? Visibility.Visible : Visibility.Collapsed;
            Done.Visibility     = stage == "done"     ? Visibility.Visible : Visibility.Collapsed;
            Failed.Visibility   = stage == "failed"   ? Visibility.Visible : Visibility.Collapsed;
            // In the intro stage the label set in the constructor ("Update" or the XAML default)
            // is kept.
            Primary.Content = stage == "intro" ? Primary.Content
                            : (stage == "progress" ? "Installing…" : (stage == "done" ? "Finish" : "Close"));
            // Disabled during progress, because a click would otherwise fall to the default branch
            // and close the window mid-install.
            Primary.IsEnabled = stage != "progress";
            Secondary.Visibility = stage == "intro" ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// async void is required for an event handler; InstallAsync catches its own exceptions, so
        /// none escape to the dispatcher.
        /// </summary>
        private async void Primary_Click(object sender, RoutedEventArgs e)
        {
            switch (_stage)
            {
                case "intro":
                    await InstallAsync();
                    break;
                case "done":
                    // _installed is set only on success. IsChecked is bool?, so a null state
                    // counts as unchecked.
                    if (OpenAfter.IsChecked == true && _installed != null)
                        WindowsInstall.LaunchDetached(_installed, "");
                    Close();
                    break;
                default:
                    Close();
                    break;
            }
        }

        private void Secondary_Click(object sender, RoutedEventArgs e) => Close();

        private async Task InstallAsync()
        {
            Show("progress");
            try
            {
                SetStep("Stopping the previous version…",
                    "If Tally Connector is running in the tray, it is asked to close.", 10);
                // A failure here skips the copy and lands in the catch, which shows the failure
                // screen.
                await _stopRunning();

                SetStep("Copying Tally Connector…", WindowsInstall.InstallDir, 35);
                // The running copy was already stopped above, so a no-op is passed.
                string exe = await WindowsInstall.InstallAsync(() => Task.CompletedTask);

                SetStep("Setting up shortcuts and start with Windows…", "", 85);
                await Task.Delay(300); // let the last step register visually

                // The bar values 10, 35, 85 and 100 mark steps and measure no real progress.
                Bar.Value = 100;
                _installed = exe;
                App.Log(string.Format("{0:o} INFO installed {1} to {2}",
                    DateTime.UtcNow, App.VERSION, exe));
                Show("done");
            }
            catch (Exception ex)
            {
                App.Log(string.Format("{0:o} ERROR install: {1}", DateTime.UtcNow, ex));
                // Only the message is shown; the full exception with stack goes to the log above.
                FailText.Text = ex.Message;
                Show("failed");
            }
        }

        private void SetStep(string text, string detail, double pct)
        {
            Status.Text = text;
            Detail.Text = detail;
            Bar.Value = pct;
        }
    }
}

/*
 * Builds the signed-out sign-in window in code. A 700 ms timer calls Render, which reads the
 * engine's current pairing or phone view and rebuilds Body and Footer from small builder helpers
 * on every tick. StartQr asks for a pairing code when the window loads. The user can switch to the
 * phone path, which first asks for a number and then shows an SMS QR while waiting. Once the
 * account is signed in and either view reports "approved", Render shows a confirmation and closes
 * the window after 1.6 s through Finish. ElementExt adds With for inline setup and Kept, which
 * carries the phone text box across rebuilds.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using TallyConnector.Core;

namespace TallyConnector.App
{
    /// <summary>
    /// Signed-out desktop flow. QR pairing is primary (the phone scans this PC); phone-SMS is the
    /// secondary path. Zero typing for the user: both show a code, both wait, both finish on their
    /// own the moment the phone confirms.
    /// </summary>
    public partial class ConnectWindow : Window
    {
        /// <summary>
        /// Source of account state, the cloud sign-in calls and settings; every render method reads
        /// from it.
        /// </summary>
        private readonly Engine _engine;
        /// <summary>
        /// When true, the close button reads "Skip for now" instead of "Cancel", and closing
        /// records WelcomeDismissed.
        /// </summary>
        private readonly bool _first;
        /// <summary>
        /// Set only while StartQr awaits a code. It switches the QR veil to "Getting a code…" and
        /// disables Continue on the phone form.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Set by the Closed handler so Finish does nothing if the delayed auto-close fires after
        /// the user has already closed the window.
        /// </summary>
        private bool _closed;

        /// <summary>
        /// Created once by Kept and moved into each rebuilt row, so digits the user has typed
        /// survive the 700 ms redraws.
        /// </summary>
        private TextBox _phoneBox;
        /// <summary>
        /// Render also sets "done" on approval; from then on Render stops rebuilding the screen.
        /// </summary>
        private string _mode = "qr"; // "qr" | "phone" | "sms"
        /// <summary>
        /// Drives Render. The 700 ms interval keeps the countdown and status text within a second
        /// of the cloud state.
        /// </summary>
        private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(700) };

        // ——— Small XAML builders ————————————————————————————————————————————
        private Brush B(string k) => (Brush)FindResource(k);
        private Style S(string k) => (Style)FindResource(k);

        /// <summary>
        /// Weight and colour are applied only when passed, so otherwise they inherit from the
        /// parent.
        /// </summary>
        private TextBlock Tx(string t, double size = 13, FontWeight? w = null, Brush c = null)
        {
            var x = new TextBlock { Text = t, FontSize = size, TextWrapping = TextWrapping.Wrap };
            if (w.HasValue) x.FontWeight = w.Value;
            if (c != null) x.Foreground = c;
            return x;
        }

        /// <summary>
        /// The Tag picks a button style variant, and dark wins if both flags are set. Every button
        /// starts with an 8-unit left margin that callers reset as needed. Exceptions thrown
        /// synchronously by the action are shown in a warning box.
        /// </summary>
        private Button Btn(string t, Action a, bool dark = false, bool ghost = false)
        {
            var b = new Button { Content = t, Tag = dark ? "dark" : ghost ? "ghost" : null,
                                 Margin = new Thickness(8, 0, 0, 0) };
            b.Click += (_, _) => { try { a(); } catch (Exception e) { MessageBox.Show(this, e.Message, "Tally Connector", MessageBoxButton.OK, MessageBoxImage.Warning); } };
            return b;
        }

        // ——— QR artwork —————————————————————————————————————————————————————
        /// <summary>Renders a QR module grid as vector art — scales cleanly at any size.</summary>
        private UIElement QrView(string text, double size)
        {
            // Row count is used for both axes, so the grid is treated as square. For example, 25
            // modules drawn at 226 give a cell of about 9.04 units.
            var grid = Qr.Modules(text);
            int n = grid.Length;
            double cell = size / n;
            var canvas = new Canvas { Width = size, Height = size, Background = B("QrPaper") };
            // One geometry holds a filled, closed square for each dark module and is drawn by a
            // single Path, instead of one element per module.
            var g = new StreamGeometry();
            using (StreamGeometryContext ctx = g.Open())
            {
                for (int r = 0; r < n; r++)
                    for (int c = 0; c < n; c++)
                    {
                        if (!grid[r][c]) continue;
                        // The start point is the top-left corner. Three LineTo calls trace the
                        // other corners, and the closed figure returns to the start.
                        ctx.BeginFigure(new Point(c * cell, r * cell), true, true);
                        ctx.LineTo(new Point((c + 1) * cell, r * cell), false, false);
                        ctx.LineTo(new Point((c + 1) * cell, (r + 1) * cell), false, false);
                        ctx.LineTo(new Point(c * cell, (r + 1) * cell), false, false);
                    }
            }
            // Freezing makes the geometry immutable, so WPF can render it without tracking
            // changes.
            g.Freeze();
            canvas.Children.Add(new System.Windows.Shapes.Path { Data = g, Fill = B("QrInk") });
            return canvas;
        }

        /// <summary>
        /// The fixed 272 width is the 256 QR box plus the wrapper's 8 padding on each side. The
        /// right column takes the remaining width after a 28 left margin, and must be a
        /// FrameworkElement for the cast.
        /// </summary>
        private Grid TwoColumns(UIElement left, UIElement right)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(272) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.Children.Add(left);
            Grid.SetColumn(right, 1);
            ((FrameworkElement)right).Margin = new Thickness(28, 0, 0, 0);
            grid.Children.Add(right);
            return grid;
        }

        private UIElement QrBox(string text, string caption, string veil)
        {
            var box = new Border { Width = 256, Height = 256, CornerRadius = new CornerRadius(8),
                                   BorderBrush = B("Line"), BorderThickness = new Thickness(1),
                                   Background = B("QrPaper"), Padding = new Thickness(14) };
            // Inner size 226 is 256 minus 14 padding and 1 border on each side, so the code fills
            // the box exactly. A null text shows the centred veil message instead.
            if (text != null) box.Child = QrView(text, 226);
            else box.Child = Tx(veil, 13, FontWeights.SemiBold, B("Muted"))
                .With(t => { t.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                             t.VerticalAlignment = VerticalAlignment.Center; t.TextAlignment = TextAlignment.Center; });

            var qrWrap = new Border { Background = B("BlueBg2"), CornerRadius = new CornerRadius(8),
                                      Padding = new Thickness(8),
                                      HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                                      Child = box };

            var stack = new StackPanel();
            stack.Children.Add(qrWrap);
            // The caption is optional and set in the monospace resource under the code.
            if (caption != null)
            {
                var c = Tx(caption, 15, FontWeights.Bold, B("Ink"));
                c.FontFamily = (FontFamily)FindResource("Mono");
                c.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                c.Margin = new Thickness(0, 10, 0, 0);
                stack.Children.Add(c);
            }
            return stack;
        }

        /// <summary>
        /// Each step pairs a plain lead-in with a semibold run, and the rows get numbered circles.
        /// </summary>
        private StackPanel Steps(string title, string sub, params (string Text, string Bold)[] steps)
        {
            var stack = new StackPanel();
            stack.Children.Add(Tx(title, 17, FontWeights.Bold));
            stack.Children.Add(Tx(sub, 12.5, null, B("Muted")).With(t => t.Margin = new Thickness(0, 4, 0, 16)));
            // The post-increment numbers the circles 1, 2, 3 in argument order.
            int n = 1;
            foreach (var (text, bold) in steps)
            {
                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
                var num = new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
                                       Background = B("Blue"), Margin = new Thickness(0, 0, 10, 0),
                                       VerticalAlignment = System.Windows.VerticalAlignment.Top,
                                       Child = Tx(n++.ToString(), 11, FontWeights.Bold, B("OnBlue")) };
                (num.Child as TextBlock).HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                (num.Child as TextBlock).VerticalAlignment = VerticalAlignment.Center;
                DockPanel.SetDock(num, Dock.Left);
                row.Children.Add(num);
                var t = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13,
                                        VerticalAlignment = VerticalAlignment.Center };
                t.Inlines.Add(text);
                t.Inlines.Add(new Run(bold) { FontWeight = FontWeights.SemiBold });
                row.Children.Add(t);
                stack.Children.Add(row);
            }
            return stack;
        }

        private UIElement Note(string text)
        {
            return new Border { Background = B("BlueBg2"), BorderBrush = B("BlueBg"), BorderThickness = new Thickness(1),
                                CornerRadius = new CornerRadius(7), Padding = new Thickness(12, 9, 12, 9),
                                Margin = new Thickness(0, 8, 0, 0),
                                Child = Tx(text, 12, null, B("BlueDeep")) };
        }

        /// <summary>
        /// Returns minutes and zero-padded seconds until expiry, clamped at 0:00. For example, 125
        /// s left gives "2:05". An unparsable timestamp gives an empty string.
        /// </summary>
        private static string Countdown(string iso)
        {
            if (!DateTimeOffset.TryParse(iso, out var exp)) return "";
            int s = Math.Max(0, (int)(exp - DateTimeOffset.UtcNow).TotalSeconds);
            return $"{s / 60}:{s % 60:00}";
        }

        public ConnectWindow(Engine engine, bool first)
        {
            _engine = engine;
            _first = first;
            InitializeComponent();
            // A sign-in requested by the account rewords the header band.
            if (_engine.Account.NeedsSignIn)
            {
                BandTitle.Text = "Sign in to Cashflow OS again";
                BandSub.Text = "Cashflow OS asked this PC to sign in once more — scan, and it stays linked";
            }
            _tick.Tick += (_, _) => Render();
            // The timer starts before the pairing request so the "Getting a code…" view keeps
            // redrawing during the await.
            Loaded += async (_, _) => { _tick.Start(); await StartQr(); };
            Closed += (_, _) =>
            {
                _closed = true;
                _tick.Stop();
                // CancelSignIn is called on every close, whether or not sign-in finished.
                _engine.Cloud.CancelSignIn();
                if (_first)
                    _engine.SaveSettings(s => s.WelcomeDismissed = true);
            };
        }

        /// <summary>
        /// Forces QR mode, so it also serves "Back to QR code" and "Show a new code". Request
        /// errors are shown, then the screen redraws with whatever view the cloud now holds.
        /// </summary>
        private async Task StartQr()
        {
            _mode = "qr";
            _busy = true;
            Render();
            try { await _engine.Cloud.StartPairingAsync(); }
            catch (Exception e) { MessageBox.Show(this, e.Message, "Tally Connector", MessageBoxButton.OK, MessageBoxImage.Warning); }
            _busy = false;
            Render();
        }

        private void Render()
        {
            // The moment either path reports "approved", show a confirmation.
            if (_mode != "done" && _engine.Account.SignedIn
                && (_engine.Cloud.PairingViewNow()?.Status == "approved"
                    || _engine.Cloud.PhoneViewNow()?.Status == "approved"))
            {
                // Setting "done" first makes later ticks return at the next check. The tick timer
                // keeps running but redraws nothing.
                _mode = "done";
                _engine.Cloud.CancelSignIn();
                RenderDone();
                // One-shot timer: it stops itself on its first tick, 1.6 s later, then calls
                // Finish.
                var close = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1600) };
                close.Tick += (_, _) => { close.Stop(); Finish(); };
                close.Start();
                return;
            }
            if (_mode == "done") return;

            // The whole screen is rebuilt on each call. Only _phoneBox survives, through Kept.
            Body.Children.Clear();
            Footer.Children.Clear();
            // Both "phone" and "sms" go to RenderPhone.
            if (_mode == "qr") RenderQr();
            else RenderPhone();
        }

        private void RenderQr()
        {
            var v = _engine.Cloud.PairingViewNow();
            bool expired = v?.Status == "expired";
            // Art is hidden when the code has expired or has no QrText. The regex puts a space
            // after every 4 characters that are not last, so "ABCD1234XY" becomes "ABCD 1234 XY".
            // Veil text is chosen in the order expired, busy, then no code.
            var qr = QrBox(expired || v?.QrText == null ? null : v.QrText,
                v != null && !expired ? System.Text.RegularExpressions.Regex.Replace(v.Code, "(.{4})(?=.)", "$1 ") : null,
                expired ? "Code expired" : _busy ? "Getting a code…" : "No code");
            var steps = Steps("Scan with the Cashflow OS app",
                "No password, no OTP. You do this once — afterwards companies connect from this PC with one click.",
                ("Open ", "Cashflow OS on your phone."),
                ("Go to ", "Reports → Tally Connector and tap Scan QR."),
                ("Point the camera at this code, then tap ", "Connect."));

            var actions = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
            // An expired code offers a new one. A live view shows a status dot and countdown. With
            // no view, no actions are shown.
            if (expired)
                actions.Children.Add(Btn("Show a new code", () => _ = StartQr(), dark: true).With(b =>
                {
                    b.Margin = new Thickness(0);
                    b.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                }));
            else if (v != null)
            {
                var status = new StackPanel { Orientation = Orientation.Horizontal };
                // The dot and status text turn red whenever the view carries an Error, and that
                // Error replaces the waiting text.
                status.Children.Add(new System.Windows.Shapes.Ellipse
                {
                    Width = 8, Height = 8, Fill = v.Error != null ? B("Red") : B("Blue"),
                    Margin = new Thickness(0, 0, 8, 0),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                });
                status.Children.Add(Tx(v.Error ?? "Waiting for your phone…", 13, FontWeights.SemiBold,
                    v.Error != null ? B("Red") : B("Ink")));
                actions.Children.Add(status);
                actions.Children.Add(Tx("Code refreshes in " + Countdown(v.ExpiresAt), 12, null, B("Faint"))
                    .With(t => t.Margin = new Thickness(16, 2, 0, 0)));
            }
            steps.Children.Add(actions);
            steps.Children.Add(Note("Scan once — this PC stays linked to your account. Signing out is in Settings."));

            Body.Children.Add(TwoColumns(qr, steps));

            var phoneLink = Btn("Use phone number instead", () =>
            {
                // StopPairing(false) is called before switching to the phone form.
                _engine.Cloud.StopPairing(false);
                _mode = "phone";
                Render();
            }, ghost: true);
            phoneLink.Margin = new Thickness(0);
            DockPanel.SetDock(phoneLink, Dock.Left);
            Footer.Children.Add(phoneLink);
            // Close is passed as a method group, so the button closes the window and fires the
            // Closed cleanup.
            var closeLink = Btn(_first ? "Skip for now" : "Cancel", Close);
            DockPanel.SetDock(closeLink, Dock.Right);
            Footer.Children.Add(closeLink);
        }

        private void RenderPhone()
        {
            var v = _engine.Cloud.PhoneViewNow();

            // The number form shows in "phone" mode. It also shows in "sms" mode while the phone
            // view is still null.
            if (_mode == "phone" || v == null)
            {
                var form = new StackPanel { MaxWidth = 440, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
                form.Children.Add(Tx("Your Cashflow OS mobile number", 17, FontWeights.Bold));
                form.Children.Add(Tx("Your phone sends one SMS to confirm it is you — no OTP to type. " +
                                     "Like the QR, you do this once for this PC.",
                    12.5, null, B("Muted")).With(t => t.Margin = new Thickness(0, 4, 0, 14)));

                var row = new StackPanel { Orientation = Orientation.Horizontal };
                var cc = new Border { Style = S("Chip"), Height = 34, CornerRadius = new CornerRadius(7),
                                         Padding = new Thickness(12, 0, 12, 0), Margin = new Thickness(0, 0, 8, 0),
                                         Child = Tx("+91", 13, FontWeights.SemiBold) };
                cc.With(t => { (t.Child as TextBlock).VerticalAlignment = VerticalAlignment.Center; });
                row.Children.Add(cc);
                // Kept moves the same text box into the new row. The empty initial text is used
                // only the first time.
                row.Children.Add(ElementExt.Kept(ref _phoneBox, "", 220));
                form.Children.Add(row);
                Body.Children.Add(form);

                var qrLink = Btn("Back to QR code", () => _ = StartQr(), ghost: true);
                qrLink.Margin = new Thickness(0);
                DockPanel.SetDock(qrLink, Dock.Left);
                Footer.Children.Add(qrLink);

                // The awaited call finishes after Btn's handler has returned, so this method has
                // its own try/catch. Mode moves to "sms" only on success.
                async void Send()
                {
                    try { await _engine.Cloud.StartPhoneAsync(_phoneBox.Text); _mode = "sms"; Render(); }
                    catch (Exception e) { MessageBox.Show(this, e.Message, "Tally Connector", MessageBoxButton.OK, MessageBoxImage.Warning); }
                }
                // _busy changes only during StartQr, so Continue is disabled only while a QR code
                // is being fetched.
                var send = Btn(_busy ? "Sending…" : "Continue", Send, dark: true);
                send.IsEnabled = !_busy;
                DockPanel.SetDock(send, Dock.Right);
                Footer.Children.Add(send);
                var cancelLink = Btn("Cancel", Close);
                DockPanel.SetDock(cancelLink, Dock.Right);
                Footer.Children.Add(cancelLink);
                return;
            }

            bool expired = v.Status == "expired";
            // The SMS screen shows no caption, and shows "…" while QrText is missing.
            var qr = QrBox(expired ? null : v.QrText, null, expired ? "This request expired" : "…");
            var steps = Steps("Send the SMS from your phone",
                $"From {v.Phone}: scan this with the phone camera and it opens Messages with the text filled in — just send it.",
                ("Scan the code with your phone's ", "camera app."),
                ("Tap the link it shows; ", "Messages opens with the text ready."),
                ("Send it. ", "This screen continues on its own."));
            // Fallback when scanning isn't used: the destination number for a manual text.
            steps.Children.Add(Tx("Or text the key by hand to " + v.To, 12, null, B("Faint")));
            var actions = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            if (expired)
                actions.Children.Add(Btn("Start again", () => { _mode = "phone"; Render(); }, dark: true).With(b =>
                {
                    b.Margin = new Thickness(0);
                    b.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                }));
            else
            {
                actions.Children.Add(Tx(v.Error ?? "Waiting for the SMS…", 13, FontWeights.SemiBold,
                    v.Error != null ? B("Red") : null));
                actions.Children.Add(Tx("Expires in " + Countdown(v.ExpiresAt), 12, null, B("Faint")));
                // Offered only when the view supplies a WhatsApp link. Shell execute hands that
                // link to the system's default handler.
                if (v.Whatsapp != null)
                    actions.Children.Add(Btn("Send on WhatsApp instead", () =>
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(v.Whatsapp) { UseShellExecute = true });
                    }, ghost: true).With(b =>
                    {
                        b.Margin = new Thickness(0, 8, 0, 0);
                        b.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                    }));
            }
            steps.Children.Add(actions);

            Body.Children.Add(TwoColumns(qr, steps));
            var changeLink = Btn("Change number", () => { _engine.Cloud.StopPhone(false); _mode = "phone"; Render(); }, ghost: true);
            changeLink.Margin = new Thickness(0);
            DockPanel.SetDock(changeLink, Dock.Left);
            Footer.Children.Add(changeLink);
            var closeLink = Btn("Cancel", Close);
            DockPanel.SetDock(closeLink, Dock.Right);
            Footer.Children.Add(closeLink);
        }

        /// <summary>Close with an explicit result. If the host didn't show us as a dialog (some
        /// callers), Close() alone works too — DialogResult throws in that case, so guard it.</summary>
        private void Finish()
        {
            // The guard keeps the auto-close timer from acting on a window that has already
            // closed.
            if (_closed) return;
            // On a modal window, setting DialogResult also closes it, so Close is needed only in
            // the catch.
            try { DialogResult = true; } catch (InvalidOperationException) { Close(); }
        }

        private void RenderDone()
        {
            // Replaces the body and footer with a success screen; Render no longer rebuilds after
            // this.
            Body.Children.Clear();
            Footer.Children.Clear();
            var circle = new Border { Width = 56, Height = 56, CornerRadius = new CornerRadius(28),
                                      Background = B("GreenBg"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            var mark = new System.Windows.Shapes.Path { Data = (Geometry)FindResource("IcoCheck"),
                                          Stroke = B("Green"), StrokeThickness = 2.6,
                                          StrokeStartLineCap = PenLineCap.Round,
                                          StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round };
            var canvas = new Canvas { Width = 24, Height = 24 };   // the path's own coordinate space
            canvas.Children.Add(mark);
            // The Viewbox scales the 24-unit canvas to 26 units inside the 56-unit circle.
            circle.Child = new Viewbox { Width = 26, Height = 26, Child = canvas };

            var stack = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                                         VerticalAlignment = VerticalAlignment.Center,
                                         Margin = new Thickness(0, 40, 0, 0) };
            stack.Children.Add(circle);
            // The name comes from the account's current view.
            var title = Tx("Signed in as " + _engine.Account.View().Who, 17, FontWeights.Bold);
            title.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            title.Margin = new Thickness(0, 14, 0, 4);
            stack.Children.Add(title);
            var sub = Tx("This PC stays linked to your account. Connect your companies from the Companies page — no more scanning.",
                12.5, null, B("Muted"));
            sub.TextAlignment = TextAlignment.Center;
            sub.MaxWidth = 420;
            stack.Children.Add(sub);
            BandTitle.Text = "Signed in";
            BandSub.Text = "This PC stays linked to your Cashflow OS account";
            Body.Children.Add(stack);

            // If Done is clicked first, the window closes and the auto-close timer's later Finish
            // returns at the _closed check.
            var done = Btn("Done", Finish, dark: true);
            DockPanel.SetDock(done, Dock.Right);
            Footer.Children.Add(done);
        }
    }

    /// <summary>Tiny inline extension so builders can configure an element and return it.</summary>
    internal static class ElementExt
    {
        /// <summary>
        /// Runs the configure action on the element and returns the same instance, so builder
        /// expressions can chain.
        /// </summary>
        public static T With<T>(this T element, Action<T> configure)
        {
            configure(element);
            return element;
        }

        /// <summary>A text box that outlives redraws, so what is typed stays: taken out of the last
        /// redraw's row, or made from <paramref name="text"/> the first time.</summary>
        public static TextBox Kept(ref TextBox box, string text, double width)
        {
            (box?.Parent as Panel)?.Children.Remove(box);
            // A WPF element can have only one parent panel. Taking the box out of its old row
            // first lets the caller add it to a new row without an exception.
            return box ??= new TextBox { Text = text, Width = width };
        }
    }
}

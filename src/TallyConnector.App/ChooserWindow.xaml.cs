/*
 * Builds its whole interface in code, then, once the window has loaded, fetches the Cashflow OS
 * companies this account can link to. It lists them with any suggested match first, adds a final
 * option to make a new company, and shows each as a radio button. On click, GoAsync turns the
 * checked button's Tag, either "new" or a tenant id, into a LinkTarget and passes it to
 * Engine.ConnectAsync along with the Tally company's key. Status rewrites one shared status row
 * and can attach a sign-in or retry button that reruns LoadAsync. The _busy flag and the disabled
 * controls stop a second connect from starting while one is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TallyConnector.Core;
using TallyConnector.Core.Cloud;
using TallyConnector.Core.Tally;

namespace TallyConnector.App
{
    /// <summary>
    /// Pick which Cashflow OS company this Tally company's books go to: one you already use,
    /// or a new one named after what Tally calls the company.
    /// </summary>
    public sealed class ChooserWindow : Window
    {
        private readonly Engine _engine;
        private readonly Company _company;
        /// <summary>
        /// Tenant id to check once the list loads, taking precedence over the suggestion; if it
        /// matches no choice, the last choice (the new-company option) is checked instead.
        /// </summary>
        private readonly string? _preselect;

        private readonly StackPanel _list = new();
        private readonly TextBlock _status = new()
        { TextWrapping = TextWrapping.Wrap, FontSize = 12.5, Margin = new Thickness(0, 6, 0, 0) };
        /// <summary>
        /// Holds _status and, after some errors, one action button; Status empties and rebuilds it
        /// on every call.
        /// </summary>
        private readonly StackPanel _statusRow = new() { Orientation = Orientation.Horizontal };
        private readonly Button _go, _cancel;
        /// <summary>
        /// Radio buttons in the order they were added to _list; after a successful load the
        /// new-company option is the last entry.
        /// </summary>
        private readonly List<RadioButton> _choices = new();
        private bool _busy;

        /// <summary>
        /// FindResource throws when the key is not found, so every brush and style named here must
        /// exist in the window's resources.
        /// </summary>
        private Brush B(string k) => (Brush)FindResource(k);
        private Style S(string k) => (Style)FindResource(k);

        /// <summary>
        /// Weight and colour are only set when given, so otherwise the text inherits them from its
        /// parent.
        /// </summary>
        private static TextBlock Tx(string t, double size = 13, FontWeight? w = default, Brush? c = null)
        {
            var x = new TextBlock { Text = t, FontSize = size, TextWrapping = TextWrapping.Wrap };
            if (w is { } ww) x.FontWeight = ww;
            if (c != null) x.Foreground = c;
            return x;
        }

        public ChooserWindow(Engine engine, Company company, string? preselectTenantId = null)
        {
            _engine = engine;
            _company = company;
            _preselect = preselectTenantId;

            Title = "Connect & sync";
            Width = 540;
            SizeToContent = SizeToContent.Height;
            MaxHeight = 680;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            Background = B("Canvas");
            Foreground = B("Ink");
            FontFamily = (FontFamily)FindResource("Font");
            UseLayoutRounding = true;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

            var root = new DockPanel();

            var band = new Border { Background = B("BlueBand"), Padding = new Thickness(22, 16, 22, 16) };
            var head = new StackPanel();
            head.Children.Add(Tx("Connect & sync", 17, FontWeights.Bold, B("OnBlue")));
            // The GSTIN part is appended only when the company has a non-empty GSTIN.
            var headSub = Tx(company.Name + (company.Gstin is { Length: > 0 } g ? "  ·  GSTIN " + g : ""),
                12.5, c: B("OnBlueMuted"));
            headSub.Margin = new Thickness(0, 2, 0, 0);
            head.Children.Add(headSub);
            band.Child = head;
            DockPanel.SetDock(band, Dock.Top);
            root.Children.Add(band);

            var footer = new Border
            {
                Background = B("TableHead"),
                BorderBrush = B("Line"),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(22, 12, 22, 12),
            };
            var row = new DockPanel { LastChildFill = false };
            // Starts disabled and is only enabled at the end of a successful LoadAsync, so nothing
            // can be sent before a choice exists.
            _go = new Button { Content = "Connect & sync", Tag = "dark", MinWidth = 140, IsEnabled = false };
            _go.Click += async (_, _) => await GoAsync();
            _cancel = new Button { Content = "Cancel", Margin = new Thickness(0, 0, 8, 0) };
            _cancel.Click += (_, _) => Close();
            // Both buttons dock right in the order they are added, so _go sits at the far right
            // and _cancel just left of it.
            DockPanel.SetDock(_go, Dock.Right);
            DockPanel.SetDock(_cancel, Dock.Right);
            row.Children.Add(_go);
            row.Children.Add(_cancel);
            var note = Tx("Then read from Tally and sent — now and on schedule.", 11.5, c: B("Faint"));
            note.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(note, Dock.Left);
            row.Children.Add(note);
            footer.Child = row;
            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(footer);

            var body = new StackPanel { Margin = new Thickness(22, 18, 22, 14) };
            body.Children.Add(Tx("Which Cashflow OS company should its books go to?", 14, FontWeights.SemiBold));
            var bodySub = Tx("Pick the company you already use in the app, or make a new one.",
                12.5, c: B("Muted"));
            bodySub.Margin = new Thickness(0, 2, 0, 14);
            body.Children.Add(bodySub);
            // Capping the list at 330 keeps the window, which sizes to its content, within its
            // MaxHeight of 680.
            body.Children.Add(new ScrollViewer { MaxHeight = 330, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _list });
            _statusRow.Children.Add(_status);
            body.Children.Add(_statusRow);
            root.Children.Add(body);

            Content = root;
            _list.Children.Add(Tx("Loading your Cashflow OS companies…", 12.5, c: B("Muted")));
            // Loading waits for Loaded, so the window with its placeholder text appears before the
            // network call runs.
            Loaded += async (_, _) => await LoadAsync();
        }

        private async Task LoadAsync()
        {
            // The retry and sign-in buttons also call this method, so it first clears the list,
            // the choices and the status.
            _list.Children.Clear();
            _choices.Clear();
            Status(null);
            _list.Children.Add(Tx("Loading your Cashflow OS companies…", 12.5, c: B("Muted")));

            List<Tenant> companies;
            try
            {
                companies = await _engine.Account.LinkableCompaniesAsync(force: true);
            }
            catch (AccountException e) { _list.Children.Clear(); Status(e.Message, error: true, signIn: true); return; }
            catch (Exception e) { _list.Children.Clear(); Status("Could not load your companies: " + e.Message, error: true, retry: true); return; }

            // Removes the loading placeholder before the real choices are added.
            _list.Children.Clear();

            var suggestion = CloudLinks.Suggest(_company, companies);
            // The badge names the GSTIN only when the Tally company has one and it equals the
            // suggestion's, ignoring case; any other suggestion is labelled as a name match.
            var why = suggestion == null ? null
                : !string.IsNullOrEmpty(_company.Gstin) && string.Equals(suggestion.Gstin, _company.Gstin, StringComparison.OrdinalIgnoreCase)
                    ? "Suggested · same GSTIN" : "Suggested · same name";

            // The suggestion sorts first (key 0), and the rest follow by name, ignoring case: with
            // Alpha, Beta and Gamma and Beta suggested, the order is Beta, Alpha, Gamma.
            var ordered = companies.OrderBy(t => t.Id == suggestion?.Id ? 0 : 1)
                .ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
            // Maps each tenant id to the comma-joined Tally names of links that have an API key,
            // so a tenant fed by two Tally companies reads "Already gets: A, B". That text takes
            // priority over the admin and "Your company" subtitles.
            var pushing = _engine.Cloud.Links.Values.Where(l => !string.IsNullOrEmpty(l.ApiKey))
                .GroupBy(l => l.TenantId).ToDictionary(g => g.Key, g => string.Join(", ", g.Select(l => l.TallyName)));
            foreach (var t in ordered)
                AddChoice(t.Id, t.Name,
                    pushing.TryGetValue(t.Id, out var other) ? "Already gets: " + other : t.Role == "admin" ? "You are an admin" : "Your company",
                    badge: t.Id == suggestion?.Id ? why : null);

            // Added last, so it is the fallback pick. It mentions the GSTIN only when that is
            // exactly 15 characters, and it is badged as suggested only when no companies came
            // back.
            AddChoice("new", "New company “" + _company.Name + "”",
                _company.Gstin is { Length: 15 }
                    ? "Made with the Tally name and GSTIN " + _company.Gstin
                    : "Made with the Tally name",
                badge: companies.Count == 0 ? "Suggested" : null);

            // Falls back from the preselected id to the suggestion to "new", and to the last
            // choice if the tag matches nothing.
            var pick = _preselect ?? suggestion?.Id ?? "new";
            (_choices.FirstOrDefault(c => (string)c.Tag == pick) ?? _choices.Last()).IsChecked = true;

            _go.IsEnabled = true;
        }

        /// <summary>
        /// The tag becomes the radio button's Tag, which GoAsync reads back; the shared GroupName
        /// makes the choices mutually exclusive.
        /// </summary>
        private void AddChoice(string tag, string title, string sub, string? badge)
        {
            var row = new DockPanel();
            // The chip is docked right before the text stack is added, so the stack, as the last
            // child, fills the space that remains.
            if (badge != null)
            {
                var chip = new Border { Style = S("Chip"), Background = B("BlueBg"), Margin = new Thickness(10, 0, 0, 0), Child = Tx(badge, 11, FontWeights.SemiBold, B("Blue")) };
                (chip.Child as TextBlock)!.VerticalAlignment = VerticalAlignment.Center;
                DockPanel.SetDock(chip, Dock.Right);
                row.Children.Add(chip);
            }
            var stack = new StackPanel();
            stack.Children.Add(Tx(title, 13, FontWeights.SemiBold));
            stack.Children.Add(Tx(sub, 11.5, c: B("Faint")));
            row.Children.Add(stack);

            var radio = new RadioButton { Style = S("Choice"), Content = row, Tag = tag, GroupName = "target" };
            _choices.Add(radio);
            _list.Children.Add(radio);
        }

        /// <summary>
        /// A null text collapses the status line; re-adding _status after clearing the row drops
        /// any button left by an earlier call.
        /// </summary>
        private void Status(string? text, bool error = false, bool signIn = false, bool retry = false)
        {
            _statusRow.Children.Clear();
            _statusRow.Children.Add(_status);
            _status.Text = text ?? "";
            _status.Foreground = error ? B("Red") : B("Muted");
            _status.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
            if (signIn || retry)
            {
                var link = new Button
                {
                    Content = signIn ? "Scan to sign in" : "Try again",
                    Tag = "link",
                    Margin = new Thickness(8, 4, 0, 0),
                    Height = 26
                };
                link.Click += async (_, _) =>
                {
                    // Sign-in opens ConnectWindow modally and reloads only if the account is
                    // signed in once it closes.
                    if (signIn)
                    {
                        new ConnectWindow(_engine, false) { Owner = this }.ShowDialog();
                        if (!_engine.Account.SignedIn) return;
                    }
                    await LoadAsync();
                };
                _statusRow.Children.Add(link);
            }
        }

        private async Task GoAsync()
        {
            // Ignores clicks while a connect is already running.
            if (_busy) return;
            var chosen = _choices.FirstOrDefault(c => c.IsChecked == true);
            if (chosen == null) return;
            var tag = (string)chosen.Tag;
            // The tag "new" creates a company from the Tally company; any other tag is taken as an
            // existing tenant id.
            var target = tag == "new" ? LinkTarget.New(_company) : LinkTarget.Existing(tag);

            _busy = true;
            _go.IsEnabled = false;
            _cancel.IsEnabled = false;
            _go.Content = "Connecting…";
            // Locks every control so the choice cannot change and the window cannot be cancelled
            // mid-connect.
            foreach (var c in _choices) c.IsEnabled = false;
            Status(null);

            try
            {
                await _engine.ConnectAsync(_company.Key, target);
                // Setting DialogResult throws InvalidOperationException when the window was not
                // opened with ShowDialog, so the window is closed directly instead.
                try { DialogResult = true; }
                catch (InvalidOperationException) { Close(); }
            }
            catch (AccountException e) { Status(e.Message, error: true, signIn: true); }
            catch (Exception e) { Status("Could not connect: " + e.Message, error: true); }
            finally
            {
                _busy = false;
                // After a success the window is already closed, so only a failed attempt restores
                // the controls for another try.
                if (IsVisible)
                {
                    _go.IsEnabled = true;
                    _cancel.IsEnabled = true;
                    _go.Content = "Connect & sync";
                    foreach (var c in _choices) c.IsEnabled = true;
                }
            }
        }
    }
}

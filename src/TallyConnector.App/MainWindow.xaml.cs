/*
 * Draws the tray app's main window in code. Each Render clears the header actions and the page
 * panel, then rebuilds the active tab (companies, activity or settings) from the engine's current
 * state. The engine's OnChanged only marks the window dirty, and a 300 ms dispatcher timer redraws
 * when that mark is set, so a burst of changes costs a single render. Clicks call engine methods
 * or open the sign-in and chooser dialogs modally, then render again. Btn wraps every handler so
 * that a thrown exception becomes a message box. The settings text boxes are held in fields across
 * redraws and are set to null on Save or on a tab change, so they reload from saved settings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using TallyConnector.Core;
using TallyConnector.Core.Cloud;
using TallyConnector.Core.Store;
using TallyConnector.Core.Tally;

namespace TallyConnector.App;

public partial class MainWindow
{
    /// <summary>
    /// The engine is the only source of state. Every render reads companies, links, account and
    /// settings from it afresh, and the window keeps no copy of them.
    /// </summary>
    private readonly Engine _engine;
    /// <summary>
    /// Holds one of "companies", "activity" or "settings". RenderPage's switch sends any other
    /// value to the companies page.
    /// </summary>
    private string _tab = "companies";
    /// <summary>
    /// A DispatcherTimer raises Tick on the window's dispatcher thread. Render therefore always
    /// runs where it may touch the controls, whichever code set the dirty flag.
    /// </summary>
    private readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromMilliseconds(300) };
    /// <summary>
    /// Set by the engine's change handler and by PrefetchCompanies when its fetch ends. The timer
    /// clears it just before rendering.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// True for the whole of ConnectAll. It disables the per-row and hero connect buttons and makes
    /// a second ConnectAll return at once.
    /// </summary>
    private bool _connectingAll;
    /// <summary>
    /// When the linkable-company list was last requested. MinValue passes the one-minute back-off
    /// at once; SignIn resets it to MinValue.
    /// </summary>
    private DateTime _companiesTriedAt = DateTime.MinValue;
    // The settings page's boxes outlive its redraws, so what is typed stays until Save.
    private TextBox _serverBox, _hostBox, _portBox, _everyBox;

    /// <summary>
    /// Wires the change flag and the redraw timer, draws the first page, and on a first run queues
    /// the sign-in dialog for when the window has loaded.
    /// </summary>
    public MainWindow(Engine engine)
    {
        _engine = engine;
        InitializeComponent();
        VersionText.Text = "Version " + App.VERSION;

        // Only the flag is set here; drawing waits for the next tick. Ten changes within 300 ms
        // still give one Render.
        _engine.OnChanged += () => _dirty = true;
        // Refresh at most a few times a second. Nothing animates, and redrawing
        // the whole table on every byte of progress froze the window.
        _refresh.Tick += (_, _) => { if (_dirty) { _dirty = false; Render(); } };
        _refresh.Start();

        // This first render runs at once, so the window is not blank until a change arrives. The
        // timer redraws only after the flag is set.
        Render();
        // First run, not signed in: start at the sign-in screen.
        // Loaded, not in the constructor — ShowDialog needs this window to be
        // on screen already.
        if (!_engine.Account.SignedIn && !_engine.Account.NeedsSignIn && !_engine.Cloud.AnyLinked
            && _engine.Settings.WelcomeDismissed != true)
        {
            // This runs only when the user is not signed in, no re-sign-in is pending, no company
            // is linked, and the welcome was not dismissed; a null WelcomeDismissed counts as not
            // dismissed. SignIn's result is ignored because SignIn re-renders on its own.
            Loaded += (_, _) => SignIn(first: true);
        }
    }

    /// <summary>
    /// FindResource searches the window's resources and then the application's, and throws if the
    /// key is missing. During RenderPage that exception is caught by Render and shown as the error
    /// card.
    /// </summary>
    private Brush B(string key) => (Brush)FindResource(key);

    private Style S(string key) => (Style)FindResource(key);

    // Closing hides the window; the app keeps running in the tray.
    protected override void OnClosing(CancelEventArgs e)
    {
        // Cancelling keeps the window object, its timer and its fields alive, so the next Show
        // draws from the same state. The app is stopped through the Quit button on the settings
        // page.
        e.Cancel = true;
        Hide();
    }

    private void Nav_Click(object sender, RoutedEventArgs e)
    {
        // Any sender other than the Companies and Activity buttons selects settings.
        _tab = sender == NavCompanies ? "companies" : sender == NavActivity ? "activity" : "settings";
        // Dropping the kept settings boxes makes the next settings render rebuild them from saved
        // values, so unsaved typing is lost when the user changes tab.
        _serverBox = _hostBox = _portBox = _everyBox = null;
        Render();
    }

    private void Render()
    {
        // The active tab's button gets the Tag "on" and the others get null. Every render
        // recomputes these tags.
        foreach (var (button, tab) in new[] { (NavCompanies, "companies"), (NavActivity, "activity"), (NavSettings, "settings") })
            button.Tag = _tab == tab ? "on" : null;
        // The count is left blank rather than "0" when the engine lists no Tally companies.
        NavCompaniesCount.Text = _engine.TallyCompanies.Count > 0 ? _engine.TallyCompanies.Count.ToString() : "";

        // The lamps are drawn outside the try, so they stay current even when the page body fails
        // to draw.
        Lamps();
        // Both panels are emptied on every render. Nothing on the page lasts from one render to
        // the next except the kept settings boxes.
        HeaderActions.Children.Clear();
        Page.Children.Clear();

        // A render failure must never leave the window empty. Say what is wrong
        // and keep the page working.
        try
        {
            RenderPage();
        }
        catch (Exception e)
        {
            // The log line holds a UTC round-trip timestamp, the tab and the full exception text.
            App.Log($"{DateTime.UtcNow:o} ERROR page {_tab}: {e}");
            // This clears whatever the page added before it threw, so a half-drawn page never sits
            // beside the error card.
            Page.Children.Clear();
            var card = new StackPanel { Margin = new Thickness(18) };
            card.Children.Add(Tx("This page could not be drawn.", null, B("Red"), null, FontWeights.Bold));
            // e.ToString() includes the exception type, its message and the stack trace.
            card.Children.Add(Tx(e.ToString(), "Micro"));
            Page.Children.Add(Card(card));
        }
    }

    // Blue header band, like the web panel — or none on a reading page.
    private void Band(bool blue)
    {
        // A blue band swaps the title and subtitle to the on-blue brushes. A plain band uses the
        // ink and faint brushes and adds a one-pixel bottom rule instead.
        HeaderBand.Background = blue ? B("BlueBand") : Brushes.Transparent;
        PageTitle.Foreground = blue ? B("OnBlue") : B("Ink");
        Subtitle.Foreground = blue ? B("OnBlueMuted") : B("Faint");
        HeaderBand.BorderBrush = B("Line");
        HeaderBand.BorderThickness = new Thickness(0, 0, 0, blue ? 0 : 1);
    }

    /// <summary>
    /// Sets the band, title, subtitle and header buttons for the current tab, then hands the body
    /// to that tab's renderer. It is called only from Render, inside its try.
    /// </summary>
    private void RenderPage()
    {
        switch (_tab)
        {
            case "activity":
                Band(false);
                PageTitle.Text = "Activity";
                Subtitle.Text = "What the connector did, newest first";
                HeaderActions.Children.Add(Btn("Data folder", OpenFolder));
                RenderActivity();
                break;
            case "settings":
                Band(false);
                PageTitle.Text = "Settings";
                Subtitle.Text = "Account, Tally and this app";
                RenderSettings();
                break;
            default:
                Band(true);
                PageTitle.Text = "Companies";
                Subtitle.Text = _engine.TallyConnected
                    ? $"TallyPrime at {_engine.Settings.TallyHost}:{_engine.Settings.TallyPort}"
                    : _engine.TallyChecking ? "Looking for TallyPrime…" : "TallyPrime not connected";
                HeaderActions.Children.Add(RefreshButton());
                // Sync all appears only when at least one Tally company passes ShouldSync.
                // RequestSync called with no key is used here for every company.
                if (_engine.TallyCompanies.Any(c => _engine.ShouldSync(c.Key)))
                {
                    var syncAll = Btn("Sync all now", () => _engine.RequestSync(), tag: "onblue");
                    syncAll.Margin = new Thickness(0, 0, 8, 0);
                    syncAll.ToolTip = _engine.SyncRunning ? "A sync is running — the rest are queued after it"
                        : "Read every connected company from Tally and send it to Cashflow OS";
                    HeaderActions.Children.Add(syncAll);
                }
                // The header children are added in a fixed order: refresh, then sync all when
                // shown, then the account chip.
                HeaderActions.Children.Add(AccountChip());
                RenderCompanies();
                break;
        }
    }

    // Looks again for companies, even when none are there yet.
    private UIElement RefreshButton()
    {
        // Refreshing is read once, so the label and the enabled state come from the same value.
        var busy = _engine.Refreshing;
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(Icon("IcoSync", B("OnBlue"), 14, 2));
        var label = Tx(busy ? "Checking Tally…" : "Refresh companies", null, B("OnBlue"), 12.5, FontWeights.SemiBold);
        label.TextWrapping = TextWrapping.NoWrap;
        label.Margin = new Thickness(7, 0, 0, 0);
        label.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(label);
        // The task is discarded. The button learns of progress only through the engine's
        // Refreshing flag on later renders.
        var button = Btn("", () => _ = _engine.RefreshCompaniesAsync(), tag: "onblue");
        button.Content = content;
        button.IsEnabled = !busy;
        button.ToolTip = "Look again for companies opened or closed in TallyPrime";
        button.Margin = new Thickness(0, 0, 8, 0);
        return button;
    }

    // The header shows who is signed in, or offers to sign in.
    private UIElement AccountChip()
    {
        var a = _engine.Account;
        if (!a.SignedIn)
        {
            // The label depends on NeedsSignIn. SignIn's result is ignored here because SignIn
            // renders again on its own.
            var signIn = Btn(a.NeedsSignIn ? "Sign in again" : "Sign in to Cashflow OS", () => SignIn(), tag: "white");
            signIn.Margin = new Thickness(0);
            return signIn;
        }

        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(Icon("IcoUser", B("OnBlue"), 14, 2));
        var who = Tx("Signed in as " + a.View().Who, null, B("OnBlue"), 12.5, FontWeights.SemiBold);
        who.Margin = new Thickness(7, 0, 0, 0);
        who.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(who);
        // Clicking the chip switches straight to the settings tab and redraws at once.
        var chip = Btn("", () => { _tab = "settings"; Render(); }, tag: "onblue");
        chip.Content = content;
        chip.ToolTip = "Account settings";
        chip.Margin = new Thickness(0);
        return chip;
    }

    // ---------------------------------------------------------------- lamps

    private void Lamps()
    {
        // Green means connected, amber means a check is running, and red means neither.
        LampTally.Fill = _engine.TallyConnected ? B("Green") : _engine.TallyChecking ? B("Amber") : B("Red");
        LampTallyText.Text = _engine.TallyConnected ? "Connected" : _engine.TallyChecking ? "Checking…" : "Not found";

        // Only links with a non-empty ApiKey are counted as connected. A link that holds only an
        // error is left out.
        var linked = _engine.Cloud.Links.Values.Count(l => !string.IsNullOrEmpty(l.ApiKey));
        var refused = _engine.Cloud.Links.Values.Any(l => l.Refused == true);
        var account = _engine.Account;
        // The lamp's colour and its text use different orders. Example: one linked company with
        // NeedsSignIn set gives an amber lamp labelled "1 connected". Refused on any link wins
        // over everything else in both.
        LampCloud.Fill = refused ? B("Red") : account.NeedsSignIn ? B("Amber") : linked > 0 ? B("Green") : account.SignedIn ? B("Blue") : B("Dim");
        LampCloudText.Text = refused ? "Key refused" : linked > 0 ? $"{linked} connected" : account.NeedsSignIn ? "Sign in" : account.SignedIn ? "Signed in" : "Not connected";

        // Internet is a nullable bool. Null means not yet known, which shows a dim lamp with "…".
        LampNet.Fill = _engine.Internet == true ? B("Green") : _engine.Internet == false ? B("Red") : B("Dim");
        LampNetText.Text = _engine.Internet == true ? "Online" : _engine.Internet == false ? "Offline" : "…";
    }

    // ---------------------------------------------------------------- bits

    private Button Btn(string text, Action onClick, bool dark = false, bool danger = false, bool ghost = false, string tag = null)
    {
        // An explicit tag wins over the flags, and among the flags dark beats danger, which beats
        // ghost. The default right margin of 8 is often overwritten by callers.
        var b = new Button
        {
            Content = text,
            Tag = tag ?? (dark ? "dark" : danger ? "danger" : ghost ? "ghost" : null),
            Margin = new Thickness(0, 0, 8, 0),
        };
        // Each click runs onClick inside a catch that shows the message in a warning box. An async
        // lambda passed as Action returns at its first await, so later exceptions do not reach
        // this catch; the sign-out handler catches its own.
        b.Click += (_, _) =>
        {
            try { onClick(); }
            catch (Exception e) { MessageBox.Show(this, e.Message, "Tally Connector", MessageBoxButton.OK, MessageBoxImage.Warning); }
        };
        return b;
    }

    /// <summary>
    /// A card has a bottom margin of 14 and no padding unless padding is given.
    /// </summary>
    private Border Card(UIElement child, Thickness? padding = null)
    {
        return new Border
        {
            Style = S("CardBorder"),
            Margin = new Thickness(0, 0, 0, 14),
            Padding = padding ?? new Thickness(0),
            Child = child,
        };
    }

    /// <summary>
    /// Null arguments leave the style's or the inherited values in place. Text wraps by default,
    /// and callers switch to NoWrap for one-line labels.
    /// </summary>
    private TextBlock Tx(string text, string style = null, Brush color = null, double? size = null, FontWeight? weight = null)
    {
        var t = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        if (style != null) t.Style = S(style);
        if (color != null) t.Foreground = color;
        if (size != null) t.FontSize = size.Value;
        if (weight != null) t.FontWeight = weight.Value;
        return t;
    }

    private Border Chip(string text, string kind)
    {
        // Each kind maps to a background key and a foreground key. Any kind not listed, including
        // "idle", gets Card2 with Muted.
        var (bg, fg) = kind switch
        {
            "ok" => ("GreenBg", "Green"),
            "err" => ("RedBg", "Red"),
            "run" => ("BlueBg", "Blue"),
            "warn" => ("AmberBg", "Amber"),
            _ => ("Card2", "Muted"),
        };
        var stack = new StackPanel { Orientation = Orientation.Horizontal };
        stack.Children.Add(new Ellipse { Width = 6, Height = 6, Fill = B(fg), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
        var label = Tx(text, null, B(fg), 11.5, FontWeights.SemiBold);
        label.TextWrapping = TextWrapping.NoWrap;
        label.VerticalAlignment = VerticalAlignment.Center;
        stack.Children.Add(label);
        return new Border { Style = S("Chip"), Background = B(bg), Child = stack };
    }

    // Round initials in a colour picked from the name, so every company has one
    // that does not change between renders (like the web panel).
    private Border Avatar(string name, bool dim, double size = 34)
    {
        // The hash depends only on the lowercased name, so a name always gives the same colour.
        // Example: "AB" becomes "ab", hash = 97, then 97×31+98 = 3105, and 3105 % 8 = 1 gives the
        // brush "Av1".
        uint hash = 0;
        foreach (var c in name.ToLowerInvariant())
            hash = hash * 31 + c;
        // The name is split on space, &, ( and -, and the empty pieces and pieces that start with
        // punctuation are dropped. The first character of each of the first two pieces is kept and
        // uppercased. Example: "Acme & Co" gives the pieces "Acme" and "Co", so the initials are
        // "AC".
        var initials = string.Concat(name.Split(' ', '&', '(', '-').Where(w => w.Length > 0 && char.IsLetterOrDigit(w[0])).Take(2).Select(w => w[0])).ToUpperInvariant();
        // A name with no usable word shows "?". The font is 36% of the box, about 12.2 at the
        // default size of 34.
        var label = Tx(initials.Length > 0 ? initials : "?", null, dim ? B("Faint") : B("OnBlue"), size * 0.36, FontWeights.Bold);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.VerticalAlignment = VerticalAlignment.Center;
        // A dim avatar uses Card2 instead of one of the eight palette brushes. Its margin is set
        // here, but Row overwrites it when the avatar is placed in a row.
        return new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(7),
            Background = dim ? B("Card2") : B("Av" + (hash % 8)),
            Margin = new Thickness(0, 0, 11, 0),
            Child = label,
        };
    }

    /// <summary>
    /// Null or unparseable text gives "never", and text without an offset is read as UTC. Whole
    /// units are truncated: 150 s gives "2 min ago" and 7,200 s gives "2 hr ago". From a day old
    /// the local date is shown, such as "5 Mar, 14:20". A future time gives negative seconds and so
    /// shows "just now".
    /// </summary>
    private static string Ago(string iso)
    {
        if (!DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var time))
            return "never";
        var seconds = (DateTimeOffset.UtcNow - time).TotalSeconds;
        if (seconds < 45) return "just now";
        if (seconds < 3600) return $"{(int)(seconds / 60)} min ago";
        if (seconds < 86400) return $"{(int)(seconds / 3600)} hr ago";
        return time.ToLocalTime().ToString("d MMM, HH:mm", CultureInfo.InvariantCulture);
    }

    // Indian number grouping (1,00,000) — the books are in rupees.
    private static readonly NumberFormatInfo Inr = new() { NumberGroupSizes = [3, 2], NumberGroupSeparator = ",", NegativeSign = "-" };
    /// <summary>
    /// Group sizes [3, 2] make the last group three digits and every earlier group two. Example:
    /// 1234567 is shown as "12,34,567".
    /// </summary>
    private static string N(int n) => n.ToString("#,0", Inr);

    // A line icon drawn with the given stroke.
    private UIElement Icon(string key, Brush stroke, double size = 16, double thickness = 2)
    {
        // The path is laid out on a fixed 24×24 canvas that the Viewbox scales to the given size,
        // so the stroke scales too. A thickness of 2 at size 12 draws about 1 unit wide.
        var path = new Path
        {
            Data = (Geometry)FindResource(key),
            Stroke = stroke,
            StrokeThickness = thickness,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
        };
        var box = new Canvas { Width = 24, Height = 24, Children = { path } };
        return new Viewbox { Width = size, Height = size, Child = box, VerticalAlignment = VerticalAlignment.Center };
    }

    // ---------------------------------------------------------------- companies

    private void RenderCompanies()
    {
        // The voucher total and the latest sync both come only from linked rows. The latest
        // LastSync.At is chosen by ordering the strings as text, and is null when no linked row
        // has synced.
        var rows = _engine.Companies();
        var open = rows.Where(r => r.Open).ToList();
        var vouchers = rows.Where(r => r.Cloud.Linked).Sum(r => r.LastSync?.Vouchers ?? 0);
        var last = rows.Where(r => r.Cloud.Linked).Select(r => r.LastSync?.At).Where(a => a != null).OrderByDescending(a => a).FirstOrDefault();
        var connected = rows.Count(r => r.Cloud.Linked);

        // This is called on every companies render. It returns at once unless a fetch is both
        // needed and allowed by the back-off.
        PrefetchCompanies(open);

        // Nothing to show and nothing open: the big start screen.
        if (!_engine.TallyConnected && rows.Count == 0)
        {
            RenderSetup();
            return;
        }

        // Hero returns null when nothing needs attention, and then no hero card is added.
        var hero = Hero(rows, open);
        if (hero != null) Page.Children.Add(hero);
        Page.Children.Add(StatCards(open.Count, connected, rows.Count, vouchers, last));

        // This stays null until PrefetchCompanies has loaded the list. Suggestions below need it.
        var companies = _engine.Account.CachedCompanies;

        // The table: company · status · vouchers · connected · actions.
        var table = new Grid();
        // Four proportional columns share the width. The actions column sizes to its content but
        // is never narrower than 150.
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2.3, GridUnitType.Star) });
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.35, GridUnitType.Star) });
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.85, GridUnitType.Star) });
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.6, GridUnitType.Star) });
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 150 });
        table.RowDefinitions.Add(new RowDefinition());
        string[] head = ["COMPANY", "STATUS", "VOUCHERS", "CASHFLOW OS", ""];
        // Row 0 is the header: it is tinted, 36 high and has no top rule. Data rows are at least
        // 64 high with a top rule. The outer columns get 18 of side padding, the company column
        // stretches, and every other column uses h.
        void Cell(UIElement el, int r, int c, HorizontalAlignment h = HorizontalAlignment.Left)
        {
            var cell = new Border
            {
                Padding = new Thickness(c == 0 ? 18 : 12, 0, c == 4 ? 18 : 12, 0),
                Background = r == 0 ? B("TableHead") : Brushes.Transparent,
                BorderBrush = B("Line2"),
                BorderThickness = new Thickness(0, r == 0 ? 0 : 1, 0, 0),
                MinHeight = r == 0 ? 36 : 64,
            };
            // Only the header's outer top corners are rounded, to follow the card's corners.
            if (r == 0 && c == 0) cell.CornerRadius = new CornerRadius(8, 0, 0, 0);
            if (r == 0 && c == 4) cell.CornerRadius = new CornerRadius(0, 8, 0, 0);
            // The cast requires every cell element to be a FrameworkElement. All callers here pass
            // panels, borders or text blocks.
            var host = (FrameworkElement)el;
            host.VerticalAlignment = VerticalAlignment.Center;
            host.HorizontalAlignment = c == 0 ? HorizontalAlignment.Stretch : h;
            cell.Child = el;
            Grid.SetRow(cell, r);
            Grid.SetColumn(cell, c);
            table.Children.Add(cell);
        }
        // The VOUCHERS heading is right-aligned to match the numbers under it.
        for (var c = 0; c < head.Length; c++) Cell(Tx(head[c], "Label"), 0, c, c == 2 ? HorizontalAlignment.Right : HorizontalAlignment.Left);

        var gridRow = 1;
        // Unconnected companies come first, then open before closed, then by name ignoring case.
        // Example: linked open "Acme", unlinked closed "Alpha" and unlinked open "Beta" are listed
        // as Beta, Alpha, Acme.
        foreach (var row in rows.OrderBy(x => x.Cloud.Linked ? 1 : 0).ThenBy(x => x.Open ? 0 : 1).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Each company adds one row definition. gridRow starts at 1 because row 0 holds the
            // header.
            table.RowDefinitions.Add(new RowDefinition());
            var linked = row.Cloud.Linked;
            // key is a fresh local on each pass, so every button lambda below acts on its own
            // company.
            var key = row.Key;

            // company cell: avatar + name + books-from line
            var company = new DockPanel { LastChildFill = true };
            // Companies that are not open in Tally get a dimmed avatar.
            var avatar = Avatar(row.Name, !row.Open);
            DockPanel.SetDock(avatar, Dock.Left);
            company.Children.Add(avatar);
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var name = Tx(row.Name, null, null, null, FontWeights.SemiBold);
            name.TextWrapping = TextWrapping.NoWrap;
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            name.ToolTip = row.Name;
            text.Children.Add(name);
            // For an open company the second line shows the GSTIN when there is one, otherwise the
            // books-from date, otherwise nothing. A closed company says it is not open.
            text.Children.Add(Tx(row.Open
                ? (string.IsNullOrEmpty(row.Gstin) ? (row.BooksFrom != null ? "Books from " + row.BooksFrom : "") : "GSTIN " + row.Gstin)
                : "Not open in Tally", "Micro"));
            company.Children.Add(text);
            Cell(company, gridRow, 0);

            // The first matching case wins: unlinked, syncing, queued, refused, row error, paused,
            // cloud error, synced, waiting. A paused company that holds a sync error still shows
            // "Error". While syncing, the upload phase shows "Sending 3/12" or "Sending…" when the
            // total is 0, vouchers shows "Reading", balances shows "Balances", and any other phase
            // shows "Syncing…".
            UIElement chip;
            if (!linked) chip = row.Open ? Chip("Not connected", "warn") : Chip("Not connected", "idle");
            else if (row.Syncing) chip = Chip(row.Progress?.Phase == "upload" ? (row.Progress.MonthsTotal > 0 ? $"Sending {row.Progress.MonthsDone}/{row.Progress.MonthsTotal}" : "Sending…") : row.Progress?.Phase == "vouchers" ? $"Reading {row.Progress.MonthsDone}/{row.Progress.MonthsTotal}" : row.Progress?.Phase == "balances" ? $"Balances {row.Progress.MonthsDone}/{row.Progress.MonthsTotal}" : "Syncing…", "run");
            else if (row.Queued) chip = Chip("Queued", "run");
            else if (row.Cloud.Refused) chip = Chip("Reconnect needed", "err");
            else if (row.LastError != null) chip = Chip("Error", "err");
            else if (row.Paused) chip = Chip("Paused", "idle");
            else if (row.Cloud.LastError != null) chip = Chip("Not sent", "err");
            else if (row.LastSync != null) chip = Chip("Synced " + Ago(row.LastSync.At), "ok");
            else chip = Chip("Waiting to sync", "idle");

            // Tooltip explains an error chip.
            if (row.LastError != null) ((FrameworkElement)chip).ToolTip = row.LastError;
            else if (row.Cloud.LastError != null) ((FrameworkElement)chip).ToolTip = row.Cloud.LastError;

            // While a company is syncing, show where it is, not just "Syncing".
            if (linked && row.Syncing && row.Progress is { MonthsTotal: > 0 })
            {
                // The chip and a 120-wide bar share one cell. Maximum and Value are month counts,
                // so 3 done of 12 fills a quarter of the bar.
                var chipBox = new StackPanel();
                chipBox.Children.Add(chip);
                chipBox.Children.Add(new ProgressBar { Style = S("Slim"), Height = 4, Width = 120, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 7, 0, 0), Maximum = row.Progress.MonthsTotal, Value = row.Progress.MonthsDone });
                Cell(chipBox, gridRow, 1);
            }
            else
            {
                Cell(chip, gridRow, 1);
            }
            // Only linked rows with a last sync show a grouped count. Other rows show a dash,
            // dimmed when unlinked.
            Cell(Tx(linked && row.LastSync != null ? N(row.LastSync.Vouchers) : "—", "Num", linked ? null : B("Dim"), null, FontWeights.SemiBold), gridRow, 2, HorizontalAlignment.Right);

            // connected cell
            var conn = new StackPanel();
            if (linked)
            {
                // A link without a tenant name shows "Connected".
                var tenant = Tx(row.Cloud.TenantName ?? "Connected", null, null, null, FontWeights.SemiBold);
                tenant.TextTrimming = TextTrimming.CharacterEllipsis;
                tenant.TextWrapping = TextWrapping.NoWrap;
                conn.Children.Add(tenant);
                var bad = row.Cloud.Refused || row.Cloud.LastError != null;
                // The second line shows, in order: refused, the cloud error text, paused, pending
                // work, last upload, nothing sent. Pending work reads "1 month to send" or "3
                // months to send", and "0 months to send" when only masters are pending.
                conn.Children.Add(Tx(row.Cloud.Refused ? "Key refused — reconnect" : row.Cloud.LastError
                    ?? (row.Paused ? "Paused on this PC"
                        : row.Cloud.PendingMonths > 0 || row.Cloud.PendingMasters
                            ? $"{row.Cloud.PendingMonths} month{(row.Cloud.PendingMonths == 1 ? "" : "s")} to send"
                            : row.Cloud.LastUploadAt != null ? "Sent " + Ago(row.Cloud.LastUploadAt) : "Nothing sent yet"),
                    "Micro", bad ? B("Red") : null));
            }
            else if (row.Open)
            {
                // A suggestion needs the live Tally company for this key and a loaded cloud list.
                // A loaded list with no match reads "New company"; an unloaded list shows a dash.
                var found = _engine.TallyCompanies.FirstOrDefault(c => c.Key == row.Key);
                var sugg = found != null && companies != null ? CloudLinks.Suggest(found, companies) : null;
                if (sugg != null)
                {
                    conn.Children.Add(Tx(sugg.Name, null, B("Muted")));
                    conn.Children.Add(Tx("Suggested", "Micro", B("Blue")));
                }
                else if (companies != null)
                {
                    conn.Children.Add(Tx("New company", null, B("Muted")));
                    conn.Children.Add(Tx("Made from the Tally name", "Micro"));
                }
                else conn.Children.Add(Tx("—", null, B("Dim")));
            }
            else conn.Children.Add(Tx("—", null, B("Dim")));
            Cell(conn, gridRow, 3);

            // actions
            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            if (!linked)
            {
                if (row.Open)
                {
                    // Only open, unlinked rows get this button. It is disabled while ConnectAll is
                    // running.
                    var connect = Btn("Connect & sync", () => ConnectOne(key), tag: "primary");
                    connect.Height = 30;
                    connect.Margin = new Thickness(0);
                    connect.IsEnabled = !_connectingAll;
                    actions.Children.Add(connect);
                }
                // Not open: nothing to do here.
            }
            else if (row.Cloud.Refused)
            {
                // The link's stored tenant id is passed to ConnectOne so the chooser can preselect
                // the same cloud company. The button is disabled for closed companies because
                // ConnectOne needs the company in Tally's live list.
                var tid = _engine.Cloud.Links.TryGetValue(key, out var link) ? link.TenantId : null;
                var reconnect = Btn("Reconnect", () => ConnectOne(key, tid));
                reconnect.Height = 30;
                reconnect.Margin = new Thickness(0);
                reconnect.IsEnabled = row.Open;
                actions.Children.Add(reconnect);
            }
            else
            {
                // This requests a sync of one company. The button is enabled only while the
                // company is open and not syncing, queued or paused.
                var sync = Btn("", () => _engine.RequestSync(key));
                sync.Content = Icon("IcoSync", B("Ink"), 15, 2);
                sync.Width = 32;
                sync.Height = 30;
                sync.Padding = new Thickness(0);
                sync.Margin = new Thickness(0, 0, 12, 0);
                sync.ToolTip = row.Paused ? "Paused — switch on to sync" : "Sync now";
                sync.IsEnabled = row.Open && !row.Syncing && !row.Queued && !row.Paused;
                actions.Children.Add(sync);
                // Checked means syncing and unchecked means paused. The initial state is the
                // opposite of row.Paused.
                var sw = new CheckBox { Style = S("Switch"), IsChecked = !row.Paused, ToolTip = row.Paused ? "Paused — switch on to sync again" : "Syncing — switch off to pause", VerticalAlignment = VerticalAlignment.Center };
                // The handler reads the state the click just set and pauses when the box is now
                // unchecked.
                sw.Click += (_, _) => _engine.SetPaused(key, !(sw.IsChecked == true));
                actions.Children.Add(sw);
            }
            Cell(actions, gridRow, 4, HorizontalAlignment.Right);
            gridRow++;
        }

        // This can happen only while Tally is connected, because an empty list with Tally
        // disconnected went to RenderSetup. One row spanning all five columns holds the empty
        // message.
        if (rows.Count == 0)
        {
            table.RowDefinitions.Add(new RowDefinition());
            var empty = new StackPanel { Margin = new Thickness(18, 28, 18, 28), HorizontalAlignment = HorizontalAlignment.Center };
            var disc = new Border { Width = 40, Height = 40, CornerRadius = new CornerRadius(8), Background = B("BlueBg"), HorizontalAlignment = HorizontalAlignment.Center, Child = Icon("IcoCompanies", B("Blue"), 20, 2) }; ((FrameworkElement)disc.Child).HorizontalAlignment = HorizontalAlignment.Center;
            empty.Children.Add(disc);
            var emptyTitle = Tx("No company is open in TallyPrime", null, null, null, FontWeights.SemiBold);
            emptyTitle.Margin = new Thickness(0, 10, 0, 2);
            emptyTitle.HorizontalAlignment = HorizontalAlignment.Center;
            empty.Children.Add(emptyTitle);
            var emptyHint = Tx("Open a company in TallyPrime — it appears here within a few seconds.", "Micro");
            emptyHint.HorizontalAlignment = HorizontalAlignment.Center;
            empty.Children.Add(emptyHint);
            Grid.SetRow(empty, 1);
            Grid.SetColumnSpan(empty, 5);
            table.Children.Add(empty);
        }

        // The header, the company rows and the empty state all sit in one card.
        Page.Children.Add(Card(table));

        // Say why companies that are not connected are not read.
        if (rows.Any(x => !x.Cloud.Linked))
        {
            // The negative top margin pulls the note up under the card's bottom margin.
            var note = Tx("Only companies connected to Cashflow OS are read from Tally. Data saved earlier stays on this PC.", "Micro");
            note.Margin = new Thickness(2, -4, 0, 0);
            Page.Children.Add(note);
        }
    }

    // The company list behind the web app's company menu, fetched once when
    // there is an unconnected company to match.
    private async void PrefetchCompanies(List<CompanyRow> open)
    {
        // Each condition exits early: a fetch is in flight, the user is signed out, the list is
        // already cached, or no open company is unlinked. async void means nothing awaits this
        // method, and the catch keeps a failed request from escaping.
        if (_fetchingCompanies || !_engine.Account.SignedIn || _engine.Account.CachedCompanies != null || !open.Any(o => !o.Cloud.Linked))
            return;
        // Tried recently and nothing came back: stop. Offline would otherwise
        // retry this on every refresh.
        if (DateTime.UtcNow - _companiesTriedAt < TimeSpan.FromMinutes(1)) return;
        // The flag and the time are set before the await. Renders during the fetch return early,
        // and if the cache stays empty the next try waits a full minute.
        _fetchingCompanies = true;
        _companiesTriedAt = DateTime.UtcNow;
        try { await _engine.Account.LinkableCompaniesAsync(); }
        catch { }
        finally { _fetchingCompanies = false; _dirty = true; }
    }

    /// <summary>
    /// Guards against overlapping fetches. The await resumes on the WPF dispatcher, so the flag is
    /// read and written only on the UI thread.
    /// </summary>
    private bool _fetchingCompanies;

    // Counts across the top, like the web panel's stat row.
    private UIElement StatCards(int open, int linked, int all, int vouchers, string last)
    {
        // Four equal columns. The negative outer margins cancel the 5 units each card adds at the
        // sides, so the row lines up with the cards below it.
        var row = new UniformGrid { Columns = 4, Margin = new Thickness(-5, 0, -5, 9) };
        // Each tuple holds the label, value, subline, icon key, icon stroke brush and disc
        // background. The last-sync subline uses NextSync while an interval is set; otherwise it
        // says syncing happens only on request.
        var items = new[]
        {
            ("IN TALLY", open.ToString(), _engine.TallyConnected ? "companies open" : "Tally not connected", "IcoCompanies", "Blue", "BlueBg"),
            ("CONNECTED", $"{linked} of {all}", linked > 0 ? "send to Cashflow OS" : "none yet", "IcoLink", linked > 0 ? "Green" : "Amber", linked > 0 ? "GreenBg" : "AmberBg"),
            ("VOUCHERS", N(vouchers), "saved and sent", "IcoBook", "Av3", "Card2"),
            ("LAST SYNC", last != null ? Ago(last) : "—", NextSync() != null ? "next " + NextSync() : _engine.Settings.SyncEveryMin <= 0 ? "only when you press Sync" : "", "IcoClock", "Av4", "Card2"),
        };
        foreach (var (label, value, sub, icon, stroke, back) in items)
        {
            var inner = new DockPanel { Margin = new Thickness(14, 13, 14, 13) };
            var disc = new Border { Width = 32, Height = 32, CornerRadius = new CornerRadius(7), Background = B(back), Margin = new Thickness(0, 0, 11, 0), VerticalAlignment = VerticalAlignment.Top, Child = Icon(icon, B(stroke), 17, 2) }; ((FrameworkElement)disc.Child).HorizontalAlignment = HorizontalAlignment.Center;
            DockPanel.SetDock(disc, Dock.Left);
            inner.Children.Add(disc);
            var text = new StackPanel();
            text.Children.Add(Tx(label, "Label"));
            var valueText = Tx(value, "Big", null, 19);
            valueText.Margin = new Thickness(0, 1, 0, 0);
            valueText.TextWrapping = TextWrapping.NoWrap;
            valueText.TextTrimming = TextTrimming.CharacterEllipsis;
            text.Children.Add(valueText);
            var subText = Tx(sub, "Micro");
            subText.TextWrapping = TextWrapping.NoWrap;
            subText.TextTrimming = TextTrimming.CharacterEllipsis;
            text.Children.Add(subText);
            inner.Children.Add(text);
            var card = Card(inner);
            card.Margin = new Thickness(5, 0, 5, 5);
            row.Children.Add(card);
        }
        return row;
    }

    // Hero card for the state the user has to act on, like the web panel's.
    private Border Hero(List<CompanyRow> rows, List<CompanyRow> open)
    {
        // Only the first matching case is shown: Tally unreachable, a running sync, failed syncs,
        // a cloud error, unlinked companies needing re-sign-in, then unlinked companies. Otherwise
        // there is no hero.
        string tone, title, sub;
        Button action = null;
        double? done = null, total = null;

        // Failures count only open, linked rows. Unlinked companies come from the open list, and
        // the cloud error is the first linked row that was refused or holds an error.
        var failed = rows.Where(r => r.Open && r.Cloud.Linked && r.LastError != null).ToList();
        var unlinked = open.Where(r => !r.Cloud.Linked).ToList();
        var cloudErr = rows.FirstOrDefault(r => r.Cloud.Linked && (r.Cloud.Refused || r.Cloud.LastError != null));
        var account = _engine.Account;

        if (!_engine.TallyConnected)
        {
            tone = "err"; title = "TallyPrime is not reachable"; sub = "Showing what was saved before. Open TallyPrime with your company loaded — it reconnects on its own.";
            // The check button is disabled while a check or a refresh is running, and its label
            // follows Refreshing.
            action = Btn(_engine.Refreshing ? "Checking Tally…" : "Check again", () => _ = _engine.RefreshCompaniesAsync(), dark: true);
            action.IsEnabled = !_engine.TallyChecking && !_engine.Refreshing;
        }
        else if (_engine.SyncRunning && _engine.SyncCompany != null)
        {
            // A key that is not in the rows shows "a company".
            var name = rows.FirstOrDefault(r => r.Key == _engine.SyncCompany)?.Name ?? "a company";
            var p = _engine.SyncProgress;
            // With a total, the sub-line counts months and adds vouchers when there are any.
            // Example: phase "vouchers", 4 of 12, 1500 vouchers reads "Read 4 of 12 months · 1,500
            // vouchers". Without a total it shows SyncLine, or "Starting…" when that is empty.
            tone = "run"; title = p?.Phase == "upload" ? $"Sending {name} to Cashflow OS" : $"Syncing {name}"; sub = p is { MonthsTotal: > 0 } ? $"{(p.Phase == "upload" ? "Sent" : p.Phase == "balances" ? "Balances read for" : "Read")} {p.MonthsDone} of {p.MonthsTotal} months{(p.Vouchers > 0 ? " · " + N(p.Vouchers) + " vouchers" : "")}" : _engine.SyncLine.Length > 0 ? _engine.SyncLine : "Starting…";
            // done and total are set only when there is a month total, and that is what adds the
            // progress bar below.
            if (p is { MonthsTotal: > 0 })
            {
                done = p.MonthsDone;
                total = p.MonthsTotal;
            }
        }
        else if (failed.Count > 0)
        {
            // The sub-line shows only the first failure's error. Try again requests a sync for
            // every failed key.
            tone = "err"; title = failed.Count == 1 ? failed[0].Name + " could not sync" : $"{failed.Count} companies could not sync"; sub = failed[0].LastError;
            action = Btn("Try again", () => { foreach (var f in failed) _engine.RequestSync(f.Key); }, dark: true);
        }
        else if (cloudErr != null)
        {
            tone = "err"; title = cloudErr.Cloud.Refused ? "Cashflow OS stopped accepting this PC" : "Could not send to Cashflow OS";
            sub = cloudErr.Cloud.Refused ? cloudErr.Name + ": connect it again to keep it in sync." : cloudErr.Name + ": " + cloudErr.Cloud.LastError;
            // The refused link's tenant id is captured so that Reconnect preselects it in the
            // chooser.
            var tid = _engine.Cloud.Links.TryGetValue(cloudErr.Key, out var lk) ? lk.TenantId : null;
            action = cloudErr.Cloud.Refused
                ? Btn("Reconnect", () => ConnectOne(cloudErr.Key, tid), dark: true)
                : Btn("Send again", () => _engine.RequestUpload(cloudErr.Key), dark: true);
            // No point reconnecting a company that is not open right now.
            if (cloudErr.Cloud.Refused) action.IsEnabled = cloudErr.Open;
        }
        else if (unlinked.Count > 0 && account.NeedsSignIn)
        {
            tone = "warn"; title = "Sign in again to connect companies";
            sub = "Cashflow OS asked this PC to sign in once more. Connected companies keep syncing meanwhile.";
            action = Btn("Scan to sign in", () => SignIn(), dark: true);
        }
        else if (unlinked.Count > 0)
        {
            tone = "warn"; title = unlinked.Count == 1 ? unlinked[0].Name + " is not connected" : $"{unlinked.Count} companies not connected";
            sub = account.SignedIn
                ? "Connect to see their books in the Cashflow OS app. Each goes to the matching Cashflow OS company, or a new one."
                : "Sign in once with the Cashflow OS app — then connect any company here without scanning again.";
            // Signed out offers sign-in, one unlinked company offers a direct connect, and several
            // offer ConnectAll.
            action = !account.SignedIn ? Btn("Sign in to connect", () => SignIn(), dark: true)
                : unlinked.Count == 1 ? Btn("Connect & sync", () => ConnectOne(unlinked[0].Key), dark: true)
                : Btn(_connectingAll ? "Connecting…" : "Connect all", () => ConnectAll(), dark: true);
            // Every variant, including the sign-in one, is disabled while ConnectAll runs.
            action.IsEnabled = !_connectingAll;
        }
        else return null;

        // "warn" and any other tone fall to the amber colours and the link icon.
        var (bg, fg, ic) = tone switch
        {
            "err" => ("RedBg", "Red", "IcoAlert"),
            "run" => ("BlueBg", "Blue", "IcoSync"),
            _ => ("AmberBg", "Amber", "IcoLink"),
        };

        var inner = new DockPanel { Margin = new Thickness(18, 16, 18, 16) };
        // The action is docked right before the text is added, so the text fills the space that is
        // left.
        if (action != null)
        {
            action.Margin = new Thickness(16, 0, 0, 0);
            action.VerticalAlignment = VerticalAlignment.Center;
            action.MinWidth = 120;
            DockPanel.SetDock(action, Dock.Right);
            inner.Children.Add(action);
        }
        var disc = new Border { Width = 40, Height = 40, CornerRadius = new CornerRadius(8), Background = B(bg), Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center, Child = Icon(ic, B(fg), 20, 2.4) }; ((FrameworkElement)disc.Child).HorizontalAlignment = HorizontalAlignment.Center;
        DockPanel.SetDock(disc, Dock.Left);
        inner.Children.Add(disc);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Tx(title, null, null, 15, FontWeights.Bold));
        var s = Tx(sub, null, B("Muted"), 12.5);
        s.Margin = new Thickness(0, 3, 0, 0);
        text.Children.Add(s);
        if (total != null)
        {
            // Progress bar while a sync is running.
            text.Children.Add(new ProgressBar { Style = S("Slim"), Margin = new Thickness(0, 10, 0, 0), Maximum = total.Value, Value = done.Value });
        }
        inner.Children.Add(text);

        var card = Card(inner);
        // A running sync gets a pale blue border and the BlueBg2 background. Other tones use their
        // own background brush as the border on a plain card.
        card.BorderBrush = B(tone == "run" ? "BlueBg" : bg);
        card.Background = tone == "run" ? B("BlueBg2") : B("Card");
        return card;
    }

    // "next in 14 min" from the last sync and the interval, computed at render time.
    private string NextSync()
    {
        // The interval is in minutes, and zero or less gives null. A missing or unparseable last
        // time becomes MinValue, so the wait is far in the past and reads "in a moment". Example:
        // last run at 10:00 UTC, interval 60, now 10:46:30 gives a wait of 13.5, which rounds up
        // to "in 14 min".
        var interval = _engine.Settings.SyncEveryMin;
        if (interval <= 0) return null;
        var last = DateTimeOffset.TryParse(_engine.Settings.LastAutoSyncAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
            ? at : DateTimeOffset.MinValue;
        var wait = (last.AddMinutes(interval) - DateTimeOffset.UtcNow).TotalMinutes;
        if (wait < 1) return "in a moment";
        if (wait < 60) return $"in {(int)Math.Ceiling(wait)} min";
        // Hours use Math.Round, which rounds halves to even. A 150-minute wait gives 2.5 and reads
        // "in 2 hr".
        return $"in {(int)Math.Round(wait / 60)} hr";
    }

    // Before Tally answers: how to make it answer here.
    private void RenderSetup()
    {
        var card = new StackPanel { Margin = new Thickness(24, 22, 24, 22) };
        card.Children.Add(Tx("Open TallyPrime on this computer", null, null, 15, FontWeights.Bold));
        // The engine's TallyError is shown when set, in place of the waiting text.
        card.Children.Add(Tx(_engine.TallyError ?? "Waiting for TallyPrime…", null, B("Muted"), 12.5));
        var steps = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        // The counter numbers the steps 1, 2, 3 in the order of the array.
        var i = 1;
        foreach (var s in new[]
        {
            "Open TallyPrime and load the company (or companies) to connect.",
            "Press F1 (Help) › Settings › Connectivity. Set “TallyPrime acts as” to Both and the port to 9000.",
            "Come back here — it connects on its own within a few seconds.",
        })
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var num = new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(11), Background = B("BlueBg"), Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Top, Child = Tx((i++).ToString(), null, B("Blue"), 11, FontWeights.Bold) }; ((FrameworkElement)num.Child).HorizontalAlignment = HorizontalAlignment.Center; ((FrameworkElement)num.Child).VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(num, Dock.Left);
            row.Children.Add(num);
            var t = Tx(s);
            t.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(t);
            steps.Children.Add(row);
        }
        card.Children.Add(steps);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 0) };
        // This is the same check button as the hero's, with the same label and the same disabled
        // states.
        var check = Btn(_engine.Refreshing ? "Checking Tally…" : "Check again", () => _ = _engine.RefreshCompaniesAsync(), dark: true);
        check.IsEnabled = !_engine.TallyChecking && !_engine.Refreshing;
        actions.Children.Add(check);
        // Opens the settings tab, where the Tally host and port are set.
        actions.Children.Add(Btn("Tally is on another computer", () => { _tab = "settings"; Render(); }));
        card.Children.Add(actions);
        Page.Children.Add(Card(card));
    }

    // ---------------------------------------------------------------- activity

    private void RenderActivity()
    {
        var box = new StackPanel();
        LogEntry[] entries;
        // The log is copied under a lock on the log object itself, and the loop then reads only
        // that array. No log entries gives one "Nothing yet." line, and the loop then runs zero
        // times.
        lock (_engine.Log) entries = _engine.Log.ToArray();
        if (entries.Length == 0)
        {
            var nothing = Tx("Nothing yet.", null, B("Muted"));
            nothing.Margin = new Thickness(18, 20, 18, 20);
            box.Children.Add(nothing);
        }
        for (var i = 0; i < entries.Length; i++)
        {
            var e = entries[i];
            var row = new DockPanel { Margin = new Thickness(18, 9, 18, 9) };
            // Levels other than "ok", "error" and "warn" show a faint dot labelled Info.
            var (colour, label) = e.Level switch { "ok" => ("Green", "Done"), "error" => ("Red", "Error"), "warn" => ("Amber", "Note"), _ => ("Faint", "Info") };
            var dot = new Ellipse { Width = 8, Height = 8, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center, Fill = B(colour) };
            dot.ToolTip = label;
            DockPanel.SetDock(dot, Dock.Left);
            row.Children.Add(dot);
            // Parsing uses the current culture and shows local time as HH:mm:ss. An entry whose
            // time cannot be parsed shows a blank time.
            var time = DateTimeOffset.TryParse(e.At, out var t) ? t.ToLocalTime().ToString("HH:mm:ss") : "";
            var ts = Tx(time, "Micro");
            ts.FontFamily = (System.Windows.Media.FontFamily)FindResource("Mono");
            ts.Margin = new Thickness(0, 0, 14, 0);
            ts.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(ts, Dock.Left);
            row.Children.Add(ts);
            row.Children.Add(Tx(e.Text, null, e.Level == "error" ? B("Red") : null, 12.5));
            // Every entry except the first gets a top rule, so rules sit only between entries.
            var cell = new Border { BorderBrush = B("Line2"), BorderThickness = new Thickness(0, i == 0 ? 0 : 1, 0, 0), Child = row };
            box.Children.Add(cell);
        }
        Page.Children.Add(Card(box));
    }

    // ---------------------------------------------------------------- settings

    // A label on the left, the control on the right — one row per setting.
    private Border Field(string label, string hint, UIElement control)
    {
        // The label column is fixed at 230 wide, and the control takes the rest of the row.
        var grid = new Grid { Margin = new Thickness(18, 14, 18, 14) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
        left.Children.Add(Tx(label, null, null, null, FontWeights.SemiBold));
        if (hint != null) left.Children.Add(Tx(hint, "Micro"));
        grid.Children.Add(left);
        Grid.SetColumn(control, 1);
        ((FrameworkElement)control).VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(control);
        return new Border { BorderBrush = B("Line2"), BorderThickness = new Thickness(0, 1, 0, 0), Child = grid };
    }

    // One settings card: a header band with the title, then rows.
    private Border Section(string title, params UIElement[] fields)
    {
        var stack = new StackPanel();
        // The header's top corners are rounded to match the card it sits in.
        var header = new Border { Height = 44, Padding = new Thickness(18, 0, 18, 0), Background = B("TableHead"), CornerRadius = new CornerRadius(8, 8, 0, 0), Child = Tx(title, "Label") };
        ((TextBlock)header.Child).VerticalAlignment = VerticalAlignment.Center;
        stack.Children.Add(header);
        foreach (var f in fields) stack.Children.Add(f);
        return Card(stack);
    }

    // Controls side by side, e.g. a box followed by a small action button.
    private StackPanel Row(params UIElement[] items)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var it in items)
        {
            // Each FrameworkElement's margin is replaced with a right gap of 8, so any margin set
            // earlier is lost; the avatar's margin is one example. Plain UIElements are added
            // unchanged.
            if (it is FrameworkElement f) { f.Margin = new Thickness(0, 0, 8, 0); f.VerticalAlignment = VerticalAlignment.Center; }
            row.Children.Add(it);
        }
        return row;
    }

    private void RenderSettings()
    {
        // Builds four sections in order: account, connected companies, Tally, and this app. Each
        // Save lambda reads the box it captured.
        var s = _engine.Settings;
        var account = _engine.Account;
        var signed = account.View();

        UIElement acct;
        // The account row has three forms: signed in with a sign-out button, sign-in expired, or
        // not signed in.
        if (account.SignedIn)
            acct = Row(Avatar(signed.Who, false, 28), Tx(signed.Who, null, null, null, FontWeights.SemiBold),
                Tx(signed.Phone ?? "", "Micro"), Btn("Sign out", async () =>
                {
                    // The dialog asks first. Only Yes goes on to sign out.
                    if (MessageBox.Show(this, "Sign out of Cashflow OS on this PC?\n\nConnected companies keep syncing with their own keys. To connect another company you will scan the QR code again.", "Tally Connector", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                    try { await _engine.Account.SignOutAsync(); }
                    catch (Exception e) { MessageBox.Show(this, e.Message, "Tally Connector", MessageBoxButton.OK, MessageBoxImage.Warning); }
                    // The page is drawn again whether or not signing out threw.
                    Render();
                }, danger: true));
        else if (account.NeedsSignIn)
            acct = Row(Chip("Sign-in expired", "warn"), Btn("Scan to sign in", () => SignIn(), dark: true));
        else
            acct = Row(Tx("Not signed in", null, B("Muted")), Btn("Scan to sign in", () => SignIn(), dark: true));

        // The field is passed by ref. Setting it to null on Save makes the next render start from
        // the saved server.
        var server = ElementExt.Kept(ref _serverBox, _engine.Cloud.Server, 320);
        // Saving a default server address stores null; any other address is stored trimmed.
        Page.Children.Add(Section("CASHFLOW OS ACCOUNT",
            Field(account.SignedIn ? "Signed in" : "Account",
                account.SignedIn ? "This PC stays linked: connect companies without scanning again" : "Scan once with the Cashflow OS app — this PC stays linked",
                acct),
            Field("Server", "Change only if asked to", Row(server, Btn("Save", () => { _engine.SaveSettings(x => x.CashflowServer = Engine.IsDefaultServer(server.Text) ? null : server.Text.Trim()); _serverBox = null; })))));

        // Connected companies, each with its own link: send now, disconnect,
        // and whether vouchers may be written into Tally.
        var rows = new StackPanel();
        // Links that hold only an error are listed too, so they can still be disconnected.
        var listed = _engine.Cloud.Links.Where(kv => !string.IsNullOrEmpty(kv.Value.ApiKey) || kv.Value.LastError != null).ToList();
        if (listed.Count == 0) rows.Children.Add(Tx("No company is connected yet. Connect them on the Companies page.", null, B("Muted")));
        foreach (var (key, l) in listed)
        {
            var view = _engine.Cloud.View(key);
            var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
            var right = Row();
            DockPanel.SetDock(right, Dock.Right);
            // Send now appears only while months or masters are waiting to be sent.
            if (view.PendingMonths > 0 || view.PendingMasters) right.Children.Add(Btn("Send now", () => _engine.RequestUpload(key)));
            right.Children.Add(Btn("Disconnect", () =>
            {
                if (MessageBox.Show(this, "Disconnect " + l.TallyName + " from Cashflow OS?\n\nIt will no longer be read from Tally or sent. What was uploaded stays in Cashflow OS.", "Tally Connector", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                // Unlink runs only after Yes, and the page is drawn again at once.
                _engine.Cloud.Unlink(key);
                Render();
            }, danger: true));
            row.Children.Add(right);
            row.Children.Add(Avatar(l.TallyName, false, 28));
            var name = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            name.Children.Add(Tx(l.TallyName, null, null, null, FontWeights.SemiBold));
            // The note shows one state in order: refused in red, then paused, then the last upload
            // time.
            name.Children.Add(Tx("→ " + l.TenantName + (view.Refused ? " · key refused" : _engine.IsPaused(key) ? " · paused" : view.LastUploadAt != null ? " · sent " + Ago(view.LastUploadAt) : ""), "Micro", view.Refused ? B("Red") : null));
            row.Children.Add(name);
            rows.Children.Add(row);

            // Whether this company's vouchers are written into Tally. Off, the
            // link reads only. Per company: what Cashflow OS may add in one
            // Tally company is not a decision to make once for all.
            var writeRow = new DockPanel { Margin = new Thickness(39, 0, 0, 10) };
            // The switch starts from the engine's per-company write permission.
            var sw = new CheckBox { Style = S("Switch"), IsChecked = _engine.AllowsWrites(key), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
            sw.Click += (_, _) =>
            {
                var on = sw.IsChecked == true;
                // Turning writes on needs confirmation. Declining resets the box and returns
                // without saving, while turning writes off saves at once.
                if (on && MessageBox.Show(this, "Let Cashflow OS create vouchers in “" + l.TallyName + "”?\n\nVouchers made in the Cashflow OS web panel will be added to this Tally company while TallyPrime is open. Tally checks each one; nothing existing is changed or deleted.", "Tally Connector", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    sw.IsChecked = false;
                    return;
                }
                _engine.SetAllowWrites(key, on);
            };
            writeRow.Children.Add(sw);
            var label = new StackPanel();
            label.Children.Add(Tx("Create vouchers from Cashflow OS", null, null, 12.5, FontWeights.SemiBold));
            label.Children.Add(Tx("Vouchers made in the web panel are added to this Tally company.", "Micro"));
            writeRow.Children.Add(label);
            rows.Children.Add(writeRow);
        }
        Page.Children.Add(Section("CONNECTED COMPANIES", Field("Companies", "Only these are read from Tally and sent", rows)));

        // The three Tally boxes are kept across redraws like the server box. Each Save sets its
        // boxes to null.
        var host = ElementExt.Kept(ref _hostBox, s.TallyHost, 190);
        var port = ElementExt.Kept(ref _portBox, s.TallyPort.ToString(), 84);
        var every = ElementExt.Kept(ref _everyBox, s.SyncEveryMin.ToString(CultureInfo.InvariantCulture), 84);
        // The host is saved exactly as typed. Sync every is parsed with the invariant culture, and
        // text that is not a number saves 60.
        Page.Children.Add(Section("TALLY",
            Field("Address", "This computer is 127.0.0.1", Row(host, Tx("Port", "Micro"), port, Btn("Save", () => { _engine.SaveSettings(x =>
            {
                x.TallyHost = host.Text;
                // Port text that is not an integer saves port 0.
                x.TallyPort = int.TryParse(port.Text, out var p) ? p : 0;
            }); _hostBox = _portBox = null; }))),
            Field("Sync every", "Minutes; 0 = only when you press Sync now", Row(every, Tx("minutes", "Micro"), Btn("Save", () => { _engine.SaveSettings(x => x.SyncEveryMin = double.TryParse(every.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var m) ? m : 60); _everyBox = null; })))));

        // The switch is enabled only for an installed copy. A click saves the setting, then turns
        // Windows autostart on only when the box is checked and this is an installed copy.
        var autostart = new CheckBox { Style = S("Switch"), IsChecked = s.Autostart, IsEnabled = WindowsInstall.IsInstalledCopy, HorizontalAlignment = HorizontalAlignment.Left };
        autostart.Click += (_, _) =>
        {
            _engine.SaveSettings(x => x.Autostart = autostart.IsChecked == true);
            WindowsInstall.SetAutostart(autostart.IsChecked == true && WindowsInstall.IsInstalledCopy);
        };
        var auto = new CheckBox { Style = S("Switch"), IsChecked = s.AutoUpdate != false, HorizontalAlignment = HorizontalAlignment.Left };
        // AutoUpdate is nullable: null means on and false means off. The box starts checked unless
        // the value is explicitly false.
        auto.Click += (_, _) => _engine.SaveSettings(x => x.AutoUpdate = auto.IsChecked == true ? null : false);
        // Updater may be null. Then the status text is empty, Check now stays enabled, and its
        // click does nothing.
        var u = _engine.Updater?.View();
        var updates = u == null ? "" : u.Status switch
        {
            "checking" => "Checking…",
            "downloading" => $"Downloading {u.LatestVersion}… {u.Progress}%",
            "installing" => "Installing…",
            "ready" => $"Version {u.LatestVersion} is downloaded",
            "waiting" => "Update ready — installs when the current sync finishes",
            "available" => $"Version {u.LatestVersion} is available",
            "error" => u.Error ?? "Could not check",
            "up-to-date" => "Up to date" + (u.CheckedAt != null ? $" · checked {Ago(u.CheckedAt)}" : ""),
            _ => "Checks for updates in the background.",
        };
        var check = Btn("Check now", () => _engine.Updater?.CheckAsync(true));
        // Check now is disabled while the updater is checking, downloading or installing.
        check.IsEnabled = u == null || u.Status is not ("checking" or "downloading" or "installing");
        check.HorizontalAlignment = HorizontalAlignment.Left;
        var quit = Btn("Quit", () => ((App)Application.Current).Quit(), danger: true);
        quit.HorizontalAlignment = HorizontalAlignment.Left;
        Page.Children.Add(Section("THIS APP",
            Field("Start with Windows", "Runs in the tray at sign-in, so syncing never waits for you", autostart),
            Field("Install updates automatically", "Downloads in the background and restarts when no sync is running. Every update is signed and checked before it runs.", auto),
            Field("Version " + App.VERSION, updates, check),
            Field("Saved data", "A full copy of your books — keep it private", Row(Tx(_engine.Home, "Micro"), Btn("Open folder", OpenFolder))),
            Field("Stop Tally Connector", "Until you open it again or restart Windows", quit)));
    }

    /// <summary>
    /// Opens Explorer on the engine's Home folder.
    /// </summary>
    private void OpenFolder() => Process.Start(new ProcessStartInfo("explorer.exe", _engine.Home) { UseShellExecute = true });

    // ---------------------------------------------------------------- connect

    // Shows the sign-in window; true when signed in afterwards.
    private bool SignIn(bool first = false)
    {
        // ShowDialog blocks until the sign-in window closes, with this window as its owner.
        new ConnectWindow(_engine, first) { Owner = this }.ShowDialog();
        _companiesTriedAt = DateTime.MinValue;   // a new account has its own list
        Render();
        return _engine.Account.SignedIn;
    }

    private void ConnectOne(string key, string preselectTenantId = null)
    {
        // When the user is not signed in, the sign-in dialog comes first. The connect stops if it
        // closes still signed out.
        if (!_engine.Account.SignedIn && !SignIn()) return;
        // The company must be in Tally's live list. A row kept from earlier that is no longer open
        // gets a notice instead.
        var company = _engine.TallyCompanies.FirstOrDefault(c => c.Key == key);
        if (company == null)
        {
            MessageBox.Show(this, "That company is no longer open in Tally. Open it in TallyPrime and try again.",
                "Tally Connector", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The chooser runs modally. A tenant id, when given, preselects that cloud company.
        new ChooserWindow(_engine, company, preselectTenantId) { Owner = this }.ShowDialog();
        Render();
    }

    /// <summary>
    /// Runs as async void from a button, so its own catches handle every failure. The guard and the
    /// flag keep two runs from overlapping.
    /// </summary>
    private async void ConnectAll()
    {
        if (_connectingAll) return;
        if (!_engine.Account.SignedIn && !SignIn()) return;

        _connectingAll = true;
        // Rendering now shows the disabled connect buttons and "Connecting…" before the plan
        // request starts.
        Render();
        try
        {
            var plan = await _engine.PlanConnectAllAsync();
            // An empty plan returns quietly, and the finally still clears the flag and redraws.
            if (plan.Count == 0) return;

            // Each plan entry pairs a Tally company (Item1) with a cloud company (Item3). A null
            // Item3 is shown as a new company named after the Tally company.
            var preview = string.Join("\n", plan.Select(p => "•  " + p.Item1.Name + "  →  " +
                (p.Item3 != null ? p.Item3.Name : "new company “" + p.Item1.Name + "”")));
            // The wording switches between "company" and "companies" by count.
            if (MessageBox.Show(this, $"Connect {plan.Count} compan{(plan.Count == 1 ? "y" : "ies")} to Cashflow OS?\n\n{preview}\n\n" +
                "Each is then read from Tally and sent. To choose differently, use Connect & sync on a row instead.",
                "Tally Connector", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            // Each result either has an Error or succeeded. Only the failures are reported.
            var results = await _engine.ConnectAllAsync(plan);
            var failed = results.Where(r => r.Error != null).ToList();
            if (failed.Count > 0)
            {
                // Failed keys are shown with names from the live Tally list, or as the raw key
                // when the company is no longer listed.
                var names = _engine.TallyCompanies.ToDictionary(c => c.Key, c => c.Name);
                MessageBox.Show(this, "Some companies could not be connected:\n\n" +
                    string.Join("\n", failed.Select(f => "•  " + (names.TryGetValue(f.Key, out var n) ? n : f.Key) + ": " + f.Error)),
                    "Tally Connector", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (AccountException e)
        {
            // An account error offers to sign in at once. Declining leaves the companies
            // unconnected.
            if (MessageBox.Show(this, e.Message + "\n\nScan the QR code now?", "Tally Connector", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                SignIn();
        }
        catch (Exception e)
        {
            MessageBox.Show(this, e.Message, "Tally Connector", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // This runs on every exit, including the early returns and the caught errors. It
            // clears the flag and redraws so that the buttons come back.
            _connectingAll = false;
            Render();
        }
    }
}

/*
 * Runs the desktop window and tray icon that mirror a background service's status file, reading it
 * every three seconds and reflecting it in a header, two banners, six tabs and tray balloons. The
 * constructor builds the pages around one shared UiContext, lays them out in a six-row table and
 * hooks a named event whose signal brings the window up. Each refresh reads the status off the UI
 * thread, stores it in the context, then updates the header, raises balloons for newly seen alerts
 * and tells every page the state changed. The edit-mode window has no tray icon and shows no
 * balloons, and its X really closes it; the standard window instead hides to the tray.
 */
using PrinterPier.Core.Engine;
using PrinterPier.Core.Licensing;
using PrinterPier.Core.Updates;
using SOLMEVIO.Tools;
using SOLMEVIO.Tools.WinFormsKit;
using Serilog;

namespace PrinterPier.UI;

/// <summary>
/// The PrinterPier window: the header (service and plan), the banners (edit rights, service), update notices, the tabs and the
/// status line, plus the tray icon.
/// </summary>
internal sealed class MainForm : Form
{
    private readonly UiContext _ctx;
    private readonly bool _editMode;
    /// <summary>
    /// _allowShow gates SetVisibleCore, so a tray start stays hidden until ShowWindow sets it;
    /// _reallyExit lets the tray's Exit item get past the hide-on-close in OnFormClosing.
    /// </summary>
    private bool _allowShow, _reallyExit;
    /// <summary>
    /// Drives RefreshAsync every 3000 ms; a tick that lands while a refresh is still running is
    /// dropped by the _busy check.
    /// </summary>
    private readonly System.Windows.Forms.Timer _refresh = new() { Interval = 3000 };
    private readonly NotifyIcon _tray = new() { Text = "PrinterPier", Visible = true };
    private readonly Label _serviceLabel = new() { AutoSize = true, Margin = new Padding(10, 6, 20, 2) };
    private readonly Label _planLabel = new() { AutoSize = true, Margin = new Padding(10, 2, 10, 6) };
    private readonly Banner _adminBanner = new(PillKind.Warn);
    private readonly Banner _serviceBanner = new(PillKind.Bad);
    private readonly FlowLayoutPanel _updates = new() { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Visible = false, Padding = new Padding(8, 4, 8, 4) };
    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill };
    private readonly WrapLabel _statusText = new() { Dock = DockStyle.Fill, Padding = new Padding(8, 4, 8, 4), Margin = new Padding(0) };
    private readonly ToolTip _statusTip = new();
    /// <summary>
    /// Page i here is tab page i in _tabs, which CurrentPage and ShowTab rely on to map an index or
    /// title to a page.
    /// </summary>
    private readonly List<TabBase> _pages;
    /// <summary>
    /// _busy stops overlapping refreshes, _firstStatus keeps the state found at the first read from
    /// raising balloons, _lastAlive lets only a running-to-stopped change raise one, and _started
    /// makes startup run once even if the handle is recreated.
    /// </summary>
    private bool _busy, _firstStatus = true, _lastAlive = true, _started;
    /// <summary>
    /// Holds "printer id|alert text" keys of open alerts already seen, so each alert raises a
    /// balloon once while it stays open.
    /// </summary>
    private readonly HashSet<string> _alertsSeen = [];
    private readonly UpdateNoticeModel _updateModel = UpdateNoticeModel.ForProduct(AppInfo.Version);

    /// <summary>
    /// Set for a while after the user saves a license, with the plan name the service reported at that moment: the service only picks
    /// the new license up on its next refresh cycle, so the header says so instead of flickering to "Trial" and back.
    /// </summary>
    private string? _applyingFromPlan;
    /// <summary>
    /// When _applyingFromPlan was set; UpdateHeader drops the notice three minutes after this.
    /// </summary>
    private DateTimeOffset _applyingSince;
    /// <summary>
    /// Signalled from outside this class; _showWait is the thread-pool registration that waits on
    /// it and is unregistered on close.
    /// </summary>
    private readonly EventWaitHandle? _showEvent;
    private RegisteredWaitHandle? _showWait;

    public MainForm(bool editMode, bool trayStart)
    {
        _editMode = editMode;
        // A tray start leaves this false, so the first Show is swallowed by SetVisibleCore.
        _allowShow = !trayStart;
        _ctx = new UiContext(editMode);
        Text = editMode ? "PrinterPier (administrator) - printers, alerts and reports" : "PrinterPier - printer toner, page counts and alerts";
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath);
        AutoScaleMode = AutoScaleMode.Dpi;
        // The minimum is fixed and sized for the screen the window is on. Anchoring to the machine's working area traps a window
        // opened on a second monitor narrower than the primary (its minimum exceeds that monitor's own area).
        ScreenFit.Init(this, new Size(1100, 700), new Size(900, 580), ScreenFit.CursorTarget);
        _ctx.ShowTab = ShowTab;
        // The status line shows at most 400 characters plus "..." while the tooltip keeps the full
        // text; messages arriving after the form is disposed are ignored.
        _ctx.Message += text =>
        {
            if (IsDisposed) return;
            _statusText.Text = text.Length > 400 ? text[..400] + "..." : text;
            _statusTip.SetToolTip(_statusText, text);
        };

        _pages = [new PrintersTab(_ctx), new AlertsTab(_ctx), new NotificationsTab(_ctx), new ReportsTab(_ctx), new ProfilesTab(_ctx),
            new LicenseTab(_ctx, _updateModel, OnLicenseChangedOnTab)];
        foreach (TabBase page in _pages)
        {
            TabPage tp = new(page.Title) { Padding = new Padding(0) };
            tp.Controls.Add(page);
            _tabs.TabPages.Add(tp);
        }
        // Switching tabs lets the newly selected page react through OnShown.
        _tabs.SelectedIndexChanged += delegate { CurrentPage?.OnShown(); };

        BuildBanners();
        FlowLayoutPanel infoRow = new() { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = true };
        infoRow.Controls.Add(_serviceLabel);
        infoRow.Controls.Add(_planLabel);

        TableLayoutPanel root = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6 };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); // the one column takes the window's width, not its widest row's
        // Row 4 (the tabs) takes all remaining height; the other rows size to content, so hidden
        // banners and an empty update panel take no space.
        for (int r = 0; r < 6; r++) root.RowStyles.Add(r == 4 ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.AutoSize));
        root.Controls.Add(infoRow, 0, 0);
        root.Controls.Add(_adminBanner, 0, 1);
        root.Controls.Add(_serviceBanner, 0, 2);
        root.Controls.Add(_updates, 0, 3);
        root.Controls.Add(_tabs, 0, 4);
        root.Controls.Add(_statusText, 0, 5);
        Controls.Add(root);

        BuildTray();
        // The edit-mode window waits on a name with "_Edit" appended, so each kind of window can
        // be signalled on its own.
        _showEvent = Program.CreateShowEvent(editMode ? Program.ShowEventName + "_Edit" : Program.ShowEventName);
        if (_showEvent is not null)
            _showWait = ThreadPool.RegisterWaitForSingleObject(_showEvent, (_, _) =>
            {
                try { if (IsHandleCreated) BeginInvoke(new Action(ShowWindow)); }
                catch (InvalidOperationException) { /* window closed; its tray host is gone too */ }
            }, null, Timeout.Infinite, false);

        _refresh.Tick += async (_, _) => await RefreshAsync();
        _refresh.Start();
        // The event can be raised off the UI thread, so the plan refresh and header update are
        // marshalled through BeginInvoke.
        AppLicense.LicenseChanged += () => { if (IsHandleCreated) BeginInvoke(new Action(() => { _ctx.RefreshPlan(); UpdateHeader(); })); };
        HandleCreated += (_, _) =>
        {
            if (_started) return;
            _started = true;
            // The form shows first; the startup work runs while the window is up.
            BeginInvoke(new Action(async () => await StartupAsync()));
        };
        FormClosing += OnFormClosing;
        ThemeManager.Attach(this);
        // Reading Handle forces its creation, which fires HandleCreated and starts StartupAsync
        // even though the form is never shown.
        if (trayStart) _ = Handle; // create the handle up front so the tray-only start has somewhere to live
    }

    /// <summary>
    /// Each step is awaited in turn: the first refresh fills in the status before the page's
    /// OnShown, then the license is revalidated, then updates are checked.
    /// </summary>
    private async Task StartupAsync()
    {
        await RefreshAsync();
        if (_allowShow) CurrentPage?.OnShown();
        await RevalidateAsync();
        await CheckForUpdateAsync();
    }

    /// <summary>
    /// Null when no tab is selected (SelectedIndex is -1).
    /// </summary>
    private TabBase? CurrentPage => (_tabs.SelectedIndex >= 0 && _tabs.SelectedIndex < _pages.Count) ? _pages[_tabs.SelectedIndex] : null;

    /// <summary>
    /// Every request to show, including the first one from the message loop, passes through here
    /// and is refused while _allowShow is false.
    /// </summary>
    protected override void SetVisibleCore(bool value) => base.SetVisibleCore(value && _allowShow);

    // --- Header, banners ---

    private void BuildBanners()
    {
        _adminBanner.Label.Text = "Changes need administrator rights.";
        _adminBanner.AddButton("Edit as administrator", RelaunchElevated);
        _adminBanner.Visible = !_ctx.CanEdit;

        _serviceBanner.Label.Text = "The PrinterPier service is not running.";
        _serviceBanner.AddButton("Open Windows Services", () => Ui.OpenPath("services.msc", this));
        _serviceBanner.Visible = false;
    }

    private void RelaunchElevated()
    {
        // On success the standard window hides and leaves the tray to the new window; the
        // edit-mode window stays as it is. A false result is reported as a cancelled prompt.
        if (Elevation.RelaunchElevated())
        {
            // This (standard) window steps aside; the elevated window takes over the tray slot once it starts.
            if (!_editMode) Hide();
            return;
        }
        _ctx.Say("The administrator prompt was cancelled, so nothing changed.");
    }

    /// <summary>
    /// Selects the first page whose Title matches, leaves the selection alone when none does, and
    /// always brings the window up.
    /// </summary>
    private void ShowTab(string title)
    {
        for (int i = 0; i < _pages.Count; i++)
            if (_pages[i].Title == title) { _tabs.SelectedIndex = i; break; }
        ShowWindow();
    }

    // --- Refresh ---

    private async Task RefreshAsync()
    {
        // Only the UI thread calls this, so setting _busy before the first await is enough to keep
        // ticks from overlapping.
        if (_busy || IsDisposed) return;
        _busy = true;
        try
        {
            // The file read runs on a pool thread; IsDisposed is checked again afterwards because
            // the window may have closed during the await.
            ServiceStatus? status = await Task.Run(() => StatusFile.Read());
            if (IsDisposed) return;
            _ctx.SetStatus(status);
            UpdateHeader();
            NotifyChanges(status);
            // Every page gets OnStateChanged, but only the selected page gets OnTick and only
            // while the window is visible.
            foreach (TabBase page in _pages) page.OnStateChanged();
            if (Visible) CurrentPage?.OnTick();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // _busy is reset in finally, so a failed refresh is simply retried on the next tick.
            UiContext.LogFailure(ex, "UI.Refresh");
        }
        finally { _busy = false; }
    }

    private void UpdateHeader()
    {
        ServiceStatus? status = _ctx.Status;
        bool alive = _ctx.ServiceAlive;
        DateTimeOffset now = DateTimeOffset.UtcNow;
        _serviceLabel.Text = alive
            ? "Service: running (version " + status!.Version + ")"
            : status is null
                ? "Service: not started yet"
                : "Service: NOT running (last heard from it " + Ui.Ago(now - status.HeartbeatUtc) + ")";
        _serviceLabel.SetRole(alive ? TextRole.Success : TextRole.Warning);
        // The applying notice ends when the service stops, when its reported plan differs from the
        // one captured at save (say "Trial" becomes "Licensed"), or after three minutes.
        if (_applyingFromPlan is not null
            && (!alive || status!.PlanName != _applyingFromPlan || now - _applyingSince > TimeSpan.FromMinutes(3)))
            _applyingFromPlan = null;
        _planLabel.Text = _applyingFromPlan is not null
            ? "Plan: license accepted, applying... (the service picks it up within about a minute)"
            : "Plan: " + PlanText(_ctx.Plan) + (alive && status!.LicenseText.Length > 0 ? ". " + status.LicenseText : "");
        _planLabel.SetRole(TextRole.Muted);
        _serviceBanner.Visible = !alive;
        if (!alive)
        {
            _serviceBanner.Label.Text = (status is null
                ? "The PrinterPier service has not started yet, so nothing is being watched. "
                : "The PrinterPier service is not running (last heard from it " + Ui.Ago(now - status.HeartbeatUtc) + "), so nothing is being watched and changes are not possible. The lists show the last known data. ")
                + "To start it: open Windows Services, select \"PrinterPier\" and choose Start (or run \"net start PrinterPier\" in an administrator command prompt).";
        }
        // Rechecked on every header update rather than only at startup.
        _adminBanner.Visible = !_ctx.CanEdit;
        _tray.Text = alive ? "PrinterPier: running" : "PrinterPier: service NOT running";
    }

    /// <summary>
    /// The license was just saved (UiContext already applied it). Most plan changes - trial to licensed, printer-limit changes - are
    /// applied by the service on its next refresh cycle; the header says so until the service reports the new plan.
    /// </summary>
    private void OnLicenseChangedOnTab()
    {
        // The plan is captured only while the service runs; otherwise no applying notice is shown
        // and the header shows the plan directly.
        if (_ctx.ServiceAlive) { _applyingFromPlan = _ctx.Status?.PlanName; _applyingSince = DateTimeOffset.UtcNow; }
        UpdateHeader();
        // Refreshes right away instead of waiting up to three seconds for the next tick; the call
        // is skipped if a refresh is already running.
        _ = RefreshAsync();
    }

    /// <summary>
    /// Free with no MaxPrinters reads "up to 3 printers"; any name other than Free or Trial counts
    /// as licensed, e.g. MaxPrinters 10 gives "Licensed (up to 10 printers)" and null gives "no
    /// printer limit".
    /// </summary>
    private static string PlanText(Plan p) => p.Name switch
    {
        "Free" => $"Free edition (up to {p.MaxPrinters ?? 3} printers, alerts by email only, no monthly report)",
        "Trial" => "Trial (everything is on while the trial lasts)",
        _ => "Licensed (" + (p.MaxPrinters is int n ? $"up to {n} printers" : "no printer limit") + ")",
    };

    private void NotifyChanges(ServiceStatus? status)
    {
        if (_editMode) return; // the standard window will do the notifying
        bool alive = _ctx.ServiceAlive;
        if (_lastAlive && !alive && !_firstStatus) Balloon("PrinterPier service stopped", "Printers are not being watched until it runs again.");
        _lastAlive = alive;

        var current = new HashSet<string>();
        var fresh = new List<string>();
        // Example: the first read has alerts A and B, so both are recorded with no balloon; the
        // next has A, B and C, so only C is fresh and gets its own balloon; a later read with only
        // A drops B from the set, so B balloons again if it reappears.
        foreach (PrinterStatusLine line in status?.Printers ?? [])
            foreach (string text in line.OpenAlerts)
            {
                string key = line.Id + "|" + text;
                current.Add(key);
                if (_alertsSeen.Add(key) && !_firstStatus) fresh.Add(text);
            }
        // When the status could not be read the seen set is left untouched, so a missing file does
        // not make every open alert look new on the next read.
        if (status is not null) _alertsSeen.IntersectWith(current);
        if (fresh.Count == 1) Balloon("PrinterPier alert", fresh[0]);
        else if (fresh.Count > 1) Balloon("PrinterPier alerts", $"{fresh.Count} new alerts. Open PrinterPier to see them.");
        // Cleared only once a status was actually read, so balloons stay quiet until there is a
        // baseline.
        if (status is not null) _firstStatus = false;
    }

    private async Task RevalidateAsync()
    {
        try
        {
            await AppLicense.RevalidateIfDueAsync();
            _ctx.RefreshPlan();
            UpdateHeader();
        }
        catch (Exception ex) { Log.Warning(ex, "License revalidation failed"); }
    }

    private async Task CheckForUpdateAsync()
    {
        try
        {
            UpdateCheckResult result = await _updateModel.CheckAsync();
            ShowNotices(_updateModel.NoticesFor(result));
        }
        catch (OperationCanceledException) { /* shutting down */ }
    }

    private void ShowNotices(IReadOnlyList<UpdateNotice> notices)
    {
        // Rebuilds the panel from scratch, so calling this again replaces any earlier rows.
        _updates.Controls.Clear();
        foreach (UpdateNotice n in notices)
        {
            // Rows wrap at the window's client width less a margin, at least 300 pixels, measured
            // when the notices are built.
            FlowLayoutPanel row = new() { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, MaximumSize = new Size(Math.Max(300, ClientSize.Width - 30), 0) };
            LinkLabel link = new()
            {
                Text = n.Text,
                AutoSize = true,
                MaximumSize = new Size(Math.Max(300, ClientSize.Width - 40), 0),
            };
            // Removes the default link over the whole text, so only the ranges LinksIn finds are
            // clickable, each carrying its URL as LinkData.
            link.Links.Clear();
            foreach ((int start, int length, string url) in UpdateNoticeModel.LinksIn(n.Text)) link.Links.Add(start, length, url);
            link.LinkClicked += (_, e) => Ui.OpenUrl(e.Link?.LinkData as string);
            row.Controls.Add(link);
            if (n.Kind == UpdateNoticeKind.NewVersion)
            {
                if (n.ReleaseNotesUrl is not null) AddButton("Release notes", () => Ui.OpenUrl(n.ReleaseNotesUrl));
                AddButton("Skip this version", () => _updateModel.SkipVersion(n));
                AddButton("Don't show update messages", () => _updateModel.SetMessages(false, false));
            }
            else
            {
                if (n.OfferAddToRatchet)
                {
                    Button add = new() { Text = "Add to Ratchet", AutoSize = true };
                    add.Click += async (_, _) =>
                    {
                        add.Enabled = false;
                        (bool success, string message) = await _updateModel.AddToRatchetAsync();
                        _ctx.Say(message);
                        // On success the notice row goes away and the panel hides once no rows are
                        // left; on failure the button is enabled again for another try.
                        if (success) { row.Dispose(); _updates.Visible = _updates.Controls.Count > 0; } else add.Enabled = true;
                    };
                    row.Controls.Add(add);
                }
                AddButton("Remind me later", () => _updateModel.ReminderShown());
                AddButton("Don't show again", () => _updateModel.DontShowReminderAgain());
            }

            _updates.Controls.Add(row);

            // Captures this iteration's row, so each button runs its action, removes its own
            // notice and hides the panel when it was the last one.
            void AddButton(string label, Action action)
            {
                Button b = new() { Text = label, AutoSize = true };
                b.Click += (_, _) => { action(); row.Dispose(); _updates.Visible = _updates.Controls.Count > 0; };
                row.Controls.Add(b);
            }
        }
        _updates.Visible = _updates.Controls.Count > 0;
    }

    // --- Tray ---

    private void BuildTray()
    {
        _tray.Icon = Icon;
        _tray.Visible = !_editMode; // only one tray icon should exist
        ContextMenuStrip menu = new();
        menu.Items.Add("Open PrinterPier", null, (_, _) => ShowWindow());
        menu.Items.Add("Notifications...", null, (_, _) => ShowTab("Notifications"));
        menu.Items.Add(new ToolStripSeparator());
        // _reallyExit is set before Close so OnFormClosing lets the close through instead of
        // hiding.
        menu.Items.Add("Exit (the service keeps running)", null, (_, _) => { _reallyExit = true; Close(); });
        _tray.ContextMenuStrip = menu;
        _tray.DoubleClick += (_, _) => ShowWindow();
        _tray.BalloonTipClicked += (_, _) => ShowWindow();
    }

    private void ShowWindow()
    {
        // Must be set before Show, otherwise SetVisibleCore would keep the window hidden.
        _allowShow = true;
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
        CurrentPage?.OnShown();
    }

    private void Balloon(string title, string text)
    {
        if (_editMode) return;
        // Shown for 8000 ms with the text cut to 240 characters plus "...".
        _tray.ShowBalloonTip(8_000, title, text.Length > 240 ? text[..240] + "..." : text, ToolTipIcon.Warning);
    }

    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        // Only a user close of the standard window, not started from the tray's Exit item, is
        // turned into a hide; other close reasons proceed.
        if (!_reallyExit && !_editMode && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;          // the X hides the window to the tray; the service keeps going
            Hide();
            return;
        }
        // The wait is unregistered before its event handle is disposed, and the tray icon is
        // hidden before disposal so it does not linger in the notification area.
        _refresh.Stop();
        _showWait?.Unregister(null);
        _showEvent?.Dispose();
        _tray.Visible = false;
        _tray.Dispose();
    }
}

/*
 * Builds the Notifications screen as one scrolling column and keeps it in step with the service
 * through client calls. ReloadAsync fetches destinations and events, feeds both panels, sets the
 * status line, refreshes the deliveries filter and then reloads the deliveries list. It runs when
 * the tab is shown and on every fifth tick, and _reloading keeps calls from overlapping. Quiet
 * hours load separately and are only read back from the service while the user has no unsaved
 * edits. _loading mutes change handlers while the code itself fills controls.
 */
using System.Windows.Forms;
using PrinterPier.Core.Alerts;
using PrinterPier.Core.Control;
using SOLMEVIO.Tools.WinFormsKit;
using TelteFen.NotificationCentral.Client;
using TelteFen.NotificationCentral.Local;

namespace PrinterPier.UI;

/// <summary>The screen for alert notifications, in stacked panels under a status line.
/// <para>
/// 1. <b>Destinations</b> is where to send.
/// 2. <b>Events</b> is what each destination receives.
/// 3. <b>Delivery</b> is how often, followed by the recent deliveries.
/// </para>
/// <para>
/// Quiet hours, where less urgent messages are held back until quiet time ends, sit in
/// Delivery because they are about timing, not about any one destination or event.
/// </para>
/// </summary>
internal sealed class NotificationsTab : TabBase
{
    private readonly DestinationsPanel _destinations; // the top panel
    private readonly EventsPanel _events; // the middle panel

    // ------------------------------------------------------------------
    // Delivery: cadence and the audit log.
    // ------------------------------------------------------------------
    private readonly CheckBox _quietOn = new() { Text = "Hold less urgent alerts during &quiet hours", AutoSize = true };
    /// <summary>
    /// Defaults are 22:00 to 07:00, a window that crosses midnight; LoadQuietAsync replaces them,
    /// and only the time part is ever saved.
    /// </summary>
    private readonly DateTimePicker _quietStart = new() { Format = DateTimePickerFormat.Time, ShowUpDown = true, Width = 110, Value = DateTime.Today.AddHours(22) };
    private readonly DateTimePicker _quietEnd = new() { Format = DateTimePickerFormat.Time, ShowUpDown = true, Width = 110, Value = DateTime.Today.AddHours(7) };
    private readonly Button _quietSave;
    private readonly ComboBox _filter = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
    private readonly ListView _deliveries = Ui.NewList(("Time", 130), ("Destination", 170),
                                                       ("Result", 170), ("What", 120), ("Details", 380));

    // ------------------------------------------------------------------
    private IReadOnlyList<DestinationInfo> _list = Array.Empty<DestinationInfo>();

    // The status line is above all three panels.
    private readonly Label _statusLine = new() { AutoSize = true, Margin = new Padding(0, 4, 0, 4) };
    /// <summary>
    /// Hidden until ApplyState gives it a warning to show.
    /// </summary>
    private readonly WrapLabel _unavailable = new() { Margin = new Padding(0, 0, 0, 4), Visible = false };

    /// <summary>
    /// An empty value is sent to the service as null by SaveQuietAsync.
    /// </summary>
    private string _lastTimeZone = ""; // round-tripped from settings so a non-local TZ is not clobbered
    /// <summary>
    /// _quietDirty marks unsaved user edits, _loading is set while code fills controls, _firstLoad
    /// allows one automatic selection, and _reloading stops overlapping reloads.
    /// </summary>
    private bool _quietDirty, _loading, _firstLoad = true, _reloading;
    private int _ticks;
    /// <summary>
    /// Signature of the rows last drawn, so an unchanged list is not redrawn.
    /// </summary>
    private string _deliveriesSig = "";

    // ------------------------------------------------------------------
    public NotificationsTab(UiContext ctx) : base(ctx, "Notifications")
    {

        // The panel gets a callback that reloads the whole tab, so a change made there also
        // refreshes the events, the status line and the deliveries.
        _destinations = new DestinationsPanel(ctx, () => ReloadAsync()) { Height = 360, MinimumSize = new System.Drawing.Size(0, 360) };
        _events = new EventsPanel(ctx);

        // Sized to its content and docked to the top inside a scroll container, so a tall page
        // scrolls instead of being squeezed.
        var page = new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 1,
            Padding = new Padding(12, 6, 12, 12),
            Dock = DockStyle.Top,
        };
        page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        // A new font from the same family, two points larger and bold.
        _statusLine.Font = new System.Drawing.Font(_statusLine.Font.FontFamily, _statusLine.Font.Size + 2f, System.Drawing.FontStyle.Bold);
        Add(_statusLine);
        Add(_unavailable);

        Add(Ui.Heading("Destinations: where to send"));
        Add(_destinations);
        Add(Ui.Heading("Events: what to send"));
        Add(_events);
        Add(Ui.Heading("Delivery: how often"));
        // The save button comes back through out, which lets the constructor fill the readonly
        // _quietSave that ApplyState later enables or disables.
        Add(BuildDelivery(out _quietSave));
        Add(Ui.Heading("Recent deliveries"));
        Add(BuildDeliveries());

        Controls.Add(Ui.Scroll(page));
        // Sets the enabled state and warning before any data arrives.
        ApplyState();
        // Ends the constructor before the local function below.
        return;

        // Each section is docked Fill so it stretches to the column width; the order of the Add
        // calls is the order on screen.
        void Add(Control c)
        {
            c.Dock = DockStyle.Fill;
            page.Controls.Add(c);
        }
    }

    private Control BuildDelivery(out Button save)
    {
        var flow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        flow.Controls.Add(Ui.Muted(
            "The first alert goes out at once; more within the next minute are grouped into one message."));
        flow.Controls.Add(_quietOn);
        var qtime = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(20, 0, 0, 0) };
        qtime.Controls.Add(new Label { Text = "From", AutoSize = true, Margin = new Padding(0, 6, 6, 0) });
        qtime.Controls.Add(_quietStart);
        qtime.Controls.Add(new Label { Text = "until", AutoSize = true, Margin = new Padding(10, 6, 6, 0) });
        qtime.Controls.Add(_quietEnd);
        qtime.Controls.Add(new Label { Text = "(this computer's time)", AutoSize = true, Margin = new Padding(10, 6, 0, 0) });
        flow.Controls.Add(qtime);
        flow.Controls.Add(Ui.Muted(
            "Error alerts (offline, jam, toner empty) always go through at once. What was held goes out as one message when quiet time ends."));
        save = Ui.BtnAsync(flow, "Save quiet hours", SaveQuietAsync);

        // The time pickers follow the checkbox only while changes are allowed, and a user toggle
        // marks quiet hours as unsaved.
        _quietOn.CheckedChanged += delegate
        {
            _quietStart.Enabled = _quietEnd.Enabled = _quietOn.Checked && Ctx.CanChange;
            if (!_loading) _quietDirty = true;
        };
        _quietStart.ValueChanged += delegate { if (!_loading) _quietDirty = true; };
        _quietEnd.ValueChanged += delegate { if (!_loading) _quietDirty = true; };
        // Starts disabled because the checkbox starts unchecked.
        _quietStart.Enabled = _quietEnd.Enabled = false;
        return flow;
    }

    private Control BuildDeliveries()
    {
        var wrap = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, RowCount = 2, Dock = DockStyle.Fill };
        var bar = Ui.Bar();
        bar.Controls.Add(new Label { Text = "Show", AutoSize = true, Margin = new Padding(0, 6, 6, 0) });
        bar.Controls.Add(_filter);
        Ui.Btn(bar, "Refresh", () => _ = LoadDeliveriesAsync());
        wrap.Controls.Add(bar, 0, 0);
        _deliveries.Dock = DockStyle.Top;
        _deliveries.Height = 230;
        _deliveries.AccessibleName = "Recent deliveries";
        wrap.Controls.Add(_deliveries, 0, 1);
        // Item 0 is always this plain string; FillFilter expects every later item to be a
        // FilterItem.
        _filter.Items.Add("All destinations");
        _filter.SelectedIndex = 0;
        // Suppressed while FillFilter rebuilds the list, because the reload that called it loads
        // the deliveries itself.
        _filter.SelectedIndexChanged += delegate { if (!_loading) _ = LoadDeliveriesAsync(); };
        return wrap;
    }

    public override void OnShown()
    {
        // Both loads start without waiting on each other. The tick only repeats the first one.
        _ = ReloadAsync();
        _ = LoadQuietAsync();
    }
    public override void OnStateChanged() => ApplyState();

    public override void OnTick()
    {
        // With one tick per call, reloads happen on ticks 5, 10, 15 and so on.
        if (++_ticks % 5 == 0) _ = ReloadAsync(); // a test or a pause changes this without anyone asking
    }

    // ------------------------------------------------------------------
    // State
    // ------------------------------------------------------------------

    private void ApplyState()
    {
        var can = Ctx.CanChange;
        _destinations.ApplyState();
        _events.ApplyState();
        // Quiet hours are a change: neither time can be chosen while changes are not allowed.
        _quietOn.Enabled = can;
        Ui.SetAllowed(_quietSave, can);
        // When changes are allowed, the pickers are usable only while quiet hours are switched on.
        if (!can)
        {
            _quietStart.Enabled = _quietEnd.Enabled = false;
        }
        else
        {
            _quietStart.Enabled = _quietEnd.Enabled = _quietOn.Checked;
        }
        // A stopped service takes priority over the read-only notice; an empty string hides the
        // label.
        var warn = !Ctx.ServiceAlive
            ? "The PrinterPier service is not running, so the notification settings cannot be read or changed. Start the service first."
            : !Ctx.CanEdit
                ? "You can look at the notification settings here. To add, edit, test or remove a destination, use \"Edit as administrator\" at the top."
                : "";
        _unavailable.Text = warn;
        _unavailable.Visible = warn.Length > 0;
        ThemeApplier.SetRole(_unavailable, Ctx.ServiceAlive ? TextRole.Secondary : TextRole.Error);
    }

    private async Task ReloadAsync()
    {
        // A reload that arrives while one is running is dropped, not queued.
        if (_reloading || !Ctx.ServiceAlive) return;
        _reloading = true;
        try
        {
            List<DestinationInfo> list;
            IReadOnlyList<AlertEventInfo> events;
            try
            {
                // A null reply counts as an empty list.
                list = await Ctx.Client.CallAsync<List<DestinationInfo>>("notif.list") ?? new List<DestinationInfo>();
                events = await Ctx.Client.CallAsync<List<AlertEventInfo>>("notif.events") ?? new List<AlertEventInfo>();
            }
            catch (ControlException ex)
            {
                // The error is shown only if the service still runs, since otherwise the warning
                // label covers it. Returning here leaves the panels with their previous data, and
                // finally still clears _reloading.
                if (Ctx.ServiceAlive) Ctx.Say(ex.Message);
                return;
            }
            _list = list;
            _destinations.SetData(list);
            _events.SetEvents(events);
            _events.SetDestinations(list);

            // covered counts catalog events that at least one destination receives; with 2 enabled
            // destinations covering 3 events the line reads "Notifications are on: 2 destinations,
            // 3 events".
            var on = list.Count(d => d.Enabled);
            var covered = AlertCatalog.Events.Count(ev => list.Any(d => NotifRules.Receives(d, ev)));
            if (on > 0)
            {
                _statusLine.Text = $"Notifications are on: {on} destination{(on == 1 ? "" : "s")}, {covered} event{(covered == 1 ? "" : "s")}";
                ThemeApplier.SetRole(_statusLine, TextRole.Success);
            }
            else
            {
                _statusLine.Text = list.Count > 0
                    ? "Off: every destination is paused. Re-enable one to get alerts"
                    : "Off: add a destination to get alerts";
                ThemeApplier.SetRole(_statusLine, TextRole.Secondary);
            }

            // The automatic selection happens once, so later reloads do not move the user's
            // selection.
            if (_firstLoad)
            {
                _firstLoad = false;
                _destinations.SelectMostRelevant();
            }
            FillFilter(list);
            // Runs after FillFilter so the chosen destinations match the new list.
            await LoadDeliveriesAsync();
        }
        catch (OperationCanceledException) { }
        catch (Exception e) when (e is not OutOfMemoryException) { UiContext.LogFailure(e, "Notifications.Reload"); }
        finally { _reloading = false; }
    }

    private void FillFilter(IReadOnlyList<DestinationInfo> list)
    {
        // The filter is keyed by the destination, not the string it displays, so a
        // rename ("front desk" to "Front Desk") reads right back and the two named
        // destinations cannot be mistaken for each other.
        var keep = (_filter.SelectedItem as FilterItem)?.Destination.Id;
        // Compares (id, name) pairs in order, skipping item 0; a rename, reorder, addition or
        // removal triggers a rebuild.
        var have = _filter.Items.Cast<object>().Skip(1).OfType<FilterItem>().Select(d => (d.Destination.Id, d.Destination.Name)).ToList();
        var want = list.Select(d => (d.Id, d.Name)).ToList();
        if (have.SequenceEqual(want)) return; // Deliveries reload after every Reload: do not rebuild when nothing changed
        // Keeps SelectedIndexChanged from loading deliveries during Clear and refill.
        _loading = true;
        try
        {
            _filter.Items.Clear();
            _filter.Items.Add("All destinations");
            foreach (var d in list)
            {
                _filter.Items.Add(new FilterItem(d));
            }
            // Falls back to "All destinations", then restores the previous destination if its id
            // is still listed.
            _filter.SelectedIndex = 0;
            if (keep is { } id)
                for (var i = 1; i < _filter.Items.Count; i++)
                    if (((FilterItem)_filter.Items[i]).Destination.Id == id) _filter.SelectedIndex = i;
        }
        finally
        {
            _loading = false;
        }
    }

    private async Task LoadDeliveriesAsync()
    {
        // One destination when the filter picks one, otherwise every destination from the last
        // reload.
        IEnumerable<DestinationInfo> chosen = _filter.SelectedItem is FilterItem one ? new[] { one.Destination } : _list;
        var rows = new List<(DestinationInfo Destination, DeliveryInfo Item)>();
        try
        {
            // One call per destination, made one after another.
            foreach (var d in chosen)
                foreach (var x in await Ctx.Client.CallAsync<List<DeliveryInfo>>(
                                 "notif.deliveries", new IdArg(d.Id)) ?? new List<DeliveryInfo>())
                    rows.Add((d, x));
        }
        catch (Exception e) when (UiContext.IsServiceProblem(e))
        {
            // Service problems are logged and leave the old rows on screen; other exceptions reach
            // the caller.
            UiContext.LogFailure(e, "Notifications.Deliveries");
            return;
        }
        // Newest 50 attempts across all chosen destinations.
        var top = rows.OrderByDescending(r => r.Item.AttemptUtc).Take(50).ToList();
        // Built from id, outcome and destination name, so a new attempt, a changed outcome or a
        // rename redraws the list, while a periodic reload with no changes does not.
        var sig = string.Join(",", top.Select(r => r.Item.Id + r.Item.Outcome + r.Destination.Name));
        if (sig == _deliveriesSig) return;
        _deliveriesSig = sig;

        // Batches the redraw so the list repaints once.
        _deliveries.BeginUpdate();
        _deliveries.Items.Clear();
        foreach (var (destination, delivery) in top)
        {
            // Turned off so the result cell can be styled on its own.
            var row = new ListViewItem(Ui.LocalSeconds(delivery.AttemptUtc)) { UseItemStyleForSubItems = false };
            Ui.Sub(row, destination.Name);
            Ui.Sub(row, NotifRules.ResultWords(delivery),
                delivery.Outcome == "Sent" ? PillKind.Ok : PillKind.Bad);
            // Example: ItemCount 3 reads "3 alerts grouped"; a test message ignores the count.
            Ui.Sub(row, delivery.IsTest ? "Test message" : delivery.ItemCount == 1 ? "1 alert" : $"{delivery.ItemCount} alerts grouped");
            Ui.Sub(row, delivery.Error ?? "");
            _deliveries.Items.Add(row);
        }
        _deliveries.EndUpdate();
    }

    private async Task LoadQuietAsync()
    {
        // Unsaved edits are never overwritten by service values.
        if (_quietDirty || !Ctx.ServiceAlive) return;
        try
        {
            var q = await Ctx.Client.CallAsync<QuietHoursSetting>("notif.quiet.get");
            if (q is null) return;
            _loading = true;
            try
            {
                _quietOn.Checked = q.Enabled;
                // The pickers need a DateTime, so each TimeOnly is placed on today's date.
                _quietStart.Value = DateTime.Today + q.Start.ToTimeSpan();
                _quietEnd.Value = DateTime.Today + q.End.ToTimeSpan();
                _lastTimeZone = q.TimeZoneId ?? "";
            }
            finally
            {
                _loading = false;
                // Cleared after a load because the controls now match the service; _loading kept
                // the handlers above from setting it.
                _quietDirty = false;
            }
        }
        catch (ControlException ex) { if (Ctx.ServiceAlive) Ctx.Say(ex.Message); }
        catch (Exception e) when (e is not OutOfMemoryException) { UiContext.LogFailure(e, "Notifications.Quiet"); }
    }

    private async Task SaveQuietAsync()
    {
        // TimeOnly.FromDateTime drops the date part of each picker value.
        var setting = new QuietHoursSetting(_quietOn.Checked, TimeOnly.FromDateTime(_quietStart.Value),
                                             TimeOnly.FromDateTime(_quietEnd.Value),
                                             _lastTimeZone.Length > 0 ? _lastTimeZone : null);
        // The flag is cleared only if the save succeeds, so a failed save keeps the edits from
        // being replaced by the next load.
        if (await Ctx.RunAsync(this, () => Ctx.Client.CallAsync("notif.quiet.set", setting), null,
                                _quietOn.Checked ? "Quiet hours saved." : "Quiet hours are off."))
        {
            _quietDirty = false;
        }
    }

    /// <summary>
    /// Holds the whole destination, so the filter can match by id after a rename.
    /// </summary>
    private sealed record FilterItem(DestinationInfo Destination)
    {
        /// <summary>The filter box shows the destination's name.</summary>
        public override string ToString() => Destination.Name;
    }
}

/*
 * Shows the watched printers in a list, with a detail panel below a movable splitter for the
 * single selected printer. The list is rebuilt only when a signature of the status lines and the
 * global low-toner threshold changes. The detail panel is rebuilt only when its own signature for
 * the selected printer changes, so frequent state updates leave unchanged controls in place.
 * Settings are reloaded when the tab is shown, on every tenth tick, and after a scan, add, edit or
 * remove, with the list signature cleared so the next state change redraws. Scan, add, edit,
 * remove and poll are enabled only while the context allows changes.
 */
using System.Text.Json;
using SOLMEVIO.Tools.WinFormsKit;
using PrinterPier.Core.Control;
using PrinterPier.Core.Config;
using PrinterPier.Core.Engine;
using PrinterPier.Core.Printers;

namespace PrinterPier.UI;

/// <summary>The printer list with a detail panel: supplies (bar plus words), paper trays and page counters for the selected printer.</summary>
internal sealed class PrintersTab : TabBase
{
    private readonly ListView _list = Ui.NewList(("Name", 115), ("Address", 95), ("Status", 85), ("Model", 125), ("Location", 85),
        ("Pages total", 75), ("Black", 62), ("Color", 55), ("Supplies", 200), ("Open alerts", 130));
    private readonly Panel _detail = new() { Dock = DockStyle.Fill, AutoScroll = true };
    private readonly WrapLabel _notes = new() { Margin = new Padding(0, 4, 0, 4) };
    private readonly Button _scan;
    private readonly Button _add;
    private readonly Button _edit;
    private readonly Button _remove;
    private readonly Button _poll;
    /// <summary>
    /// Last list signature; an empty string never matches a built signature, so clearing it forces
    /// the next OnStateChanged to rebuild the list.
    /// </summary>
    private string _listSig = "";
    /// <summary>
    /// Last detail signature, compared in ShowDetail when it is not forced.
    /// </summary>
    private string _detailSig = "";
    private int _ticks;
    /// <summary>
    /// Id of the printer the user picked, kept apart from the ListView selection so FillList can
    /// select it again after clearing the items.
    /// </summary>
    private Guid? _selected;

    public PrintersTab(UiContext ctx) : base(ctx, "Printers")
    {
        // Columns 5 to 7 hold page counts, so they are right-aligned.
        _list.Columns[5].TextAlign = HorizontalAlignment.Right;
        _list.Columns[6].TextAlign = HorizontalAlignment.Right;
        _list.Columns[7].TextAlign = HorizontalAlignment.Right;
        var bar = Ui.Bar();
        _scan = Ui.Btn(bar, "Scan network...", () => ScanNetwork());
        _add = Ui.BtnAsync(bar, "Add printer...", AddPrinterAsync);
        _edit = Ui.BtnAsync(bar, "Edit...", EditPrinterAsync);
        _remove = Ui.BtnAsync(bar, "Remove", RemovePrinterAsync);
        _poll = Ui.BtnAsync(bar, "Poll now", PollNowAsync);
        var top = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(8, 6, 8, 0) };
        top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        top.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        top.Controls.Add(bar, 0, 0);
        top.Controls.Add(_notes, 0, 1);
        top.Controls.Add(_list, 0, 2);
        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterWidth = 6 };
        split.Panel1.Controls.Add(top);
        split.Panel2.Controls.Add(_detail);
        Controls.Add(split);
        // The sizes are set on Load because the container has its real height only then: a height
        // of 600 gives a splitter distance of 270, while 300 gives 135, which is raised to 160.
        Load += (_, _) =>
        {
            split.Panel1MinSize = 160;
            split.Panel2MinSize = 120;
            split.SplitterDistance = Math.Max(160, (int)(split.Height * 0.45));
        };
        _list.SelectedIndexChanged += (_, _) =>
        {
            // Any selection change forces a detail rebuild, even when the new signature equals the
            // old one.
            _selected = SelectedLine()?.Id;
            ShowDetail(true);
            ApplyButtons();
        };
        _list.DoubleClick += async (_, _) =>
        {
            // Double-click follows the same rule as the Edit button, which is disabled unless
            // changes are allowed.
            if (Ctx.CanChange) await EditPrinterAsync();
        };
        ShowDetail(true);
        ApplyButtons();
    }

    public override void OnShown()
    {
        // The load is not awaited, so OnStateChanged first runs with the settings already held and
        // runs again when the load finishes.
        LoadSettingsAsync();
        OnStateChanged();
    }

    public override void OnStateChanged()
    {
        ApplyButtons();
        UpdateNotes();
        var lines = Ctx.Status?.Printers ?? [];
        // The global threshold is part of the signature because it changes the supply colours even
        // when the status lines are the same.
        var sig = (Ctx.Settings?.TonerLowPercent ?? 10) + "|" + JsonSerializer.Serialize(lines, ControlJson.Options);
        if (sig != _listSig)
        {
            _listSig = sig;
            FillList(lines);
        }
        // Not forced, so the detail panel is left alone unless the selected printer's data or
        // threshold changed.
        ShowDetail(false);
    }

    public override void OnTick()
    {
        // Reload the settings on every tenth tick.
        if (++_ticks % 10 == 0) LoadSettingsAsync();
    }

    private async Task LoadSettingsAsync()
    {
        try
        {
            // After a reload the list signature is cleared, so per-printer threshold changes are
            // redrawn even though only the global threshold is in the signature.
            await Ctx.GetSettingsAsync();
            _listSig = "";
            OnStateChanged();
        }
        catch (OperationCanceledException) { }
    }

    private void ApplyButtons()
    {
        var ok = Ctx.CanChange;
        // Edit and Remove need exactly one selected line, as SelectedLine returns null for none or
        // several.
        var one = SelectedLine() is not null;
        Ui.SetAllowed(_scan, ok);
        Ui.SetAllowed(_add, ok);
        Ui.SetAllowed(_poll, ok);
        Ui.SetAllowed(_edit, ok && one);
        Ui.SetAllowed(_remove, ok && one);
    }

    private void UpdateNotes()
    {
        var notes = new List<string>();
        var st = Ctx.Status;
        if (st is not null)
        {
            notes.AddRange(st.Problems);
            if (!string.IsNullOrEmpty(st.SettingsError)) notes.Add(st.SettingsError!);
        }
        // When the plan gives no MaxPrinters, the note says 3.
        if (Ctx.Plan.IsFree) notes.Add($"Free edition: up to {Ctx.Plan.MaxPrinters ?? 3} printers are watched, with alerts by email. Upgrade for more printers, Teams and Slack alerts and the monthly report.");
        _notes.Text = string.Join(Environment.NewLine, notes);
        _notes.Visible = notes.Count > 0;
        // The warning style is used only when there are problems; a settings error or the
        // free-edition note alone is shown in small text.
        ThemeApplier.SetRole(_notes, Ctx.Status?.Problems.Count > 0 ? TextRole.Warning : TextRole.Small);
    }

    /// <summary>
    /// The Tag holds the status line that FillList attached to the item.
    /// </summary>
    private PrinterStatusLine? SelectedLine() => _list.SelectedItems.Count == 1 ? _list.SelectedItems[0].Tag as PrinterStatusLine : null;

    /// <summary>
    /// The printer's own threshold wins, then the global one, then 10; for example, with no
    /// per-printer value and a global 15 the result is 15.
    /// </summary>
    private int ThresholdFor(Guid id) => Ctx.Settings?.Printers.FirstOrDefault(p => p.Id == id)?.TonerLowPercent ?? Ctx.Settings?.TonerLowPercent ?? 10;

    private void FillList(IReadOnlyList<PrinterStatusLine> lines)
    {
        // Items.Clear drops the list's own selection and raises SelectedIndexChanged, which clears
        // _selected, so the printer to keep is taken first.
        var keep = _selected;
        _list.BeginUpdate();
        try
        {
            _list.Items.Clear();
            foreach (var p in lines)
            {
                // Sub-item styling is turned off at item level so each cell can take its own pill
                // colour.
                var item = new ListViewItem(p.Name) { Tag = p, UseItemStyleForSubItems = false };
                Ui.Sub(item, p.Address);
                Ui.Sub(item, p.Status, StatusKind(p));
                Ui.Sub(item, p.Model);
                Ui.Sub(item, p.Location);
                Ui.Sub(item, Ui.Count(p.Meter.Total));
                // Printers that report only a total show "n/a" for black and colour.
                Ui.Sub(item, p.Meter.TotalOnly ? "n/a" : Ui.Count(p.Meter.Black));
                Ui.Sub(item, p.Meter.TotalOnly ? "n/a" : Ui.Count(p.Meter.Color));
                // The worst supply level colours the summary cell; Ok and other levels fall back
                // to muted.
                var level = SupplyRules.Worst(p.Supplies, ThresholdFor(p.Id));
                Ui.Sub(item, SupplyRules.Summary(p.Supplies), level == Level.Warn ? PillKind.Warn : level == Level.Bad ? PillKind.Bad : PillKind.Muted);
                // Zero alerts give an empty cell, one gives its text, and three give "3 alerts: "
                // followed by the first alert.
                Ui.Sub(item, p.OpenAlerts.Count == 0 ? "" : p.OpenAlerts.Count == 1 ? p.OpenAlerts[0] : $"{p.OpenAlerts.Count} alerts: {p.OpenAlerts[0]}",
                    p.OpenAlerts.Count > 0 ? PillKind.Bad : null);
                _list.Items.Add(item);
                if (keep == p.Id) item.Selected = true;  // keep the selection across a rebuild
            }
        }
        finally { _list.EndUpdate(); }
        // Rebuilding may have dropped the selection, so the buttons are checked again.
        ApplyButtons();
    }

    private static PillKind? StatusKind(PrinterStatusLine p)
    {
        if (!p.Enabled) return PillKind.Muted;
        // A disabled printer is muted whatever its status; the exact words Offline, Access refused
        // and Down are bad; statuses starting with Not, Paused or Waiting are warnings; otherwise
        // it is Ok only when reachable, else no pill.
        return p.Status is "Offline" or "Access refused" or "Down"
            ? PillKind.Bad
            : p.Status.StartsWith("Not ", StringComparison.Ordinal) || p.Status.StartsWith("Paused", StringComparison.Ordinal) || p.Status.StartsWith("Waiting", StringComparison.Ordinal)
                ? PillKind.Warn
                : p.Reachable ? PillKind.Ok : null;
    }

    private void ShowDetail(bool force)
    {
        var p = SelectedLine();
        // The matching line is looked up in the current status, falling back to the item's Tag
        // when it is not found.
        if (p is not null) p = Ctx.Status?.Printers.FirstOrDefault(x => x.Id == p.Id) ?? p;
        // With no selection the signature is "none", so an unforced call with nothing selected
        // does not rebuild the hint.
        var sig = p is null ? "none" : ThresholdFor(p.Id) + JsonSerializer.Serialize(p, ControlJson.Options);
        if (!force && sig == _detailSig) return;
        _detailSig = sig;
        _detail.SuspendLayout();
        // The controls are copied to a list first because removing changes the collection being
        // walked; each one is disposed to free its handle.
        foreach (Control c in _detail.Controls.Cast<Control>().ToList()) { _detail.Controls.Remove(c); c.Dispose(); }
        if (p is null)
        {
            var hint = Ui.Muted("Select a printer to see its supplies, paper trays and page counters.", 4, 4);
            hint.Dock = DockStyle.Top;
            hint.Padding = new Padding(10, 8, 10, 0);
            _detail.Controls.Add(hint);
        }
        else
        {
            _detail.Controls.Add(BuildDetail(p));
        }
        _detail.ResumeLayout(true);
    }

    private Control BuildDetail(PrinterStatusLine p)
    {
        var t = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 3, Padding = new Padding(10, 6, 10, 10) };
        t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // The address is added in brackets only when it differs from the name.
        AddHeading(p.Name + (p.Address != p.Name ? " (" + p.Address + ")" : ""));
        AddRow("Status", p.Status, p.Reachable ? TextRole.Ok : p.Enabled ? TextRole.Error : TextRole.Small);
        // The last error is shown only while the printer is unreachable.
        if (!string.IsNullOrWhiteSpace(p.Error) && !p.Reachable) AddRow("Last problem", p.Error, TextRole.Warning);
        if (p.Model.Length > 0) AddRow("Model", p.Model);
        if (p.Serial.Length > 0) AddRow("Serial number", p.Serial);
        if (p.Location.Length > 0) AddRow("Location", p.Location);
        AddRow("Last read", p.LastPollUtc is { } polled ? Ui.LocalSeconds(polled) + " (" + Ui.Ago(polled) + ")" : "not read yet");
        // Shown only when the last successful answer differs from the last poll, that is, when the
        // latest read got no answer.
        if (p.LastOkUtc is { } ok && p.LastOkUtc != p.LastPollUtc) AddRow("Last answered", Ui.LocalSeconds(ok) + " (" + Ui.Ago(ok) + ")");
        foreach (var a in p.OpenAlerts) AddRow("Open alert", a, TextRole.Error);

        var threshold = ThresholdFor(p.Id);
        AddHeading("Supplies");
        if (p.Supplies.Count == 0) AddRow("", "The printer has not reported any supplies (yet).", TextRole.Small);
        foreach (var s in p.Supplies)
        {
            var level = SupplyRules.Classify(s, threshold);
            var name = s.Description.Length > 0 ? s.Description : s.Key;
            // Waste containers show the percent as fullness. Other supplies show "42%" when not
            // empty and a percent is known, "empty" when flagged empty even with a percent, and
            // otherwise "level not reported".
            var text = s.Kind == SupplyKind.Waste ? (s.Percent is { } used ? used + "% full" : "level not reported")
                : !s.IsEmpty && s.Percent is { } left ? left + "%"
                : s.IsEmpty ? "empty" : "level not reported";
            AddBar(t, name, s.Percent, level, text);
        }
        AddHeading("Paper trays");
        if (p.Trays.Count == 0) AddRow("", "The printer has not reported any trays.", TextRole.Small);
        // Trays are classified without the toner threshold, and their own state text is used as
        // the words.
        foreach (var tr in p.Trays) AddBar(t, tr.Name, tr.Percent, SupplyRules.Classify(tr), tr.StateText);
        AddHeading("Page counters");
        var m = p.Meter;
        AddRow("Total", Ui.Count(m.Total));
        if (m.TotalOnly) AddRow("Black / color", "not available: this printer reports a total only", TextRole.Small);
        else
        {
            AddRow("Black", Ui.Count(m.Black));
            AddRow("Color", Ui.Count(m.Color));
        }
        // An empty Source means no counter source was found, and the row points to the Edit
        // dialog.
        AddRow("Taken from", m.Source.Length > 0 ? m.Source : "not available from this printer (set a counter OID under Edit > Advanced)", TextRole.Small);
        return t;

        // Headings span all three columns, so each one takes a full row.
        void AddHeading(string text) { var h = Ui.Heading(text); t.Controls.Add(h); t.SetColumnSpan(h, 3); }

        // The label goes in the first column and the value spans the other two, so these rows line
        // up with the three-cell bar rows.
        void AddRow(string label, string value, TextRole? role = null)
        {
            t.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(0, 2, 12, 2) });
            var v = new WrapLabel { Text = value, Margin = new Padding(0, 2, 0, 2), Reserve = 140 };
            if (role is { } r) ThemeApplier.SetRole(v, r);
            t.Controls.Add(v);
            t.SetColumnSpan(v, 2);
        }
    }

    // A label, a coloured bar and the number in words, so nobody has to read a percentage off a bar alone.
    private static void AddBar(TableLayoutPanel t, string name, int? percent, Level level, string text)
    {
        // Adds exactly three controls, name, bar and words, which fill one row of the three-column
        // table.
        t.Controls.Add(new Label { Text = name, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 4, 12, 4) });
        var bar = new SupplyBar { Dock = DockStyle.Fill, AccessibleName = name, AccessibleDescription = text };
        bar.SetValue(percent, level);
        t.Controls.Add(bar);
        var valueLabel = new Label { Text = text, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 4, 0, 4), MinimumSize = new Size(110, 0) };
        // The words are coloured only for Warn and Bad levels.
        if (level == Level.Bad) ThemeApplier.SetRole(valueLabel, TextRole.Error);
        else if (level == Level.Warn) ThemeApplier.SetRole(valueLabel, TextRole.Warning);
        t.Controls.Add(valueLabel);
    }

    private void ScanNetwork()
    {
        using var d = new ScanDialog(Ctx);
        d.ShowDialog(FindForm());
        // The scan dialog may have changed the printers, so the list is forced to redraw.
        _listSig = "";
        OnStateChanged();
    }

    private async Task<List<ProfileInfo>> ProfilesAsync()
    {
        List<ProfileInfo> list = [];
        // A null reply gives an empty list, which AddPrinterAsync treats as no profiles.
        await Ctx.RunAsync(this, async () => list = await Ctx.Client.CallAsync<List<ProfileInfo>>("profile.list") ?? []);
        return list;
    }

    private async Task AddPrinterAsync()
    {
        if (Ctx.Plan.MaxPrinters is { } cap)
        {
            // Only enabled printers count against the cap; with a cap of 3, three enabled printers
            // block adding, however many are switched off.
            var enabled = Ctx.Status?.Printers.Count(x => x.Enabled) ?? 0;
            if (enabled >= cap)
            {
                UiContext.ShowInfo(this, $"Your plan watches {cap} printers and {enabled} are switched on. Remove or switch one off, or upgrade at {"https://www.softwarevendor.example/products_services"}.");
                return;
            }
        }
        var profiles = await ProfilesAsync();
        // Without a profile the user is sent to the SNMP profiles tab instead of opening the
        // printer dialog.
        if (profiles.Count == 0)
        {
            UiContext.ShowInfo(this, "PrinterPier needs an SNMP profile first: it holds the community string (or SNMPv3 user) that lets PrinterPier read the printers. Open the \"SNMP profiles\" tab and add one.");
            Ctx.ShowTab?.Invoke("SNMP profiles");
            return;
        }
        using var dlg = new PrinterDialog(Ctx, null, profiles);
        dlg.ShowDialog(FindForm());
        _listSig = "";
        await LoadSettingsAsync();
    }

    private async Task EditPrinterAsync()
    {
        var line = SelectedLine();
        if (line is null) return;
        var profiles = await ProfilesAsync();
        // The stored settings are fetched fresh, so the dialog edits the saved printer rather than
        // the status line shown in the list.
        var s = await Ctx.GetSettingsAsync();
        var printer = s.Printers.FirstOrDefault(x => x.Id == line.Id);
        if (printer is null) { UiContext.ShowInfo(this, "That printer is no longer in the list."); return; }
        using var dlg = new PrinterDialog(Ctx, printer, profiles);
        dlg.ShowDialog(FindForm());
        _listSig = "";
        await LoadSettingsAsync();
    }

    private async Task RemovePrinterAsync()
    {
        var line = SelectedLine();
        if (line is null) return;
        if (!UiContext.Confirm(this, $"Remove \"{line.Name}\" from PrinterPier?\r\n\r\nIts earlier readings stay in the history. Nothing is changed on the printer.")) return;
        await Ctx.RunAsync(this, () => Ctx.Client.CallAsync("printer.remove", new IdArg(line.Id)), null, "Printer removed.");
        // The selection is cleared so the next rebuild does not try to select the removed printer.
        _selected = null;
        _listSig = "";
        await LoadSettingsAsync();
    }

    private async Task PollNowAsync()
    {
        await Ctx.RunAsync(this, () => Ctx.Client.CallAsync("printer.pollnow"), "Reading all printers...", "All printers were read.");
        // The reload starts half a second after the poll call returns and is not awaited.
        await Task.Delay(500);
        _ = LoadSettingsAsync();
    }
}

using PrinterPier.Core.Control;
using PrinterPier.Core.Discovery;
using PrinterPier.Core.Engine;

namespace PrinterPier.UI;

/// <summary>
/// Scans address ranges for printers through the service, shows its progress from the status file, then what answered;
/// optionally the service adds what it finds to the printer list.
/// </summary>
internal sealed class ScanDialog : DialogBase
{
    private readonly UiContext _ctx;
    private readonly TextBox _ranges = new() { Dock = DockStyle.Fill, PlaceholderText = "192.168.1.0/24 or 192.168.1.10-192.168.1.60" };
    private readonly CheckBox _add = new() { Text = "&Add what is found to the printer list", AutoSize = true, Checked = true };
    private readonly ProgressBar _progress = new() { Dock = DockStyle.Fill, Height = 18 };
    private readonly ListView _found = Ui.NewList(("Address", 130), ("Model", 180), ("Name", 120), ("Serial", 110), ("SNMP profile", 100));

    public ScanDialog(UiContext ctx) : base("Scan the network for printers", new Size(720, 560))
    {
        _ctx = ctx;
        _ranges.Text = string.Join(", ", ctx.Settings?.ScanTargets.Select(t => t.Text) ?? []);
        Ui.Full(Grid, Ui.Muted("Type the addresses to try, separated by commas: single addresses, ranges such as 192.168.1.10-192.168.1.60 or networks such as 192.168.1.0/24. Every SNMP profile is tried on each address."));
        Ui.Row(Grid, "A&ddresses", _ranges);
        Ui.Full(Grid, _add);
        Ui.Full(Grid, _progress, 8);
        _found.Dock = DockStyle.None;
        _found.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        _found.Height = 220;
        _found.AccessibleName = "Printers found";
        Ui.Full(Grid, _found);
        OkButton.Text = "&Scan";
        CloseButton.Text = "Close";
    }

    /// <summary>
    /// Runs one scan; the dialog stays open to show the result.
    /// </summary>
    protected override async Task<bool> SaveAsync()
    {
        if (!AddressRanges.TryExpand(_ranges.Text, out var addresses, out var error)) { ShowProblem(error); return false; }
        var started = DateTimeOffset.UtcNow;
        var (ok, problem) = await _ctx.TryAsync(() => _ctx.Client.CallAsync("discover.start", new DiscoverRequest(_ranges.Text.Trim(), _add.Checked)));
        if (!ok) { ShowProblem(problem ?? "The scan did not start."); return false; }
        ShowInfo($"Trying {addresses.Count} address(es)...");
        _found.Items.Clear();
        _progress.Value = 0;
        _progress.Maximum = addresses.Count;
        // The service writes its status file every few seconds; the scan is over once it reports a finish after this start.
        DiscoveryStatus? d = null;
        while (!IsDisposed && _ctx.ServiceAlive)
        {
            await Task.Delay(1000);
            d = (await Task.Run(() => StatusFile.Read()))?.Discovery;
            if (d is null || IsDisposed) continue;
            _progress.Maximum = Math.Max(1, d.Total);
            _progress.Value = Math.Min(d.Done, _progress.Maximum);
            if (!d.Running && d.FinishedUtc >= started) break;
            if (d.Running) MessageLabel.Text = $"Tried {d.Done} of {d.Total} address(es), {d.Found} printer(s) found...";
        }
        if (IsDisposed) return false;
        if (d is null || d.Running || !(d.FinishedUtc >= started)) { ShowProblem(UiContext.ServiceProblemText); return false; }
        List<DiscoveredPrinter> found = [];
        await _ctx.TryAsync(async () => found = await _ctx.Client.CallAsync<List<DiscoveredPrinter>>("discover.found") ?? []);
        foreach (var f in found)
        {
            var item = new ListViewItem(f.Address);
            foreach (var text in new[] { f.Model, f.SysName, f.Serial, f.ProfileName }) item.SubItems.Add(text ?? "");
            _found.Items.Add(item);
        }
        if (d.Found > 0) ShowGood(d.Message ?? ""); else ShowProblem(d.Message ?? "No printers answered.");
        OkButton.Text = "&Scan again";
        return false;
    }
}

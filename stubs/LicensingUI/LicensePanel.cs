// Stands in for SOLMEVIO.Tools.LicensingUI's LicensePanel: the licence state, trial, activation and licence-file import.
namespace SOLMEVIO.Tools.LicensingUI;

public sealed class LicensePanel : UserControl
{
    private readonly AppLicenseCoreAdapter _core;
    private readonly Label _status = new() { AutoSize = true, Font = new Font(DefaultFont, FontStyle.Bold), Margin = new Padding(0, 4, 0, 6) };
    private readonly Label _result = new() { AutoSize = true, ForeColor = Color.FromArgb(190, 20, 20), Margin = new Padding(0, 6, 0, 6) };
    private readonly TextBox _trialEmail = new() { Width = 260 }, _key = new() { Width = 260 }, _keyEmail = new() { Width = 260 };

    public event EventHandler? LicenseChanged;

    public LicensePanel(AppLicenseCoreAdapter core)
    {
        _core = core;
        var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(12, 4, 12, 8) };
        Controls.Add(flow);
        flow.Controls.Add(_status);
        flow.Controls.Add(Text(core.Options.Intro));
        flow.Controls.Add(Line("Email", _trialEmail, "Start trial", () => _core.StartTrialAsync(_trialEmail.Text.Trim(), Progress)));
        flow.Controls.Add(Line("License key", _key, null, null));
        flow.Controls.Add(Line("Email", _keyEmail, "Activate", () => _core.ActivateAsync(_key.Text.Trim(), _keyEmail.Text.Trim(), Progress)));
        var import = new Button { Text = "Import license file...", AutoSize = true };
        import.Click += async (_, _) =>
        {
            using var dialog = new OpenFileDialog { Filter = "License files (*.json;*.lic)|*.json;*.lic|All files|*.*" };
            if (dialog.ShowDialog(FindForm()) == DialogResult.OK) await RunAsync(import, () => _core.ImportLicenseFileAsync(dialog.FileName));
        };
        flow.Controls.Add(import);
        flow.Controls.Add(_result);
        flow.Controls.Add(Text(core.Options.MachineNote));
        flow.Controls.Add(Text(core.Options.Disclosure));
        flow.SizeChanged += (_, _) =>
        {
            foreach (Control c in flow.Controls) if (c is Label l) l.MaximumSize = new Size(Math.Max(200, flow.ClientSize.Width - 40), 0);
        };
        RefreshState();
    }

    public void RefreshState() => _status.Text = _core.StatusText();

    private void Progress(string text) => BeginInvoke(new Action(() => _result.Text = text));

    private static Label Text(string text) => new() { Text = text, AutoSize = true, ForeColor = SystemColors.GrayText, Margin = new Padding(0, 2, 0, 6) };

    private Control Line(string label, TextBox box, string? button, Func<Task<(bool Ok, string Message)>>? action)
    {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        row.Controls.Add(new Label { Text = label, AutoSize = false, Width = 90, Margin = new Padding(0, 6, 6, 0) });
        row.Controls.Add(box);
        if (button is null || action is null) return row;
        var b = new Button { Text = button, AutoSize = true };
        b.Click += async (_, _) => await RunAsync(b, action);
        row.Controls.Add(b);
        return row;
    }

    private async Task RunAsync(Button button, Func<Task<(bool Ok, string Message)>> action)
    {
        button.Enabled = false;
        try
        {
            var (ok, message) = await action();
            _result.Text = message;
            _result.ForeColor = ok ? Color.FromArgb(0, 120, 40) : Color.FromArgb(190, 20, 20);
            RefreshState();
            if (ok) LicenseChanged?.Invoke(this, EventArgs.Empty);
        }
        finally { button.Enabled = true; }
    }
}

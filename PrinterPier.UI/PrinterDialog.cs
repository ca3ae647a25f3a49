/*
 * Shows a dialog to add a printer or edit one. Its fields are filled from an existing
 * PrinterConfig or from defaults. Test sends a one-off "profile.test" call with the current
 * address and profile and shows the reading without saving anything. SaveAsync validates the
 * fields and builds a PrinterConfig. It then sends "printer.add" or "printer.update", depending on
 * whether the dialog was opened with an existing printer.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using PrinterPier.Core.Config;
using PrinterPier.Core.Control;
using PrinterPier.Core.Printers;
using PrinterPier.Core.Snmp;

namespace PrinterPier.UI;

internal sealed class PrinterDialog : DialogBase
{
    private readonly UiContext _ctx;
    /// <summary>
    /// Null means add mode; this field decides the title, the Id and which service command
    /// SaveAsync sends.
    /// </summary>
    private readonly PrinterConfig? _existing;

    private readonly TextBox _address;
    private readonly ComboBox _profile;
    private readonly TextBox _name;
    private readonly TextBox _location;
    private readonly CheckBox _enabled;
    private readonly CheckBox _ownLevel;
    private readonly NumericUpDown _level;
    private readonly CheckBox _advanced;
    private readonly TableLayoutPanel _advancedPanel;
    private readonly TextBox _oidTotal, _oidBlack, _oidColor;
    private readonly TextBox _result;
    private Button? _test;

    public PrinterDialog(UiContext ctx, PrinterConfig? existing, List<ProfileInfo> profiles)
        : base(existing is null ? "Add printer" : "Edit printer", new Size(620, 640))
    {
        _ctx = ctx;
        _existing = existing;
        _address = new TextBox { Dock = DockStyle.Fill, Text = existing?.Address ?? "", PlaceholderText = "192.168.1.50 or a host name" };
        _profile = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
        foreach (var p in profiles) _profile.Items.Add(p.Profile.Name);
        // A printer whose profile is gone gets the first one offered.
        _profile.SelectedItem = existing?.ProfileName;
        // Setting SelectedItem to null, or to a name not in the list, leaves SelectedIndex at -1.
        // With no profiles at all nothing gets selected, and Validate then refuses to save.
        if (_profile.SelectedIndex < 0 && _profile.Items.Count > 0) _profile.SelectedIndex = 0;
        _name = new TextBox { Dock = DockStyle.Fill, Text = existing?.Name ?? "", PlaceholderText = "optional: the name the printer reports" };
        _location = new TextBox { Dock = DockStyle.Fill, Text = existing?.Location ?? "", PlaceholderText = "optional, for example 2nd floor" };
        _enabled = new CheckBox { Text = "&Watch this printer", AutoSize = true, Checked = existing?.Enabled ?? true };
        // Ticked only when the printer already stores its own percentage.
        _ownLevel = new CheckBox { Text = "Its own toner &alert level (%)", AutoSize = true, Checked = existing?.TonerLowPercent is not null };
        // Starts at 10 when none is stored. The clamp stops a stored value outside 1 to 99 from
        // making the NumericUpDown throw on assignment.
        _level = new NumericUpDown { Minimum = 1, Maximum = 99, Width = 70, Value = Math.Clamp(existing?.TonerLowPercent ?? 10, 1, 99), Enabled = _ownLevel.Checked };
        _oidTotal = new TextBox { Dock = DockStyle.Fill, Text = existing?.TotalCounterOid ?? "" };
        _oidBlack = new TextBox { Dock = DockStyle.Fill, Text = existing?.BlackCounterOid ?? "" };
        _oidColor = new TextBox { Dock = DockStyle.Fill, Text = existing?.ColorCounterOid ?? "" };
        // Advanced starts ticked, and its panel visible, whenever any of the three OIDs is already
        // stored.
        _advanced = new CheckBox { Text = "Ad&vanced: page counter OIDs from the printer's manual", AutoSize = true, Checked = _oidTotal.Text.Length + _oidBlack.Text.Length + _oidColor.Text.Length > 0 };
        _advancedPanel = Ui.FormGrid();
        _advancedPanel.Padding = new Padding(20, 0, 0, 0);
        _advancedPanel.Visible = _advanced.Checked;
        Ui.Row(_advancedPanel, "Total pages OID", _oidTotal);
        Ui.Row(_advancedPanel, "Black pages OID", _oidBlack);
        Ui.Row(_advancedPanel, "Color pages OID", _oidColor);
        _result = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Height = 150, Dock = DockStyle.Fill, AccessibleName = "Test result" };
        _test = new Button { Text = "&Test", AutoSize = true };

        Ui.Row(Grid, "A&ddress", _address);
        Ui.Row(Grid, "SNMP &profile", _profile);
        Ui.Row(Grid, "&Name", _name);
        Ui.Row(Grid, "&Location", _location);
        Ui.Full(Grid, _enabled);
        var levelRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        levelRow.Controls.Add(_ownLevel);
        levelRow.Controls.Add(_level);
        Ui.Full(Grid, levelRow);
        Ui.Full(Grid, _advanced);
        Ui.Full(Grid, _advancedPanel);
        Ui.Full(Grid, _test, 8);
        Ui.Full(Grid, Ui.Muted("Test reads the printer once with the address and profile above. Nothing is saved."));
        Ui.Full(Grid, _result);
        // The handlers are attached only after the initial Checked values are set. That is why
        // Visible and Enabled were set directly above.
        _advanced.CheckedChanged += Advanced_Changed;
        _ownLevel.CheckedChanged += OwnLevel_Changed;
        _test.Click += Test_Click;
    }

    private bool Validate(out string error)
    {
        error = "";
        var addr = _address.Text.Trim();
        if (addr.Length == 0) { error = "Enter the printer's address (an IP address or host name)."; return false; }
        // The text is already trimmed, so this only catches spaces inside the address.
        if (addr.Any(char.IsWhiteSpace)) { error = "The address cannot contain spaces."; return false; }
        if (_profile.SelectedItem == null) { error = "Choose an SNMP profile."; return false; }
        // Blank OID fields are allowed; only filled ones must pass Oids.IsValid.
        foreach (var oid in new[] { _oidTotal.Text, _oidBlack.Text, _oidColor.Text })
            if (oid.Trim().Length > 0 && !Oids.IsValid(oid))
            {
                error = "\"" + oid.Trim() + "\" is not a valid OID. It looks like 1.3.6.1.4.1.1602.1.11.1.3.1.4.101.";
                return false;
            }
        return true;
    }

    private async Task TestAsync()
    {
        // Test checks only the address and profile, so it can run with OIDs that Validate would
        // reject.
        if (_address.Text.Trim().Length == 0) { ShowProblem("Enter the printer's address first."); return; }
        if (_profile.SelectedItem is not string profile) { ShowProblem("Choose an SNMP profile first."); return; }

        MessageLabel.Text = "";
        _result.Text = "Reading the printer...";
        PrinterReading? reading = null;
        // The reading is captured by the lambda, so it stays null if the call fails before
        // assigning it.
        var (ok, msg) = await _ctx.TryAsync(async () =>
        {
            reading = await _ctx.Client.CallAsync<PrinterReading>("profile.test", new ProfileTest(_address.Text.Trim(), profile, null, null, null, null), default);
        });
        // The message from TryAsync is shown when the call failed or gave no reading, with a fixed
        // fallback when that message is null.
        _result.Text = !ok || reading == null ? msg ?? "The test did not finish." : ReadingText.Describe(reading);
    }

    protected override async Task<bool> SaveAsync()
    {
        if (!Validate(out var error)) { ShowProblem(error); return false; }

        // Id, Model, Serial and AddedUtc carry over from an existing printer. A new one gets a
        // fresh Guid, empty model and serial, and the current UTC time.
        var cfg = new PrinterConfig
        {
            Id = _existing?.Id ?? Guid.NewGuid(),
            Address = _address.Text.Trim(),
            ProfileName = (string)_profile.SelectedItem!,
            Name = _name.Text.Trim(),
            Location = _location.Text.Trim(),
            Model = _existing?.Model ?? "",
            Serial = _existing?.Serial ?? "",
            Enabled = _enabled.Checked,
            AddedUtc = _existing?.AddedUtc ?? DateTime.UtcNow,
            TonerLowPercent = _ownLevel.Checked ? (int)_level.Value : null,
            TotalCounterOid = _oidTotal.Text.Trim(),
            BlackCounterOid = _oidBlack.Text.Trim(),
            ColorCounterOid = _oidColor.Text.Trim(),
        };

        // The same cfg object is sent for both commands; only the command name differs by mode.
        var (ok, msg) = await _ctx.TryAsync(
            () => _ctx.Client.CallAsync(_existing == null ? "printer.add" : "printer.update", cfg),
            "Saving the printer...", "Printer saved. The service reads it within a few seconds.");
        // Returns false after showing the problem, so the save counts as failed.
        if (!ok) { ShowProblem(msg ?? "The printer could not be saved."); return false; }
        return true;
    }

    private void Advanced_Changed(object? s, EventArgs e) => _advancedPanel.Visible = _advanced.Checked;

    private void OwnLevel_Changed(object? s, EventArgs e) => _level.Enabled = _ownLevel.Checked;

    /// <summary>
    /// This is an async void handler because WinForms events return void. The Test button is passed
    /// to Ui.Guard along with TestAsync.
    /// </summary>
    private async void Test_Click(object? s, EventArgs e) => await Ui.Guard(_test!, TestAsync);
}

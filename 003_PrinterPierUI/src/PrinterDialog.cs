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

    private bool Validate(out string error)
    {
        error = "";
        var addr = _address.Text.Trim();
        if (addr.Length == 0) { error = "Enter the printer's address (an IP address or host name)."; return false; }
        if (addr.Any(char.IsWhiteSpace)) { error = "The address cannot contain spaces."; return false; }
        if (_profile.SelectedItem == null) { error = "Choose an SNMP profile."; return false; }
        // Blank OID fields are allowed. Only filled-in ones must be valid, and the message quotes
        // the trimmed text.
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
        // Test needs only an address and a profile. OIDs are not checked and nothing is saved.
        if (_address.Text.Trim().Length == 0) { ShowProblem("Enter the printer's address first."); return; }
        if (_profile.SelectedItem is not string profile) { ShowProblem("Choose an SNMP profile first."); return; }

        MessageLabel.Text = "";
        _result.Text = "Reading the printer...";
        PrinterReading? reading = null;
        var (ok, msg) = await _ctx.TryAsync(async () =>
        {
            reading = await _ctx.Client.CallAsync<PrinterReading>("profile.test", new ProfileTest(_address.Text.Trim(), profile, Profile: null), default);
        });
        // reading stays null when the call fails, so the returned message, or a fallback, is shown
        // instead.
        _result.Text = !ok || reading == null ? msg ?? "The test did not finish." : ReadingText.Describe(reading);
    }

    protected override async Task<bool> SaveAsync()
    {
        if (!Validate(out var error)) { ShowProblem(error); return false; }

        // On edit, Id, Model, Serial and AddedUtc are carried over so the saved record stays the
        // same printer. A new one gets a fresh Guid and the current UTC time.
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

        // Add or update depends only on whether the dialog was opened on an existing printer.
        var (ok, msg) = await _ctx.TryAsync(
            () => _ctx.Client.CallAsync(_existing == null ? "printer.add" : "printer.update", cfg),
            "Saving the printer...", "Printer saved. The service reads it within a few seconds.");
        if (!ok) { ShowProblem(msg ?? "The printer could not be saved."); return false; }
        return true;
    }

    private void Advanced_Changed(object? s, EventArgs e) => _advancedPanel.Visible = _advanced.Checked;

    private void OwnLevel_Changed(object? s, EventArgs e) => _level.Enabled = _ownLevel.Checked;

    private async void Test_Click(object? s, EventArgs e) => await Ui.Guard(_test!, TestAsync);
}

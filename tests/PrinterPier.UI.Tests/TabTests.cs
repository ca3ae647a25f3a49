/*
 * Exercises the UI tabs and dialogs through Harness. Each test runs on the UI thread via
 * Harness.OnUi and builds a control on a Harness.Context, which is optionally seeded with a
 * printer status line. It then drives the control's fields or buttons and asserts either what the
 * controls show or what request reaches the fake service set with Harness.Answer. Loads that
 * finish later are awaited by polling with short delays up to a fixed count.
 */
using System.Text.Json;
using PrinterPier.Core.Config;
using PrinterPier.Core.Control;
using PrinterPier.Core.Engine;
using PrinterPier.Core.Printers;
using PrinterPier.Core.Updates;
using PrinterPier.UI;

namespace PrinterPier.UI.Tests;

public class TabTests
{
    /// <summary>
    /// Shared printer fixture. The meter values 1500, 1000 and 500 are expected back in the row as
    /// "1,500", "1,000" and "500", the toner at 8 as "K 8%", and the single open alert as the last
    /// column.
    /// </summary>
    private static readonly PrinterStatusLine Printer = new()
    {
        Id = Guid.NewGuid(), Name = "Front desk", Address = "127.0.0.2", Enabled = true, Reachable = true, Status = "Idle",
        Meter = new MeterReading(1500, 1000, 500, "prtMarkerLifeCount"),
        Supplies = [new("1", "Black toner", SupplyKind.Toner, "black", 8, 8, 100)],
        Trays = [new("1", "Tray 1", 50, 250, 500)],
        OpenAlerts = ["Black toner is low (8%)"],
    };

    [Fact]
    public void PrintersTabListsTheStatusAndShowsTheSelectedPrinter() => Harness.OnUi(() =>
    {
        var tab = Harness.Shown(new PrintersTab(Harness.Context(Printer)));
        // Pushes the context's state into the tab so that the list has a row to read.
        tab.OnStateChanged();
        var row = Harness.All<ListView>(tab).Single().Items.Cast<ListViewItem>().Single();
        Assert.Equal(["Front desk", "127.0.0.2", "Idle", "", "", "1,500", "1,000", "500", "K 8%", "Black toner is low (8%)"],
            row.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));
        // The fixture holds one supply and one tray, and two SupplyBar controls are expected once
        // the row is selected.
        row.Selected = true;
        Assert.Equal(2, Harness.All<SupplyBar>(tab).Count());
        Assert.Contains(Harness.All<Label>(tab), l => l.Text == "Black toner is low (8%)");
        return Task.CompletedTask;
    });

    [Fact]
    public void PrinterDialogRefusesBadInputAndTestReadsThePrinter() => Harness.OnUi(async () =>
    {
        JsonElement? asked = null;
        // Records the arguments of every request. Only "profile.test" gets a reachable reading,
        // and any other operation gets null.
        Harness.Answer((op, args) => { asked = args; return op == "profile.test" ? new PrinterReading { Reachable = true, Model = "LabJet 9" } : null; });
        var profiles = new List<ProfileInfo> { new(new SnmpProfile { Name = "public" }, true) };
        using var dialog = Harness.Shown(new PrinterDialog(Harness.Context(), null, profiles));
        // With the address still empty, the address message must come before any OID check.
        await Harness.Save(dialog);
        Assert.StartsWith("Enter the printer's address", Harness.Message(dialog));
        Harness.Field<TextBox>(dialog, "_address").Text = "127.0.0.2";
        // With a valid address, the next save reaches OID validation, and "1.3.x" has a
        // non-numeric part.
        Harness.Field<TextBox>(dialog, "_oidTotal").Text = "1.3.x";
        await Harness.Save(dialog);
        Assert.StartsWith("\"1.3.x\" is not a valid OID", Harness.Message(dialog));
        Harness.Field<Button>(dialog, "_test").PerformClick();
        // The test request is sent asynchronously, so this polls up to 100 × 50 ms = 5 s for it to
        // arrive.
        for (var i = 0; i < 100 && asked is null; i++) await Task.Delay(50);
        // The request must name the dialog's only profile.
        Assert.Equal("public", asked!.Value.Deserialize<ProfileTest>(ControlJson.Options)!.ProfileName);
    });

    [Fact]
    public void ProfilesTabListsProfilesFromTheService() => Harness.OnUi(async () =>
    {
        // Answers the list request with two profiles. Version is left unset on "public", so the
        // expected row shows "v2c" as the default.
        Harness.Answer((op, _) => op == "profile.list"
            ? new List<ProfileInfo> { new(new SnmpProfile { Name = "public" }, true), new(new SnmpProfile { Name = "lab", Version = Core.Snmp.SnmpVersion.V3, UserName = "labuser" }, false) }
            : null);
        var tab = new ProfilesTab(Harness.Context());
        // Showing the tab starts the load, which fills the list later, hence the polling below.
        tab.OnShown();
        var list = Harness.All<ListView>(tab).Single();
        for (var i = 0; i < 100 && list.Items.Count == 0; i++) await Task.Delay(50);
        // Each expected string joins a row's name, its subitem 1 and its subitem 4.
        Assert.Equal(["public v2c Yes", "lab v3 No: edit to set it"],
            list.Items.Cast<ListViewItem>().Select(r => r.Text + " " + r.SubItems[1].Text + " " + r.SubItems[4].Text));
    });

    [Fact]
    public void ProfileDialogRefusesPrivacyWithoutAuthentication() => Harness.OnUi(async () =>
    {
        using var dialog = new ProfileDialog(Harness.Context(), null);
        Harness.Field<TextBox>(dialog, "_name").Text = "v3";
        // Version index 2, a user name and authentication "None" together set up the combination
        // that the dialog must refuse.
        Harness.Field<ComboBox>(dialog, "_version").SelectedIndex = 2;
        Harness.Field<TextBox>(dialog, "_user").Text = "labuser";
        Harness.Field<ComboBox>(dialog, "_auth").SelectedItem = "None";
        await Harness.Save(dialog);
        Assert.StartsWith("Privacy needs authentication", Harness.Message(dialog));
    });

    [Fact]
    public void LicenseTabTurnsUpdateMessagesOff() => Harness.OnUi(() =>
    {
        // A fresh temp path keeps the choice out of the per-user choices file.
        var updates = new UpdateNoticeModel("1.0.0", Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json"), null);
        var tab = new LicenseTab(Harness.Context(), updates, () => { });
        // Unchecking the tab's only check box must set MessagesOff at once, with no save step.
        Harness.All<CheckBox>(tab).Single().Checked = false;
        Assert.True(updates.MessagesOff);
        return Task.CompletedTask;
    });
}

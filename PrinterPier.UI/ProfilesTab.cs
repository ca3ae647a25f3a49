/*
 * Lists the SNMP profiles that the service returns from "profile.list" and offers add, edit,
 * delete and test actions on them. Add and Edit open ProfileDialog modally and then reload,
 * re-selecting the saved name. Delete asks for confirmation, calls "profile.delete" and reloads
 * only on success. Test sends just the selected profile's name to "profile.test" and shows the
 * reading as text. ApplyState gates the buttons on Ctx.CanChange and on there being exactly one
 * selected row, and it runs again after each reload and each selection change.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using PrinterPier.Core.Control;
using PrinterPier.Core.Printers;
using PrinterPier.Core.Snmp;

namespace PrinterPier.UI
{
    /// <summary>The SNMP profiles: the credentials used to read printers, tested against a printer on demand.</summary>
    internal sealed class ProfilesTab : TabBase
    {
        private readonly ListView _list;
        private readonly Button _add, _edit, _delete, _test;
        private readonly TextBox _address;
        private readonly TextBox _result;
        /// <summary>
        /// The list is replaced, not merged, on every successful load.
        /// </summary>
        private List<ProfileInfo> _profiles = new();

        public ProfilesTab(UiContext ctx) : base(ctx, "SNMP profiles")
        {
            _list = Ui.NewList(("Name", 170), ("Version", 90), ("User (v3)", 150), ("Protocols (v3)", 160), ("Secret saved", 110));
            _address = new TextBox { Width = 260, PlaceholderText = "192.168.1.50" };
            _result = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };

            var bar = Ui.Bar();
            _add = Ui.BtnAsync(bar, "Add profile...", () => EditAsync(null));
            _edit = Ui.BtnAsync(bar, "Edit...", () => EditAsync(Selected()));
            _delete = Ui.BtnAsync(bar, "Delete", DeleteAsync);

            var testBar = Ui.Bar();
            testBar.Controls.Add(new Label { Text = "Test the selected profile against a printer at", AutoSize = true, Margin = new Padding(0, 6, 6, 0) });
            _address.AccessibleName = "Printer address for the test";
            testBar.Controls.Add(_address);
            _test = Ui.BtnAsync(testBar, "Test", TestAsync);
            _result.AccessibleName = "Test result";

            // The six rows are: intro, button bar, list, test bar, note, result. The list and the
            // result share the leftover height 55 to 45.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, Padding = new Padding(12, 8, 12, 8) };
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
            root.Controls.Add(Ui.Muted("A profile is the password PrinterPier uses to read your printers over SNMP. With SNMP version 1 or 2c " +
                "that password is called the community string: most printers use \"public\" unless someone changed it. SNMP is usually switched on " +
                "in the printer's own web page (look for Network, SNMP or Management). Version 3 uses a user name and passwords and is more " +
                "secure. Secrets are stored encrypted on this computer and are never shown again.", 0, 0), 0, 0);
            root.Controls.Add(bar, 0, 1);
            root.Controls.Add(_list, 0, 2);
            root.Controls.Add(testBar, 0, 3);
            root.Controls.Add(Ui.Muted("Reads the printer once and shows what it answered. Nothing is saved.", 0, 2), 0, 4);
            root.Controls.Add(_result, 0, 5);
            Controls.Add(root);

            _list.AccessibleName = "SNMP profiles";
            _list.SelectedIndexChanged += (_, _) => ApplyState();
            // A double-click bypasses the disabled Edit button, so CanChange is checked here
            // again.
            _list.DoubleClick += async (_, _) => { if (Ctx.CanChange) await EditAsync(Selected()); };
            ApplyState();
        }

        /// <summary>
        /// Returns a profile only when exactly one row is selected; a multiple selection gives
        /// null, which disables Edit, Delete and Test.
        /// </summary>
        private ProfileInfo? Selected() => _list.SelectedItems.Count == 1 ? _list.SelectedItems[0].Tag as ProfileInfo : null;

        /// <summary>
        /// The reload starts without being awaited, so the tab appears at once and fills in when
        /// the answer arrives.
        /// </summary>
        public override void OnShown() => _ = LoadAsync();
        public override void OnStateChanged() => ApplyState();

        private void ApplyState()
        {
            var can = Ctx.CanChange;
            var sel = Selected() is not null;
            Ui.SetAllowed(_add, can);
            Ui.SetAllowed(_edit, can && sel);
            Ui.SetAllowed(_delete, can && sel);
            // Testing also requires CanChange, not only a selection.
            Ui.SetAllowed(_test, can && sel);
        }

        private async Task LoadAsync(string? select = null)
        {
            // While the service is down, the previous rows stay as they are.
            if (!Ctx.ServiceAlive) return;
            try
            {
                _profiles = await Ctx.Client.CallAsync<List<ProfileInfo>>("profile.list") ?? new List<ProfileInfo>();
            }
            catch (Exception ex) when (UiContext.IsServiceProblem(ex))
            {
                UiContext.LogFailure(ex, "profile.list");
                // A ControlException carries a message from the service that can be shown as is;
                // other service failures get the generic text.
                Ctx.Say(ex is ControlException ? ex.Message
                    : UiContext.ServiceProblemText);
                return;
            }
            // Read after the await but before the rows are cleared. An explicit name, such as the
            // one just saved, wins over the current selection.
            var keep = select ?? Selected()?.Profile.Name;

            // BeginUpdate and EndUpdate hold back repainting while every row is rebuilt.
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (var p in _profiles)
            {
                var v3 = p.Profile.Version == SnmpVersion.V3;
                // Turning off item style lets the "Secret saved" cell carry its own Ok/Warn
                // pill.
                var item = new ListViewItem(p.Profile.Name) { Tag = p, UseItemStyleForSubItems = false };
                Ui.Sub(item, p.Profile.Version switch { SnmpVersion.V1 => "v1", SnmpVersion.V3 => "v3", _ => "v2c" });
                Ui.Sub(item, v3 ? p.Profile.UserName ?? "" : "");
                // For example, SHA1 with no privacy shows as "SHA1 / none".
                Ui.Sub(item, v3 ? $"{p.Profile.Auth} / {p.Profile.Priv}".Replace("None", "none") : "");
                Ui.Sub(item, p.HasSecret ? "Yes" : "No: edit to set it", p.HasSecret ? PillKind.Ok : PillKind.Warn);
                _list.Items.Add(item);
                // Re-selection is by name; a deleted or renamed profile leaves nothing selected.
                if (p.Profile.Name == keep) item.Selected = true;
            }
            _list.EndUpdate();
            // Rebuilding changed the selection without firing a usable event for the buttons, so
            // their state is refreshed here.
            ApplyState();
        }

        private async Task EditAsync(ProfileInfo? existing)
        {
            using var dlg = new ProfileDialog(Ctx, existing);
            // ShowDialog blocks until the dialog closes. The reload runs after a cancel too;
            // SavedName is then null, so the earlier selection is kept.
            dlg.ShowDialog(FindForm());
            await LoadAsync(dlg.SavedName);
        }

        private async Task DeleteAsync()
        {
            var p = Selected();
            if (p is null) return;
            if (!UiContext.Confirm(this, $"Delete the SNMP profile \"{p.Profile.Name}\" and its saved secret?\r\n\r\nPrinters that use it must be moved to another profile first.")) return;
            // RunAsync reports success as a bool, and only a successful delete triggers a reload.
            var ok = await Ctx.RunAsync(this, () => Ctx.Client.CallAsync("profile.delete",
                new ControlServer.ProfileDelete(p.Profile.Name)), null, "Profile deleted.");
            if (ok) await LoadAsync();
        }

        private async Task TestAsync()
        {
            var p = Selected();
            if (p is null) return;
            var address = _address.Text.Trim();
            if (address.Length == 0) { _result.Text = "Type the address of a printer to test against."; return; }
            _result.Text = "Reading the printer...";
            PrinterReading? reading = null;
            // Unlike the dialog's test, this sends only the saved profile's name, with no inline
            // profile and no secrets.
            var (ok, error) = await Ctx.TryAsync(async () =>
                reading = await Ctx.Client.CallAsync<PrinterReading>("profile.test",
                    new ProfileTest(address, p.Profile.Name, null, null, null, null)));
            _result.Text = ok && reading is not null ? ReadingText.Describe(reading) : error ?? "The test did not finish.";
        }
    }
}

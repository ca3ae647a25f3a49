/*
 * Builds the add-or-edit form for one SNMP profile, checks what is typed, and talks to the service
 * through _ctx. Version-specific fields sit in two nested grids, and ShowVersion shows only the
 * grid that matches the chosen version. BuildProfile turns the form into an SnmpProfile without
 * secrets; the typed secrets travel beside it, and an empty box becomes null. Check runs before
 * both the service test ("profile.test") and the save ("profile.save"). A successful save sets
 * SavedName so the caller can re-select the profile.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using PrinterPier.Core.Config;
using PrinterPier.Core.Control;
using PrinterPier.Core.Printers;
using PrinterPier.Core.Snmp;

namespace PrinterPier.UI
{
    /// <summary>Create or edit an SNMP profile. Testing reads the printer through the service.</summary>
    internal sealed class ProfileDialog : DialogBase
    {
        private readonly UiContext _ctx;
        private readonly ProfileInfo? _existing;
        private readonly TextBox _name;
        private readonly ComboBox _version;
        private readonly TextBox _community;
        private readonly TextBox _user;
        private readonly ComboBox _auth;
        private readonly TextBox _authPassword;
        private readonly ComboBox _priv;
        private readonly TextBox _privPassword;
        private readonly TableLayoutPanel _v2, _v3;
        private readonly TextBox _testAddress;
        private readonly TextBox _result;
        private Button _test = null!;

        /// <summary>The name the caller should re-select after a save.</summary>
        public string? SavedName { get; private set; }

        public ProfileDialog(UiContext ctx, ProfileInfo? existing)
            : base(existing is null ? "Add SNMP profile" : "Edit SNMP profile", new Size(600, 640))
        {
            _ctx = ctx;
            _existing = existing;
            // p is null when adding, so every field below falls back to a default: v2c, SHA1 and
            // AES128.
            var p = existing?.Profile;
            // Secrets are never shown again; an empty box keeps the saved one.
            var saved = existing?.HasSecret == true ? "saved: leave empty to keep it" : "";
            // The name is the profile's key, so an existing profile keeps it.
            _name = new TextBox { Dock = DockStyle.Fill, Text = p?.Name ?? "", ReadOnly = existing is not null };
            _version = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
            _version.Items.AddRange(new object[] { "v1", "v2c", "v3 (user name and passwords)" });
            // The selected index is the SnmpVersion value cast to int, so this item order has to
            // follow the enum's numbering; the Version property maps the index back.
            _version.SelectedIndex = (int)(p?.Version ?? SnmpVersion.V2c);
            _community = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true, PlaceholderText = saved };
            _user = new TextBox { Dock = DockStyle.Fill, Text = p?.UserName ?? "" };
            _auth = Choice(Enum.GetNames(typeof(SnmpAuth)), (p?.Auth ?? SnmpAuth.SHA1).ToString());
            _authPassword = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true, PlaceholderText = saved };
            _priv = Choice(Enum.GetNames(typeof(SnmpPriv)), (p?.Priv ?? SnmpPriv.AES128).ToString());
            _privPassword = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true, PlaceholderText = saved };
            _v2 = Ui.FormGrid();
            _v3 = Ui.FormGrid();
            // Zero padding stops the nested grids from adding a second inset inside the outer
            // Grid.
            _v2.Padding = _v3.Padding = new Padding(0);
            Ui.Row(_v2, "&Community string", _community);
            Ui.Row(_v3, "&User name", _user);
            Ui.Row(_v3, "&Authentication", _auth);
            Ui.Row(_v3, "Authentication pass&word", _authPassword);
            Ui.Row(_v3, "P&rivacy", _priv);
            Ui.Row(_v3, "Privacy pass&phrase", _privPassword);
            _testAddress = new TextBox { Width = 220, PlaceholderText = "192.168.1.50" };
            _result = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Height = 150, Dock = DockStyle.Fill, AccessibleName = "Test result" };

            Ui.Row(Grid, "&Name", _name);
            Ui.Row(Grid, "SNMP &version", _version);
            // Both version grids are added; ShowVersion hides one of them, so the community row
            // and the v3 rows are never shown together.
            Ui.Full(Grid, _v2);
            Ui.Full(Grid, _v3);
            Ui.Full(Grid, Ui.Muted("Secrets are stored encrypted on this computer and are never shown again."));
            var testBar = Ui.Bar();
            testBar.Controls.Add(new Label { Text = "Test against the printer at", AutoSize = true, Margin = new Padding(0, 6, 6, 0) });
            testBar.Controls.Add(_testAddress);
            _test = Ui.BtnAsync(testBar, "&Test", TestAsync);
            Ui.Full(Grid, testBar, 8);
            Ui.Full(Grid, _result);
            _version.SelectedIndexChanged += (_, _) => ShowVersion();
            // Called once here because SelectedIndexChanged has already fired while the index was
            // set above, before the handler was attached.
            ShowVersion();
        }

        /// <summary>
        /// Fills a drop-down-only box with enum names and pre-selects the one given as a string;
        /// BuildProfile later parses the selection back with Enum.Parse.
        /// </summary>
        private static ComboBox Choice(string[] names, string selected)
        {
            var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
            box.Items.AddRange(names);
            box.SelectedItem = selected;
            return box;
        }

        /// <summary>
        /// Index 0 is v1 and index 2 is v3; index 1, and any other index such as -1, gives v2c.
        /// </summary>
        private SnmpVersion Version => _version.SelectedIndex switch
        {
            0 => SnmpVersion.V1,
            2 => SnmpVersion.V3,
            _ => SnmpVersion.V2c,
        };

        private void ShowVersion()
        {
            var v3 = Version == SnmpVersion.V3;
            _v3.Visible = v3;
            _v2.Visible = !v3;
        }

        /// <summary>
        /// Secrets are deliberately left out; callers pass them separately. For v1 and v2c, the
        /// user name and the protocols are cleared to null or None, so hidden v3 fields that still
        /// hold text are not sent.
        /// </summary>
        private SnmpProfile BuildProfile() => new()
        {
            Name = _name.Text.Trim(),
            Version = Version,
            UserName = Version == SnmpVersion.V3 ? _user.Text.Trim() : null,
            Auth = Version == SnmpVersion.V3 ? Enum.Parse<SnmpAuth>((string)_auth.SelectedItem!) : SnmpAuth.None,
            Priv = Version == SnmpVersion.V3 ? Enum.Parse<SnmpPriv>((string)_priv.SelectedItem!) : SnmpPriv.None,
        };

        /// <summary>A problem with what is typed, or null when it can be saved or tested.</summary>
        private string? Check(bool forTest)
        {
            // Name checks are skipped for a test because TestAsync substitutes "(test)" when the
            // name is empty.
            var profile = BuildProfile();
            if (!forTest && profile.Name.Length == 0) return "Give the profile a name.";
            if (!forTest && profile.Name.Contains(':')) return "The profile name cannot contain a colon.";
            if (profile.Version == SnmpVersion.V3)
            {
                if (string.IsNullOrWhiteSpace(profile.UserName)) return "SNMPv3 needs a user name.";
                if (profile.Priv != SnmpPriv.None && profile.Auth == SnmpAuth.None)
                    return "Privacy needs authentication: choose an authentication protocol too (SNMPv3 does not allow privacy without it).";
                // The length rule applies only to a typed password, because an empty box means
                // keep the saved secret. "abc" is rejected; an empty box passes.
                if (profile.Auth != SnmpAuth.None && _authPassword.Text.Length > 0 && _authPassword.Text.Length < 8)
                    return "The authentication password must be at least 8 characters.";
                if (profile.Priv != SnmpPriv.None && _privPassword.Text.Length > 0 && _privPassword.Text.Length < 8)
                    return "The privacy passphrase must be at least 8 characters.";
            }
            return null;
        }

        private async Task TestAsync()
        {
            var address = _testAddress.Text.Trim();
            // An empty address stops the test before anything is validated or sent.
            if (address.Length == 0) { ShowProblem("Type the address of a printer to test against."); return; }
            var problem = Check(true);
            if (problem is not null) { ShowProblem(problem); return; }

            // Clears an earlier problem message so that it does not sit next to the new result.
            MessageLabel.Text = "";
            _result.Text = "Reading the printer...";
            var profile = BuildProfile();
            if (profile.Name.Length == 0) profile.Name = "(test)";
            PrinterReading? reading = null;
            // The unsaved profile and the typed secrets travel inline, with a null second
            // argument; reading is captured inside the lambda so it can be shown after TryAsync
            // returns.
            var (ok, error) = await _ctx.TryAsync(async () =>
                reading = await _ctx.Client.CallAsync<PrinterReading>("profile.test",
                    new ProfileTest(address, null, profile, Blank(_community.Text),
                        Blank(_authPassword.Text), Blank(_privPassword.Text))));
            // Shows the described reading only when the call succeeded and returned something;
            // otherwise it shows the error text, or a fallback when there is none.
            _result.Text = ok && reading is not null ? ReadingText.Describe(reading) : error ?? "The test did not finish.";
        }

        /// <summary>
        /// Only an exactly empty string becomes null; whitespace is sent as typed.
        /// </summary>
        private static string? Blank(string s) => s.Length == 0 ? null : s;

        /// <summary>
        /// A false result reports that nothing was saved, either because validation failed or
        /// because the service call failed.
        /// </summary>
        protected override async Task<bool> SaveAsync()
        {
            var problem = Check(false);
            if (problem is not null) { ShowProblem(problem); return false; }
            var profile = BuildProfile();
            // A null secret follows the rule shown in the placeholder: an empty box keeps the
            // stored secret.
            var save = new ProfileSave(profile, Blank(_community.Text),
                Blank(_authPassword.Text), Blank(_privPassword.Text));

            var (ok, error) = await _ctx.TryAsync(() => _ctx.Client.CallAsync("profile.save", save), "Saving the profile...", "Profile saved.");
            if (!ok)
            {
                ShowProblem(error ?? "The profile could not be saved.");
                return false;
            }
            // Set only after a successful save, so it stays null after a cancel or a failure.
            SavedName = profile.Name;
            return true;
        }
    }
}

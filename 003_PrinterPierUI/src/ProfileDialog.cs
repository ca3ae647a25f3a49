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

        /// <summary>
        /// Index 0 is v1 and 2 is v3. Anything else, including 1 and -1 for no selection, counts as
        /// v2c.
        /// </summary>
        private SnmpVersion Version => _version.SelectedIndex switch
        {
            0 => SnmpVersion.V1,
            2 => SnmpVersion.V3,
            _ => SnmpVersion.V2c,
        };

        private void ShowVersion()
        {
            // Only one panel shows at a time: the v3 user and password fields, or the v1/v2c
            // community field.
            var v3 = Version == SnmpVersion.V3;
            _v3.Visible = v3;
            _v2.Visible = !v3;
        }

        /// <summary>
        /// For v1/v2c the user is null and auth/priv are None, so v3 choices left in the hidden
        /// boxes are never sent. Enum.Parse needs the combo items to be enum member names and
        /// throws otherwise.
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
            var profile = BuildProfile();
            // Name rules apply only to saving, because a test fills in a placeholder name when
            // none is typed.
            if (!forTest && profile.Name.Length == 0) return "Give the profile a name.";
            if (!forTest && profile.Name.Contains(':')) return "The profile name cannot contain a colon.";
            if (profile.Version == SnmpVersion.V3)
            {
                if (string.IsNullOrWhiteSpace(profile.UserName)) return "SNMPv3 needs a user name.";
                if (profile.Priv != SnmpPriv.None && profile.Auth == SnmpAuth.None)
                    return "Privacy needs authentication: choose an authentication protocol too (SNMPv3 does not allow privacy without it).";
                // An empty box passes this check and is sent as null by Blank. Only a typed
                // password shorter than 8 characters is refused.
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
            if (address.Length == 0) { ShowProblem("Type the address of a printer to test against."); return; }
            var problem = Check(true);
            if (problem is not null) { ShowProblem(problem); return; }

            MessageLabel.Text = "";
            _result.Text = "Reading the printer...";
            var profile = BuildProfile();
            if (profile.Name.Length == 0) profile.Name = "(test)";
            PrinterReading? reading = null;
            var (ok, error) = await _ctx.TryAsync(async () =>
                reading = await _ctx.Client.CallAsync<PrinterReading>("profile.test",
                    new ProfileTest(address, null, profile, Blank(_community.Text),
                        Blank(_authPassword.Text), Blank(_privPassword.Text))));
            // A failed call shows the error, or a fixed message when there is none.
            _result.Text = ok && reading is not null ? ReadingText.Describe(reading) : error ?? "The test did not finish.";
        }

        /// <summary>
        /// Only an exactly empty string becomes null. Whitespace is kept, and secrets are never
        /// trimmed.
        /// </summary>
        private static string? Blank(string s) => s.Length == 0 ? null : s;

        protected override async Task<bool> SaveAsync()
        {
            var problem = Check(false);
            if (problem is not null) { ShowProblem(problem); return false; }
            var profile = BuildProfile();
            var save = new ProfileSave(profile, Blank(_community.Text),
                Blank(_authPassword.Text), Blank(_privPassword.Text));

            var (ok, error) = await _ctx.TryAsync(() => _ctx.Client.CallAsync("profile.save", save), "Saving the profile...", "Profile saved.");
            if (!ok)
            {
                ShowProblem(error ?? "The profile could not be saved.");
                return false;
            }
            // Set only after a successful save. The tab reloads with this name and re-selects it.
            SavedName = profile.Name;
            return true;
        }
    }
}

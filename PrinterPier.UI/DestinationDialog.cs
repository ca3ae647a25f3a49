/*
 * Collects a destination's name, its target or SMTP server settings, the printer events and the
 * minimum severity to send, then saves through the shared client with a create or update call
 * followed by a test call. The constructor builds either one hidden target row or the SMTP fields,
 * then the event list. SaveAsync checks the input with BuildEventTypes and, for SMTP, TryBuildSmtp
 * before any call. After the first successful create the dialog keeps the returned destination in
 * _existing, so later presses update that same record. The target and password boxes are emptied
 * after each save, and leaving them empty on a later save keeps the saved value.
 */
using System.Runtime.InteropServices;
using TelteFen.NotificationCentral;
using TelteFen.NotificationCentral.Client;
using PrinterPier.Core.Alerts;
using PrinterPier.Core.Control;
using SOLMEVIO.Tools.WinFormsKit;

namespace PrinterPier.UI;

/// <summary>Adds or edits one destination. The events are chosen from the
/// catalog's printer events.</summary>
internal sealed class DestinationDialog : DialogBase
{
    private readonly UiContext _ctx;
    private readonly Method _method;
    /// <summary>
    /// Not readonly because SaveAsync replaces it with the created destination, which turns the
    /// dialog from adding into editing.
    /// </summary>
    private DestinationInfo? _existing;
    private readonly SmtpSettings? _smtp;
    /// <summary>
    /// The user name whose password the service already holds. An empty password box is accepted
    /// only while the user name box matches it exactly, and SaveAsync updates it after each save.
    /// </summary>
    private string? _knownUser;

    private readonly TextBox _name;
    private readonly TextBox _target;
    private readonly CheckBox _show;
    private readonly TextBox _host;
    private readonly NumericUpDown _port;
    private readonly ComboBox _security;
    private readonly TextBox _user;
    private readonly TextBox _password;
    private readonly TextBox _from;
    private readonly TextBox _to;
    private readonly CheckedListBox _events;
    private readonly ComboBox _severity;
    private readonly CheckBox _reports;
    private readonly TextBox _secret;
    private readonly Button _copy;
    private readonly WrapLabel _secretNote;
    /// <summary>
    /// Position i in this list is item i in _events. LoadEvents and BuildEventTypes both depend on
    /// that shared order.
    /// </summary>
    private readonly List<AlertEventInfo> _printerEvents;

    /// <summary>
    /// Set as soon as any save succeeds, even if the test that follows fails.
    /// </summary>
    public bool Changed { get; private set; }

    /// <summary>An SMTP destination's saved settings come in as smtp, without the password.</summary>
    public DestinationDialog(UiContext ctx, Method method, DestinationInfo? existing, SmtpSettings? smtp)
        : base(existing is null ? "Add destination: " + method.Title : "Edit destination: " + existing.Name, new Size(660, 760))
    {
        _ctx = ctx;
        _method = method;
        _existing = existing;
        _smtp = smtp;
        // An empty password box keeps the saved password while the user name stays this one.
        _knownUser = string.IsNullOrEmpty(smtp?.UserName) ? null : smtp!.UserName;
        // Only catalog events whose id starts with "printer." are offered here; other catalog
        // events are not listed.
        _printerEvents = AlertCatalog.Events.Where(e => e.Id.StartsWith("printer.", StringComparison.Ordinal)).ToList();

        _name = new TextBox { Dock = DockStyle.Fill, Text = existing?.Name ?? method.DefaultName };
        _target = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
        _show = new CheckBox { Text = "Sho&w", AutoSize = true, Margin = new Padding(6, 3, 0, 0) };
        _host = new TextBox { Dock = DockStyle.Fill, PlaceholderText = "smtp.example.com" };
        _port = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = 587, Width = 90 };
        _security = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320 };
        _user = new TextBox { Dock = DockStyle.Fill, PlaceholderText = "leave empty when the server needs no login" };
        _password = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
        _from = new TextBox { Dock = DockStyle.Fill, PlaceholderText = "printers@example.com" };
        _to = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, Height = 54, PlaceholderText = "one address a line" };
        _events = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, Height = 110, AccessibleName = "Events to send" };
        _severity = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
        _reports = new CheckBox { Text = "Also send the monthly &report", AutoSize = true };
        _secret = new TextBox { Dock = DockStyle.Fill, ReadOnly = true, Visible = false, AccessibleName = "Signing secret" };
        _copy = new Button { Text = "&Copy", AutoSize = true, Visible = false };
        _secretNote = Ui.Note("The signing secret is shown only this once: copy it into the system that receives the webhook now.", TextRole.Warning);
        _secretNote.Visible = false;

        Ui.Row(Grid, "&Name", _name);
        if (method.IsSmtp)
        {
            BuildSmtpFields();
        }
        else
        {
            BuildTargetField();
        }
        foreach (var e in _printerEvents)
        {
            // Every event starts ticked, so a new destination sends all printer events unless some
            // are unticked. For an existing destination, LoadEvents overrides these ticks.
            _events.Items.Add(e.Name, true);
        }
        _severity.Items.AddRange(["Errors only", "Warnings and errors"]);
        // Index 1 is warnings and errors, the starting choice for a new destination.
        _severity.SelectedIndex = 1;
        Ui.Row(Grid, "Even&ts", _events);
        Ui.Row(Grid, "M&inimum severity", _severity);
        Ui.Full(Grid, _reports);
        Ui.Full(Grid, _secretNote, 8);
        var secretRow = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Dock = DockStyle.Fill };
        secretRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        secretRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        secretRow.Controls.Add(_secret, 0, 0);
        secretRow.Controls.Add(_copy, 1, 0);
        Ui.Full(Grid, secretRow);
        if (existing != null)
        {
            LoadEvents(existing);
        }
        OkButton.Text = "Save and test";
        _reports.CheckedChanged += OnReportsChanged;
        _copy.Click += OnCopyClicked;
    }

    /// <summary>The target row: the box hides its text unless the check box
    /// beside it is ticked. An existing destination keeps its saved target
    /// when the box is left empty.</summary>
    private void BuildTargetField()
    {
        var boxes = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Dock = DockStyle.Fill };
        boxes.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        boxes.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        boxes.Controls.Add(_target, 0, 0);
        boxes.Controls.Add(_show, 1, 0);
        _show.CheckedChanged += (_, _) => _target.UseSystemPasswordChar = !_show.Checked;
        _target.AccessibleName = _method.TargetLabel;
        if (_existing != null)
        {
            _target.PlaceholderText = "saved (" + _existing.TargetHint + "): leave empty to keep it";
        }
        Ui.Row(Grid, "&" + _method.TargetLabel, boxes);
        Ui.Full(Grid, Ui.Muted(_method.Help), 0);
    }

    private void BuildSmtpFields()
    {
        _security.Items.AddRange(["STARTTLS (usually port 587)", "SSL/TLS (usually port 465)",
            "None (usually port 25, not encrypted)"]);
        _security.SelectedIndex = 0;
        // The port follows the security choice until somebody types one of
        // their own; tracking the last default is how the dialog knows.
        var lastDefault = 587;
        _security.SelectedIndexChanged += (_, _) =>
        {
            var def = _security.SelectedIndex switch { 1 => 465, 2 => 25, _ => 587 };
            // Example: the port shows 587 and lastDefault is 587, so picking SSL/TLS moves the
            // port to 465. If the user had typed 2525, picking None leaves 2525 and only
            // lastDefault becomes 25.
            if ((int)_port.Value == lastDefault)
            {
                _port.Value = def;
            }
            lastDefault = def;
        };
        Ui.Row(Grid, "Mail &server", _host);
        Ui.Row(Grid, "&Port", _port);
        Ui.Row(Grid, "S&ecurity", _security);
        Ui.Row(Grid, "&User name", _user);
        Ui.Row(Grid, "Pass&word", _password);
        _password.AccessibleName = "SMTP password";
        Ui.Row(Grid, "&From address", _from);
        Ui.Row(Grid, "&Send to", _to);
        Ui.Full(Grid, Ui.Muted(_method.Help));
        if (_smtp != null)
        {
            _host.Text = _smtp.Host;
            // The security is chosen first, so its handler cannot move the stored port. The clamp
            // keeps a stored port inside 1 to 65535 before it reaches the box.
            _security.SelectedIndex = _smtp.Security switch { SmtpSecurity.Ssl => 1, SmtpSecurity.None => 2, _ => 0 };
            _port.Value = Math.Clamp(_smtp.Port, 1, 65535);
            // Resetting lastDefault to the loaded security's default means a stored port of 2525
            // stays put on a later security change. A stored 465 under SSL/TLS still follows the
            // choice.
            lastDefault = _security.SelectedIndex switch { 1 => 465, 2 => 25, _ => 587 };
            _user.Text = _smtp.UserName ?? "";
            _from.Text = _smtp.FromAddress;
            _to.Text = string.Join(Environment.NewLine, _smtp.To);
            // Without a saved user name there is no saved password to keep, so no hint is shown.
            _password.PlaceholderText = string.IsNullOrEmpty(_smtp.UserName) ? "" : "saved: leave empty to keep it";
        }
    }

    private void LoadEvents(DestinationInfo d)
    {
        // An empty list or "*" means every event, and "printer.*" also ticks every printer event.
        // Any other list ticks only the ids it names.
        var all = d.EventTypes.Count == 0 || d.EventTypes.Contains("*");
        for (var i = 0; i < _printerEvents.Count; i++)
        {
            var id = _printerEvents[i].Id;
            _events.SetItemChecked(i, all || d.EventTypes.Contains("printer.*") || d.EventTypes.Contains(id));
        }
        // A rank of 0 ticks the monthly report box and disables the severity choice. Ranks below 3
        // select warnings and errors; 3 and above select errors only.
        var rank = NotifRules.SeverityRank(d.MinSeverity);
        _reports.Checked = rank == 0;
        _severity.SelectedIndex = rank < 3 ? 1 : 0;
        _severity.Enabled = !_reports.Checked;
    }

    private IReadOnlyList<string>? BuildEventTypes(out string error)
    {
        error = "";
        // Ids are read by list position. Example: with five printer events and all five ticked,
        // the list collapses to just "printer.*"; with two ticked, it holds those two ids.
        var chosen = _printerEvents.Where((_, i) => _events.GetItemChecked(i)).Select(e => e.Id).ToList();
        if (chosen.Count == 0 && !_reports.Checked)
        {
            error = "Tick at least one event to send, or tick \"Also send the monthly report\".";
            return null;
        }
        var types = chosen.Count == _printerEvents.Count ? new List<string> { "printer.*" } : chosen;
        if (_reports.Checked)
        {
            // Added after the collapse, so the result may be ["printer.*", "report.monthly"], or
            // only "report.monthly" when no event is ticked.
            types.Add("report.monthly");
        }
        return types;
    }

    /// <summary>
    /// With the monthly report ticked, the severity box is disabled and "Info" is sent whatever it
    /// shows. Otherwise index 0 gives "Error" and index 1 gives "Warning".
    /// </summary>
    private string MinSeverity() => _reports.Checked ? "Info" : _severity.SelectedIndex == 0 ? "Error" : "Warning";

    private bool TryBuildSmtp(out string target, out string error)
    {
        target = "";
        var to = _to.Text.Split([';', ',', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var sec = _security.SelectedIndex switch { 1 => SmtpSecurity.Ssl, 2 => SmtpSecurity.None, _ => SmtpSecurity.StartTls };
        var user = _user.Text.Trim();
        var pass = _password.Text;
        var keepSaved = false;
        // Editing a destination must not demand the password again: the
        // editor never held it, and the service carries the saved one over
        // when the password is null. The stand-in value below only gets past
        // TryCreate and is replaced with null before sending.
        if (user.Length > 0 && pass.Length == 0)
        {
            // The comparison is ordinal, so changing only the letter case of the user name asks
            // for the password again.
            if (string.Equals(_knownUser, user, StringComparison.Ordinal))
            {
                keepSaved = true;
                pass = "x-keep-saved-password";
            }
            else
            {
                error = "Enter the password for this user name.";
                return false;
            }
        }
        // With no user name, both user and password go in as null, so a server without login gets
        // no credentials. TryCreate fills error when it refuses the settings.
        if (!SmtpSettings.TryCreate(_host.Text, (int)_port.Value, sec, user.Length > 0 ? user : null,
                user.Length > 0 ? pass : null, _from.Text, "PrinterPier", to, out var smtp, out error))
        {
            return false;
        }
        var settings = keepSaved ? smtp with { Password = null } : smtp;
        // ToTarget turns the whole settings object into the target string passed to create or
        // update.
        target = settings.ToTarget();
        return true;
    }

    protected override async Task<bool> SaveAsync()
    {
        var name = _name.Text.Trim();
        if (name.Length == 0)
        {
            ShowProblem("Give the destination a name you will recognize.");
            return false;
        }
        // Checks run in the order name, events, target. The first failure is shown and nothing is
        // sent to the service.
        var types = BuildEventTypes(out var eventError);
        if (types == null)
        {
            ShowProblem(eventError);
            return false;
        }
        string? target;
        if (_method.IsSmtp)
        {
            if (!TryBuildSmtp(out target, out var smtpError))
            {
                ShowProblem(smtpError);
                return false;
            }
        }
        else
        {
            target = _target.Text.Trim();
            // A new destination needs a target. An existing one may leave the box empty, in which
            // case null is passed to the update.
            if (target.Length == 0 && _existing is null)
            {
                ShowProblem("Paste the " + _method.TargetLabel.ToLowerInvariant() + " first.");
                return false;
            }
            if (target.Length == 0)
            {
                target = null; // Keep the saved target.
            }
        }

        // Guid.Empty is replaced by the created id inside the call below, before the test uses it.
        var id = _existing?.Id ?? Guid.Empty;
        string? signingSecret = null;
        var (saved, saveError) = await _ctx.TryAsync(async () =>
        {
            if (_existing is null)
            {
                // On create the target is never null: a non-SMTP target was required to be
                // non-empty above, and an SMTP target is always built.
                var created = await _ctx.Client.CallAsync<CreatedDestination>("notif.create",
                    new CreateDestinationRequest("local", name, _method.Kind, target!, types, MinSeverity(), null, null));
                // Storing the created destination makes the next Save press take the update branch
                // instead of creating a second destination.
                _existing = created.Destination;
                id = _existing.Id;
                // Only create returns a signing secret; the update branch leaves it null. So the
                // secret can appear only after the save that created the destination.
                signingSecret = created.SigningSecret;
            }
            else
            {
                await _ctx.Client.CallAsync("notif.update", new NotificationUpdate(
                    id, new UpdateDestinationRequest(name, target, types, MinSeverity(), null, null)));
            }
        }, "Saving the destination...");
        if (!saved)
        {
            ShowProblem(saveError ?? "The destination could not be saved.");
            return false;
        }
        Changed = true;
        // Emptying the boxes keeps secrets off the screen. An empty box on the next save then
        // keeps what was just saved.
        _target.Clear();
        _password.Clear();
        if (_method.IsSmtp)
        {
            var user = _user.Text.Trim();
            // The user name just saved becomes the one whose password may be left empty next time.
            _knownUser = user.Length > 0 ? user : null;
            _password.PlaceholderText = user.Length > 0 ? "saved: leave empty to keep it" : "";
        }
        else
        {
            _target.PlaceholderText = "saved: leave empty to keep it";
        }
        if (!string.IsNullOrEmpty(signingSecret))
        {
            _secret.Text = signingSecret;
            _secret.Visible = _copy.Visible = _secretNote.Visible = true;
        }

        ShowInfo("Saved. Sending a test message...");
        TestResult? test = null;
        // The test runs only after a successful save and uses the saved id. A call that fails or
        // returns nothing gets its own message, separate from a test that ran and failed.
        var (tested, testError) = await _ctx.TryAsync(async () =>
        {
            test = await _ctx.Client.CallAsync<TestResult>("notif.test", new IdArg(id));
        });
        if (!tested || test is null)
        {
            ShowProblem("Saved, but the test could not be run: " + (testError ?? "no answer") + " You can press Test on the destination later.");
        }
        else
        {
            var (message, ok) = NotifRules.Describe(test);
            if (ok)
            {
                ShowGood(message + ". The destination is saved and working.");
            }
            else
            {
                ShowProblem("Saved, but the test failed. " + message + " Fix it here and press Save again, or close the window to keep it as it is.");
            }
        }
        OkButton.Text = "Save again and test";
        CloseButton.Text = "Close";
        // Every path returns false, including success. Changed, not the return value, is what
        // tells the caller something was saved.
        return false;
    }

    private void OnReportsChanged(object sender, EventArgs e)
    {
        // The severity box is disabled while the report box is ticked, because MinSeverity ignores
        // it then.
        _severity.Enabled = !_reports.Checked;
    }

    private void OnCopyClicked(object sender, EventArgs e)
    {
        try
        {
            // Clipboard.SetText throws ExternalException when the clipboard cannot be opened, for
            // example while another program holds it.
            Clipboard.SetText(_secret.Text);
            ShowGood("Copied.");
        }
        catch (ExternalException)
        {
            ShowProblem("Windows would not let this program use the clipboard. Select the text and copy it with Ctrl+C.");
        }
    }
}

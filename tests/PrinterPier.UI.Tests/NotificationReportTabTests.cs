/*
 * Drives the alerts, notifications and reports tabs and their dialogs on the shared UI thread
 * against the pipe server in Harness. Each test first sets how each op is answered, then shows a
 * tab and calls OnShown. It polls until the asynchronous replies reach the controls, then clicks
 * and checks both the text shown and the arguments the tab sent back. Controls are reached by
 * private field name through reflection, so renaming one of those fields breaks the tests. A modal
 * dialog is worked in by starting InDialog before the click that opens it. The last test calls
 * NotifRules directly, with no window.
 */
using System.Text.Json;
using PrinterPier.Core.Alerts;
using PrinterPier.Core.Config;
using PrinterPier.Core.Control;
using PrinterPier.Core.Engine;
using PrinterPier.Core.ReportMail;
using PrinterPier.UI;
using TelteFen.NotificationCentral;
using TelteFen.NotificationCentral.Client;
using TelteFen.NotificationCentral.Local;

namespace PrinterPier.UI.Tests;

public class NotificationReportTabTests
{
    /// <summary>
    /// A destination that is not enabled carries the reason "too many failures". Any failure count
    /// above zero adds the last error "refused". The event patterns default to an empty list.
    /// </summary>
    private static DestinationInfo Dest(string name, bool enabled = true, string min = "Warning", int failures = 0, DateTimeOffset? sent = null, params string[] types) =>
        new(Guid.NewGuid(), name, "Smtp", "127.0.0.1:2525 to it@example.test", enabled, enabled ? null : "too many failures", types, min,
            DateTimeOffset.UtcNow, sent, null, failures > 0 ? "refused" : null, failures);

    /// <summary>
    /// Args are read with the same JSON options the control pipe uses. An op sent with no args
    /// fails here.
    /// </summary>
    private static T Arg<T>(JsonElement? args) => args!.Value.Deserialize<T>(ControlJson.Options)!;

    /// <summary>
    /// Waits for a condition without blocking the UI thread, so replies can be handled meanwhile.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        // Gives up after 100 tries of 50 ms, about five seconds, without failing. The assertion
        // that follows then reports what is missing.
        for (var i = 0; i < 100 && !done(); i++) await Task.Delay(50);
    }

    /// <summary>
    /// Matches on the visible text or the accessible name. Single fails when no button, or more
    /// than one, matches.
    /// </summary>
    private static Button Btn(Control root, string text) => Harness.All<Button>(root).Single(b => b.Text == text || b.AccessibleName == text);

    /// <summary>Works in the modal dialog T once the next click opens it, then closes it.</summary>
    private static Task InDialog<T>(Func<T, Task> body) where T : Form
    {
        // Must be called on the UI thread before the click, since the click blocks in the dialog's
        // modal loop until the dialog closes.
        var done = new TaskCompletionSource<bool>();
        // The posted callback runs once the modal loop pumps messages, which is while the click is
        // still blocked.
        SynchronizationContext.Current!.Post(async _ =>
        {
            T? dialog = null;
            try
            {
                // Looks for the dialog among the open forms for up to five seconds. If none
                // appears, the body gets null and the returned task faults.
                for (var i = 0; i < 100 && (dialog = Application.OpenForms.OfType<T>().FirstOrDefault()) is null; i++) await Task.Delay(50);
                await body(dialog!);
                done.SetResult(true);
            }
            catch (Exception ex) { done.SetException(ex); }
            finally { dialog?.Close(); }
        }, null);
        return done.Task;
    }

    /// <summary>
    /// The raised event is three minutes older than the resolved one.
    /// </summary>
    [Fact]
    public void AlertsTabShowsRaisedAndResolvedNewestFirst() => Harness.OnUi(async () =>
    {
        var t = DateTimeOffset.UtcNow;
        Harness.Answer((op, _) => op == "events.recent" ? new List<EventLine>
        {
            new(t.AddMinutes(-3), Guid.Empty, "Front desk", "printer.offline", false, "Front desk is offline", "No answer for 3 polls."),
            new(t, Guid.Empty, "Front desk", "printer.offline", true, "Front desk is back online", ""),
        } : null);
        var tab = new AlertsTab(Harness.Context());
        tab.OnShown();
        var list = Harness.All<ListView>(tab).Single();
        await Until(() => list.Items.Count == 2);
        // Newest comes first, so the resolution leads. Columns 1 to 3 hold the printer, the state
        // and the title.
        Assert.Equal(["Front desk Resolved Front desk is back online", "Front desk Raised Front desk is offline"],
            list.Items.Cast<ListViewItem>().Select(r => r.SubItems[1].Text + " " + r.SubItems[2].Text + " " + r.SubItems[3].Text));
    });

    /// <summary>
    /// Mail is enabled and has sent. Old is paused. Deliveries are answered only for Mail's id.
    /// </summary>
    [Fact]
    public void NotificationsTabShowsStatusHealthTestReEnableAndFilteredDeliveries() => Harness.OnUi(async () =>
    {
        var mail = Dest("Mail", sent: DateTimeOffset.UtcNow, types: "printer.*");
        var old = Dest("Old", enabled: false);
        UpdateDestinationRequest? update = null;
        // The assignment records the update request and also returns it as the reply data.
        Harness.Answer((op, args) => op switch
        {
            "notif.list" => new List<DestinationInfo> { mail, old },
            "notif.events" => AlertCatalog.Events,
            "notif.deliveries" => Arg<IdArg>(args).Id == mail.Id ? new List<DeliveryInfo> { new(Guid.NewGuid(), DateTimeOffset.UtcNow, "Sent", true, 0, null) } : [],
            "notif.update" => update = Arg<NotificationUpdate>(args).Request,
            "notif.test" => new TestResult("Transient", "[smtp_connect] refused", "smtp_connect"),
            _ => null,
        });
        var tab = Harness.Shown(new NotificationsTab(Harness.Context()));
        tab.OnShown();
        var deliveries = Harness.Field<ListView>(tab, "_deliveries");
        await Until(() => deliveries.Items.Count == 1);
        // Only the enabled destination is counted, so two listed destinations give "1
        // destination".
        Assert.Equal("Notifications are on: 1 destination, 6 events", Harness.Field<Label>(tab, "_statusLine").Text);
        var panel = Harness.All<DestinationsPanel>(tab).Single();
        var rows = Harness.All<ListView>(panel).Single().Items.Cast<ListViewItem>().ToList();
        Assert.StartsWith("Working, last sent just now", rows[0].SubItems[2].Text);
        // The paused destination needs attention, so it is the one selected.
        Assert.True(rows[1].Selected);
        Assert.StartsWith("Paused: too many failures", rows[1].SubItems[2].Text);
        // Re-enable works on the selected row, which is Old, and is expected to send Enabled as
        // true.
        Btn(panel, "Re-enable").PerformClick();
        await Until(() => update is not null);
        Assert.True(update!.Enabled);
        // The test also runs against Old. Its connect failure becomes plain text, with the raw
        // detail "refused" put in brackets at the end.
        Btn(panel, "Test").PerformClick();
        var result = Harness.Field<WrapLabel>(panel, "_result");
        await Until(() => result.Text.Length > 0);
        Assert.StartsWith("Old: PrinterPier could not connect to the mail server.", result.Text);
        Assert.EndsWith("(refused)", result.Text);
        // The one delivery is a successful send, and filter index 2 hides it.
        Harness.Field<ComboBox>(tab, "_filter").SelectedIndex = 2;
        await Until(() => deliveries.Items.Count == 0);
        Assert.Empty(deliveries.Items);
    });

    /// <summary>
    /// Only create, test and list are answered. Any other op gets no data.
    /// </summary>
    [Fact]
    public void AddOnTheFreePlanOpensTheEmailDialogThatChecksSavesAndTests() => Harness.OnUi(async () =>
    {
        CreateDestinationRequest? created = null;
        Harness.Answer((op, args) => op switch
        {
            "notif.create" => new CreatedDestination(Dest((created = Arg<CreateDestinationRequest>(args)).Name), null),
            "notif.test" => new TestResult("Sent"),
            "notif.list" => new List<DestinationInfo>(),
            _ => null,
        });
        // OnShown is not called here, because the dialog is reached through the Add button alone.
        var tab = Harness.Shown(new NotificationsTab(Harness.Context()));
        var work = InDialog<DestinationDialog>(async dialog =>
        {
            // The free plan offers email only, so Add goes straight to it.
            Assert.Equal("Add destination: SMTP email", dialog.Text);
            // An empty name stops the save before anything is sent.
            Harness.Field<TextBox>(dialog, "_name").Text = "";
            await Harness.Save(dialog);
            Assert.StartsWith("Give the destination a name", Harness.Message(dialog));
            Harness.Field<TextBox>(dialog, "_name").Text = "Mail";
            var events = Harness.Field<CheckedListBox>(dialog, "_events");
            // With every event unticked, the save is refused again.
            for (var i = 0; i < events.Items.Count; i++) events.SetItemChecked(i, false);
            await Harness.Save(dialog);
            Assert.StartsWith("Tick at least one event", Harness.Message(dialog));
            // Item 3 of the event list is the jam event, so EventTypes comes out as
            // ["printer.jam"].
            events.SetItemChecked(3, true);
            Harness.Field<TextBox>(dialog, "_host").Text = "127.0.0.1";
            Harness.Field<ComboBox>(dialog, "_security").SelectedIndex = 2;
            Harness.Field<NumericUpDown>(dialog, "_port").Value = 2525;
            Harness.Field<TextBox>(dialog, "_from").Text = "pier@example.test";
            Harness.Field<TextBox>(dialog, "_to").Text = "it@example.test";
            await Harness.Save(dialog);
            // After a create, a test is run, and its "Sent" reply gives the saved-and-working
            // message.
            Assert.EndsWith("The destination is saved and working.", Harness.Message(dialog));
        });
        Btn(tab, "Add destination...").PerformClick();
        await work;
        // The minimum severity stays at its default, Warning. The SMTP settings travel serialized
        // in Target, where the port appears.
        Assert.Equal(("Smtp", "Warning"), (created!.Kind, created.MinSeverity));
        Assert.Equal(["printer.jam"], created.EventTypes!);
        Assert.Contains("\"Port\":2525", created.Target);
    });

    /// <summary>
    /// The stored password is null, and the user name is "pier".
    /// </summary>
    [Fact]
    public void EditFillsTheSavedSettingsAndKeepsThePasswordWhenLeftEmpty() => Harness.OnUi(async () =>
    {
        var mail = Dest("Mail", min: "Error", types: "printer.*");
        UpdateDestinationRequest? update = null;
        Harness.Answer((op, args) => op switch
        {
            "notif.list" => new List<DestinationInfo> { mail },
            "notif.smtp.get" => new SmtpSettings("127.0.0.1", 2525, SmtpSecurity.None, "pier", null, "pier@example.test", "PrinterPier", ["it@example.test"]),
            "notif.update" => update = Arg<NotificationUpdate>(args).Request,
            "notif.test" => new TestResult("Sent"),
            _ => null,
        });
        var tab = Harness.Shown(new NotificationsTab(Harness.Context()));
        tab.OnShown();
        var panel = Harness.All<DestinationsPanel>(tab).Single();
        // The only destination gets selected on load, and the test waits for that before opening
        // Edit.
        await Until(() => Harness.All<ListView>(panel).Single().SelectedItems.Count == 1);
        var work = InDialog<DestinationDialog>(async dialog =>
        {
            // The stored minimum severity, Error, is shown as index 0 of the severity list.
            Assert.Equal(("127.0.0.1", 2525m, 0), (Harness.Field<TextBox>(dialog, "_host").Text, Harness.Field<NumericUpDown>(dialog, "_port").Value, Harness.Field<ComboBox>(dialog, "_severity").SelectedIndex));
            await Harness.Save(dialog);
            // An empty password field sends null, leaving the stored password as it is.
            Assert.Contains("\"UserName\":\"pier\",\"Password\":null", update!.Target);
            Harness.Field<TextBox>(dialog, "_user").Text = "other";
            await Harness.Save(dialog);
            // Once the user name changes, an empty password is no longer accepted.
            Assert.Equal("Enter the password for this user name.", Harness.Message(dialog));
        });
        Btn(panel, "Edit...").PerformClick();
        await work;
    });

    /// <summary>
    /// Mail takes printer events from Error upward.
    /// </summary>
    [Fact]
    public void SendSampleNeedsADestinationThatReceivesTheEvent() => Harness.OnUi(async () =>
    {
        string? sampled = null;
        Harness.Answer((op, args) => op switch
        {
            "notif.list" => new List<DestinationInfo> { Dest("Mail", min: "Error", types: "printer.*") },
            "notif.sample" => sampled = Arg<NotificationTestSample>(args).EventId,
            _ => null,
        });
        var tab = Harness.Shown(new NotificationsTab(Harness.Context()));
        tab.OnShown();
        var events = Harness.All<EventsPanel>(tab).Single();
        var result = Harness.Field<WrapLabel>(events, "_result");
        await Until(() => Harness.Field<Label>(tab, "_statusLine").Text.Length > 0);
        Btn(events, "Send sample for Toner or ink low").PerformClick();
        // Toner low ranks below Error, so no destination receives it. The refusal is shown right
        // away, without a call.
        Assert.StartsWith("No destination receives \"Toner or ink low\" yet.", result.Text);
        Btn(events, "Send sample for Paper jam").PerformClick();
        await Until(() => result.Text.StartsWith("A sample"));
        // The jam event is sent as the sample's event id.
        Assert.Equal("printer.jam", sampled);
    });

    [Fact]
    public void QuietHoursAreReadAndSavedBack() => Harness.OnUi(async () =>
    {
        // The stored window runs from 22:30 to 06:15.
        var stored = new QuietHoursSetting(true, TimeOnly.FromDateTime(DateTime.Today.AddHours(22.5)), TimeOnly.FromDateTime(DateTime.Today.AddHours(6.25)), null);
        Harness.Answer((op, args) => op switch
        {
            "notif.quiet.get" => stored,
            "notif.quiet.set" => stored = Arg<QuietHoursSetting>(args),
            _ => null,
        });
        var tab = Harness.Shown(new NotificationsTab(Harness.Context()));
        tab.OnShown();
        var on = Harness.Field<CheckBox>(tab, "_quietOn");
        await Until(() => on.Checked);
        Assert.Equal("22:30", Harness.Field<DateTimePicker>(tab, "_quietStart").Value.ToString("HH:mm"));
        Harness.Field<DateTimePicker>(tab, "_quietEnd").Value = DateTime.Today.AddHours(7);
        Btn(tab, "Save quiet hours").PerformClick();
        // The end is compared as TimeOnly text, so 7 a.m. reads "07:00:00".
        await Until(() => stored.End.ToString() == "07:00:00");
        Assert.Equal("True 22:30:00 07:00:00", $"{stored.Enabled} {stored.Start} {stored.End}");
    });

    [Fact]
    public void ReportsTabOnTheFreePlanSaysSoAndListsTheReportsFound() => Harness.OnUi(async () =>
    {
        // Writes a real folder under the report directory, and refuses to run if it already
        // exists.
        var folder = Path.Combine(Paths.ReportDir, "2001-02");
        Assert.False(Directory.Exists(folder), folder + " is already there, and this test would remove it.");
        // The first folder on the way that is not there yet is the one to remove afterwards.
        var created = folder;
        while (!Directory.Exists(Path.GetDirectoryName(created))) created = Path.GetDirectoryName(created)!;
        // An empty PDF is enough for the month to be listed.
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "report.pdf"), "");
        try
        {
            Harness.Answer((op, _) => op == "reportmail.get" ? new ReportMailInfo(ReportMailMode.Off, null, false, "", [], []) : null);
            var tab = Harness.Shown(new ReportsTab(Harness.Context()));
            tab.OnShown();
            var list = Harness.Field<ListView>(tab, "_list");
            await Until(() => list.Items.Cast<ListViewItem>().Any(i => i.Text == "February 2001"));
            var row = list.Items.Cast<ListViewItem>().Single(i => i.Text == "February 2001");
            // The three cells after the month name read "Yes", "No" and "-" for a month that has
            // only a PDF.
            Assert.Equal(["Yes", "No", "-"], row.SubItems.Cast<ListViewItem.ListViewSubItem>().Skip(1).Take(3).Select(s => s.Text));
            row.Selected = true;
            // Only the PDF button is enabled. There is no Excel file, and on the free plan neither
            // mailing nor creating is offered.
            Assert.True(Btn(tab, "Open PDF").Enabled);
            Assert.False(Btn(tab, "Open Excel").Enabled);
            Assert.False(Btn(tab, "Mail it again").Enabled);
            Assert.False(Btn(tab, "Create report for this month...").Enabled);
            Assert.StartsWith("The monthly meter report is part of the paid plans", Harness.Field<WrapLabel>(tab, "_planNote").Text);
            Assert.StartsWith("The monthly meter report is part of the paid plans", Harness.Field<WrapLabel>(tab, "_mailNote").Text);
        }
        finally { Directory.Delete(created, true); }
    });

    [Fact]
    public void ReportSettingsAreSavedAndReadBack() => Harness.OnUi(async () =>
    {
        var stored = new Settings { ReportTitle = "Acme", ReportHour = 6 };
        Harness.Answer((op, args) =>
        {
            // A general-settings save is applied to the stored settings, which settings.get
            // returns afterwards.
            if (op == "settings.general") Arg<GeneralSettings>(args).ApplyTo(stored);
            return op == "settings.get" ? stored : null;
        });
        var ctx = Harness.Context();
        // A snapshot from a service whose plan has the report.
        ctx.SetStatus(new ServiceStatus { HeartbeatUtc = DateTimeOffset.UtcNow, Version = "1.0.0", PlanName = "Pro", MonthlyReport = true });
        var tab = Harness.Shown(new ReportsTab(ctx));
        tab.OnShown();
        var title = Harness.Field<TextBox>(tab, "_title");
        await Until(() => title.Text == "Acme");
        title.Text = "Acme Leasing";
        Harness.Field<NumericUpDown>(tab, "_hour").Value = 8;
        Btn(tab, "Save report settings").PerformClick();
        // The save is asynchronous, so the test waits for the stored hour to change.
        await Until(() => stored.ReportHour == 8);
        Assert.Equal("Acme Leasing", stored.ReportTitle);
    });

    [Fact]
    public void AddRecipientShowsTheServicesRefusal() => Harness.OnUi(async () =>
    {
        var ops = new List<string>();
        Harness.Answer((op, args) =>
        {
            ops.Add(op);
            // One address makes the service refuse. Harness then answers with Ok false and the
            // exception message.
            return Arg<SolmevioAddress>(args).Address == "x@example.test"
                ? throw new ControlException("SOLMEVIO could not be reached.")
                : new SolmevioRecipientList([new(Guid.NewGuid(), "y@example.test", "Waiting", "")], "Sent a confirmation link.", 20);
        });
        using var dialog = Harness.Shown(new AddRecipientDialog(Harness.Context()));
        var address = Harness.All<TextBox>(dialog).Single();
        address.Text = "x@example.test";
        await Harness.Save(dialog);
        // The refusal text is shown as it stands in the dialog's message label.
        Assert.Equal("SOLMEVIO could not be reached.", Harness.Message(dialog));
        address.Text = "y@example.test";
        await Harness.Save(dialog);
        // After a successful add, Result holds the list the service returned.
        Assert.Equal("y@example.test", dialog.Result!.Items.Single().Address);
        Assert.Equal(["reportmail.recipient.add", "reportmail.recipient.add"], ops);
    });

    [Fact]
    public void NotifRulesRateHealthSeverityReceiversAndTestResults()
    {
        // A disabled destination is Paused whatever its failure count.
        Assert.Equal(Health.Paused, NotifRules.HealthOf(Dest("a", enabled: false, failures: 3)));
        // Any failure makes a destination Failing, even one that has sent.
        Assert.Equal(Health.Failing, NotifRules.HealthOf(Dest("a", failures: 1, sent: DateTimeOffset.UtcNow)));
        // With no send and no failure, a destination is Waiting.
        Assert.Equal(Health.Waiting, NotifRules.HealthOf(Dest("a")));
        Assert.Equal(Health.Working, NotifRules.HealthOf(Dest("a", sent: DateTimeOffset.UtcNow)));
        var jam = AlertCatalog.Events.Single(e => e.Id == "printer.jam");
        var low = AlertCatalog.Events.Single(e => e.Id == "printer.toner_low");
        Assert.True(NotifRules.Receives(Dest("a", min: "Warning", types: "printer.*"), low));
        Assert.False(NotifRules.Receives(Dest("a", min: "Error", types: "printer.*"), low));
        // With no event patterns, the jam is still received at the Error minimum.
        Assert.True(NotifRules.Receives(Dest("a", min: "Error"), jam));
        // "printers.*" does not match "printer.jam", even at the Info minimum.
        Assert.False(NotifRules.Receives(Dest("a", min: "Info", types: "printers.*"), jam));
        Assert.False(NotifRules.Receives(Dest("a", enabled: false), jam));
        // An unknown severity name ranks 0.
        Assert.Equal(0, NotifRules.SeverityRank("loud"));
        // The status "sent" in lower case still counts as success.
        Assert.True(NotifRules.Describe(new TestResult("sent")).Ok);
        // The "[smtp_auth] " prefix is dropped from the detail, which is kept in brackets after
        // the advice.
        Assert.Equal(("The mail server refused the user name or password. Check them and try again. (535 denied)", false),
            NotifRules.Describe(new TestResult("Rejected", "[smtp_auth] 535 denied", "smtp_auth")));
        Assert.StartsWith("That link or key is no longer valid.", NotifRules.Describe(new TestResult("Gone")).Text);
    }
}

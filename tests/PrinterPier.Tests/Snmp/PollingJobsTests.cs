/*
 * Runs polling, alerts, network scans, profile tests and custom counters over real SNMP against
 * local printer processes that a shell script starts and stops. StandIns starts the needed
 * instances for the span of a using block. Lab builds an engine on a fresh temporary folder with
 * the free plan, two profiles and their secrets. It also acts as the notification publisher, so
 * tests can inspect what was published. Poll forces a full round, and Line reads back the status
 * line of the first configured printer.
 */
using System.Diagnostics;
using System.Text.Json;
using PrinterPier.Core.Config;
using PrinterPier.Core.Control;
using PrinterPier.Core.Engine;
using PrinterPier.Core.Licensing;
using PrinterPier.Core.Printers;
using PrinterPier.Core.Snmp;
using TelteFen.NotificationCentral;
using TelteFen.NotificationCentral.Client;
using TelteFen.NotificationCentral.Local;

namespace PrinterPier.Tests.Snmp;

/// <summary>The polling, scan and profile-test jobs through PollEngine and ControlServer on a data folder of their
/// own, with SharpSnmpClient reading the printer stand-ins on 127.0.0.20 and 127.0.0.21 (127.0.0.22 stays silent).</summary>
public sealed class PollingJobsTests
{
    /// <summary>
    /// A free plan with neither chat alerts nor the monthly report, shared by the engine and the
    /// control server.
    /// </summary>
    private sealed class FreeGate : ILicenseGate
    {
        public Plan Plan { get; } = new("Free", PlanPolicy.FreePrinters, ChatAlerts: false, MonthlyReport: false);
        public string Text => "Free (test)";
        public Task RefreshAsync() => Task.CompletedTask;
    }

    internal static void Printer(string command, string instance)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test binaries until a folder holds stubs/printer/printer.sh, and
        // throws once a folder has no parent.
        while (!File.Exists(Path.Combine(dir.FullName, "stubs", "printer", "printer.sh")))
            dir = dir.Parent ?? throw new FileNotFoundException("stubs/printer/printer.sh");
        var p = Process.Start(new ProcessStartInfo("/bin/sh") { ArgumentList = { Path.Combine(dir.FullName, "stubs", "printer", "printer.sh"), command, instance }, RedirectStandardError = true })!;
        // Standard error is read to the end before waiting, which keeps a full pipe from stalling
        // the script. It also becomes the failure message when the exit code is not 0.
        var error = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, $"printer.sh {command} {instance}: {error}");
    }

    private sealed class StandIns : IDisposable
    {
        private readonly string[] _n;
        public StandIns(params string[] n) { _n = n; foreach (var i in n) Printer("start", i); }
        public void Dispose() { foreach (var i in _n) Printer("stop", i); }
    }

    /// <summary>An engine with the profiles "lab" (v2c) and "lab3" (v3 labuser), recording what it publishes.</summary>
    private sealed class Lab : INotificationPublisher, IDisposable
    {
        /// <summary>
        /// A fresh folder per Lab keeps settings, state, history and secrets apart from the default
        /// data folder and from other tests.
        /// </summary>
        public DataFolders Folders { get; } = new(Path.Combine(Path.GetTempPath(), "pp-poll-" + Guid.NewGuid().ToString("N")));
        public string Secrets => Folders.CredentialFile;
        public List<EventRequest> Published { get; } = [];
        public PollEngine Engine { get; }

        public Lab(params PrinterConfig[] printers)
        {
            // The secrets are written first, at the same credential path the engine is given.
            SaveSecrets();
            Engine = new PollEngine(Folders, new SharpSnmpClient(), this, new FreeGate(), "test", credentialPath: Secrets);
            // A one-second timeout with no retries makes the silent instance fail quickly.
            Engine.UpdateSettings(s =>
            {
                (s.SnmpTimeoutSeconds, s.SnmpRetries) = (1, 0);
                s.Profiles.AddRange([new() { Name = "lab" }, new() { Name = "lab3", Version = SnmpVersion.V3, UserName = "labuser", Auth = SnmpAuth.SHA1, Priv = SnmpPriv.AES128 }]);
                s.Printers.AddRange(printers);
                return 0;
            }, out var problems);
            Assert.Empty(problems);
        }

        /// <summary>
        /// Tests call this again to change the v3 auth secret, and the next poll picks up the
        /// rewritten file.
        /// </summary>
        public void SaveSecrets(string auth = "labpass123") => CredentialStore.Save(new() { [CredentialStore.CommunityKey("lab")] = "public",
            [CredentialStore.AuthKey("lab3")] = auth, [CredentialStore.PrivKey("lab3")] = "labpriv123" }, Secrets);
        /// <summary>
        /// Each event is added under the lock and accepted.
        /// </summary>
        public bool TryPublish(EventRequest e) { lock (Published) Published.Add(e); return true; }
        public Task Poll() => Engine.RoundAsync(force: true, CancellationToken.None);
        public PrinterStatusLine Line => Engine.BuildStatus().Printers[0];
        public Task<DiscoveryStatus> Scan(string text) => Engine.DiscoverAsync(text, addFound: true, CancellationToken.None);
        public void Dispose() => Directory.Delete(Folders.Root, recursive: true);
    }

    /// <summary>
    /// Each Office printer uses the loopback address ending in the instance number.
    /// </summary>
    private static PrinterConfig Office(string n, string profile = "lab") => new() { Name = "Office", Address = "127.0.0." + n, ProfileName = profile };

    [Fact]
    public async Task A_poll_reads_the_printer_and_a_confirmed_alert_is_published_logged_and_kept_in_history()
    {
        using var printer = new StandIns("20");
        using var lab = new Lab(Office("20"));
        await lab.Poll();
        var line = lab.Line;
        Assert.Equal(("Idle", "PierJet 4200 MFP", "PP-SN-00020"), (line.Status, line.Model, line.Serial));
        Assert.Equal(new MeterReading(19134, 12345, 6789, "Printer-MIB (markers)"), line.Meter);
        // Supply levels appear in order, and a supply without a percentage would show as −1.
        Assert.Equal([7, 45, 62, 80, 40], line.Supplies.Select(s => s.Percent ?? -1));
        // ConfirmPolls is 2, so the first poll raises nothing.
        Assert.Empty(line.OpenAlerts);

        await lab.Poll();
        string[] open = ["Office: Black Toner Cartridge is low (7%)", "Office: out of paper"];
        Assert.Equal(open, lab.Line.OpenAlerts);
        // Both alerts are published unresolved, toner first, and the event log keeps the same
        // titles in the same order.
        Assert.Equal([("printer.toner_low", false), ("printer.paper_out", false)], lab.Published.Select(e => (e.EventId, e.Resolved)));
        Assert.Equal(open, lab.Engine.Events.Recent().Select(e => e.Title));
        Assert.Equal("Empty: Tray 2.", lab.Engine.Events.Recent()[1].Text);

        // The scheduled pass takes this month's meter snapshot; the rounds wrote the history and state.
        await lab.Engine.RunScheduledAsync(CancellationToken.None);
        var now = DateTime.Now;
        // The snapshot holds the polled total of 19,134.
        Assert.Equal(19134, Assert.Single(lab.Engine.Snapshots.Load(now.Year, now.Month)!).Total);
        // Reading an hour on either side of now takes in both rounds.
        var history = lab.Engine.History.Read(DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddHours(1));
        Assert.Equal((true, 19134L), (history[0].Ok, history[0].Total));
        Assert.True(File.Exists(lab.Folders.StateFile));
    }

    [Fact]
    public async Task A_v3_printer_with_a_wrong_password_is_refused_and_a_stopped_one_goes_offline_then_back_to_normal()
    {
        using var printer = new StandIns("21");
        using var lab = new Lab(Office("21", "lab3"));
        await lab.Poll();
        Assert.Equal("Idle", lab.Line.Status);
        // The wrong auth secret takes effect on the very next poll.
        lab.SaveSecrets(auth: "wrongpass1");
        await lab.Poll();
        Assert.Equal("Access refused", lab.Line.Status);
        lab.SaveSecrets();
        await lab.Poll();

        Printer("stop", "21");
        var seen = new List<string>();
        for (var i = 0; i < 3; i++) { await lab.Poll(); seen.Add(lab.Line.Status); }
        // Two failed polls show not answering, and the third turns the printer offline and opens
        // the alert.
        Assert.Equal(["Not answering", "Not answering", "Offline"], seen);
        Assert.Contains("Office is offline", lab.Line.OpenAlerts);

        Printer("start", "21");
        await lab.Poll();
        Assert.Equal("Idle", lab.Line.Status);
        Assert.DoesNotContain("Office is offline", lab.Line.OpenAlerts);
        // The offline event is published once when opened and once, resolved, when the printer
        // answers again.
        Assert.Equal([false, true], lab.Published.Where(e => e.EventId == "printer.offline").Select(e => e.Resolved));
        var resolved = lab.Engine.Events.Recent().First(e => e.Kind == "printer.offline");
        Assert.True(resolved.Resolved);
        Assert.StartsWith("Back to normal: ", resolved.Text);
    }

    [Fact]
    public async Task Scan_asks_for_a_profile_first_adds_each_printer_once_and_refuses_a_bad_range()
    {
        using var printers = new StandIns("20", "21");
        // The stand-in on 127.0.0.21 is already watched under another address.
        using var lab = new Lab(new PrinterConfig { Name = "Old address", Address = "127.0.0.9", ProfileName = "lab", Serial = "PP-SN-00021" });
        File.Delete(lab.Secrets);
        // With the credential file gone, no profile resolves, so the scan asks for one even though
        // lab is in the settings.
        Assert.StartsWith("Add an SNMP profile first", (await lab.Scan("127.0.0.20-22")).Message);

        lab.SaveSecrets();
        // Instances 20 and 21 answer and 22 stays silent. Only 20 is new, because 21 matches the
        // watched serial.
        Assert.Equal("Found 2 printer(s), added 1 new.", (await lab.Scan("127.0.0.20-22")).Message);
        Assert.Equal(["127.0.0.20", "127.0.0.21"], lab.Engine.LastFound.Select(f => f.Address));
        Assert.Equal("Found 2 printer(s), added 0 new.", (await lab.Scan("127.0.0.20-22")).Message);
        var added = Assert.Single(lab.Engine.Settings.Printers, p => p.Address == "127.0.0.20");
        Assert.Equal(("printer-20", "PP-SN-00020", "lab"), (added.Name, added.Serial, added.ProfileName));
        // Two printers remain, with no second entry for serial 21.
        Assert.Equal(2, lab.Engine.Settings.Printers.Count);

        // A range written high to low is refused, and the message quotes its text.
        Assert.Equal("\"127.0.0.22-20\": the range ends before it starts.", (await lab.Scan("127.0.0.22-20")).Message);
    }

    [Fact]
    public async Task Profile_test_returns_the_reading_of_a_form_profile_without_saving_anything()
    {
        using var printer = new StandIns("20");
        using var lab = new Lab();
        using var notifications = new LocalNotificationService(Path.Combine(lab.Folders.Root, "Notifications"));
        var control = new ControlServer(lab.Engine, notifications, new FreeGate(), credentialPath: lab.Secrets);
        var form = new SnmpProfile { Name = "form", Version = SnmpVersion.V3, UserName = "labuser", Auth = SnmpAuth.SHA1, Priv = SnmpPriv.AES128 };
        // The profile and both of its secrets travel only in the request.
        var request = new ControlRequest { Op = "profile.test", Args = JsonSerializer.SerializeToElement(new ProfileTest("127.0.0.20", "", form, null, "labpass123", "labpriv123"), ControlJson.Options) };
        // The settings file is read now so it can be compared with its text after the request.
        var settings = File.ReadAllText(lab.Folders.SettingsFile);

        var response = await control.HandleLineAsync(JsonSerializer.Serialize(request, ControlJson.Options), admin: true, CancellationToken.None);

        Assert.True(response.Ok, response.Error);
        var reading = response.Data!.Value.Deserialize<PrinterReading>(ControlJson.Options)!;
        Assert.Equal((true, "PP-SN-00020", 19134L), (reading.Reachable, reading.Serial, reading.Meter.Total));
        Assert.Equal(settings, File.ReadAllText(lab.Folders.SettingsFile));
        // No credential key mentions the form profile.
        Assert.DoesNotContain(CredentialStore.Load(lab.Secrets).Keys, k => k.Contains("form"));
    }

    [Fact]
    public async Task Custom_counter_OIDs_are_read_over_the_standard_meter()
    {
        using var printer = new StandIns("20");
        // The first marker's life count as the total and the second's as colour: black is what is left.
        var office = Office("20");
        (office.TotalCounterOid, office.ColorCounterOid) = (".1.3.6.1.2.1.43.10.2.1.4.1.1", "1.3.6.1.2.1.43.10.2.1.4.1.2");
        // The total OID begins with a dot and the color OID does not, and both forms are read.
        using var lab = new Lab(office);
        await lab.Poll();
        // Black is 12,345 − 6,789 = 5,556, and the source names the custom OIDs.
        Assert.Equal(new MeterReading(12345, 5556, 6789, "custom OIDs"), lab.Line.Meter);
    }
}

/*
 * Dispatches the service executable's subcommands. RunAsync picks a handler from the first
 * argument, and for some commands from the second as well. Each handler reads its arguments, and
 * some read secrets from standard input. A handler then either calls the service through a new
 * ControlClient with a named operation such as "printer.add", or reads the status file directly,
 * and prints a short result to the given writer. Handlers return a process exit code, 0 for
 * success and 1 for bad usage, a refusal or a failed send. Control, notification and number-format
 * errors are caught once in RunAsync and printed as a single "Refused:" line.
 */
using PrinterPier.Core.Config;
using PrinterPier.Core.Control;
using PrinterPier.Core.Engine;
using PrinterPier.Core.Licensing;
using PrinterPier.Core.Logging;
using PrinterPier.Core.Printers;
using PrinterPier.Core.ReportMail;
using PrinterPier.Core.Snmp;

namespace PrinterPier.Svc;

/// <summary>
/// Plain subcommands of the service executable, for anyone at a command
/// prompt: `printerpier-svc.exe status`, `license status`, `printer list`,
/// `profile set Name v3 UserName Sha256 Aes256`, and the rest. Changes are
/// sent to the running service, so an elevated prompt is required. Secrets
/// are read as lines from standard input, never from the command line.
/// </summary>
public static class Cli
{
    /// <summary>
    /// First arguments that IsCommand accepts, matched after lowercasing, so `STATUS` counts.
    /// `profile` and `settings` are listed even though RunAsync handles only certain second words
    /// for them; any other shape falls through to help.
    /// </summary>
    private static readonly string[] Commands =
        ["license", "status", "profile", "printer", "scan", "report", "notify", "settings", "--version", "--help", "-h"];

    /// <summary>
    /// True only when there is a first argument and it is one of Commands. An empty array gives
    /// false, which protects RunAsync, since RunAsync reads args[0] without checking the length.
    /// </summary>
    public static bool IsCommand(string[] args)
        => args.Length > 0 && Commands.Contains(args[0].ToLowerInvariant());

    /// <summary>
    /// All output, refusals included, goes to o, and the return value is the exit code. args must
    /// hold at least one element.
    /// </summary>
    public static async Task<int> RunAsync(string[] args, TextWriter o)
    {
        try
        {
            // The `when` guards make a command that is too short skip its case and reach default,
            // which prints help and returns 1. For example, `profile set` with no name has two
            // arguments, so it fails both profile cases.
            switch (args[0].ToLowerInvariant())
            {
                case "--version":
                    o.WriteLine(AutoTicketLogging.CurrentVersion());
                    return 0;

                case "status":
                    return PrintStatus(o);

                // AppLicense.Initialize is called only on this path. PrintStatus takes its licence
                // text from the status file instead.
                case "license" when args.Length >= 2:
                    AppLicense.Initialize();
                    return await LicenseAsync(args, o);

                // `profile set` needs at least a name. If no version follows, ProfileSetAsync uses
                // v2c.
                case "profile" when args.Length >= 3 && args[1] == "set":
                    return await ProfileSetAsync(args, o);
                case "profile" when args.Length >= 2 && args[1] == "list":
                    return await ProfileListAsync(o);

                case "printer" when args.Length >= 2:
                    return await PrinterAsync(args, o);

                case "scan" when args.Length >= 2:
                    return await ScanAsync(args, o);

                case "report" when args.Length >= 2:
                    return await ReportAsync(args, o);

                case "notify" when args.Length >= 2:
                    return await NotifyAsync(args, o);

                case "settings" when args.Length >= 3 && args[1] == "set":
                    return await SettingsSetAsync(args, o);

                default:
                    Help(o);
                    // Help is printed for the help flags and for anything unrecognised. Only
                    // `--help` and `-h` exit 0, so `printer` alone exits 1.
                    return args[0].ToLowerInvariant() is "--help" or "-h" ? 0 : 1;
            }
        }
        catch (ControlException ex)
        {
            // ControlException covers refusals from the control calls and the unknown-setting
            // throw in SettingsSetAsync. When NeedsAdmin is set, a hint is added to rerun from an
            // elevated prompt.
            o.WriteLine("Refused: " + ex.Message + (ex.NeedsAdmin ? " (run this from an elevated prompt)" : ""));
            return 1;
        }
        catch (TelteFen.NotificationCentral.Client.NotificationCentralException ex)
        {
            // Detail is shown when present; otherwise the error string is shown.
            o.WriteLine("Refused: " + (ex.Detail ?? ex.Error));
            return 1;
        }
        // A setting that takes a number was given something else.
        catch (Exception ex) when (ex is FormatException or OverflowException)
        {
            o.WriteLine("Refused: The value must be a whole number.");
            return 1;
        }
    }

    /// <summary>
    /// Keep this text in step with the cases in the handlers. It is printed for any unmatched
    /// command, and also by PrinterAsync, NotifyAsync and SettingsSetAsync on bad input.
    /// </summary>
    private static void Help(TextWriter o)
    {
        o.WriteLine("PrinterPier service. Commands (changes need an elevated prompt; secrets come from standard input):");
        o.WriteLine("  printerpier-svc.exe status                                    what the running service reports");
        o.WriteLine("  printerpier-svc.exe license status|trial EMAIL|activate KEY EMAIL|import FILE");
        o.WriteLine("  printerpier-svc.exe profile set NAME v1|v2c            (community on standard input)");
        o.WriteLine("  printerpier-svc.exe profile set NAME v3 USER AUTH PRIV  (AUTH none|md5|sha1|sha256|sha384|sha512, PRIV none|des|aes128|aes192|aes256; auth password, then privacy password, one per line on standard input)");
        o.WriteLine("  printerpier-svc.exe profile list");
        o.WriteLine("  printerpier-svc.exe printer list | add ADDRESS[:PORT] PROFILE [NAME] | remove ADDRESS | poll");
        o.WriteLine("  printerpier-svc.exe scan \"192.168.1.0/24, 10.0.0.5-40\" [--add]");
        o.WriteLine("  printerpier-svc.exe report yyyy-MM | report to-date");
        o.WriteLine("  printerpier-svc.exe report mail status | set --mode off|own|solmevio [--destination ID|NAME|all] | test [--destination ID|NAME|--solmevio] | send yyyy-MM   (mail the report, PDF + Excel attached, through your own mail server or sent by SOLMEVIO)");
        o.WriteLine("  printerpier-svc.exe report mail recipients list | add ADDRESS | remove ID | resend ID   (who SOLMEVIO sends the report to; each person must confirm by email first)");
        o.WriteLine("  printerpier-svc.exe notify list | smtp NAME HOST PORT starttls|ssl|none FROM TO[,TO...] [USER]   (SMTP password on standard input) | teams|slack|discord|webhook NAME   (the URL on standard input) | test NAME | delete NAME");
        o.WriteLine("  printerpier-svc.exe settings set toner-percent|poll-minutes|offline-polls|confirm-polls|report-hour|report-title|report-folder VALUE");
    }

    /// <summary>
    /// Reads the status file rather than calling the service, so it still reports when the service
    /// is stopped. It exits 0 only when the heartbeat counts as alive.
    /// </summary>
    private static int PrintStatus(TextWriter o)
    {
        var status = StatusFile.Read();
        // A null read is reported as the service never having run, and exits 1 without printing
        // anything else.
        if (status is null)
        {
            o.WriteLine("The service has not written a status yet (it has never run on this computer).");
            return 1;
        }

        // Liveness is judged from the recorded heartbeat against the current UTC time. A stale
        // status still prints in full, but the service is shown as NOT running and the exit code
        // is 1.
        bool alive = StatusFile.IsServiceAlive(status, DateTimeOffset.UtcNow);
        o.WriteLine($"Service: {(alive ? "running" : "NOT running")} (version {status.Version}, last heartbeat {status.HeartbeatUtc:u})");
        // A null MaxPrinters is printed as "no printer limit" instead of a count.
        o.WriteLine($"Plan: {status.PlanName}{(status.MaxPrinters is { } max ? $", up to {max} printers" : ", no printer limit")} - {status.LicenseText}");
        foreach (var p in status.Printers)
        {
            // Meter values that are missing print as `-`. When the printer reports only a total,
            // the black and color split is replaced by MeterReading.TotalOnlyText.
            o.WriteLine($"  {p.Name} [{p.Address}] {p.Status}; {p.Model}; pages {p.Meter.Total?.ToString() ?? "-"} (" +
                        (p.Meter.TotalOnly ? MeterReading.TotalOnlyText : $"black {p.Meter.Black?.ToString() ?? "-"}, color {p.Meter.Color?.ToString() ?? "-"}") + ")");
            // Only ink and toner kinds are listed. Other supplies are
            // left out.
            foreach (var supply in p.Supplies.Where(x => x.Kind is SupplyKind.Toner or SupplyKind.Ink))
                o.WriteLine($"      {supply.Description}: {(supply.Percent is { } percent ? percent + "%" : "unknown")}");
            foreach (string alert in p.OpenAlerts)
                o.WriteLine("      ALERT: " + alert);
        }
        foreach (string problem in status.Problems)
            o.WriteLine("Problem: " + problem);
        // The last report line appears only once a report month has been recorded.
        if (status.LastReportMonth is not null)
            o.WriteLine("Last report: " + status.LastReportMonth + " in " + status.LastReportFolder);
        o.WriteLine("Report mail: " + status.ReportMailMode);
        // Only the three most recent months of the report mail history are shown (the list is
        // newest first).
        foreach (var month in status.ReportMailMonths.Take(3))
            o.WriteLine($"  {month.MonthName}: {month.Status}. {month.Reason}");
        // While a scan runs this shows done/total, for example `running 40/254`. Otherwise it
        // shows the scan's last message, or `none yet` when that is null.
        o.WriteLine("Scan: " + (status.Discovery.Running ? $"running {status.Discovery.Done}/{status.Discovery.Total}" : status.Discovery.Message ?? "none yet"));
        return alive ? 0 : 1;
    }

    /// <summary>
    /// The subcommand word is compared case-insensitively. The email, key and file path after it
    /// are passed on exactly as typed. The trial, activate and import branches each return an (ok,
    /// message) pair, which PrintResult prints.
    /// </summary>
    private static async Task<int> LicenseAsync(string[] args, TextWriter o)
    {
        switch (args[1].ToLowerInvariant())
        {
            case "status":
                o.WriteLine(AppLicense.StatusText());
                // The exit code reports whether the current licence allows the service to run, so
                // a script can test it without reading the text.
                return AppLicense.IsAllowedToRun ? 0 : 1;
            case "trial" when args.Length >= 3:
                var trial = await AppLicense.StartTrialAsync(args[2]);
                return PrintResult(o, trial);
            case "activate" when args.Length >= 4:
                var activated = await AppLicense.ActivateAsync(args[2], args[3]);
                return PrintResult(o, activated);
            case "import" when args.Length >= 3:
                var imported = await AppLicense.ImportLicenseFileAsync(args[2]);
                return PrintResult(o, imported);
            default:
                o.WriteLine("Usage: license status | trial EMAIL | activate KEY EMAIL | import FILE");
                return 1;
        }
    }

    /// <summary>
    /// On success it prints the fresh licence status rather than the returned message. On failure
    /// it prints the message after "Refused:".
    /// </summary>
    private static int PrintResult(TextWriter o, (bool ok, string message) result)
    {
        o.WriteLine(result.ok ? "Done. " + AppLicense.StatusText() : "Refused: " + result.message);
        return result.ok ? 0 : 1;
    }

    /// <summary>
    /// Reads standard input to the end, splits it on newlines, strips a trailing carriage return
    /// and drops empty lines. For example, "secret", a blank line, then "priv" gives two entries.
    /// So a secret cannot be empty, and an interactive prompt waits until input is closed.
    /// </summary>
    private static List<string> StdinLines()
        => Console.In.ReadToEnd().Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToList();

    /// <summary>
    /// Builds the profile from the arguments, takes its secrets from standard input and sends both
    /// to "profile.save". The secrets travel next to the profile rather than inside it. Any secret
    /// that was not read stays null.
    /// </summary>
    private static async Task<int> ProfileSetAsync(string[] args, TextWriter o)
    {
        var name = args[2];
        // The version word is lowercased, so `V3` is accepted. Without it the profile is v2c.
        var version = args.Length > 3 ? args[3].ToLowerInvariant() : "v2c";
        var lines = StdinLines();
        var profile = new SnmpProfile { Name = name };
        string? community = null, auth = null, priv = null;

        if (version is "v1" or "v2c")
        {
            profile.Version = version == "v1" ? SnmpVersion.V1 : SnmpVersion.V2c;
            // The community is the first non-empty input line, or null when none was given.
            community = lines.FirstOrDefault();
        }
        else if (version == "v3" && args.Length >= 7 && Enum.TryParse<SnmpAuth>(args[5], true, out var authKind) && Enum.TryParse<SnmpPriv>(args[6], true, out var privKind))
        {
            // Reached only for v3 when user, auth and priv are all present and both kinds parse
            // case-insensitively as enum names. A misspelled kind such as `sha265` falls through
            // to usage.
            profile.Version = SnmpVersion.V3;
            profile.UserName = args[4];
            profile.Auth = authKind;
            profile.Priv = privKind;
            // Passwords are taken in order, skipping any kind set to None. With auth Sha256 and
            // priv Aes256, line one is the auth password and line two the privacy password. With
            // auth None and priv Aes256, line one is the privacy password. A missing line leaves
            // the value null.
            int index = 0;
            if (profile.Auth != SnmpAuth.None) auth = lines.ElementAtOrDefault(index++);
            if (profile.Priv != SnmpPriv.None) priv = lines.ElementAtOrDefault(index);
        }
        else
        {
            o.WriteLine("Usage: profile set NAME v1|v2c  or  profile set NAME v3 USER AUTH PRIV");
            return 1;
        }

        // The call is made only after parsing succeeds. A refusal from the service reaches the
        // ControlException handler in RunAsync.
        await new ControlClient().CallAsync("profile.save", new ProfileSave(profile, community, auth, priv));
        o.WriteLine($"Saved the profile \"{name}\" (secrets stored encrypted).");
        return 0;
    }

    private static async Task<int> ProfileListAsync(TextWriter o)
    {
        // A null reply is treated as an empty list, so nothing prints and the exit code is still
        // 0.
        var profiles = await new ControlClient().CallAsync<List<ProfileInfo>>("profile.list") ?? [];
        // v3 lines add the user and both kinds. HasSecret marks profiles whose secret is MISSING.
        foreach (var p in profiles)
            o.WriteLine($"{p.Profile.Name}: {p.Profile.Version}" +
                        $"{(p.Profile.Version == SnmpVersion.V3 ? $" user {p.Profile.UserName} auth {p.Profile.Auth} priv {p.Profile.Priv}" : "")}; secret {(p.HasSecret ? "saved" : "MISSING")}");
        return 0;
    }

    private static async Task<int> PrinterAsync(string[] args, TextWriter o)
    {
        var client = new ControlClient();
        switch (args[1].ToLowerInvariant())
        {
            case "add" when args.Length >= 4:
                // The address is sent as typed, including any :PORT. When no name is given, an
                // empty name is sent.
                await client.CallAsync("printer.add", new PrinterConfig { Address = args[2], ProfileName = args[3], Name = args.Length > 4 ? args[4] : "" });
                o.WriteLine("Added.");
                return 0;
            case "remove" when args.Length >= 3:
                // Removal goes by printer id, so this fetches the settings and finds the printer
                // by address. The match ignores case but is otherwise exact, so the address must
                // be given in the same form as it was stored. Only the first match is removed.
                var settings = await client.CallAsync<Settings>("settings.get");
                var printer = settings?.Printers.FirstOrDefault(p => string.Equals(p.Address, args[2], StringComparison.OrdinalIgnoreCase));
                if (printer is null) { o.WriteLine("No printer with that address."); return 1; }
                await client.CallAsync("printer.remove", new IdArg(printer.Id));
                o.WriteLine("Removed.");
                return 0;
            case "list":
                var current = await client.CallAsync<Settings>("settings.get");
                foreach (var p in current?.Printers ?? [])
                    o.WriteLine($"{p.Address}  {p.DisplayName}  profile {p.ProfileName}  {(p.Enabled ? "on" : "off")}");
                return 0;
            case "poll":
                // "Polled." is printed once the call returns; no results are shown here.
                await client.CallAsync("printer.pollnow");
                o.WriteLine("Polled.");
                return 0;
            default:
                Help(o); return 1;
        }
    }

    /// <summary>
    /// Starts discovery with the range text exactly as typed. It then watches the status file for
    /// completion instead of waiting on the call.
    /// </summary>
    private static async Task<int> ScanAsync(string[] args, TextWriter o)
    {
        var client = new ControlClient();
        // `--add` may appear anywhere after the range, but this match is case-sensitive, unlike
        // `--solmevio`.
        await client.CallAsync("discover.start", new DiscoverRequest(args[1], args.Contains("--add")));

        // Poll the status until the scan has finished, then show its message.
        for (int i = 0; i < 600; i++)
        {
            // Up to 600 one-second waits, about ten minutes, before giving up with exit 1.
            await Task.Delay(1000);
            var status = StatusFile.Read();
            // A finished scan counts only if it ended within the elapsed wait plus a margin. On
            // pass i, about i+1 seconds after the start, the cutoff is now minus i+2 seconds. For
            // example, at i = 4 it must have finished in the last 6 seconds. This stops an earlier
            // scan's result from being taken as this one's.
            if (status is not null && !status.Discovery.Running && status.Discovery.FinishedUtc > DateTimeOffset.UtcNow.AddSeconds(-i - 2))
            {
                o.WriteLine(status.Discovery.Message);
                // Exit 0 only when the scan found at least one printer.
                return status.Discovery.Found > 0 ? 0 : 1;
            }
        }
        o.WriteLine("The scan is still running; check `status`.");
        return 1;
    }

    private static async Task<int> ReportAsync(string[] args, TextWriter o)
    {
        // `report mail ...` goes to the report mail, not the monthly PDF.
        if (args[1].Equals("mail", StringComparison.OrdinalIgnoreCase))
            return await ReportMailAsync(args, o);

        // Local time decides what the current month is for `to-date`.
        var now = DateTime.Now;
        int year = 0, month = 0;
        bool toDate = false;
        if (args[1].Equals("to-date", StringComparison.OrdinalIgnoreCase))
        {
            // `to-date` sends the current year and month with the toDate flag set. A parsed
            // `yyyy-MM` sends that month with the flag cleared.
            toDate = true; year = now.Year; month = now.Month;
        }
        else if (DateTime.TryParseExact(args[1], "yyyy-MM", null, System.Globalization.DateTimeStyles.None, out var m))
        {
            (year, month) = (m.Year, m.Month);
        }
        else
        {
            o.WriteLine("Usage: report yyyy-MM | report to-date");
            return 1;
        }

        var result = await new ControlClient().CallAsync<ReportResult>("report.run", new ReportRequest(year, month, toDate));
        // The reply is assumed to be non-null. The PDF and Excel paths are printed on their own
        // lines so a script can pick them up.
        o.WriteLine($"{result!.Month}: {result.Printers} printers, {result.PagesText}");
        o.WriteLine(result.Pdf);
        o.WriteLine(result.Xlsx);
        return 0;
    }

    /// <summary>
    /// The report mail from the command prompt: its picture
    /// (`report mail status`), its mode and the destination that takes it
    /// (`report mail set --mode off|own|solmevio --destination ID|NAME|all`), a
    /// test send (`report mail test [--destination ID|NAME|--solmevio]`), the mail
    /// for one finished month (`report mail send yyyy-MM`) and the SOLMEVIO
    /// recipients (`report mail recipients list|add|remove|resend`).
    /// </summary>
    private static async Task<int> ReportMailAsync(string[] args, TextWriter o)
    {
        var client = new ControlClient();
        // `report mail` with no third word shows the status.
        switch (args.Length > 2 ? args[2].ToLowerInvariant() : "status")
        {
            case "set":
            {
                var mode = OptionValue(args, "--mode")?.ToLowerInvariant();
                // The mode word is lowercased, and both `own` and `ownsmtp` mean OwnSmtp. A
                // missing or unknown `--mode` gives null, which prints usage.
                ReportMailMode? parsed = mode switch { "off" => ReportMailMode.Off, "own" or "ownsmtp" => ReportMailMode.OwnSmtp, "solmevio" => ReportMailMode.Solmevio, _ => null };
                if (parsed is null) { o.WriteLine("Usage: report mail set --mode off|own|solmevio [--destination ID|NAME|all]"); return 1; }
                // The destination is resolved before saving, so a bad name stops the command
                // without changing the mode. A null id means every destination.
                var destination = await ResolveDestinationAsync(args, client, o);
                if (!destination.ok) return 1;
                var saved = await client.CallAsync<ReportMailInfo>("reportmail.set", new ReportMailSet(parsed.Value, destination.id));
                o.WriteLine($"Saved. Report mail: {saved!.Mode}.");
                // The saved reply may carry a note, which is printed only when it is not empty.
                if (saved.Note.Length > 0) o.WriteLine(saved.Note);
                return 0;
            }
            case "status":
            {
                // A single destination id is shown by its name from the same reply. If that id is
                // not in the list, the raw Guid is printed instead.
                var info = (await client.CallAsync<ReportMailInfo>("reportmail.get"))!;
                o.WriteLine($"Report mail: {info.Mode}" +
                    (info.DestinationId is { } only ? $" (destination {info.Destinations.FirstOrDefault(d => d.Id == only)?.Name ?? only.ToString()})"
                     : info.Mode == ReportMailMode.OwnSmtp ? " (every Email destination that takes the report)" : ""));
                if (info.Note.Length > 0) o.WriteLine(info.Note);
                foreach (var d in info.Destinations)
                    o.WriteLine($"  Email destination {d.Name}: {(d.Enabled ? "on" : "OFF")}, {(d.ReceivesReport ? "takes the monthly report" : "does not take the monthly report")}");
                foreach (var month in info.Months)
                    o.WriteLine($"  {month.MonthName}: {month.Status}. {month.Reason}");
                return 0;
            }
            case "test":
            {
                // The `--solmevio` flag is matched case-insensitively.
                bool solmevio = args.Any(a => a.Equals("--solmevio", StringComparison.OrdinalIgnoreCase));
                // `--solmevio` skips the destination lookup and sends a null id, so any
                // `--destination` given alongside it is ignored.
                var destination = solmevio ? (ok: true, id: null) : await ResolveDestinationAsync(args, client, o);
                if (!destination.ok) return 1;
                var result = await client.CallAsync<ReportMailTestResult>("reportmail.test", new ReportMailTestRequest(destination.id, solmevio));
                o.WriteLine(result!.Message);
                // Only the outcome string `Sent` counts as success, and any other outcome exits 1.
                return result.Outcome == "Sent" ? 0 : 1;
            }
            // A `send` with a missing or unparsable month skips this case and prints the general
            // usage line.
            case "send" when args.Length >= 4 && DateTime.TryParseExact(args[3], "yyyy-MM", null, System.Globalization.DateTimeStyles.None, out var month):
            {
                // The reply describes the month's mail, and only the status `Sent` exits 0.
                var result = await client.CallAsync<ReportMailMonth>("report.mail", new ReportMailSendRequest(month.Year, month.Month));
                o.WriteLine($"{result!.MonthName}: {result.Status}. {result.Reason}");
                return result.Status == "Sent" ? 0 : 1;
            }
            case "recipients":
            {
                SolmevioRecipientList? r;
                // `recipients` with no fourth word lists them.
                switch (args.Length > 3 ? args[3].ToLowerInvariant() : "list")
                {
                    case "list":
                        r = await client.CallAsync<SolmevioRecipientList>("reportmail.recipients");
                        break;
                    case "add" when args.Length >= 5:
                        r = await client.CallAsync<SolmevioRecipientList>("reportmail.recipient.add", new SolmevioAddress(args[4]));
                        break;
                    // `remove` and `resend` need an id that parses as a Guid; otherwise the
                    // recipients usage line is printed.
                    case "remove" when args.Length >= 5 && Guid.TryParse(args[4], out var recipientId):
                        r = await client.CallAsync<SolmevioRecipientList>("reportmail.recipient.remove", new IdArg(recipientId));
                        break;
                    case "resend" when args.Length >= 5 && Guid.TryParse(args[4], out var recipientId):
                        r = await client.CallAsync<SolmevioRecipientList>("reportmail.recipient.resend", new IdArg(recipientId));
                        break;
                    default:
                        o.WriteLine("Usage: report mail recipients list | add ADDRESS | remove ID | resend ID");
                        return 1;
                }
                // Each branch gets back the full current list, which is printed the same way after
                // any message.
                if (r!.Message.Length > 0) o.WriteLine(r.Message);
                // An empty list adds the explanation for the `no_recipients` failure code.
                if (r.Items.Count == 0) o.WriteLine("No recipients yet. " + ReportMailText.Failure("no_recipients", true));
                foreach (var item in r.Items)
                    o.WriteLine($"  {item.Id}  {item.Address}  {item.State}: {item.Text}");
                return 0;
            }
            default:
                o.WriteLine("Usage: report mail status | set --mode off|own|solmevio [--destination ID|NAME|all] | test [--destination ID|NAME|--solmevio] | send yyyy-MM | recipients list|add ADDRESS|remove ID|resend ID");
                return 1;
        }
    }

    /// <summary>The value that follows the named option, or null when the
    /// option is absent or has nothing after it.</summary>
    private static string? OptionValue(string[] args, string name)
    {
        // The first occurrence wins, and an option given as the last argument yields null. The
        // next argument is taken even if it is itself an option, so `--destination --solmevio`
        // yields `--solmevio`.
        int index = Array.FindIndex(args, a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }

    /// <summary>Which destination takes the report mail: none named (or
    /// `--destination all`) means every one; otherwise the destination with
    /// that id or name, looked up in the service's list.</summary>
    private static async Task<(bool ok, Guid? id)> ResolveDestinationAsync(string[] args, ControlClient client, TextWriter o)
    {
        string? named = OptionValue(args, "--destination");
        // Nothing named, or `all`, returns success with a null id without asking the service.
        if (named is null || named.Equals("all", StringComparison.OrdinalIgnoreCase)) return (true, null);
        var info = await client.CallAsync<ReportMailInfo>("reportmail.get");
        // A value that parses as a Guid is matched only by id, never by name. Any other value is
        // matched by name, ignoring case, and the first match wins.
        var destination = Guid.TryParse(named, out var id)
            ? info!.Destinations.FirstOrDefault(d => d.Id == id)
            : info!.Destinations.FirstOrDefault(d => string.Equals(d.Name, named, StringComparison.OrdinalIgnoreCase));
        if (destination is null)
        {
            // With no destinations at all, the shared hint about needing one is printed. Otherwise
            // the known names are listed.
            o.WriteLine($"No Email (SMTP) destination with that name or id. " +
                        $"{(info.Destinations.Count == 0 ? ReportMailText.NeedsDestination : "Known: " + string.Join(", ", info.Destinations.Select(d => d.Name)))}");
            return (false, null);
        }
        return (true, destination.Id);
    }

    /// <summary>Named notification destinations: list them, add an SMTP server,
    /// a Teams, Slack or Discord endpoint or a webhook, delete one, and test
    /// one.</summary>
    private static async Task<int> NotifyAsync(string[] args, TextWriter o)
    {
        var client = new ControlClient();
        switch (args[1].ToLowerInvariant())
        {
            case "list":
            {
                // A null reply is treated as an empty list. A disabled destination shows OFF
                // followed by its reason.
                var rows = await client.CallAsync<List<TelteFen.NotificationCentral.Client.DestinationInfo>>("notif.list") ?? [];
                foreach (var d in rows)
                    o.WriteLine($"{d.Name}: {d.Kind} {d.TargetHint} {(d.Enabled ? "on" : "OFF " + d.DisabledReason)} last ok {d.LastSuccessUtc:u}");
                return 0;
            }
            case "smtp" when args.Length >= 8:
            {
                // The SMTP password is the first input line. When none is given it is null and is
                // passed to TryCreate as is.
                string? password = StdinLines().FirstOrDefault();
                // `ssl` maps to Implicit and `none` to None. Any other word, including `starttls`,
                // maps to StartTls.
                var security = args[5].ToLowerInvariant() switch { "ssl" => TelteFen.NotificationCentral.SmtpSecurity.Implicit, "none" => TelteFen.NotificationCentral.SmtpSecurity.None, _ => TelteFen.NotificationCentral.SmtpSecurity.StartTls };
                // Argument positions are 2 name, 3 host, 4 port, 5 security, 6 from, 7
                // comma-separated recipients and optional 8 user. A port that is not a number is
                // passed as 0. Validation errors come back in error and are printed as a refusal.
                if (!TelteFen.NotificationCentral.SmtpSettings.TryCreate(
                        args[3], int.TryParse(args[4], out var port) ? port : 0, security, args.Length > 8 ? args[8] : null, password,
                        args[6], "PrinterPier", args[7].Split(','), out var settings, out string error))
                { o.WriteLine("Refused: " + error); return 1; }
                // Every destination created here gets the same fixed values: "local", the
                // printer.* and report.* patterns, and "Warning". The SMTP target is the string
                // that settings.ToTarget produces.
                var created = await client.CallAsync<TelteFen.NotificationCentral.Client.CreatedDestination>("notif.create", new TelteFen.NotificationCentral.Client.CreateDestinationRequest(
                    "local", args[2], "Smtp", settings.ToTarget(), ["printer.*", "report.*"], "Warning"));
                o.WriteLine($"Added {created!.Destination.Name}.");
                return 0;
            }
            case "teams" or "webhook" or "slack" or "discord" when args.Length >= 3:
            {
                // The URL is the first non-empty input line.
                string url = StdinLines().FirstOrDefault() ?? "";
                if (string.IsNullOrEmpty(url)) { o.WriteLine("Refused: the Teams Workflows URL is read from standard input."); return 1; }
                // Maps the word to the kind name sent to the service; `teams` reaches the default
                // arm.
                var kind = args[1].ToLowerInvariant() switch { "webhook" => "Webhook", "slack" => "Slack", "discord" => "Discord", _ => "Teams" };
                var created = await client.CallAsync<TelteFen.NotificationCentral.Client.CreatedDestination>("notif.create", new TelteFen.NotificationCentral.Client.CreateDestinationRequest(
                    "local", args[2], kind, url, ["printer.*", "report.*"], "Warning"));
                o.WriteLine($"Added {created!.Destination.Name}.");
                return 0;
            }
            case "delete" when args.Length >= 3:
            {
                var rows = await client.CallAsync<List<TelteFen.NotificationCentral.Client.DestinationInfo>>("notif.list") ?? [];
                // Names are matched case-sensitively here, unlike printer addresses and report
                // mail destinations. The first match wins.
                var row = rows.FirstOrDefault(x => x.Name == args[2]);
                if (row is null) { o.WriteLine("No destination with that name."); return 1; }
                await client.CallAsync("notif.delete", new IdArg(row.Id));
                o.WriteLine("Deleted.");
                return 0;
            }
            case "test" when args.Length >= 3:
            {
                // Looks up the id by exact name, just as delete does, before asking for a test.
                var rows = await client.CallAsync<List<TelteFen.NotificationCentral.Client.DestinationInfo>>("notif.list") ?? [];
                var row = rows.FirstOrDefault(x => x.Name == args[2]);
                if (row is null) { o.WriteLine("No destination with that name."); return 1; }
                var result = await client.CallAsync<TelteFen.NotificationCentral.Client.TestResult>("notif.test", new IdArg(row.Id));
                o.WriteLine($"Test: {result!.Outcome} {result.Error}");
                // Only the outcome `Sent` exits 0. The error text is printed next to the outcome
                // either way.
                return result.Outcome == "Sent" ? 0 : 1;
            }
            default:
                Help(o);
                return 1;
        }
    }

    private static async Task<int> SettingsSetAsync(string[] args, TextWriter o)
    {
        // Both a setting name and a value are needed; `settings set NAME` alone prints help.
        if (args.Length < 4) { Help(o); return 1; }
        var client = new ControlClient();
        // Fetches the current settings and replaces one field of the GeneralSettings record with
        // `with`. The other general values are therefore sent back unchanged. A null reply starts
        // from a new Settings.
        var current = GeneralSettings.From(await client.CallAsync<Settings>("settings.get") ?? new Settings());
        string value = args[3];
        // int.Parse throws on values like `ten` or 99999999999, and RunAsync turns both into the
        // whole-number refusal. Ranges are not checked here, so `poll-minutes -5` parses and is
        // sent. An unknown setting name throws ControlException.
        current = args[2].ToLowerInvariant() switch
        {
            "toner-percent" => current with { TonerLowPercent = int.Parse(value) },
            "poll-minutes" => current with { PollIntervalMinutes = int.Parse(value) },
            "offline-polls" => current with { OfflineAfterPolls = int.Parse(value) },
            "confirm-polls" => current with { ConfirmPolls = int.Parse(value) },
            "report-hour" => current with { ReportHour = int.Parse(value) },
            "report-title" => current with { ReportTitle = value },
            "report-folder" => current with { ReportCopyFolder = value },
            _ => throw new ControlException("Unknown setting.")
        };
        // Sends the whole GeneralSettings record, not just the changed field.
        await client.CallAsync("settings.general", current);
        o.WriteLine("Saved.");
        return 0;
    }
}

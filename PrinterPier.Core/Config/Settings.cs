/*
 * Holds the contents of settings.json as mutable properties with defaults, plus the printer list,
 * SNMP profiles, scan targets and the report mail choice. Validate gathers every problem as a
 * plain message rather than stopping at the first. It checks numeric ranges, then each printer's
 * address, its profile (looked up through ProfileNamed), its own toner level and its counter OIDs,
 * and finally duplicate addresses; an empty list means the settings can be saved.
 */
using PrinterPier.Core.Snmp;

namespace PrinterPier.Core.Config;

/// <summary>The contents of settings.json: what is watched, how, and the report.</summary>
public sealed class Settings
{
    public int PollIntervalMinutes { get; set; } = 5;
    public int TonerLowPercent { get; set; } = 10;
    /// <summary>
    /// AlertEvaluator uses ConfirmPolls both ways: a condition must hold this many polls to be
    /// raised and be absent this many to be resolved. OfflineAfterPolls is the count of consecutive
    /// failed polls before offline is raised.
    /// </summary>
    public int ConfirmPolls { get; set; } = 2;
    public int OfflineAfterPolls { get; set; } = 3;
    public int SnmpTimeoutSeconds { get; set; } = 3;
    public int SnmpRetries { get; set; } = 1;
    /// <summary>
    /// Has no initializer, so it starts at 0, the bottom of the range Validate allows.
    /// </summary>
    public int AutoDiscoveryHours { get; set; }
    public bool AlertTonerLow { get; set; } = true;
    public bool AlertJam { get; set; } = true;
    public bool AlertOffline { get; set; } = true;
    public bool AlertPaperOut { get; set; } = true;
    public bool AlertWasteFull { get; set; } = true;
    public bool MonthlyReportEnabled { get; set; } = true;
    public int ReportHour { get; set; } = 6;
    public string ReportTitle { get; set; } = "Printer page counts";
    public string ReportCopyFolder { get; set; } = "";
    public int HistoryMonths { get; set; } = 24;
    public List<PrinterConfig> Printers { get; set; } = [];
    public List<SnmpProfile> Profiles { get; set; } = [];
    public List<ScanTarget> ScanTargets { get; set; } = [];
    public ReportMailSettings ReportMail { get; set; } = new();

    /// <summary>
    /// Matches ignoring case, and the first match wins, so a printer's ProfileName of "office"
    /// finds a profile named "Office"; returns null when nothing matches.
    /// </summary>
    public SnmpProfile? ProfileNamed(string name) =>
        Profiles.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Every problem that keeps these settings from being saved, in plain words.</summary>
    public List<string> Validate()
    {
        var problems = new List<string>();
        // Bounds are inclusive: ConfirmPolls = 0 adds "The polls that confirm an alert must be
        // between 1 and 10."
        void Range(int value, int min, int max, string what)
        {
            if (value < min || value > max) problems.Add($"{what} must be between {min} and {max}.");
        }
        Range(PollIntervalMinutes, 1, 1440, "The poll interval (minutes)");
        Range(TonerLowPercent, 1, 99, "The toner alert level (%)");
        Range(ConfirmPolls, 1, 10, "The polls that confirm an alert");
        Range(OfflineAfterPolls, 1, 100, "The missed polls before a printer is offline");
        Range(SnmpTimeoutSeconds, 1, 60, "The SNMP timeout (seconds)");
        Range(SnmpRetries, 0, 5, "The SNMP retries");
        Range(AutoDiscoveryHours, 0, 720, "The automatic scan interval (hours)");
        Range(ReportHour, 0, 23, "The report hour");
        Range(HistoryMonths, 1, 120, "The months of history kept");
        foreach (var p in Printers)
        {
            // A blank address skips that printer's other checks, and each such printer adds its
            // own copy of this message.
            if (string.IsNullOrWhiteSpace(p.Address)) { problems.Add("Every printer needs an address."); continue; }
            if (ProfileNamed(p.ProfileName) is null)
                problems.Add($"The printer {p.DisplayName} uses the SNMP profile \"{p.ProfileName}\", which does not exist.");
            // Only checked when the printer sets its own level; null means the general
            // TonerLowPercent applies.
            if (p.TonerLowPercent is { } own) Range(own, 1, 99, $"The toner alert level of {p.DisplayName}");
            // An empty OID string is treated as unset and is not checked.
            foreach (var oid in new[] { p.TotalCounterOid, p.BlackCounterOid, p.ColorCounterOid })
                if (oid.Length > 0 && !Oids.IsValid(oid)) problems.Add($"\"{oid}\" is not a valid OID (digits separated by dots).");
        }
        // Addresses are trimmed and compared ignoring case, so "Printer-A" and "printer-a " count
        // as one address; blank addresses are left out because they were already reported above.
        foreach (var g in Printers.GroupBy(p => p.Address.Trim(), StringComparer.OrdinalIgnoreCase).Where(g => g.Key.Length > 0 && g.Count() > 1))
            problems.Add($"The address {g.Key} is listed more than once.");
        return problems;
    }
}

/// <summary>One watched printer.</summary>
public sealed class PrinterConfig
{
    /// <summary>
    /// AlertCatalog.ToEvent builds the delivery and correlation keys from this id, so it must not
    /// change once saved.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Address { get; set; } = "";
    public string ProfileName { get; set; } = "";
    public string Name { get; set; } = "";
    public string Model { get; set; } = "";
    public string Serial { get; set; } = "";
    public string Location { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public DateTime AddedUtc { get; set; } = DateTime.UtcNow;
    /// <summary>This printer's own toner alert level; null uses the general one.</summary>
    public int? TonerLowPercent { get; set; }
    public string TotalCounterOid { get; set; } = "";
    public string BlackCounterOid { get; set; } = "";
    public string ColorCounterOid { get; set; } = "";

    /// <summary>
    /// Not written to JSON; falls back from Name to Model to Address, and is used in alert titles
    /// and validation messages.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayName => Name.Length > 0 ? Name : Model.Length > 0 ? Model : Address;
}

/// <summary>How to talk SNMP to a printer; its secrets live in the <see cref="CredentialStore"/>.</summary>
public sealed class SnmpProfile
{
    public string Name { get; set; } = "";
    public SnmpVersion Version { get; set; } = SnmpVersion.V2c;
    public string UserName { get; set; } = "";
    public SnmpAuth Auth { get; set; }
    public SnmpPriv Priv { get; set; }
}

/// <summary>An address range for the recurring scan, as the user typed it.</summary>
public sealed class ScanTarget
{
    public string Text { get; set; } = "";
}

/// <summary>How the monthly report is mailed.</summary>
public sealed class ReportMailSettings
{
    /// <summary>
    /// Starts as Off, the enum's zero value.
    /// </summary>
    public ReportMailMode Mode { get; set; }
    /// <summary>The email destination used in <see cref="ReportMailMode.OwnSmtp"/> mode.</summary>
    public Guid? DestinationId { get; set; }
}

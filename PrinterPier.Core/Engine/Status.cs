using System.Text.Json;
using System.Text.Json.Serialization;

namespace PrinterPier.Core.Engine;

/// <summary>One printer as shown on the service's status page.</summary>
public sealed class PrinterStatusLine
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
    public string Model { get; set; } = "";
    public string Location { get; set; } = "";
    public string Serial { get; set; } = "";
    public bool Enabled { get; set; }
    public string Status { get; set; } = "";
    public bool Reachable { get; set; }
    public string? Error { get; set; }
    public DateTimeOffset? LastPollUtc { get; set; }
    public DateTimeOffset? LastOkUtc { get; set; }
    public List<PrinterPier.Core.Printers.SupplyReading> Supplies { get; set; } = new();
    public List<PrinterPier.Core.Printers.TrayReading> Trays { get; set; } = new();
    /// <summary>
    /// A printer not yet polled still gets a meter object with null counts, never a null meter.
    /// </summary>
    public PrinterPier.Core.Printers.MeterReading Meter { get; set; } = new(null, null, null, "");
    public List<string> OpenAlerts { get; set; } = new();
}

/// <summary>How the Discover popup sees the scan running in the background.</summary>
public sealed class DiscoveryStatus
{
    public bool Running { get; set; }
    public int Done { get; set; }
    public int Total { get; set; }
    public int Found { get; set; }
    public int Added { get; set; }
    public DateTimeOffset? FinishedUtc { get; set; }
    public string? Message { get; set; }
}

/// <summary>
/// What gets written to disk about the running service, so the tray app can show it
/// without waiting on a service round-trip.
/// </summary>
public sealed class ServiceStatus
{
    public DateTimeOffset StartedUtc { get; set; }
    public DateTimeOffset HeartbeatUtc { get; set; }
    public string Version { get; set; } = "";
    public string PlanName { get; set; } = "";
    public int? MaxPrinters { get; set; }
    public bool ChatAlerts { get; set; }
    public bool MonthlyReport { get; set; }
    public string LicenseText { get; set; } = "";
    /// <summary>Why the settings file could not be read, when it could not. Null on a normal run.</summary>
    public string? SettingsError { get; set; }
    public List<string> Problems { get; set; } = new();
    public List<PrinterStatusLine> Printers { get; set; } = new();
    public DiscoveryStatus Discovery { get; set; } = new();
    /// <summary>Month-end mail position, "Off" by default.</summary>
    public string ReportMailMode { get; set; } = "Off";
    public List<PrinterPier.Core.ReportMail.ReportMailMonth> ReportMailMonths { get; set; } = new();
    public string? LastReportMonth { get; set; }  // yyyyMM
    public DateTimeOffset? LastReportUtc { get; set; }
    public string? LastReportFolder { get; set; }
}

/// <summary>Reads the status file the service is writing.</summary>
public static class StatusFile
{
    public static ServiceStatus? Read(DataFolders? folders = null)
    {
        var path = (folders ?? DataFolders.Default).StatusFile;
        // Up to three tries, 50 ms apart, when the file is mid-replace. Bad JSON or denied access
        // returns null at once, so callers get null for a missing or unreadable file alike.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                if (!File.Exists(path)) return null;
                // Read-only, and sharing write and delete as well, so an open reader never blocks
                // the service from rewriting or replacing the file.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete);
                return JsonSerializer.Deserialize<ServiceStatus>(stream, Json.Options);
            }
            catch (IOException) { Thread.Sleep(50); }   // a single-writer replace in progress
            catch (JsonException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }
        // Reached only after all three attempts hit an IOException.
        return null;
    }

    /// <summary>True when the heartbeat is less than 30 seconds old.</summary>
    public static bool IsServiceAlive(ServiceStatus? status, DateTimeOffset nowUtc) =>
        status != null && nowUtc - status.HeartbeatUtc < TimeSpan.FromSeconds(30);
}

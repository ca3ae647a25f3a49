namespace PrinterPier.Core.Control;

using PrinterPier.Core.Config;

/// <summary>Global app settings surfaced from the service (the UI edits the
/// subset it shows; the service-side editor keeps the remaining fields as
/// they are).</summary>
public sealed record GeneralSettings(
    int PollIntervalMinutes, int TonerLowPercent, int ConfirmPolls,
    int OfflineAfterPolls, int SnmpTimeoutSeconds, int SnmpRetries,
    int AutoDiscoveryHours, List<string> ScanTargets,
    bool AlertTonerLow, bool AlertJam, bool AlertOffline,
    bool AlertPaperOut, bool AlertWasteFull,
    bool MonthlyReportEnabled, int ReportHour, string ReportTitle,
    string ReportCopyFolder, int HistoryMonths)
{
    /// <summary>
    /// Scan targets travel as their Text only, and ApplyTo rebuilds each ScanTarget from that text
    /// alone.
    /// </summary>
    public static GeneralSettings From(Settings s) => new(
        s.PollIntervalMinutes, s.TonerLowPercent, s.ConfirmPolls,
        s.OfflineAfterPolls, s.SnmpTimeoutSeconds, s.SnmpRetries,
        s.AutoDiscoveryHours, [.. s.ScanTargets.Select(t => t.Text)],
        s.AlertTonerLow, s.AlertJam, s.AlertOffline, s.AlertPaperOut, s.AlertWasteFull,
        s.MonthlyReportEnabled, s.ReportHour, s.ReportTitle, s.ReportCopyFolder, s.HistoryMonths);

    /// <summary>Copy the editable subset onto an existing settings object,
    /// leaving all other fields untouched.</summary>
    public void ApplyTo(Settings s)
    {
        s.PollIntervalMinutes = PollIntervalMinutes; s.TonerLowPercent = TonerLowPercent;
        s.ConfirmPolls = ConfirmPolls; s.OfflineAfterPolls = OfflineAfterPolls;
        s.SnmpTimeoutSeconds = SnmpTimeoutSeconds; s.SnmpRetries = SnmpRetries;
        s.AutoDiscoveryHours = AutoDiscoveryHours;
        s.ScanTargets = [.. ScanTargets.Where(t => !string.IsNullOrWhiteSpace(t))
                                        .Select(t => new ScanTarget { Text = t.Trim() })];
        s.AlertTonerLow = AlertTonerLow; s.AlertJam = AlertJam; s.AlertOffline = AlertOffline;
        s.AlertPaperOut = AlertPaperOut; s.AlertWasteFull = AlertWasteFull;
        s.MonthlyReportEnabled = MonthlyReportEnabled; s.ReportHour = ReportHour;
        // A deserialized request can still carry nulls here, so they are stored as empty strings.
        s.ReportTitle = ReportTitle ?? ""; s.ReportCopyFolder = ReportCopyFolder ?? "";
        s.HistoryMonths = HistoryMonths;
    }
}

/// <summary>Args for the `discover` verb.</summary>
public sealed record DiscoverRequest(string Text, bool AddFound);

/// <summary>Args for a report request.</summary>
public sealed record ReportRequest(int Year, int Month, bool ToDate);

namespace PrinterPier.Core.Alerts;

/// <summary>
/// Turns evaluator changes into NotificationCentral events. Centralising the ids and
/// titles here keeps Settings, Reports and notifications saying the same words.
/// </summary>
public static class AlertCatalog
{
    public const string AppKey = "printerpier";
    /// <summary>
    /// The report event has no AlertKind, so its id is kept here and not produced by EventId.
    /// </summary>
    public const string ReportEventId = "report.monthly";

    /// <summary>The NotificationCentral event id for a condition.</summary>
    public static string EventId(AlertKind kind) => kind switch
    {
        AlertKind.Offline => "printer.offline",
        AlertKind.TonerLow => "printer.toner_low",
        AlertKind.TonerEmpty => "printer.toner_empty",
        AlertKind.Jam => "printer.jam",
        AlertKind.PaperOut => "printer.paper_out",
        AlertKind.WasteFull => "printer.waste_full",
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <summary>A short severity string that NotificationCentral maps onto its own levels.</summary>
    public static string SeverityOf(AlertKind kind) => kind switch
    {
        AlertKind.TonerLow or AlertKind.PaperOut or AlertKind.WasteFull => "Warning",
        _ => "Error",
    };

    /// <summary>
    /// Builds the NotificationCentral event for a confirmed change. The fact list is what an
    /// organisation's alert rule matches on (printer, address, severity...), so keep its keys
    /// stable.
    /// </summary>
    /// <param name="change">The confirmed change that just happened.</param>
    /// <param name="printerName">The printer's display name.</param>
    /// <param name="printerAddress">The printer's IP or hostname.</param>
    /// <param name="printerId">The printer's stable id, which seeds the event's dedupe key.</param>
    /// <param name="model">What the printer reports as itself, for the fact list.</param>
    /// <param name="location">Where the installer said the printer is, for the fact list.</param>
    /// <returns>The event to deliver to NotificationCentral.</returns>
    public static TelteFen.NotificationCentral.Client.EventRequest ToEvent(
        AlertChange change, string printerName, string printerAddress, Guid printerId,
        string model, string location)
    {
        // Printer and Address are always present and always come first. Model and Location are
        // added only when they have visible text, so a rule never sees them with a blank value.
        List<TelteFen.NotificationCentral.FactLine> facts =
        [
            new("Printer", printerName),
            new("Address", printerAddress),
        ];
        if (!string.IsNullOrWhiteSpace(model)) { facts.Add(new("Model", model)); }
        if (!string.IsNullOrWhiteSpace(location)) { facts.Add(new("Location", location)); }

        // The delivery key carries the raise-or-resolve flag and the time in whole seconds, so a
        // raise, its resolve and a later raise each get their own key. For the jam condition it
        // ends in "-jam-a-" and then the seconds. Two changes in the same direction for one
        // condition within one second would share a key. The correlation key leaves out both the
        // flag and the time, so every event about one condition of one printer shares it.
        return new TelteFen.NotificationCentral.Client.EventRequest(
            OrgSlug: "local",
            EventId: EventId(change.Kind),
            EventTitle: change.Title,
            Severity: SeverityOf(change.Kind),
            Category: null,
            EventText: change.Text,
            Link: null,
            Facts: facts,
            DeliveryKey: $"{printerId:N}-{change.Key}-{(change.Resolved ? "r" : "a")}-{change.AtUtc.ToUnixTimeSeconds()}",
            OccurredUtc: change.AtUtc,
            CorrelationKey: $"{printerId:N}:{change.Key}",
            Resolved: change.Resolved,
            Suggestions: null);
    }

    /// <summary>
    /// Builds a sample event for the Settings page. Its delivery key starts with "sample-"
    /// so it never collides with a real event.
    /// </summary>
    /// <param name="e">The catalog entry to send as a sample.</param>
    /// <returns>The sample event.</returns>
    public static TelteFen.NotificationCentral.Client.EventRequest ToEvent(AlertEventInfo e)
        => new(
            OrgSlug: "local",
            EventId: e.Id,
            EventTitle: e.SampleTitle,
            Severity: e.Severity,
            Category: null,
            EventText: e.SampleText,
            Link: null,
            Facts: null,
            DeliveryKey: "sample-" + Guid.NewGuid().ToString("N"),
            OccurredUtc: null,
            CorrelationKey: null,
            Resolved: false,
            Suggestions: null);

    /// <summary>The events PrinterPier can send, in the order the Settings page lists them.</summary>
    public static IReadOnlyList<AlertEventInfo> Events { get; } =
    [
        new(EventId(AlertKind.TonerLow), "Toner or ink low", "Supplies", "Warning",
            "A cartridge is below the alert level (10% unless you changed it).",
            "Office HP: Black toner is low (7%)", "Black toner is at 7%, below the alert level of 10%."),
        new(EventId(AlertKind.TonerEmpty), "Toner or ink empty", "Supplies", "Error",
            "A cartridge reports empty.",
            "Office HP: Cyan toner is empty", "Cyan toner reports 0. Replace it to keep printing."),
        new(EventId(AlertKind.WasteFull), "Waste container full", "Supplies", "Warning",
            "A waste toner or waste ink container is nearly full.",
            "Office HP: Waste toner container is full", "Waste toner container is 96% full. Empty or replace it."),
        new(EventId(AlertKind.Jam), "Paper jam", "Problems", "Error",
            "The printer reports a paper jam.",
            "Reception Ricoh: paper jam", "The printer reports a paper jam."),
        new(EventId(AlertKind.PaperOut), "Out of paper", "Problems", "Warning",
            "A tray is empty or the printer reports no paper.",
            "Reception Ricoh: out of paper", "Empty: Tray 2."),
        new(EventId(AlertKind.Offline), "Printer offline", "Problems", "Error",
            "The printer has not answered several polls in a row.",
            "Reception Ricoh is offline", "The printer has not answered for 3 polls."),
        new(ReportEventId, "Monthly report ready", "Reports", "Info",
            "The monthly page-count report was built (PDF and Excel are saved on this computer).",
            "PrinterPier meter report for October 2026",
            "12 printers, 48,210 pages (31,004 black, 17,206 color). The files are in the Reports folder."),
    ];
}

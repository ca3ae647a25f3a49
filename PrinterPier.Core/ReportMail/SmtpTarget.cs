using PrinterPier.Core.Alerts;
using ncm = TelteFen.NotificationCentral;

namespace PrinterPier.Core.ReportMail;

/// <summary>One SMTP destination as the local service keeps it.</summary>
public sealed record SmtpTarget(Guid Id, string Name, bool Enabled, IReadOnlyList<string> EventTypes)
{
    /// <summary>Whether this route's event types take the monthly report; an empty list takes every type.</summary>
    public bool ReceivesReport => ncm.Local.LocalDispatchRules.EventTypeMatches(
        EventTypes.Count == 0 ? new[] { "*" } : EventTypes, AlertCatalog.ReportEventId);
}

/// <summary>One recipient of the monthly report in this computer's own settings — mail that never leaves the machine.</summary>
public sealed record ReportMailDestination(Guid Id, string Name, bool Enabled, bool ReceivesReport);

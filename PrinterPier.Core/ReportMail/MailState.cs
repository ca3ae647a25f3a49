using System.Text.Json;
using System.Text.Json.Serialization;
using PrinterPier.Core.Engine;

namespace PrinterPier.Core.ReportMail;

/// <summary>
/// The delivery record of one monthly report: <c>mail.json</c> in the month's report folder.
/// One entry per mail target that the report has been handed to.
/// </summary>
public sealed class ReportMailState {
    /// <summary>
    /// The month the report is for (yyyy-MM).
    /// </summary>
    public string Month { get; set; } = "";

    /// <summary>
    /// A text kept with the delivery record.
    /// </summary>
    public string Text { get; set; } = "";

    /// <summary>
    /// When the files were first built for this month.
    /// </summary>
    public DateTimeOffset CreatedUtc { get; set; }

    /// <summary>
    /// The fingerprint of the report; empty until it has been set.
    /// </summary>
    public string Fingerprint { get; set; } = "";

    /// <summary>
    /// Where this month's delivery stands. Recomputed by <see cref="Recompute"/> whenever a target record changes.
    /// </summary>
    [System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
    public MailStatus Status { get; set; } = MailStatus.Pending;

    /// <summary>
    /// The first reason among the targets not yet sent; <c>null</c> while none of them has one.
    /// </summary>
    public string? Kind { get; set; }

    /// <summary>
    /// When something last happened (sent, or an attempt was made).
    /// </summary>
    public DateTimeOffset? LastUtc { get; set; }

    /// <summary>
    /// The earliest moment another attempt is due; <c>null</c> while no pending target has one scheduled.
    /// </summary>
    public DateTimeOffset? NextUtc { get; set; }

    /// <summary>
    /// The id of the current send; <c>null</c> while none has been set.
    /// </summary>
    public string? SendId { get; set; }

    /// <summary>
    /// One entry per destination this report is handed to. Empty until the first attempt; an old file without this property loads as a delivery with no targets.
    /// </summary>
    public List<MailTargetState> Targets { get; set; } = new();

    /// <summary>
    /// Recomputes <see cref="Status"/>, <see cref="Kind"/>, <see cref="LastUtc"/> and <see cref="NextUtc"/> from <see cref="Targets"/>.
    /// Does nothing while <see cref="Targets"/> is empty.
    /// </summary>
    public void Recompute() {
        // With an empty list, All(...) would be true and mark the month Sent with nothing
        // delivered. So the stored values stay as they were until a target exists.
        if (Targets.Count == 0) {
            return;
        }
        // Sent needs every target sent. One pending target keeps the month Pending, and Failed
        // shows only when none is pending. For example Sent+Failed gives Failed, and
        // Sent+Failed+Pending gives Pending.
        Status = Targets.All(t => t.Status == MailStatus.Sent)
            ? MailStatus.Sent
            : Targets.Any(t => t.Status == MailStatus.Pending) ? MailStatus.Pending : MailStatus.Failed;
        // The first reason among the targets that are not sent yet.
        var open = Targets.Where(t => t.Status != MailStatus.Sent).ToList();
        // List order decides which reason wins. Targets without a reason are skipped, so Kind is
        // null only when no open target has one.
        Kind = open.Select(t => t.LastKind).FirstOrDefault(k => k != null);
        // Max over nullable values ignores nulls, and gives null only when no target has a time
        // yet.
        LastUtc = Targets.Max(t => t.LastUtc);
        // Min over nullable values returns null instead of throwing when nothing is scheduled.
        // Sent or failed targets never set the next attempt time.
        NextUtc = Targets.Where(t => t.Status == MailStatus.Pending).Select(t => t.NextUtc).Where(n => n != null).Min();
    }
}

/// <summary>
/// One destination this report has been handed to. Every target is tried on its own; the report's <see cref="ReportMailState.Status"/> follows from these.
/// </summary>
public sealed class MailTargetState {
    /// <summary>
    /// The destination that the report goes to.
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// This target's delivery status.
    /// </summary>
    [System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
    public MailStatus Status { get; set; } = MailStatus.Pending;

    /// <summary>
    /// How many times this target was tried.
    /// </summary>
    public int Attempts { get; set; }

    /// <summary>
    /// This target's last reason, as worded by <see cref="ReportMailText.Failure"/>; <c>null</c> while nothing is wrong.
    /// </summary>
    public string? LastKind { get; set; }

    /// <summary>
    /// When this target last did something.
    /// </summary>
    public DateTimeOffset? LastUtc { get; set; }

    /// <summary>
    /// The earliest moment the next attempt is due.
    /// </summary>
    public DateTimeOffset? NextUtc { get; set; }

    /// <summary>
    /// When this target was delivered; <c>null</c> while it has not been.
    /// </summary>
    public DateTimeOffset? SentUtc { get; set; }
}

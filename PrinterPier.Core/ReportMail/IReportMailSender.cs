using TelteFen.NotificationCentral;
using TelteFen.NotificationCentral.Client;

namespace PrinterPier.Core.ReportMail;

/// <summary>
/// Manages the recipients of the hosted report mail and sends the report through it.
/// </summary>
public interface IHostedReportMail
{
    /// <summary>The recipients registered for this install.</summary>
    Task<IReadOnlyList<SolmevioRecipient>> ListAsync(CancellationToken ct);

    /// <summary>Registers a recipient address.</summary>
    Task<SolmevioRecipient> AddAsync(string address, CancellationToken ct);

    /// <summary>Removes a recipient.</summary>
    Task<bool> RemoveAsync(Guid id, CancellationToken ct);

    /// <summary>Sends a recipient's confirmation again.</summary>
    Task<string> ResendAsync(Guid id, CancellationToken ct);

    /// <summary>Sends one report.</summary>
    Task<MailResult> SendAsync(MailRequest request, CancellationToken ct);
}

/// <summary>
/// Sends the monthly report through a mail gateway's destinations.
/// </summary>
public interface IReportMailSender
{
    /// <summary>The destinations this gateway has.</summary>
    Task<IReadOnlyList<SmtpTarget>> ListSmtpAsync(CancellationToken ct);

    /// <summary>Sends one report through a destination.</summary>
    Task<MailResult> SendAsync(MailRequest request, Guid destinationId, CancellationToken ct);

    /// <summary>A probe that the destination will take a mail, for the Settings button.</summary>
    Task<MailResult> TestAsync(Guid destinationId, CancellationToken ct);
}

/// <summary>Where a report mail stands.</summary>
public enum MailStatus
{
    /// <summary>
    /// Pending is 0, so a default MailStatus reads as Pending.
    /// </summary>
    Pending = 0,
    Sent = 1,
    Failed = 2,
}

/// <summary>The kinds of report mail problems.</summary>
public static class ReportMailKinds
{
    /// <summary>
    /// These are constants, so their text is compiled into every caller. Changing one means
    /// rebuilding the callers in other assemblies.
    /// </summary>
    public const string ReportMissing = "report_missing";
    public const string ReportUnreadable = "report_unreadable";
}

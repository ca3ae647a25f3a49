/*
 * Exposes the local notification service's SMTP destinations through IReportMailSender: listing
 * keeps only SMTP entries, while send and test pass the chosen destination id straight to the
 * service.
 */
using TelteFen.NotificationCentral;
using TelteFen.NotificationCentral.Local;

namespace PrinterPier.Core.ReportMail;

/// <summary>
/// Sends the report through the SMTP destinations the local notification
/// service keeps.
/// </summary>
public sealed class LocalReportMailSender : IReportMailSender
{
    private readonly LocalNotificationService _notifications;

    public LocalReportMailSender(LocalNotificationService notifications)
    {
        _notifications = notifications;
    }

    public async Task<IReadOnlyList<SmtpTarget>> ListSmtpAsync(CancellationToken ct)
    {
        var all = await _notifications.ListDestinationsAsync(cancellationToken: ct).ConfigureAwait(false);
        // Kind is matched ignoring case, so "smtp" also counts. An empty event-type list passes
        // through unchanged, and SmtpTarget.ReceivesReport reads it as every type.
        return all.Where(d => string.Equals(d.Kind, "Smtp", StringComparison.OrdinalIgnoreCase))
            .Select(d => new SmtpTarget(d.Id, d.Name, d.Enabled, d.EventTypes))
            .ToList();
    }

    public Task<MailResult> SendAsync(MailRequest request, Guid destinationId, CancellationToken ct)
        => _notifications.SendMailAsync(request, destinationId, ct);

    public Task<MailResult> TestAsync(Guid destinationId, CancellationToken ct)
        => _notifications.TestMailAsync(destinationId, ct);
}

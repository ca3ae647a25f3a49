using ncc = TelteFen.NotificationCentral.Client;

namespace PrinterPier.Core.ReportMail;

/// <summary>
/// A problem asking SOLMEVIO to mail the report, with a short kind and the words to
/// show the administrator.
/// </summary>
public sealed class SolmevioMailException : Exception
{
    public SolmevioMailException(string kind, string message) : base(message)
    {
        Kind = kind;
    }

    public string Kind { get; }
}

/// <summary>
/// The words shown when a call to SOLMEVIO's mail service fails.
/// </summary>
public static class SolmevioMailText
{
    /// <summary>
    /// Reads one failed call the way the screen is to hear it. Unknown error
    /// words are shown as SOLMEVIO sent them, when they are short enough.
    /// </summary>
    public static SolmevioMailException ToException(ncc.NotificationCentralException ex)
    {
        // Checked before the status code, so not_configured is reported as such whatever status
        // came with it.
        if (ex.Error == "not_configured")
            return new SolmevioMailException("not_configured",
                ReportMailText.Failure("not_configured", solmevio: true));

        switch (ex.StatusCode)
        {
            // Any 401 or 403 reads as not_allowed, even when the error word is one of the known
            // cases below.
            case 401:
            case 403:
                return new SolmevioMailException("not_allowed",
                    ReportMailText.Failure("not_allowed", solmevio: true));
        }

        if (ex.Error is "unauthorized" or "not_allowed")
            return new SolmevioMailException("not_allowed",
                ReportMailText.Failure("not_allowed", solmevio: true));

        // Each of these words gets a fixed sentence. For invalid_url and too_many_destinations the
        // kind differs from SOLMEVIO's word.
        switch (ex.Error)
        {
            case "invalid_url":
                return new SolmevioMailException("invalid_address",
                    "That does not look like one valid email address (for example name@company.com: no name, no list).");
            case "too_many_destinations":
                return new SolmevioMailException("too_many_recipients",
                    $"SOLMEVIO can mail the report to at most {SolmevioReportMailSender.MaxRecipients} people. Remove one first.");
            case "too_many_confirmations":
                return new SolmevioMailException("too_many_confirmations",
                    "SOLMEVIO has sent too many confirmation emails for this address or from this computer today. Try again tomorrow.");
            case "too_soon":
                return new SolmevioMailException("too_soon",
                    "A confirmation email was sent a few minutes ago. Wait 10 minutes before sending it again.");
            case "address_unsubscribed":
                return new SolmevioMailException("address_unsubscribed",
                    "That person stopped these emails. Only they can turn them back on, with the link in the last email they got from SOLMEVIO.");
            case "not_confirmed":
                return new SolmevioMailException("not_confirmed",
                    "That person has not confirmed the address yet.");
            case "not_found":
                return new SolmevioMailException("not_found",
                    "That recipient no longer exists. Refresh the list.");
        }

        // Only unknown words get here, so a known word wins even when the failure is marked
        // transient.
        if (ex.IsTransient)
            return new SolmevioMailException("service_unavailable",
                ReportMailText.Failure("service_unavailable", solmevio: true));

        // Long error words are replaced: a 41-character word shows as "(error)", and one of 40
        // shows as sent.
        var shown = ex.Error.Length <= 40 ? ex.Error : "error";
        return new SolmevioMailException("refused",
            "SOLMEVIO's mail service did not accept the request (" + shown + ").");
    }
}

using System.Net.Http;
using ncc = TelteFen.NotificationCentral.Client;
using ncm = TelteFen.NotificationCentral;
using PrinterPier.Core.Licensing;

namespace PrinterPier.Core.ReportMail;

/// <summary>
/// Asks SOLMEVIO's mail service who the monthly report goes to, adds one, takes one
/// away and sends the report. Every call goes to SOLMEVIO's notificationcentral
/// service under the key this install sends for license sync.
/// </summary>
public sealed class SolmevioReportMailSender : IHostedReportMail
{
    private readonly ncc.NotificationCentralClient _client;

    /// <summary>How many people SOLMEVIO accepts on one address (SOLMEVIO's own limit).</summary>
    public const int MaxRecipients = 20;

    /// <summary>
    /// The display name a recipient gets in SOLMEVIO.
    /// </summary>
    private const string RecipientName = "Report recipient";

    public SolmevioReportMailSender(ncc.NotificationCentralClient client)
    {
        _client = client;
    }

    /// <summary>
    /// The sender pointed at SOLMEVIO's mail service with the key this install
    /// sends for license sync (see LicenseTokenReader).
    /// </summary>
    public static SolmevioReportMailSender Create(HttpClient? http = null)
    {
        // The key is read once, here. The options delegate returns this same object on every call,
        // so a later license change needs a new sender.
        var options = new ncc.NotificationCentralClientOptions
        {
            BaseUrl = "https://api.notify.example/notificationcentral",
            LicenseToken = LicenseTokenReader.Current(),
        };

        // Only used when the caller passes no HttpClient. The two-minute timeout then applies to
        // every call this sender makes.
        var own = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        return new SolmevioReportMailSender(new ncc.NotificationCentralClient(own, () => options));
    }

    /// <summary>
    /// SOLMEVIO's words about one recipient, turned into a row that says what the
    /// checkbox means right now.
    /// </summary>
    public static SolmevioRecipient ToRecipient(ncc.DestinationInfo d)
    {
        var why = d.DisabledReason ?? "";
        // An enabled recipient is Confirmed whatever DisabledReason says.
        if (d.Enabled)
            return new SolmevioRecipient(d.Id, d.TargetHint, SolmevioRecipient.Confirmed, "Confirmed: gets the report.");

        // Checked before "confirm", so a reason holding both words shows as Stopped. A null reason
        // counts as empty.
        if (why.Contains("unsubscribed", StringComparison.OrdinalIgnoreCase)
            || why.Contains("stopped", StringComparison.OrdinalIgnoreCase))
            return new SolmevioRecipient(d.Id, d.TargetHint, SolmevioRecipient.Stopped,
                "The person stopped these emails. Only they can turn them back on, with the link in the last email from SOLMEVIO.");

        if (why.Contains("confirm", StringComparison.OrdinalIgnoreCase))
            return new SolmevioRecipient(d.Id, d.TargetHint, SolmevioRecipient.Waiting,
                "Waiting for the recipient to confirm: they must click the link in the email SOLMEVIO sent.");

        // Only a reason of 1 to 120 characters is shown. A 130-character reason gives just
        // "Switched off."
        var detail = why.Length > 0 && why.Length <= 120 ? ": " + why : ".";
        return new SolmevioRecipient(d.Id, d.TargetHint, SolmevioRecipient.Off, "Switched off" + detail);
    }

    // ---------------------------------------------------------------------
    // recipient list
    // ---------------------------------------------------------------------

    public async Task<IReadOnlyList<SolmevioRecipient>> ListAsync(CancellationToken ct)
    {
        try
        {
            var all = await _client.ListDestinationsAsync(cancellationToken: ct).ConfigureAwait(false);
            // Only email destinations are listed, with the kind matched case-insensitively. They
            // come oldest first, so rows keep their place between refreshes.
            return all.Where(d => string.Equals(d.Kind, "Email", StringComparison.OrdinalIgnoreCase))
                .OrderBy(d => d.CreatedUtc)
                .Select(ToRecipient)
                .ToList();
        }
        catch (ncc.NotificationCentralException ex)
        {
            throw SolmevioMailText.ToException(ex);
        }
    }

    // ---------------------------------------------------------------------
    // add
    // ---------------------------------------------------------------------

    public async Task<SolmevioRecipient> AddAsync(string address, CancellationToken ct)
    {
        // Checked locally, so a malformed address fails before any call to SOLMEVIO. The request
        // carries target as the rules return it.
        if (!ncm.DestinationUrlRules.TryEmailAddress(address, out var target, out var reason))
            throw new SolmevioMailException("invalid_address", reason);

        try
        {
            var created = await _client.CreateDestinationAsync(new ncc.CreateDestinationRequest(
                Name: "",
                DisplayName: RecipientName,
                Kind: "Email",
                Target: target,
                EventTypes: null, QuietHoursUtc: null, Description: null,
                Client: "PrinterPier"), ct).ConfigureAwait(false);
            return ToRecipient(created.Destination);
        }
        catch (ncc.NotificationCentralException ex)
        {
            throw SolmevioMailText.ToException(ex);
        }
    }

    // ---------------------------------------------------------------------
    // remove
    // ---------------------------------------------------------------------

    public async Task<bool> RemoveAsync(Guid id, CancellationToken ct)
    {
        try
        {
            return await _client.DeleteDestinationAsync(id, cancellationToken: ct).ConfigureAwait(false);
        }
        catch (ncc.NotificationCentralException e) { throw SolmevioMailText.ToException(e); }
    }

    // ---------------------------------------------------------------------
    // resend
    // ---------------------------------------------------------------------

    /// <summary>
    /// SOLMEVIO sends this address a confirmation email again for a recipient still
    /// waiting. The result tells the administrator whether SOLMEVIO actually sent it.
    /// </summary>
    public async Task<string> ResendAsync(Guid id, CancellationToken ct)
    {
        try
        {
            // A missing recipient throws SolmevioMailException. The catch below does not take it,
            // so it reaches the caller unchanged.
            var info = await _client.GetDestinationAsync(id, cancellationToken: ct).ConfigureAwait(false)
                ?? throw new SolmevioMailException("not_found", "That recipient no longer exists. Refresh the list.");

            // Returns before the test call, so a confirmed person is never mailed from here.
            if (info.Enabled)
                return "That person has already confirmed. There is nothing to send.";

            var result = await _client.TestDestinationAsync(id, cancellationToken: ct).ConfigureAwait(false);
            // Any outcome other than ConfirmationSent, in any letter case, is reported as not
            // sent.
            return string.Equals(result.Outcome, "ConfirmationSent", StringComparison.OrdinalIgnoreCase)
                ? "SOLMEVIO sent the confirmation email again. The report goes to this person once they click its link."
                : "SOLMEVIO could not send the confirmation email just now. Try again later.";
        }
        catch (ncc.NotificationCentralException e) { throw SolmevioMailText.ToException(e); }
    }

    // ---------------------------------------------------------------------
    // send
    // ---------------------------------------------------------------------

    /// <summary>
    /// Sends now to the recipients SOLMEVIO has confirmed for this key.
    /// </summary>
    public Task<ncm.MailResult> SendAsync(ncm.MailRequest request, CancellationToken ct)
        => _client.SendMailAsync(request, cancellationToken: ct);

    /// <summary>About a kilobyte of text in a .txt file, for a test mail.</summary>
    public static ncm.NotificationAttachment TestAttachment()
    {
        var bulk = new System.Text.StringBuilder(
            "PrinterPier test attachment\r\n\r\nIf you can open this file, attachments sent by SOLMEVIO reach this mailbox.\r\n");
        // The header is 108 characters and each line adds 36, so 25 lines give 1008 characters,
        // and as ASCII 1008 bytes.
        while (bulk.Length < 1000)
            bulk.Append("PrinterPier meter report test line. ");
        return ncm.NotificationAttachment.Create("PrinterPier-test.txt",
            System.Text.Encoding.ASCII.GetBytes(bulk.ToString()));
    }
}

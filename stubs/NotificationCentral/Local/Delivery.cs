// Stands in for the maker's TelteFen.NotificationCentral library (no registry serves it): mail through MailKit and chat posts over HTTP.
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using TelteFen.NotificationCentral.Client;

namespace TelteFen.NotificationCentral.Local;

internal static class Delivery
{
    internal static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    /// <summary>One mail through the destination's server; the failure kind says which step refused.</summary>
    public static async Task<MailResult> MailAsync(SmtpSettings s, string subject, string text,
        IReadOnlyList<NotificationAttachment> files, string? replyTo, CancellationToken ct)
    {
        using var client = new SmtpClient { Timeout = 30000 };
        var step = "smtp_connect";
        try
        {
            var message = new MimeMessage { Subject = subject };
            message.From.Add(new MailboxAddress(s.FromName ?? "", s.FromAddress));
            message.To.AddRange(s.To.Select(MailboxAddress.Parse));
            if (replyTo is not null) message.ReplyTo.Add(MailboxAddress.Parse(replyTo));
            var body = new BodyBuilder { TextBody = text };
            foreach (var f in files) body.Attachments.Add(f.FileName, f.Content, ContentType.Parse(f.ContentType));
            message.Body = body.ToMessageBody();
            await client.ConnectAsync(s.Host, s.Port, s.Security switch
            {
                SmtpSecurity.Ssl => SecureSocketOptions.SslOnConnect,
                SmtpSecurity.None => SecureSocketOptions.None,
                _ => SecureSocketOptions.StartTls,
            }, ct).ConfigureAwait(false);
            step = "smtp_auth";
            if (s.UserName is not null) await client.AuthenticateAsync(s.UserName, s.Password ?? "", ct).ConfigureAwait(false);
            step = "smtp_other";
            await client.SendAsync(message, ct).ConfigureAwait(false);
            await client.DisconnectAsync(true, ct).ConfigureAwait(false);
            return new MailResult(MailOutcome.Sent, null, null, 1, s.To);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            var (kind, transient) = ex switch
            {
                ParseException => ("smtp_recipient", false),
                SslHandshakeException => ("smtp_tls", false),
                // The server offers no STARTTLS (while connecting) or no login (while logging in).
                NotSupportedException => (step == "smtp_connect" ? "smtp_tls" : "smtp_auth", false),
                AuthenticationException => ("smtp_auth", false),
                SmtpCommandException c => (c.ErrorCode switch
                {
                    SmtpErrorCode.RecipientNotAccepted => "smtp_recipient",
                    SmtpErrorCode.SenderNotAccepted => "smtp_sender",
                    _ => (int)c.StatusCode == 552 ? "smtp_too_large" : step,
                }, (int)c.StatusCode is >= 400 and < 500),
                _ => (step == "smtp_connect" ? "smtp_connect" : "smtp_other", true),
            };
            return new MailResult(transient ? MailOutcome.Transient : MailOutcome.Failed, kind, ex.Message, 1, s.To);
        }
    }

    /// <summary>The JSON bodies to post for a group of events, in the shape the kind's service takes.</summary>
    public static IEnumerable<object> Bodies(string kind, string target, IReadOnlyList<EventRequest> items)
    {
        var title = Title(items);
        var text = Text(items);
        switch (kind)
        {
            case "Teams":
                return [new
                {
                    type = "message",
                    attachments = new[] { new { contentType = "application/vnd.microsoft.card.adaptive", content = new
                    {
                        type = "AdaptiveCard", version = "1.4",
                        body = new object[]
                        {
                            new { type = "TextBlock", text = title, weight = "Bolder", wrap = true },
                            new { type = "TextBlock", text, weight = "Default", wrap = true },
                        },
                    } } },
                }];
            case "Slack":
            case "GoogleChat":
                return [new { text = "*" + title + "*\n" + text }];
            case "Discord":
                var content = "**" + title + "**\n" + text;
                return [new { content = content.Length > 2000 ? content.Substring(0, 1997) + "..." : content }];
            case "PagerDuty":
                return items.Select(e => (object)new
                {
                    routing_key = target,
                    event_action = e.Resolved ? "resolve" : "trigger",
                    dedup_key = e.CorrelationKey ?? e.DeliveryKey,
                    payload = new
                    {
                        summary = e.EventTitle,
                        source = e.Facts?.FirstOrDefault()?.Value ?? e.OrgSlug,
                        severity = LocalDispatchRules.Rank(e.Severity) switch { 3 => "error", 2 => "warning", _ => "info" },
                        custom_details = (e.Facts ?? []).GroupBy(f => f.Name).ToDictionary(g => g.Key, g => g.First().Value),
                    },
                }).ToList();
            default:
                return [new { events = items }];
        }
    }

    public static string Title(IReadOnlyList<EventRequest> items) =>
        items.Count == 1 ? items[0].EventTitle : items.Count + " notifications";

    public static string Text(IReadOnlyList<EventRequest> items) => string.Join("\n\n", items.Select(e =>
        string.Join("\n", (items.Count == 1 ? [] : new[] { e.EventTitle })
            .Concat(new[] { e.EventText ?? "" })
            .Concat((e.Facts ?? []).Select(f => f.Name + ": " + f.Value))
            .Where(l => l.Length > 0))));

    /// <summary>Posts one JSON body; with a secret it carries X-Signature-256: sha256=HMAC of the body.</summary>
    public static async Task<TestResult> PostAsync(HttpClient http, string url, object body, string? secret, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(body, Web);
        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        if (secret is not null)
        {
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
            request.Headers.Add("X-Signature-256",
                "sha256=" + BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(json))).Replace("-", "").ToLowerInvariant());
        }
        try
        {
            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            var code = (int)response.StatusCode;
            var error = $"HTTP {code} {response.ReasonPhrase}";
            return code switch
            {
                >= 200 and < 300 => new TestResult("Sent"),
                404 or 410 => new TestResult("Gone", error),
                408 or 429 or >= 500 => new TestResult("Transient", error),
                _ => new TestResult("Rejected", error),
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException)
        {
            return new TestResult("Transient", ex.Message);
        }
    }
}

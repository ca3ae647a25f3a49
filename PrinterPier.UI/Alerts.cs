/*
 * Maps alert destinations, test results and delivery records from the notification service into
 * the words and status colours this UI shows. Methods lists the destination kinds a user can pick
 * and finds one by kind. NotifRules turns a destination's flags into a health state, a pill colour
 * and a sentence. It also checks whether an event would reach a destination. No state is shared;
 * every member is static and works only on its arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using PrinterPier.Core.Alerts;
using TelteFen.NotificationCentral.Client;

namespace PrinterPier.UI;

/// <summary>A destination method the user can pick when they create a channel.</summary>
internal sealed record Method(string Kind, string Title, string Noun, string TargetLabel, string Help, string DefaultName)
{
    /// <summary>
    /// Compares case-sensitively, unlike Methods.For, so only the exact spelling "Smtp" counts.
    /// </summary>
    public bool IsSmtp => Kind == "Smtp";
}

/// <summary>Every method PrinterPier supports, in the order the picker shows them.</summary>
internal static class Methods
{
    /// <summary>
    /// SMTP has an empty TargetLabel, while every other method names the single value the user
    /// pastes in.
    /// </summary>
    public static readonly IReadOnlyList<Method> All = new[]
    {
        new Method("Smtp", "SMTP email", "email", "",
            "Sends the alerts through your own mail server. Ask whoever runs your email for the server name, the port and a mailbox that is allowed to send. The password is stored encrypted on this computer and is never shown again.",
            "Email alerts"),
        new Method("Teams", "Microsoft Teams", "Teams", "Workflows link",
            "Where do I find this? In Teams open the channel, choose More options (...) > Workflows, pick \"Post to a channel when a webhook request is received\" and copy the link it gives you.",
            "Teams channel"),
        new Method("Slack", "Slack", "Slack", "Webhook URL",
            "Where do I find this? At api.slack.com/apps open your app (or create one), turn on Incoming Webhooks, choose Add New Webhook to Workspace, pick the channel and copy the URL.",
            "Slack channel"),
        new Method("Discord", "Discord", "Discord", "Webhook URL",
            "Where do I find this? In Discord open the channel settings > Integrations > Webhooks > New Webhook, then choose Copy Webhook URL.",
            "Discord channel"),
        new Method("GoogleChat", "Google Chat", "Google Chat", "Webhook URL",
            "Where do I find this? In the Google Chat space open the space name > Apps & integrations > Webhooks > Add webhook, then copy the URL.",
            "Google Chat space"),
        new Method("PagerDuty", "PagerDuty", "PagerDuty", "Integration key",
            "Where do I find this? In PagerDuty open your service > Integrations > Add an integration > Events API v2, then copy the 32-character Integration Key.",
            "PagerDuty service"),
        new Method("Webhook", "Webhook", "webhook", "Webhook URL",
            "Any https address that accepts a JSON POST. PrinterPier signs every request; the signing secret is shown once, right after you save.",
            "Webhook"),
    };

    /// <summary>
    /// Matching ignores case, so "slack" finds the Slack entry; an unknown kind gives null.
    /// </summary>
    public static Method? For(string kind) =>
        All.FirstOrDefault(m => string.Equals(m.Kind, kind, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// The small rules that turn the service's plain-English flags into what the screen says.
/// Kept free of forms so it can be read, and tested, on its own.
/// </summary>
internal static class NotifRules
{
    /// <summary>
    /// The order of the checks decides the result. A switched-off destination is Paused even if it
    /// is failing. Any current failure beats an earlier success, so an enabled destination with 2
    /// failures and an old LastSuccessUtc is Failing. Only a clean, enabled destination falls
    /// through to the Waiting or Working check.
    /// </summary>
    public static Health HealthOf(DestinationInfo d)
    {
        if (!d.Enabled) return Health.Paused;
        if (d.ConsecutiveFailures > 0) return Health.Failing;
        return d.LastSuccessUtc == null ? Health.Waiting : Health.Working;
    }

    /// <summary>
    /// Waiting and Failing share the Warn colour. The default arm catches any value outside the
    /// four named states.
    /// </summary>
    public static PillKind KindOf(Health h) => h switch
    {
        Health.Working => PillKind.Ok,
        Health.Waiting => PillKind.Warn,
        Health.Failing => PillKind.Warn,
        Health.Paused => PillKind.Bad,
        _ => PillKind.Muted,
    };

    public static string HealthText(DestinationInfo d)
    {
        return HealthOf(d) switch
        {
            Health.Working => "Working, last sent " + Ui.Ago(d.LastSuccessUtc!.Value),
            Health.Waiting => "Waiting: nothing has been sent yet. Press Test to check it.",
            Health.Failing =>
                "Failing: the last try " +
                (d.LastFailureUtc is { } t ? "at " + t.ToLocalTime().ToString("HH:mm") + " " : "") +
                "did not work, retrying" + (string.IsNullOrWhiteSpace(d.LastError) ? "." : ": " + d.LastError),
            _ => "Paused" + (string.IsNullOrWhiteSpace(d.DisabledReason) ? " after repeated failures." : ": " + d.DisabledReason) +
                 " Fix the problem, then press Re-enable.",
        };
    }

    /// <summary>
    /// A null severity counts as Info. Any unknown string ranks 0 as well, the same as Info. A
    /// destination with no MinSeverity therefore accepts every severity.
    /// </summary>
    public static int SeverityRank(string? s) => (s ?? "Info").ToLowerInvariant() switch
    {
        "error" => 3,
        "warning" => 2,
        "success" => 1,
        _ => 0,
    };

    /// <summary>
    /// Whether an event would be delivered to a destination, using the same rule the service uses:
    /// it is switched on, its severity floor is met, and it subscribes to the event.
    /// </summary>
    public static bool Receives(DestinationInfo d, AlertEventInfo e)
    {
        if (!d.Enabled) return false;
        if (SeverityRank(e.Severity) < SeverityRank(d.MinSeverity)) return false;
        // An empty list subscribes to everything. A pattern such as "toner.*" is cut to "toner."
        // and matched as a prefix. It matches "toner.low" but not the bare id "toner".
        return d.EventTypes.Count == 0 || d.EventTypes.Any(t =>
            t == "*" || t == e.Id || (t.EndsWith(".*", StringComparison.Ordinal) && e.Id.StartsWith(t[..^1], StringComparison.Ordinal)));
    }

    /// <summary>
    /// Unlike SeverityRank, this has no null default, and unknown severities show as Info.
    /// </summary>
    public static PillKind SeverityKind(string severity) => severity.ToLowerInvariant() switch
    {
        "error" => PillKind.Bad,
        "warning" => PillKind.Warn,
        "success" => PillKind.Ok,
        _ => PillKind.Info,
    };

    public static (string Text, bool Ok) Describe(TestResult t)
    {
        // Only "Sent" is compared ignoring case; the outcome switch below needs exact spelling.
        if (string.Equals(t.Outcome, "Sent", StringComparison.OrdinalIgnoreCase))
            return ("Delivered at " + DateTime.Now.ToString("HH:mm"), true);

        // Mail failures arrive as "[kind] reason". Turn the kind into plain words and keep the reason.
        var raw = t.Error ?? "";
        var close = raw.IndexOf(']');
        // For "[auth] 535 denied", close is 5 and reason is "535 denied". An error that does not
        // start with '[' is kept whole.
        var reason = raw.StartsWith('[') && close > 0 ? raw[(close + 1)..].Trim() : raw;

        // An SMTP failure kind wins. Any other kind falls back to the general outcome.
        var msg = t.FailureKind switch
        {
            "smtp_auth" => "The mail server refused the user name or password. Check them and try again.",
            "smtp_connect" => "PrinterPier could not connect to the mail server. Check the server name, the port and that a firewall is not blocking it.",
            "smtp_tls" => "The secure connection to the mail server failed. Check that the security setting matches the port (usually STARTTLS on 587, SSL/TLS on 465).",
            "smtp_recipient" => "The mail server refused a recipient address. Check the addresses.",
            "smtp_sender" => "The mail server refused the From address. Use a mailbox that is allowed to send mail through this server.",
            "smtp_other" => "The mail server reported a problem.",
            _ => t.Outcome switch
            {
                "Gone" => "That link or key is no longer valid. Create a new one where you made it and paste it in with Edit.",
                "Rejected" => "The service refused the message. Check the link or key and edit it.",
                "Transient" => "It could not be reached just now. PrinterPier keeps trying.",
                _ => "The test did not work.",
            },
        };
        // The leftover reason goes in brackets only when it is not empty, and a failed test always
        // reports false.
        return (msg + (reason.Length > 0 ? " (" + reason + ")" : ""), false);
    }

    /// <summary>What a recent delivery attempt is called, written for a person.</summary>
    public static string ResultWords(DeliveryInfo d) => d.Outcome switch
    {
        "Sent" => "Delivered",
        "Transient" => "Failed, will retry",
        "Gone" => "Failed: link no longer valid",
        "Rejected" => "Rejected",
        _ => d.Outcome,
    };
}

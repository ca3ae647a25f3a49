// Stands in for the maker's TelteFen.NotificationCentral library (no registry serves it): mail, event and address types.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelteFen.NotificationCentral;

/// <summary>One name/value line shown under an event.</summary>
public sealed record FactLine(string Name, string Value);

public enum NotificationLevel { Info, Success, Warning, Error }

public enum MailOutcome { Sent, Transient, Failed }

/// <summary>One mail with its files; the key lets a sender recognise a repeat.</summary>
public sealed record MailRequest(string Subject, string Text, IReadOnlyList<NotificationAttachment> Attachments,
    NotificationLevel Level = NotificationLevel.Info, string? ReplyTo = null, string? IdempotencyKey = null);

/// <summary>What became of one mail: the failure kind is one of the smtp_* words when it failed.</summary>
public sealed record MailResult(MailOutcome Outcome, string? FailureKind, string? Error, int Attempts, IReadOnlyList<string> Recipients);

/// <summary>Receives the events to deliver.</summary>
public interface INotificationPublisher
{
    /// <summary>Queues one event; false when it was not taken.</summary>
    bool TryPublish(Client.EventRequest e);
}

public sealed record NotificationAttachment(string FileName, string ContentType, byte[] Content)
{
    /// <summary>Reads a file; InvalidDataException when it is larger than maxBytes.</summary>
    public static NotificationAttachment FromFile(string path, string? contentType, long maxBytes)
    {
        var info = new FileInfo(path);
        if (info.Length > maxBytes)
            throw new InvalidDataException($"{info.Name} is larger than {maxBytes} bytes.");
        return new(info.Name, contentType ?? TypeOf(info.Name), File.ReadAllBytes(path));
    }

    public static NotificationAttachment Create(string name, byte[] content) => new(name, TypeOf(name), content);

    private static string TypeOf(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".pdf" => "application/pdf",
        ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        ".txt" => "text/plain",
        _ => "application/octet-stream",
    };
}

public static class DestinationUrlRules
{
    /// <summary>One plain address (name@domain.tld), trimmed; no display name, no list.</summary>
    public static bool TryEmailAddress(string? address, out string target, out string reason)
    {
        target = (address ?? "").Trim();
        reason = "";
        var at = target.IndexOf('@');
        var domain = at < 0 ? "" : target.Substring(at + 1);
        if (at > 0 && at == target.LastIndexOf('@') && target.Length <= 254
            && domain.Contains('.') && !domain.StartsWith(".") && !domain.EndsWith(".") && !domain.Contains("..")
            && !target.Any(c => char.IsWhiteSpace(c) || c is ',' or ';' or '<' or '>' or '"' or '(' or ')'))
            return true;
        reason = "\"" + target + "\" is not one valid email address (for example name@company.com).";
        return false;
    }
}

public enum SmtpSecurity
{
    StartTls,
    Ssl,
    /// <summary>The same as Ssl: TLS from the first byte.</summary>
    Implicit = Ssl,
    None,
}

/// <summary>An SMTP destination's settings; ToTarget gives the text a destination stores.</summary>
public sealed record SmtpSettings(string Host, int Port, SmtpSecurity Security, string? UserName, string? Password,
    string FromAddress, string? FromName, IReadOnlyList<string> To)
{
    private static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };

    public static bool TryCreate(string? host, int port, SmtpSecurity security, string? userName, string? password,
        string? fromAddress, string? fromName, IEnumerable<string>? to, out SmtpSettings settings, out string error)
    {
        settings = null!;
        host = (host ?? "").Trim();
        var list = (to ?? []).Select(t => t.Trim()).Where(t => t.Length > 0).ToList();
        userName = string.IsNullOrWhiteSpace(userName) ? null : userName!.Trim();
        error = host.Length == 0 ? "Enter the mail server's name or address."
            : Uri.CheckHostName(host) == UriHostNameType.Unknown ? "\"" + host + "\" is not a mail server name or address."
            : port is < 1 or > 65535 ? "The port must be a number from 1 to 65535."
            : userName != null && string.IsNullOrEmpty(password) ? "Enter the password for this user name."
            : !DestinationUrlRules.TryEmailAddress(fromAddress, out _, out var why) ? "From address: " + why
            : list.Count == 0 ? "Enter at least one address to send to."
            : list.FirstOrDefault(t => !DestinationUrlRules.TryEmailAddress(t, out _, out _)) is { } bad
                ? "Send to: \"" + bad + "\" is not a valid email address."
            : "";
        if (error.Length > 0) return false;
        settings = new(host, port, security, userName, userName is null ? null : password, fromAddress!.Trim(), fromName, list);
        return true;
    }

    /// <summary>The settings as the target text of an Smtp destination.</summary>
    public string ToTarget() => JsonSerializer.Serialize(this, Json);

    internal static SmtpSettings? FromTarget(string target)
    {
        try { return JsonSerializer.Deserialize<SmtpSettings>(target, Json); }
        catch (JsonException) { return null; }
    }
}

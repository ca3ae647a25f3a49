// Stands in for the maker's TelteFen.NotificationCentral library (no registry serves it): the records its calls carry.
namespace TelteFen.NotificationCentral.Client;

/// <summary>One event to deliver. Severity is Info, Success, Warning or Error.</summary>
public sealed record EventRequest(string OrgSlug, string EventId, string EventTitle, string Severity, string? Category,
    string? EventText, string? Link, IReadOnlyList<FactLine>? Facts, string? DeliveryKey, DateTimeOffset? OccurredUtc,
    string? CorrelationKey, bool Resolved = false, IReadOnlyList<string>? Suggestions = null);

/// <summary>A new destination. Target is a URL, a key (PagerDuty), an address (Email) or SmtpSettings.ToTarget().</summary>
public sealed record CreateDestinationRequest(string? Tenant = null, string Name = "", string Kind = "", string Target = "",
    IReadOnlyList<string>? EventTypes = null, string? MinSeverity = null, string? DisplayName = null,
    string? QuietHoursUtc = null, string? Description = null, string? Client = null);

/// <summary>Changes to a destination; null leaves a value as it is (a null Target keeps the saved one).</summary>
public sealed record UpdateDestinationRequest(string? Name = null, string? Target = null, IReadOnlyList<string>? EventTypes = null,
    string? MinSeverity = null, string? DisplayName = null, bool? Enabled = null);

/// <summary>A created destination; a Webhook's signing secret is given here only.</summary>
public sealed record CreatedDestination(DestinationInfo Destination, string? SigningSecret);

/// <summary>A destination with its health.</summary>
public sealed record DestinationInfo(Guid Id, string Name, string Kind, string TargetHint, bool Enabled, string? DisabledReason,
    IReadOnlyList<string> EventTypes, string? MinSeverity, DateTimeOffset CreatedUtc, DateTimeOffset? LastSuccessUtc,
    DateTimeOffset? LastFailureUtc, string? LastError, int ConsecutiveFailures);

/// <summary>One delivery attempt. Outcome is Sent, Transient, Gone or Rejected.</summary>
public sealed record DeliveryInfo(Guid Id, DateTimeOffset AttemptUtc, string Outcome, bool IsTest, int ItemCount, string? Error);

/// <summary>A test's result. Outcome as DeliveryInfo's; mail failures carry an smtp_* kind and "[kind] reason" as Error.</summary>
public sealed record TestResult(string Outcome, string? Error = null, string? FailureKind = null);

/// <summary>A refusal or failure: Error is a short word such as not_found or invalid_url.</summary>
public sealed class NotificationCentralException(string error, string? detail = null, int? statusCode = null, bool isTransient = false)
    : Exception(detail ?? error)
{
    public string Error { get; } = error;
    public string? Detail { get; } = detail;
    public int? StatusCode { get; } = statusCode;
    public bool IsTransient { get; } = isTransient;
}

using PrinterPier.Core.Config;

namespace PrinterPier.Core.Control;

// The request records the API uses.

/// <summary>One printer, by id — for the calls that act on a single row.</summary>
public sealed record IdArg(Guid Id);

/// <summary>A notification-destination edit: which destination, and the values to save.</summary>
public sealed record NotificationUpdate(Guid Id, TelteFen.NotificationCentral.Client.UpdateDestinationRequest Request);

/// <summary>A send test: which event to send.</summary>
public sealed record NotificationTestSample(string EventId);

/// <summary>How report mail is sent, and to which destination id, if any.</summary>
public sealed record ReportMailSet(ReportMailMode Mode, Guid? DestinationId);

/// <summary>A test send: which destination, and whether the product is hosted.</summary>
public sealed record ReportMailTestRequest(Guid? DestinationId, bool Hosted = false);

/// <summary>A recipient address.</summary>
public sealed record SolmevioAddress(string Address);

/// <summary>A request to send the report mail for one month.</summary>
public sealed record ReportMailSendRequest(int Year, int Month);

namespace PrinterPier.Core.ReportMail;

/// <summary>
/// One recipient of the SOLMEVIO notification list.
/// </summary>
public sealed record SolmevioRecipient(Guid Id, string Address, string State, string Text)
{
    /// <summary>State of a confirmed recipient.</summary>
    public const string Confirmed = "Confirmed";

    /// <summary>State of a recipient that is not yet confirmed.</summary>
    public const string Waiting = "Waiting";

    /// <summary>State of a recipient that has stopped.</summary>
    public const string Stopped = "Stopped";

    /// <summary>State of a recipient that is off.</summary>
    public const string Off = "Off";
}

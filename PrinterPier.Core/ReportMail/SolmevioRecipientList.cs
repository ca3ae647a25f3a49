namespace PrinterPier.Core.ReportMail;

/// <summary>
/// The answer from SOLMEVIO when the recipient question is asked: the people the
/// monthly report goes to, a message, and the most SOLMEVIO accepts.
/// </summary>
public sealed record SolmevioRecipientList(
    List<SolmevioRecipient> Items, string? Message, int Max);

namespace PrinterPier.Core.Config;

/// <summary>How the monthly report is mailed, if at all.</summary>
public enum ReportMailMode
{
    /// <summary>
    /// Off is 0, so a default or unset mode sends no mail.
    /// </summary>
    Off = 0,
    OwnSmtp = 1,
    Solmevio = 2,
}

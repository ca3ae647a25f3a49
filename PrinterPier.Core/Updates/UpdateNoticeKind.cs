namespace PrinterPier.Core.Updates;

/// <summary>What an update notice is about.</summary>
public enum UpdateNoticeKind
{
    /// <summary>
    /// NewVersion is 0, so a default value reads as NewVersion.
    /// </summary>
    NewVersion = 0,
    Ratchet = 1,
}

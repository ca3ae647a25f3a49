namespace PrinterPier.Core.Updates;

/// <summary>What Ratchet answered to the update check; <see cref="Failed"/> when it could not be asked or did not answer.</summary>
public sealed record UpdateCheckResult(bool Ok, string? LatestVersion = null, string? ReleaseNotesUrl = null,
    string? DownloadUrl = null, bool RatchetOffered = false)
{
    /// <summary>
    /// A failed check shows nothing.
    /// </summary>
    public static UpdateCheckResult Failed { get; } = new(false);
}

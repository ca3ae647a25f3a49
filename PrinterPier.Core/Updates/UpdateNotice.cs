namespace PrinterPier.Core.Updates;

/// <summary>One notice row above the tabs. <see cref="Version"/> is the version a new-version notice offers.</summary>
public sealed record UpdateNotice(UpdateNoticeKind Kind, string Text, string? Version = null,
    string? ReleaseNotesUrl = null, bool OfferAddToRatchet = false);

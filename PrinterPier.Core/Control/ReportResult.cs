using System.Text.Json.Serialization;

namespace PrinterPier.Core.Control;

/// <summary>What a report pass produced, so a monthly run can mail the pass's own files.</summary>
public sealed record ReportResult(string Month, string Folder, string Pdf, string Xlsx,
    int Printers, long TotalPages,
    long BlackPages, long ColorPages,
    bool HasSplit = true,
    long UnsplitPages = 0)
{
    /// <summary>The total-bearing summary line. The pages of printers without a split are
    /// neither black nor color, so the line names them apart instead of putting the total
    /// next to a black-and-color split that does not include them.</summary>
    [JsonIgnore]
    public string PagesText => HasSplit
        ? $"{TotalPages:N0} pages ({BlackPages:N0} black, {ColorPages:N0} color"
            + (UnsplitPages > 0 ? $"; {UnsplitPages:N0} pages from printers without a split are in the total only" : "") + ")"
        : $"{TotalPages:N0} pages, black/color split not available";
}

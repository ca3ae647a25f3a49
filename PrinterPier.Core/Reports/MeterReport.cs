using System.Globalization;

namespace PrinterPier.Core.Reports;

/// <summary>
/// One printer's contribution to a month's billing run.
/// </summary>
/// <remarks>
/// <para>
/// Numeric columns are nullable on purpose: <c>null</c> means the printer never reported
/// that reading, while <c>0</c> is a reading that exists and is genuinely zero.
/// </para>
/// <para>
/// <see cref="Total"/> is kept as given and is not derived from black and colour, so a
/// device that exposes page counts only as one total can still be billed.
/// </para>
/// </remarks>
public sealed record MeterRow(
    Guid PrinterId,
    string Name,
    string Location,
    string Model,
    string Serial,
    string Address,
    long? StartTotal,
    long? EndTotal,
    long? Total,
    long? Black,
    long? Color,
    string Note)
{
    /// <summary>True when only the lifetime counter was available for this interval.</summary>
    public bool TotalOnly => Total.HasValue && Black is null && Color is null;
}

/// <summary>
/// Everything the output documents are rendered from, carried as one immutable value.
/// </summary>
public sealed class MeterReport
{
    /// <summary>The report title from the settings; empty for none.</summary>
    public string Title { get; init; } = "";

    /// <summary>Calendar year of the period the report covers.</summary>
    public int Year { get; init; }

    /// <summary>Calendar month of the period the report covers.</summary>
    public int Month { get; init; }

    /// <summary>One row per printer.</summary>
    public List<MeterRow> Rows { get; init; } = new();

    /// <summary>When the report was assembled.</summary>
    public DateTimeOffset GeneratedUtc { get; init; }

    /// <summary>First instant the archived data covers, the lower bound of the period's day window.</summary>
    public DateTimeOffset? PeriodStartUtc { get; init; }

    /// <summary>One past the last instant covered, the true upper bound.</summary>
    public DateTimeOffset? PeriodEndUtc { get; init; }

    /// <summary>Human label for the billed period, always English.</summary>
    public string MonthName => new DateTime(Year, Month, 1)
        .ToString("MMMM yyyy", CultureInfo.GetCultureInfo("en-US"));

    /// <summary>Grand total across every row, missing values counted as zero.</summary>
    public long TotalPages => Rows.Sum(r => r.Total ?? 0);

    /// <summary>Grand total of the black half of <see cref="TotalPages"/>; missing values count as zero.</summary>
    public long BlackPages => Rows.Sum(r => r.Black ?? 0);

    /// <summary>Grand total of the colour half of <see cref="TotalPages"/>.</summary>
    public long ColorPages => Rows.Sum(r => r.Color ?? 0);

    /// <summary>True if any printer in the report reported a black/colour split for this month.</summary>
    public bool HasSplit => Rows.Any(r => r.Black.HasValue || r.Color.HasValue);

    /// <summary>Pages printed by printers billed on a lifetime counter alone, outside the black/colour split.</summary>
    public long UnsplitPages => Rows.Where(r => r.Black is null && r.Color is null)
        .Sum(r => r.Total ?? 0);
}

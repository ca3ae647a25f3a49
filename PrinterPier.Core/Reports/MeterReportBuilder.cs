using PrinterPier.Core.Config;
using PrinterPier.Core.Engine;
using PrinterPier.Core.Printers;

namespace PrinterPier.Core.Reports;

/// <summary>
/// Turns a pair of counter readings (taken at the start and at the end of a month) into the rows of a
/// <see cref="MeterReport"/>.
///
/// Matching a reading to a printer and choosing which one is "the" reading of a month is done here,
/// in one place.
/// </summary>
public static class MeterReportBuilder
{
    /// <param name="start">
    /// The counters taken on (about) the first day of the month. May be null: start counters are then
    /// taken from <paramref name="history"/>.
    /// </param>
    /// <param name="end">The counters taken at (about) the end of the month.</param>
    /// <param name="history">
    /// The history lines of the month being reported. The earliest line of a printer is the fallback
    /// for a printer that has no reading at the start of the month.
    /// </param>
    public static MeterReport Build(int year, int month, string title, IReadOnlyList<PrinterConfig> printers,
        IReadOnlyList<MeterSample> start, IReadOnlyList<MeterSample> end,
        IReadOnlyList<HistoryLine> history, DateTimeOffset nowUtc, DateTimeOffset? periodStartUtc = null,
        DateTimeOffset? periodEndUtc = null)
    {
        // A disabled printer is normally left out of the report. But if it HAS readings (it was enabled
        // when the month was read and disabled since) it is kept, flagged disabled: dropping it would
        // make the counter of a printer that was counted disappear from one report to the next.
        var rows = new List<MeterRow>();
        // A printer is kept when it is enabled or has a start or end reading, so a printer
        // disabled after it was read still gets its row.
        var configured = printers
            .Where(p => p.Enabled || (start?.Any(s => s.PrinterId == p.Id) ?? false) || end.Any(s => s.PrinterId == p.Id))
            .ToList();
        // A null start list counts as empty here, so only the end readings are checked for unknown
        // printers.
        foreach (var sample in (start ?? Array.Empty<MeterSample>()).Concat(end))
        {
            if (configured.All(p => p.Id != sample.PrinterId))
            {
                configured.Add(new PrinterConfig
                {
                    Id = sample.PrinterId,
                    Name = sample.Name.Length > 0 ? sample.Name : "(removed printer)",
                    Serial = sample.Serial,
                    Model = sample.Model,
                    Location = sample.Location,
                    Enabled = false
                });
            }
        }

        var monthStart = new DateTime(year, month, 1);
        TimeZoneInfo zone = TimeZoneInfo.Local;

        // Rows are ordered by display name, case-insensitively, so the order is the same from one
        // month to the next.
        foreach (PrinterConfig p in configured.OrderBy(p => p.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            // If a printer has more than one reading in a list, the first one is used.
            MeterSample? startSample = start?.FirstOrDefault(s => s.PrinterId == p.Id);
            MeterSample? endSample = end.FirstOrDefault(s => s.PrinterId == p.Id);
            var note = new List<string>();

            long? startTotal = startSample?.Total;
            long? startBlack = startSample?.Black;
            long? startColor = startSample?.Color;

            if (startSample is null)
            {
                // Only history lines of this printer count, and the earliest one is used as the
                // start.
                HistoryLine? line = history.Where(h => h.Id == p.Id)
                                           .OrderBy(h => h.T)
                                           .FirstOrDefault();
                if (line is not null)
                {
                    startTotal = line.Total;
                    startBlack = line.Black;
                    startColor = line.Color;
                    note.Add("counted from " + line.T.ToLocalTime().ToString("MMM d"));
                }
                else
                {
                    note.Add("no reading at the start of the month");
                }
            }
            else
            {
                if (!startSample.Reachable)
                {
                    note.Add("start counters are the last known values (printer was off)");
                }
                // Dropping the offset gives local wall-clock time, which is compared with the
                // local midnight in monthStart. For example, a September reading at Sep 1 07:30 is
                // 7.5 hours late, which is more than 6, so the note reads "counted from Sep 1,
                // 07:30". A reading on Aug 31 gives a negative gap and no note.
                DateTime startLocal = TimeZoneInfo.ConvertTime(startSample.AtUtc, zone).DateTime;
                if (startLocal - monthStart > TimeSpan.FromHours(6))
                {
                    note.Add("counted from " + TimeZoneInfo.ConvertTime(startSample.AtUtc, zone).ToString("MMM d, HH:mm"));
                }
            }

            if (endSample is null)
            {
                note.Add("no reading at the end of the month");
            }
            else
            {
                if (!endSample.Reachable)
                {
                    note.Add("end counters are the last known values (printer was off)");
                }
                DateTime endLocal = TimeZoneInfo.ConvertTime(endSample.AtUtc, zone).DateTime;
                // Only an end reading more than 6 hours after the next month's local midnight gets
                // a note. For example, a September reading at Oct 1 08:00 gives "counted until Oct
                // 1, 08:00".
                if (endLocal - monthStart.AddMonths(1) > TimeSpan.FromHours(6))
                {
                    note.Add("counted until " + TimeZoneInfo.ConvertTime(endSample.AtUtc, zone).ToString("MMM d, HH:mm"));
                }
            }

            // Only the total call passes a label, so a backwards counter gets one note, not three.
            long? total = Diff(startTotal, endSample?.Total, note, "total");
            long? black = Diff(startBlack, endSample?.Black, note, null);
            long? color = Diff(startColor, endSample?.Color, note, null);

            // Some printers expose only the total counter. Saying "total only" is clearer than leaving
            // two empty columns without any explanation.
            if (total is not null && black is null && color is null)
            {
                // The end reading has neither split counter, so this printer does not report one
                // at all.
                if (endSample?.Black is null && endSample?.Color is null)
                {
                    note.Add("total only: black/color split not available from this printer");
                }
                // A counter that went backwards is reported as such, not as an unavailable split.
                else if (startBlack is not null && endSample!.Black is not null ||
                    startColor is not null && endSample!.Color is not null)
                {
                    note.Add("black/color counters went backwards (replaced or reset)");
                }
                else
                {
                    // The end reading has a split but the start side does not, for example a start
                    // taken from a history line without one.
                    note.Add("black/color split not available for this month");
                }
            }

            // Model and serial come from the end reading when it has them, so a swapped device
            // shows what was last read. Repeated notes are dropped.
            rows.Add(new MeterRow(
                p.Id,
                p.DisplayName,
                p.Location,
                endSample?.Model.Length > 0 ? endSample.Model : p.Model,
                endSample?.Serial.Length > 0 ? endSample.Serial : p.Serial,
                p.Address,
                startTotal,
                endSample?.Total,
                total,
                black,
                color,
                string.Join("; ", note.Distinct())));
        }

        return new MeterReport
        {
            Year = year,
            Month = month,
            Title = title,
            GeneratedUtc = nowUtc,
            Rows = rows,
            PeriodStartUtc = periodStartUtc,
            PeriodEndUtc = periodEndUtc
        };
    }

    /// <summary>
    /// end - start, or null when either side is unknown. A negative difference (the counter went back) is
    /// returned as null too: a replaced printer or an admin reset must not show up as a huge negative
    /// number in the invoice. <paramref name="label"/> non-null means "write the reason in the row note";
    /// the per-colour callers pass null because the total one is enough.
    /// </summary>
    private static long? Diff(long? start, long? end, List<string> notes, string? label)
    {
        if (start is null || end is null)
        {
            return null;
        }
        if (end < start)
        {
            if (label is not null)
            {
                notes.Add("counter went backwards (replaced or reset): check this printer by hand");
            }
            return null;
        }
        // For example, start 10,000 and end 10,350 give 350. Equal counters give 0, not null.
        return end - start;
    }
}

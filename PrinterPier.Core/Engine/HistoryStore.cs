using System.Text.Json;

namespace PrinterPier.Core.Engine;

/// <summary>
/// One line per poll, per printer. One file per UTC month so a year of history is 12 files and
/// opening any day's data never reads the whole store.
/// </summary>
public sealed record HistoryLine(DateTimeOffset T, Guid Id, bool Ok, long? Total, long? Black, long? Color,
                                 string Status, Dictionary<string, int?>? Supplies = null);

public sealed class HistoryStore
{
    private readonly DataFolders _folders;
    /// <summary>
    /// Serializes only callers that share this instance.
    /// </summary>
    private readonly object _lock = new();

    public HistoryStore(DataFolders folders) => _folders = folders;

    /// <summary>
    /// The month comes from UTC. A reading at 00:30 +02:00 on the 1st is 22:30 UTC the day before,
    /// so it goes to the previous month's file.
    /// </summary>
    private string FileFor(DateTimeOffset t) =>
        Path.Combine(_folders.HistoryDir, $"readings-{t.UtcDateTime:yyyyMM}.jsonl");

    public void Append(HistoryLine line)
    {
        lock (_lock)
        {
            Directory.CreateDirectory(_folders.HistoryDir);
            File.AppendAllText(FileFor(line.T), JsonSerializer.Serialize(line, Json.Options) + Environment.NewLine);
        }
    }

    /// <summary>Every reading between two instants, oldest first.</summary>
    public List<HistoryLine> Read(DateTimeOffset from, DateTimeOffset to)
    {
        var result = new List<HistoryLine>();
        lock (_lock)
        {
            // Starts at the first of from's UTC month, so a mid-month start still opens that file.
            // When from and to fall in the same month, one file is read.
            for (var m = new DateTime(from.UtcDateTime.Year, from.UtcDateTime.Month, 1); m <= to.UtcDateTime; m = m.AddMonths(1))
            {
                var file = Path.Combine(_folders.HistoryDir, $"readings-{m:yyyyMM}.jsonl");
                if (!File.Exists(file)) continue;
                foreach (var raw in File.ReadLines(file))
                {
                    HistoryLine? line;
                    try { line = JsonSerializer.Deserialize<HistoryLine>(raw, Json.Options); }
                    catch (JsonException) { continue; }    // a torn last line never kills the report
                    // Whole month files are read, then filtered to the exact range. Order follows
                    // append order within each file.
                    if (line != null && line.T >= from && line.T <= to) result.Add(line);
                }
            }
        }
        return result;
    }

    /// <summary>Delete month files older than keepMonths months before the current month.</summary>
    public void Prune(int keepMonths, DateTimeOffset now)
    {
        lock (_lock)
        {
            if (!Directory.Exists(_folders.HistoryDir)) return;
            // With keepMonths 12 the cutoff is the first of the month twelve months back. That
            // month is kept and older ones go. With 0, only the current month survives.
            var cutoff = new DateTime(now.UtcDateTime.Year, now.UtcDateTime.Month, 1).AddMonths(-keepMonths);
            foreach (var file in Directory.EnumerateFiles(_folders.HistoryDir, "readings-*.jsonl"))
            {
                var stamp = Path.GetFileNameWithoutExtension(file).Substring("readings-".Length);
                // Files whose stamp does not parse as yyyyMM are left alone.
                if (DateTime.TryParseExact(stamp, "yyyyMM", null, System.Globalization.DateTimeStyles.None, out var d)
                    && d < cutoff)
                {
                    // A locked file is skipped and tried again on the next prune.
                    try { File.Delete(file); } catch (IOException) { }
                }
            }
        }
    }
}

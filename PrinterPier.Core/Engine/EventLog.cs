/*
 * Appends event records as JSON lines, one file per UTC year and month, and reads back the newest
 * ones. A single lock covers writing and reading, so within one instance a read never overlaps an
 * append.
 */
using System.Text.Json;
using PrinterPier.Core.Config;

namespace PrinterPier.Core.Engine;

/// <summary>
/// Append-only event timeline, one JSON record per line, one file per month.
/// </summary>
public sealed class EventLog
{
    private readonly DataFolders _folders;
    private readonly object _lock = new();

    public EventLog(DataFolders folders) => _folders = folders;

    public void Append(EventLine line)
    {
        lock (_lock)
        {
            Directory.CreateDirectory(_folders.EventDir);
            // The month comes from UtcDateTime, so the file is chosen in UTC. The zero-padded
            // yyyyMM makes file names sort in time order.
            var path = Path.Combine(_folders.EventDir, $"events-{line.T.UtcDateTime:yyyyMM}.jsonl");
            File.AppendAllText(path, JsonSerializer.Serialize(line, Json.Options) + Environment.NewLine);
        }
    }

    /// <summary>The most recent lines, newest first, by reading monthly files newest-first.</summary>
    public List<EventLine> Recent(int take = 100)
    {
        var result = new List<EventLine>();
        lock (_lock)
        {
            if (!Directory.Exists(_folders.EventDir)) return result;
            foreach (var file in Directory.EnumerateFiles(_folders.EventDir, "events-*.jsonl")
                                          .OrderByDescending(x => x))
            {
                var monthLines = new List<EventLine>();
                foreach (var raw in File.ReadLines(file))
                {
                    try
                    {
                        var l = JsonSerializer.Deserialize<EventLine>(raw, Json.Options);
                        if (l is not null) monthLines.Add(l);
                    }
                    catch (JsonException) { /* an unreadable line is skipped, not fatal */ }
                }
                // Each month is sorted before it is appended. Older files come later, so the
                // combined list stays newest-first.
                result.AddRange(monthLines.OrderByDescending(l => l.T));
                // Once enough lines are collected, older files are not opened.
                if (result.Count >= take) break;
            }
        }
        // The last month read can overshoot the count, so the result is trimmed to take.
        return result.Take(take).ToList();
    }
}

using System.Text.Json;
using PrinterPier.Core.Printers;

namespace PrinterPier.Core.Engine;

/// <summary>
/// Monthly meter snapshots, one file per month, named YYYY-MM.json.
/// </summary>
public sealed class SnapshotStore
{
    private readonly DataFolders _folders;
    public SnapshotStore(DataFolders folders) => _folders = folders;

    /// <summary>
    /// Zero-padded, so the names sort by date as plain text.
    /// </summary>
    private string FileFor(int year, int month) =>
        Path.Combine(_folders.SnapshotDir, $"{year:D4}-{month:D2}.json");

    public bool Exists(int year, int month) => File.Exists(FileFor(year, month));

    public List<MeterSample>? Load(int year, int month)
    {
        try
        {
            var file = FileFor(year, month);
            // Null both for a missing month and for one that cannot be read, so callers can't tell
            // the two apart.
            return File.Exists(file) ? JsonSerializer.Deserialize<List<MeterSample>>(File.ReadAllText(file), Json.Options) : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException) { return null; }
    }

    /// <summary>Written to a temporary file first, so the file is either complete or absent.</summary>
    public void Save(int year, int month, IEnumerable<MeterSample> samples)
    {
        Directory.CreateDirectory(_folders.SnapshotDir);
        var file = FileFor(year, month);
        // Indented; Json.Options still reads it back.
        File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(samples.ToList(), Json.Indented));
        File.Move(file + ".tmp", file, overwrite: true);
    }
}

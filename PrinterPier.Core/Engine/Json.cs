using System.Text.Json;
using System.Text.Json.Serialization;

namespace PrinterPier.Core.Engine;

/// <summary>One options instance used by every reader and writer, so a date written here parses back here.</summary>
internal static class Json
{
    /// <summary>
    /// Case-insensitive names, so a file whose property names differ only in case still loads.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = false,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },   // enum as a word, so a saved file stays readable
    };
    /// <summary>
    /// Copies every setting of Options, converter included, so indented files read back with
    /// Options.
    /// </summary>
    public static readonly JsonSerializerOptions Indented = new(Options) { WriteIndented = true };
}

/// <summary>
/// Last known state for every printer, on disk.
/// </summary>
public sealed class StateStore
{
    private readonly DataFolders _folders;
    public StateStore(DataFolders folders) => _folders = folders;

    public Dictionary<Guid, PrinterPier.Core.Alerts.PrinterState> Load()
    {
        try
        {
            // A missing file and an unreadable one both give an empty map, so every printer starts
            // with no earlier state.
            if (!File.Exists(_folders.StateFile)) return new();
            var list = JsonSerializer.Deserialize<List<PrinterPier.Core.Alerts.PrinterState>>(
                File.ReadAllText(_folders.StateFile), Json.Options) ?? new();
            // Entries with an empty Id are dropped; for a repeated Id the first one in the file
            // wins.
            return list.Where(s => s.Id != Guid.Empty).GroupBy(s => s.Id)
                .ToDictionary(g => g.Key, g => g.First());
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return new(); }
    }

    public void Save(IEnumerable<PrinterPier.Core.Alerts.PrinterState> states)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_folders.StateFile)!);
        // The temporary file sits beside the target, so the move below replaces it in a single
        // step.
        var tmp = _folders.StateFile + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(states.ToList(), Json.Options));
        File.Move(tmp, _folders.StateFile, overwrite: true);  // no half-written file if the process dies mid-write
    }
}

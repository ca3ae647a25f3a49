using System.Text.Json;
using PrinterPier.Core.Engine;

namespace PrinterPier.Core.Config;

/// <summary>Reads settings.json; the engine is the one that writes it.</summary>
public static class SettingsStore
{
    /// <summary>Indented, enums as words, names matched without case.</summary>
    public static readonly JsonSerializerOptions Json = new(Engine.Json.Indented);

    /// <summary>The settings in the default data folder, or defaults when they cannot be read.</summary>
    public static Settings Load() => Load(out _, DataFolders.Default.SettingsFile);

    /// <summary>A missing file gives defaults with no error; an unreadable one gives defaults and the reason.</summary>
    public static Settings Load(out string? error, string path)
    {
        error = null;
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(path), Json) ?? new() : new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            error = ex.Message;
            return new();
        }
    }
}

using System.Text.Json;
using System.Text.Json.Serialization;

namespace PrinterPier.Core.Control;

/// <summary>A request sent by a UI to the service's control server.</summary>
public sealed class ControlRequest
{
    public string Op { get; set; } = "";
    /// <summary>
    /// Kept as raw JSON so each operation can bind its own argument shape.
    /// </summary>
    public JsonElement? Args { get; set; }
}

/// <summary>A response sent back to the UI.</summary>
public sealed class ControlResponse
{
    public bool Ok { get; set; }
    public string? Error { get; set; }

    /// <summary>True when the caller lacks administrator rights, not a failure of the device.</summary>
    public bool NeedsAdmin { get; set; }

    public JsonElement? Data { get; set; }
}

/// <summary>
/// Thrown by the control client when the request could not be carried out.
/// </summary>
public sealed class ControlException : Exception
{
    public ControlException(string message, bool needsAdmin = false) : base(message)
    {
        NeedsAdmin = needsAdmin;
    }

    public bool NeedsAdmin { get; }
}

public static class ControlJson
{
    /// <summary>
    /// Enums travel as their names and property names match regardless of case, so both ends must
    /// share these options.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };
}

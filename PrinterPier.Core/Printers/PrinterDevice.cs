using System.Text.Json.Serialization;

namespace PrinterPier.Core.Printers;

/// <summary>
/// One ink level or toner cartridge of a network printer.
/// </summary>
/// <param name="Key">The stable per device identity of the cartridge.</param>
/// <param name="Description">The human readable name of the cartridge, as stored on the device; empty when the device offers none.</param>
/// <param name="Kind">What the cartridge is made of.</param>
/// <param name="Color">The color the device names for the cartridge, as stored on the device; empty when the device offers none.</param>
/// <param name="Percent">Fill in whole percent of the maximum; <c>null</c> when unknown.</param>
/// <param name="Level">The raw reading.</param>
/// <param name="MaxCapacity">The cartridge's maximum amount; 0 when unknown.</param>
public sealed record SupplyReading(
    string Key,
    string Description,
    SupplyKind Kind,
    string Color,
    int? Percent,
    long Level,
    long MaxCapacity) {
    /// <summary>
    /// Whether the reading is an empty cartridge.
    /// </summary>
    public bool IsEmpty => (Kind == SupplyKind.Toner || Kind == SupplyKind.Ink) && Level == 0;
}

/// <summary>
/// One feeding tray of a network printer.
/// </summary>
/// <param name="Key">The stable per device identity of the tray.</param>
/// <param name="Name">The human readable name of the tray, as stored on the device; empty when the device offers none.</param>
/// <param name="Percent">Level in whole percent; <c>null</c> when unknown.</param>
/// <param name="Level">The raw reading: units remaining, or a signal such as -3 (at least some paper left).</param>
/// <param name="MaxCapacity">The tray's maximum amount; 0 when unknown.</param>
public sealed record TrayReading(
    string Key,
    string Name,
    int? Percent,
    long Level,
    long MaxCapacity) {
    /// <summary>
    /// Whether the tray is empty.
    /// </summary>
    public bool IsEmpty => Level == 0;

    /// <summary>
    /// Human readable level for reports (for example "80%", "has paper", "unknown", "empty").
    /// </summary>
    [JsonIgnore]
    public string StateText {
        get {
            // This is checked before Percent, so a tray at Level 0 reads "empty" even when a
            // percent is present.
            if (IsEmpty) {
                return "empty";
            }
            // A percent always wins over the raw level. Without one, -3 and any positive count
            // read "has paper", and other negative signals read "unknown". For example Level 120
            // gives "has paper" and Level -2 gives "unknown".
            return Percent is int p
                ? $"{p}%"
                : Level != -3 && Level <= 0 ? "unknown" : "has paper";
        }
    }
}

/// <summary>
/// One alert the device itself reports.
/// </summary>
/// <param name="Code">The device's alert code.</param>
/// <param name="Group">The device's alert group.</param>
/// <param name="Severity">The device's alert severity level (3 critical, 4 warning).</param>
/// <param name="Description">The device's alert description, as stored on the device; empty when the alert carries none.</param>
public sealed record DeviceAlert(
    int Code,
    int Group,
    int Severity,
    string Description) {
    /// <summary>
    /// Whether the alert is worth showing in monitoring (critical or warning).
    /// </summary>
    [JsonIgnore]
    public bool Matters => Severity is 3 or 4;

    /// <summary>
    /// The alert for the organizer: the device's own description when it has one that is not just digits, otherwise the name of the alert code.
    /// </summary>
    [JsonIgnore]
    public string Text {
        get {
            // Trimmed first, so a description of only spaces counts as none.
            var d = Description.Trim();
            // A description of digits only, such as "1104", is treated as no description and falls
            // back to the code's name.
            if (d.Length > 0 && !d.All(char.IsAsciiDigit)) {
                return d;
            }
            // Codes without a name still show their number, so there is always some text.
            return AlertCodes.Name(Code) is { } name ? $"Printer alert: {name}" : $"Unknown printer alert code {Code}";
        }
    }
}

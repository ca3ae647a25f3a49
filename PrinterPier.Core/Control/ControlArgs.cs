using PrinterPier.Core.Config;

namespace PrinterPier.Core.Control;

// The shapes the UI and the service exchange over the control channel.

/// <summary>A saved profile as the UI is allowed to see it.</summary>
public sealed record ProfileInfo(SnmpProfile Profile, bool HasSecret);

/// <summary>
/// A profile plus any credentials typed in the editor.
/// </summary>
public sealed record ProfileSave(SnmpProfile Profile, string? Community, string? AuthPassword, string? PrivPassword);

/// <summary>
/// The editor's "Test read" action: reads a host with a profile and the credentials a save would carry.
/// </summary>
public sealed record ProfileTest(
    string Address,
    string ProfileName,
    SnmpProfile Profile,
    string? Community,
    string? AuthPassword,
    string? PrivPassword);

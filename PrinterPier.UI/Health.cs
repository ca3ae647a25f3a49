namespace PrinterPier.UI;

/// <summary>
/// A notification destination's health as the Destinations list shows it, and the colour
/// each reads as at a glance.
/// </summary>
internal enum Health
{
    /// <summary>
    /// First member, so a default Health is None.
    /// </summary>
    None,
    Working,
    Waiting,
    Failing,
    Paused,
}

/// <summary>How much attention a line deserves; mapped to the app's three accents.</summary>
internal enum Level
{
    Unknown,
    Ok,
    Warn,
    Bad,
}

namespace PrinterPier.UI;

/// <summary>
/// A printer's state as PrinterPier shows it, despite the many words Windows can use for
/// the same thing, and the colour each reads as at a glance and at a glance from across
/// the room.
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

namespace PrinterPier.Core.Printers;

/// <summary>
/// The fault flags a printer reports, rolled up into one set, which is what most callers
/// actually want: "is this printer reporting a problem?".
/// </summary>
[Flags]
public enum ErrorFlags
{
    /// <summary>
    /// None is 0, so HasFlag(None) is always true. Test each fault by its own flag.
    /// </summary>
    None = 0,
    LowPaper = 1,
    NoPaper = 2,
    LowToner = 4,
    NoToner = 8,
    DoorOpen = 16,
    Jammed = 32,
    Offline = 64,
    ServiceRequested = 128,
    InputTrayMissing = 256,
    OutputTrayMissing = 512,
    MarkerSupplyMissing = 1024,
    OutputNearFull = 2048,
    OutputFull = 4096,
    InputTrayEmpty = 8192,
    OverduePreventMaintenance = 16384,
}

/// <summary>A normalised supply kind, so that a UI can group and an alert can match without reparsing the description.</summary>
public enum SupplyKind
{
    Toner = 0,
    Ink = 1,
    Waste = 2,
    Other = 3,
}

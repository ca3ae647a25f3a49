using PrinterPier.Core.Licensing;

namespace PrinterPier.Core.Engine;

/// <summary>
/// Turns the cached licence status into a plan the rest of the program can read.
/// </summary>
public interface ILicenseGate
{
    /// <summary>What is on today.</summary>
    Plan Plan { get; }

    /// <summary>A line describing the licence state for display.</summary>
    string Text { get; }

    /// <summary>Asks the licence server again and recalculates.</summary>
    Task RefreshAsync();
}

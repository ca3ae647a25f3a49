namespace PrinterPier.Core.Config;

/// <summary>Where the service keeps its files, shared by the service, the command line and the window.</summary>
public static class Paths
{
    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SOLMEVIO", "PrinterPier");

    /// <summary>The control pipe the window and the command line talk to the service over.</summary>
    public const string PipeName = "PrinterPier.Control";

    public static string LicenseFile => Path.Combine(Root, "license.json");
    public static string LogDir => Path.Combine(Root, "Logs");
    public static string ReportDir => Path.Combine(Root, "Reports");
}

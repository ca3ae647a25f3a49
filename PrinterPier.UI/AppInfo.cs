namespace PrinterPier.UI;

/// <summary>What the window says about itself.</summary>
internal static class AppInfo
{
    public static string Version { get; } = typeof(AppInfo).Assembly.GetName().Version is { } v ? v.ToString(3) : "0.0.0";
}

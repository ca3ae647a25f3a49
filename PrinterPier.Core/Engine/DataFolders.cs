using PrinterPier.Core.Config;

namespace PrinterPier.Core.Engine;

/// <summary>Where on disk the engine keeps its files.</summary>
public sealed record DataFolders(string Root)
{
    /// <summary>
    /// A new instance on every access; record equality compares Root, so two defaults are equal.
    /// </summary>
    public static DataFolders Default => new(Paths.Root);

    /// <summary>Last seen state per printer, the source of the page-count deltas.</summary>
    public string StateFile => Path.Combine(Root, "State", "printers.json");
    /// <summary>A small JSON file the service rewrites, so the tray app can show
    /// real data the instant it starts. Read by the UI, written by the service.</summary>
    public string StatusFile => Path.Combine(Root, "status.json");
    /// <summary>One JSON lines file per month. The source for every report.</summary>
    public string HistoryDir => Path.Combine(Root, "History");
    /// <summary>Monthly meter snapshots, one file per month.</summary>
    public string SnapshotDir => Path.Combine(Root, "Snapshots");
    /// <summary>One JSON lines file per month for alert events, for the report's events block.</summary>
    public string EventDir => Path.Combine(Root, "Events");
    /// <summary>End-of-month report folders.</summary>
    public string ReportDir => Path.Combine(Root, "Reports");
    /// <summary>The editable settings file.</summary>
    public string SettingsFile => Path.Combine(Root, "settings.json");
    /// <summary>The stored credentials.</summary>
    public string CredentialFile => Path.Combine(Root, "credentials.dat");

    public void EnsureAll()
    {
        // The State folder has no property of its own, so it is taken from StateFile's path.
        // CreateDirectory does nothing for an existing folder, so this can run on every start.
        foreach (var d in new[] { Root, Path.GetDirectoryName(StateFile)!, HistoryDir, SnapshotDir, EventDir, ReportDir })
            Directory.CreateDirectory(d);
    }
}

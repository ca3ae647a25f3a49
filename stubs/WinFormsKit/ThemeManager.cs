// Stands in for SOLMEVIO.Tools.WinFormsKit's theme: the per-person theme choice, its font and colours, applied to each window.
namespace SOLMEVIO.Tools.WinFormsKit;

/// <summary>The themes a person can choose.</summary>
public enum ThemeChoice { Main }

/// <summary>Where a program keeps its per-person window settings.</summary>
public static class UiSettingsStore
{
    public static string PathFor(string app) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SOLMEVIO", app, "ui-settings.txt");
}

/// <summary>The theme in force for the whole program.</summary>
public static class ThemeManager
{
    public static ThemeChoice Current { get; private set; }

    /// <summary>The theme's font; every window and the roles use it.</summary>
    public static Font Font { get; private set; } = SystemFonts.MessageBoxFont ?? Control.DefaultFont;

    /// <summary>
    /// The choice saved in the settings file wins over the program's default.
    /// </summary>
    public static void Initialize(string settingsPath, ThemeChoice fallback)
    {
        Current = File.Exists(settingsPath) && Enum.TryParse(File.ReadAllText(settingsPath).Trim(), out ThemeChoice saved) ? saved : fallback;
        Font = new Font(Font.FontFamily, 9f);
    }

    public static void Attach(Form form)
    {
        form.Font = Font;
        form.BackColor = SystemColors.Control;
    }
}

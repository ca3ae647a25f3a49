// Stands in for SOLMEVIO.Tools.WinFormsKit's theme: its font and colours, applied to each window.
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
    /// <summary>The theme's font; every window and the roles use it.</summary>
    public static Font Font { get; private set; } = SystemFonts.MessageBoxFont ?? Control.DefaultFont;

    /// <summary>The one theme there is here, whatever the settings file says.</summary>
    public static void Initialize(string settingsPath, ThemeChoice fallback) => Font = new Font(Font.FontFamily, 9f);

    public static void Attach(Form form)
    {
        form.Font = Font;
        form.BackColor = SystemColors.Control;
    }
}

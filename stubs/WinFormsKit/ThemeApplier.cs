// Stands in for SOLMEVIO.Tools.WinFormsKit's text roles: the colour and size a piece of text gets from what it says.
namespace SOLMEVIO.Tools.WinFormsKit;

public enum TextRole { Inline, Success, Ok, Warning, Error, Muted, Secondary, Hint, Small }

public static class ThemeApplier
{
    private static Font? _small;
    private static Font SmallFont => _small ??= new Font(ThemeManager.Font.FontFamily, ThemeManager.Font.Size - 1);

    /// <summary>
    /// Can be applied again and again: the role sets the colour, and Small a smaller font that any later role takes back;
    /// a font the caller set itself (such as a bold status line) is kept.
    /// </summary>
    public static void SetRole(this Control control, TextRole role)
    {
        control.ForeColor = role switch
        {
            TextRole.Success or TextRole.Ok => Color.FromArgb(0, 120, 40),
            TextRole.Warning => Color.FromArgb(150, 85, 0),
            TextRole.Error => Color.FromArgb(190, 20, 20),
            TextRole.Muted or TextRole.Secondary or TextRole.Hint or TextRole.Small => SystemColors.GrayText,
            _ => SystemColors.ControlText,
        };
        if (role == TextRole.Small) control.Font = SmallFont;
        else if (ReferenceEquals(control.Font, SmallFont)) control.ResetFont();
    }
}

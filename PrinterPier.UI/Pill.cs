namespace PrinterPier.UI;

/// <summary>A short word on a coloured background: a state read at a glance.</summary>
internal sealed class Pill : Label
{
    public Pill(string text, PillKind kind)
    {
        Text = text;
        AutoSize = true;
        TextAlign = ContentAlignment.MiddleCenter;
        Padding = new Padding(6, 2, 6, 2);
        Margin = new Padding(0, 3, 8, 3);
        // Anchored left only, so the pill keeps its own size and stays vertically centered in a
        // table cell.
        Anchor = AnchorStyles.Left;
        ForeColor = Fore(kind);
        BackColor = Back(kind);
    }

    /// <summary>
    /// Muted and any other value fall to the grey pair. Fore and Back are paired per kind, so a new
    /// kind needs both.
    /// </summary>
    public static Color Fore(PillKind kind) => kind switch
    {
        PillKind.Ok => Color.FromArgb(0, 100, 30),
        PillKind.Warn => Color.FromArgb(130, 75, 0),
        PillKind.Bad => Color.FromArgb(170, 10, 10),
        PillKind.Info => Color.FromArgb(0, 70, 150),
        _ => Color.FromArgb(90, 90, 90),
    };

    public static Color Back(PillKind kind) => kind switch
    {
        PillKind.Ok => Color.FromArgb(220, 242, 225),
        PillKind.Warn => Color.FromArgb(255, 240, 205),
        PillKind.Bad => Color.FromArgb(253, 222, 222),
        PillKind.Info => Color.FromArgb(222, 235, 252),
        _ => Color.FromArgb(236, 236, 236),
    };
}

namespace PrinterPier.UI;

/// <summary>A level drawn as a bar, coloured by how bad it is; empty when the level is not known.</summary>
internal sealed class SupplyBar : Control
{
    private int? _percent;
    private Level _level;

    public SupplyBar()
    {
        DoubleBuffered = true;
        Height = 16;
        Margin = new Padding(0, 6, 12, 6);
        MinimumSize = new Size(120, 14);
    }

    public void SetValue(int? percent, Level level)
    {
        _percent = percent is int p ? Math.Clamp(p, 0, 100) : null;
        _level = level;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var box = new Rectangle(0, 0, Width - 1, Height - 1);
        e.Graphics.FillRectangle(SystemBrushes.Window, box);
        if (_percent is int p)
        {
            using var fill = new SolidBrush(Pill.Fore(_level switch { Level.Bad => PillKind.Bad, Level.Warn => PillKind.Warn, Level.Ok => PillKind.Ok, _ => PillKind.Muted }));
            e.Graphics.FillRectangle(fill, 0, 0, box.Width * p / 100, Height - 1);
        }
        e.Graphics.DrawRectangle(SystemPens.ControlDark, box);
    }
}

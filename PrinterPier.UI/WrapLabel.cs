namespace PrinterPier.UI;

/// <summary>A label that wraps its text to the width of the panel it sits in, less <see cref="Reserve"/>.</summary>
internal class WrapLabel : Label
{
    public WrapLabel() => AutoSize = true;

    /// <summary>The width kept free for the columns beside the label.</summary>
    public int Reserve { get; set; }

    /// <summary>
    /// The width comes from the nearest container that does not size itself to its content.
    /// </summary>
    public override Size GetPreferredSize(Size proposedSize)
    {
        var host = Parent;
        while (host is { AutoSize: true, Parent: not null }) host = host.Parent;
        var width = (host?.ClientSize.Width ?? 600) - (host?.Padding.Horizontal ?? 0) - Margin.Horizontal - Reserve - 24;
        if (MaximumSize.Width > 0) width = Math.Min(width, MaximumSize.Width);
        width = Math.Max(120, width);
        var measured = TextRenderer.MeasureText(Text.Length == 0 ? " " : Text, Font, new Size(width, 0), TextFormatFlags.WordBreak);
        return new Size(Math.Min(width, measured.Width) + Padding.Horizontal, measured.Height + Padding.Vertical);
    }
}

// Stands in for SOLMEVIO.Tools.WinFormsKit's ScreenFit: sizes a window for the screen it opens on.
namespace SOLMEVIO.Tools.WinFormsKit;

public static class ScreenFit
{
    /// <summary>The screen under the mouse pointer, where the person is looking.</summary>
    public static Screen CursorTarget => Screen.FromPoint(Cursor.Position);

    /// <summary>
    /// The wanted size and the minimum both shrink to the target's working area; the window is centred on it.
    /// </summary>
    public static void Init(Form form, Size wanted, Size minimum, Screen target)
    {
        var area = target.WorkingArea;
        form.MinimumSize = new Size(Math.Min(minimum.Width, area.Width), Math.Min(minimum.Height, area.Height));
        form.Size = new Size(Math.Min(wanted.Width, area.Width), Math.Min(wanted.Height, area.Height));
        form.StartPosition = FormStartPosition.Manual;
        form.Location = new Point(area.Left + (area.Width - form.Width) / 2, area.Top + (area.Height - form.Height) / 2);
    }
}

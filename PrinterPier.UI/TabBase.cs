namespace PrinterPier.UI;

/// <summary>One tab. It reads the shared context.</summary>
internal abstract class TabBase : UserControl
{
    /// <summary>
    /// Dock fill lets the tab take the whole area of its host.
    /// </summary>
    protected TabBase(UiContext ctx, string title)
    {
        Ctx = ctx;
        Title = title;
        Dock = DockStyle.Fill;
    }

    protected UiContext Ctx { get; }
    public string Title { get; }

    /// <summary>Called when the tab is opened.</summary>
    public virtual void OnShown()
    {
    }

    /// <summary>Called after the fleet has been re-read.</summary>
    public virtual void OnStateChanged()
    {
    }

    /// <summary>Called every few seconds while this tab is visible.</summary>
    public virtual void OnTick()
    {
    }
}

namespace PrinterPier.UI;

/// <summary>A coloured strip across the window with a message and its buttons.</summary>
internal sealed class Banner : FlowLayoutPanel
{
    public Banner(PillKind kind)
    {
        AutoSize = true;
        Dock = DockStyle.Fill;
        WrapContents = true;
        Padding = new Padding(8, 4, 8, 4);
        BackColor = Pill.Back(kind);
        Label.ForeColor = Pill.Fore(kind);
        Controls.Add(Label);
    }

    public WrapLabel Label { get; } = new() { Reserve = 220, Margin = new Padding(0, 6, 12, 6) };

    public void AddButton(string text, Action click) => Ui.Btn(this, text, click).BackColor = SystemColors.Control;
}

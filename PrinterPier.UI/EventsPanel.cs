/*
 * Lists the alert event catalog as a four-column grid, grouped by category, with one "Send sample"
 * button per event. SetEvents swaps in a new catalog only when the event ids differ, and Build
 * then throws away the old rows and creates new ones. Build collects the new sample buttons so
 * ApplyState can enable or disable them from _ctx.CanChange. A sample request is first checked
 * against the list last passed to SetDestinations and then sent through _ctx.RunAsync, and the
 * outcome appears in the result label under the grid.
 */
using System.Drawing;
using SOLMEVIO.Tools.WinFormsKit;

namespace PrinterPier.UI;

/// <summary>
/// The Events panel of the Notifications tab: the catalog grouped by category, with a severity
/// pill, a description and a button that sends a sample of each event.
/// </summary>
internal sealed class EventsPanel : UserControl
{
    private readonly UiContext _ctx;
    /// <summary>
    /// Four columns: a heading spans all of them, and each event adds its cells in the order pill,
    /// name, description, button.
    /// </summary>
    private readonly TableLayoutPanel _grid = new()
    {
        Dock = DockStyle.Top, AutoSize = true, ColumnCount = 4, Padding = new Padding(0, 0, 0, 4),
    };
    private readonly WrapLabel _result = new() { Margin = new Padding(0, 6, 0, 0) };
    /// <summary>
    /// Holds only the sample buttons of the current rows so ApplyState can reach them; each Build
    /// clears it.
    /// </summary>
    private readonly List<Button> _buttons = [];

    /// <summary>
    /// Starts empty, so until SetDestinations is called every sample request ends in the warning
    /// and the service is never called.
    /// </summary>
    private IReadOnlyList<TelteFen.NotificationCentral.Client.DestinationInfo> _destinations = [];

    /// <summary>
    /// Starts with the static catalog, so rows appear before any list arrives through SetEvents.
    /// </summary>
    private IReadOnlyList<PrinterPier.Core.Alerts.AlertEventInfo> _events =
        PrinterPier.Core.Alerts.AlertCatalog.Events;

    public EventsPanel(UiContext ctx)
    {
        _ctx = ctx;
        AutoSize = true;
        Dock = DockStyle.Top;

        // This column order must match the order in which Build adds each row's cells.
        _grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));   // severity pill
        _grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));   // rule name
        _grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); // description
        _grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));   // [test] button

        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
        };
        panel.Controls.Add(_grid);
        panel.Controls.Add(Ui.Muted("Each destination chooses its own events and minimum severity: use Edit on the destination. Errors are shown in red, warnings in amber and information in blue.", 4, 4));
        panel.Controls.Add(_result);
        Controls.Add(panel);

        // Runs last, so the grid is filled from the default catalog as soon as the panel exists.
        Build();
    }

    /// <summary>Replaces the catalog when the event list differs; rebuilds the rows.</summary>
    public void SetEvents(IReadOnlyList<PrinterPier.Core.Alerts.AlertEventInfo> events)
    {
        // Only ids and their order are compared: [a,b] against [b,a] rebuilds, but the same ids
        // with new names or descriptions do not. An empty list keeps the current rows and does not
        // clear the grid.
        if (events.Count == 0 || events.Select(e => e.Id).SequenceEqual(_events.Select(e => e.Id)))
        {
            return;
        }

        _events = events;
        Build();
    }

    /// <summary>
    /// Only stores the list; the rows and buttons stay as they are.
    /// </summary>
    public void SetDestinations(IReadOnlyList<TelteFen.NotificationCentral.Client.DestinationInfo> list) => _destinations = list;

    public void ApplyState()
    {
        foreach (var b in _buttons)
        {
            Ui.SetAllowed(b, _ctx.CanChange);
        }
    }

    private void Build()
    {
        _grid.SuspendLayout();
        // ToList takes a copy so controls can be removed while looping, and each control is
        // disposed as it leaves the grid.
        foreach (var c in _grid.Controls.Cast<Control>().ToList())
        {
            _grid.Controls.Remove(c);
            c.Dispose();
        }

        _grid.RowStyles.Clear();
        _buttons.Clear();

        // Groups follow the order in which each category first appears, and events keep their
        // catalog order within a group.
        foreach (var group in _events.GroupBy(e => e.Category))
        {
            var h = Ui.Heading(group.Key);
            h.Margin = new Padding(0, 8, 0, 2);
            _grid.Controls.Add(h);
            _grid.SetColumnSpan(h, 4);
            foreach (var e in group)
            {
                // The minimum width of 70 stops the pill column from getting narrower than that.
                _grid.Controls.Add(new Pill(e.Severity, NotifRules.SeverityKind(e.Severity)) { MinimumSize = new Size(70, 0) });
                _grid.Controls.Add(new Label
                {
                    Text = e.Name,
                    AutoSize = true,
                    Font = new Font(DefaultFont, FontStyle.Bold),
                    Anchor = AnchorStyles.Left,
                    Margin = new Padding(0, 4, 14, 4),
                });
                var desc = Ui.Muted(e.Description, 4, 4);
                desc.Reserve = 360;
                _grid.Controls.Add(desc);
                // Each foreach iteration has its own e, so every button sends the sample for its
                // own event.
                var test = Ui.BtnAsync(_grid, "Send sample", () => SendSampleAsync(e));
                test.AccessibleName = "Send sample for " + e.Name;
                _buttons.Add(test);
            }
        }

        // Layout runs once after all rows are added; ApplyState then sets permissions on the
        // freshly built buttons.
        _grid.ResumeLayout(performLayout: true);
        ApplyState();
    }

    private async Task SendSampleAsync(PrinterPier.Core.Alerts.AlertEventInfo e)
    {
        // Checks the cached destinations locally, so the warning appears without any call to the
        // service.
        if (!_destinations.Any(d => NotifRules.Receives(d, e)))
        {
            Show($"No destination receives \"{e.Name}\" yet. Add a destination above (or tick this event and lower the minimum severity on an existing one), then try again.", TextRole.Warning);
            return;
        }

        // The success text is shown only when RunAsync returns true; otherwise this method leaves
        // the result label as it was.
        if (await _ctx.RunAsync(this, () => _ctx.Client.CallAsync("notif.sample", new PrinterPier.Core.Control.NotificationTestSample(e.Id)), "Sending a sample...", null))
        {
            Show($"A sample of \"{e.Name}\" is on its way to the destinations that receive it: \"{e.SampleTitle}\" - {e.SampleText} It shows up under Recent deliveries within about a minute.", TextRole.Success);
        }
    }

    private void Show(string text, TextRole role)
    {
        _result.Text = text;
        // Sets the role together with the text so the label's colour matches the outcome.
        ThemeApplier.SetRole(_result, role);
    }
}

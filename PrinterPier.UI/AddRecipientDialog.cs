using PrinterPier.Core.Control;
using PrinterPier.Core.ReportMail;

namespace PrinterPier.UI;

/// <summary>Adds one person to the report's recipients; the service's refusal is shown in the dialog.</summary>
internal sealed class AddRecipientDialog : DialogBase
{
    private readonly UiContext _ctx;
    private readonly TextBox _address = new() { Dock = DockStyle.Fill, PlaceholderText = "name@example.com" };

    public AddRecipientDialog(UiContext ctx) : base("Add recipient", new Size(520, 300))
    {
        _ctx = ctx;
        Ui.Full(Grid, Ui.Muted("SOLMEVIO first emails the address a confirmation link; the report goes to it only once the link is clicked."));
        Ui.Row(Grid, "&Email address", _address);
        OkButton.Text = "&Add";
    }

    public SolmevioRecipientList? Result { get; private set; }

    protected override async Task<bool> SaveAsync()
    {
        var address = _address.Text.Trim();
        if (address.Length == 0) { ShowProblem("Type the email address."); return false; }
        SolmevioRecipientList? list = null;
        var (ok, problem) = await _ctx.TryAsync(async () => list = await _ctx.Client.CallAsync<SolmevioRecipientList>("reportmail.recipient.add", new SolmevioAddress(address)), "Adding...");
        if (!ok || list is null) { ShowProblem(problem ?? "The address could not be added."); return false; }
        Result = list;
        return true;
    }
}

using System.Drawing;
using SOLMEVIO.Tools.LicensingUI;
using SOLMEVIO.Tools.WinFormsKit;

namespace PrinterPier.UI;

/// <summary>The License tab: the shared license panel plus an About block.</summary>
internal sealed class LicenseTab : TabBase
{
    /// <summary>
    /// Kept as a field so OnShown can refresh it later.
    /// </summary>
    private readonly LicensePanel _panel;

    public LicenseTab(UiContext ctx, PrinterPier.Core.Updates.UpdateNoticeModel updates, Action licenseChanged) : base(ctx, "License")
    {
        // The panel works through an adapter around AppLicense.Core; the options only supply the
        // texts shown on the license screen.
        _panel = new LicensePanel(new AppLicenseCoreAdapter(PrinterPier.Core.Licensing.AppLicense.Core, new LicenseScreenOptions
        {
            Intro =
                "The free edition needs no key: it watches up to 3 printers and sends alerts by email. Office and " +
                "Business plans add more printers, Teams, Slack and other alerts, and the monthly page-count report. " +
                "The trial shows everything for 7 days.",
            MachineNote = "A license covers the computer that runs the PrinterPier service. It is bound to the first computer that activates it.",
            Disclosure =
                "What PrinterPier sends off this computer: to the SOLMEVIO licensing server, when you start a trial, " +
                "activate a key, or about every 12 hours to confirm the license is still valid: the license key, your " +
                "email address (trial and activation), a hashed machine id, the product name and version. When PrinterPier " +
                "itself fails, the error (its message and where in the program it happened, with passwords, e-mail " +
                "addresses and the Windows user name in file paths masked; the error text can still name a printer " +
                "address) is sent to SOLMEVIO's AutoTicket service (errors.example) so the bug gets fixed; this is always on " +
                "and cannot be switched off. The update check asks SOLMEVIO's Ratchet service whether a newer version " +
                "exists (the version number only); an administrator's DisableUpdateChecks policy turns that off. If " +
                "you choose \"SOLMEVIO sends it for you\" under Mail the report, each finished report (the PDF and Excel " +
                "files) and the email addresses you add are sent to SOLMEVIO's NotificationCentral service, signed in with " +
                "your license, only to mail the report to the people you added (SOLMEVIO keeps no copy of the files); this is " +
                "off until you choose it. Nothing else leaves this computer: the readings, page counts, reports, " +
                "SNMP secrets and printer data never leave it. Alerts go only to the destinations you set up yourself: " +
                "your own SMTP mail server, a Teams or Slack link, and so on. SOLMEVIO never sees your printers or your " +
                "reports unless you choose \"SOLMEVIO sends it for you\".",
        }))
        {
            // Fills the second layout row, which takes all the space the About block leaves free.
            Dock = DockStyle.Fill,
        };
        // The event's sender and args are dropped because the callback takes no arguments.
        _panel.LicenseChanged += (_, _) => licenseChanged();

        var about = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, AutoSize = true, Padding = new Padding(12, 8, 12, 4) };
        var name = new Label { Text = "PrinterPier " + AppInfo.Version, AutoSize = true, Margin = new Padding(0, 0, 0, 2) };
        // Bold and two points larger than the label's default font, so a 9-point default becomes
        // 11 points.
        name.Font = new Font(name.Font.FontFamily, name.Font.Size + 2, FontStyle.Bold);
        about.Controls.Add(name);
        about.Controls.Add(Ui.Muted("PrinterPier watches your network printers and copiers over SNMP (read-only: it never changes a printer): toner and ink levels, paper trays, jams, offline printers and page counters. It alerts you by email or Teams and builds a monthly page-count report. It runs as the Windows service \"PrinterPier\"; this window shows what the service does. Readings, reports and SNMP secrets stay on this computer.", 0, 2));
        // The box is ticked when messages are not switched off, the inverse of MessagesOff.
        var messages = new CheckBox { Text = "Show &update messages", AutoSize = true, Checked = !updates.MessagesOff, Margin = new Padding(0, 4, 0, 4) };
        // Passes saveNow: false, so this call only updates the model on each toggle and does not
        // save it right away.
        messages.CheckedChanged += (_, _) => updates.SetMessages(messages.Checked, saveNow: false);
        about.Controls.Add(messages);
        about.Controls.Add(Ui.Muted("(c) Northwind Tools, LLC", 0, 4));

        // Row 0 sizes itself to the About block, and row 1 takes the remaining 100 percent for the
        // license panel.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.Controls.Add(about, 0, 0);
        layout.Controls.Add(_panel, 0, 1);
        Controls.Add(layout);
    }

    /// <summary>
    /// Refreshes the license panel whenever TabBase calls OnShown, so it shows the current license
    /// state rather than the state from when the tab was built.
    /// </summary>
    public override void OnShown() => _panel.RefreshState();
}

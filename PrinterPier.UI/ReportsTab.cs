/*
 * Shows and edits the monthly page-count report: its schedule, title and copy folder, how finished
 * reports are mailed, the recipients for the hosted sender, manual builds for a chosen month or
 * month to date, and the report folders found under Paths.ReportDir. Each action goes through
 * Ctx.Client.CallAsync with a named command, and the replies land in private fields (_mailInfo,
 * _recipients, _destIds) that ApplyState and ApplyMailState turn into enabled buttons, visible
 * rows and note texts. Two flag pairs, _loading/_dirty and _mailLoading/_mailDirty, keep a reload
 * from overwriting edits the user has not saved. OnShown starts every load at once, and OnTick
 * repeats the mail and list loads on a fixed tick count.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using PrinterPier.Core.Config;
using PrinterPier.Core.Control;
using PrinterPier.Core.Licensing;
using PrinterPier.Core.ReportMail;
using SOLMEVIO.Tools.WinFormsKit;

namespace PrinterPier.UI;

/// <summary>
/// The monthly meter report: automatic each 1st, manual for any month, and the reports already built on this computer.
/// </summary>
internal sealed class ReportsTab : TabBase
{
    /// <summary>
    /// Matches folder names of four digits, a dash and two digits, optionally followed by
    /// "-to-date"; LoadListAsync and MailAgainAsync parse the first seven characters as yyyy-MM,
    /// which only works because this pattern has filtered the names first.
    /// </summary>
    private static readonly Regex FolderName = new(@"^\d{4}-\d{2}(-to-date)?$", RegexOptions.CultureInvariant);
    private readonly CheckBox _enabled = new() { Text = "Build last month's report automatically on the 1st", AutoSize = true };
    private readonly NumericUpDown _hour = new() { Minimum = 0, Maximum = 23, Value = 6, Width = 70 };
    private readonly TextBox _title = new() { Dock = DockStyle.Fill, PlaceholderText = "your company or the client's name" };
    private readonly TextBox _copy = new() { Dock = DockStyle.Fill, PlaceholderText = "optional, for example a network share" };
    private readonly Button _browse;
    private readonly Button _save;
    /// <summary>
    /// MaxDate is read once, when the tab is built, and stops the picker from reaching a later
    /// month than the current one.
    /// </summary>
    private readonly DateTimePicker _month = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "MMMM yyyy", ShowUpDown = true, Width = 170, MaxDate = DateTime.Today };
    private readonly Button _createMonth;
    private readonly Button _createToDate;
    private readonly Button _openPdf;
    private readonly Button _openXlsx;
    private readonly Button _openFolder;
    /// <summary>
    /// Each item's Tag holds the full folder path, which SelectedFolder reads back.
    /// </summary>
    private readonly ListView _list = Ui.NewList(("Report", 170), ("PDF", 70), ("Excel", 70), ("Mailed", 90), ("Built", 150), ("Folder", 400));
    private readonly WrapLabel _planNote = new() { Margin = new Padding(0, 2, 0, 4) };

    // Mailing the report
    private readonly ComboBox _mailMode = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly ComboBox _mailDest = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 440, DropDownWidth = 520 };
    private readonly WrapLabel _mailNote = new() { Margin = new Padding(0, 2, 0, 4) };
    private readonly WrapLabel _mailTest = new() { Margin = new Padding(0, 2, 0, 4) };
    private readonly WrapLabel _mailLatest = new() { Margin = new Padding(0, 2, 0, 4) };
    private readonly WrapLabel _mailSelected = new() { Margin = new Padding(0, 2, 0, 4) };
    private Button _mailSave;
    private Button _mailTestBtn;
    private Button _mailAgain;
    private Button _recipAdd;
    private Button _recipResend;
    private Button _recipRemove;
    private Button _recipRefresh;
    private readonly WrapLabel _ownHelp;
    private readonly FlowLayoutPanel _destRow = new() { AutoSize = true, WrapContents = false };
    private readonly Label _destLabel = new() { Text = "Mail it through", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 10, 6) };
    private readonly ListView _recipList = Ui.NewList(("Address", 190), ("Status", 330));
    private readonly WrapLabel _recipNote = new() { Margin = new Padding(0, 2, 0, 4) };
    private readonly FlowLayoutPanel _recipBar = new() { AutoSize = true, WrapContents = true };
    /// <summary>
    /// Set while a recipient fetch is running, so a tick and a mode change cannot start overlapping
    /// fetches.
    /// </summary>
    private bool _recipLoading;
    private List<SolmevioRecipient> _recipients = [];
    /// <summary>
    /// A message from the service; when it is not empty, ApplyMailState shows it in place of any
    /// per-recipient text.
    /// </summary>
    private string _recipMessage = "";
    /// <summary>
    /// The last reply of "reportmail.get"; it stays null until a load succeeds, and the Mailed
    /// column and the mail-again button read it.
    /// </summary>
    private ReportMailInfo _mailInfo;
    private bool _mailDirty;
    private bool _mailLoading;
    /// <summary>
    /// Kept index for index with _mailDest's items: entry 0 is null for "every Email destination",
    /// and entry i+1 holds the Id of info.Destinations[i].
    /// </summary>
    private readonly List<Guid?> _destIds = [];
    /// <summary>
    /// Cleared by OnShown and SaveMailAsync so that the next time the hosted mode is shown, its
    /// recipients are fetched again.
    /// </summary>
    private bool _recipLoaded;
    private bool _dirty;
    private bool _loading;
    private int _ticks;

    public ReportsTab(UiContext ctx) : base(ctx, "Reports")
    {
        // Settings
        var grid = Ui.FormGrid();
        Ui.Full(grid, Ui.Note("Reports and readings stay on this computer. Nothing is uploaded anywhere.", TextRole.Inline));
        Ui.Full(grid, Ui.Muted("On the 1st of each month PrinterPier builds the page-count report of the month that just ended: one line per printer with total, black and color pages, as a PDF and an Excel file. It is made for lease and meter billing."));
        Ui.Full(grid, _planNote);
        Ui.Full(grid, Ui.Heading("Report settings"), 6);
        Ui.Full(grid, _enabled);
        Ui.Row(grid, "Build it at hour (0-23)", _hour);
        Ui.Row(grid, "Title on the report", _title);
        var copyRow = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Dock = DockStyle.Fill };
        copyRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        copyRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        copyRow.Controls.Add(_copy, 0, 0);
        _browse = new Button { Text = "Browse...", AutoSize = true };
        _browse.Click += (_, _) => Browse();
        copyRow.Controls.Add(_browse, 1, 0);
        Ui.Row(grid, "Also copy reports to", copyRow);
        var buttons = new FlowLayoutPanel { AutoSize = true };
        _save = Ui.BtnAsync(buttons, "Save report settings", SaveAsync);
        Ui.Full(grid, buttons, 6);
        // The checkbox reports changes through CheckedChanged and the other controls through
        // TextChanged; Dirty only sets a flag, so a change that fires more than one event does no
        // harm.
        foreach (var control in new Control[] { _enabled, _hour, _title, _copy })
        {
            if (control is CheckBox check) { check.CheckedChanged += (_, _) => Dirty(); }
            else { control.TextChanged += (_, _) => Dirty(); }
        }
        // ValueChanged is subscribed as well, so a change made with the hour box's arrows also
        // marks the settings as unsaved.
        _hour.ValueChanged += (_, _) => Dirty();

        // Mailing the finished reports
        Ui.Full(grid, Ui.Heading("Mail the report"), 8);
        Ui.Full(grid, Ui.Muted("PrinterPier can mail each finished report with the PDF and Excel files attached: through your own mail server (nothing passes through SOLMEVIO), or sent by SOLMEVIO. The report is always saved on this computer too."));
        _mailMode.Items.AddRange(new object[] { "Off (only save it on this computer)", "My own mail server", "SOLMEVIO sends it for you" });
        // The item order is a contract: SelectedMode maps index 1 and 2 to the modes, and
        // LoadMailAsync maps the saved mode back to these indexes.
        _mailMode.SelectedIndex = 0;
        _mailMode.AccessibleName = "Send the report by";
        _mailDest.AccessibleName = "Mail it through";
        Ui.Row(grid, "Send the report by", _mailMode);
        _mailDest.Margin = new Padding(0, 3, 0, 3);
        _destRow.Controls.Add(_destLabel);
        _destRow.Controls.Add(_mailDest);
        Ui.Full(grid, _destRow);
        Ui.Full(grid, _mailNote, 2);
        _recipList.Dock = DockStyle.Top;
        _recipList.Height = 110;
        _recipList.AccessibleName = "People who get the report";
        Ui.Full(grid, _recipList, 2);
        _recipAdd = Ui.BtnAsync(_recipBar, "Add recipient...", AddRecipientAsync);
        _recipResend = Ui.BtnAsync(_recipBar, "Resend confirmation", ResendRecipientAsync);
        _recipRemove = Ui.BtnAsync(_recipBar, "Remove", RemoveRecipientAsync);
        _recipRefresh = Ui.BtnAsync(_recipBar, "Refresh", () => LoadRecipientsAsync(explicitRefresh: true));
        Ui.Full(grid, _recipBar, 2);
        Ui.Full(grid, _recipNote);
        _recipList.SelectedIndexChanged += (_, _) => ApplyMailState();
        var mailButtons = new FlowLayoutPanel { AutoSize = true, WrapContents = true };
        _mailSave = Ui.BtnAsync(mailButtons, "Save mail settings", SaveMailAsync);
        _mailTestBtn = Ui.BtnAsync(mailButtons, "Send test mail", TestMailAsync);
        Ui.Btn(mailButtons, "Open the Notifications tab", () => Ctx.ShowTab?.Invoke("Notifications"));
        Ui.Full(grid, mailButtons, 4);
        Ui.Full(grid, _mailTest);
        _ownHelp = Ui.Muted("The recipients, mail server and login are those of an Email (SMTP) destination on the Notifications tab. To send the report to other people than the alerts, add a second Email destination there, tick only \"Also send the monthly report\" and no printer events.", 2, 4);
        Ui.Full(grid, _ownHelp, 2);
        Ui.Full(grid, _mailLatest, 2);
        // A mode change counts as an unsaved edit, and the first time the hosted mode is picked,
        // it starts a recipient fetch without waiting for it.
        _mailMode.SelectedIndexChanged += (_, _) =>
        {
            MailDirty();
            ApplyMailState();
            if (SelectedMode() == ReportMailMode.Solmevio && !_recipLoaded) { _ = LoadRecipientsAsync(explicitRefresh: false); }
        };
        _mailDest.SelectedIndexChanged += (_, _) => MailDirty();
        // Stays hidden until TestMailAsync has a message to show.
        _mailTest.Visible = false;

        // Manual report
        Ui.Full(grid, Ui.Heading("Create a report now"), 8);
        var create = new FlowLayoutPanel { AutoSize = true, WrapContents = true };
        create.Controls.Add(new Label { Text = "Month", AutoSize = true, Margin = new Padding(0, 6, 6, 0) });
        create.Controls.Add(_month);
        _createMonth = Ui.BtnAsync(create, "Create report for this month...", () => CreateAsync(toDate: false));
        _createToDate = Ui.BtnAsync(create, "Create month-to-date report", () => CreateAsync(toDate: true));
        Ui.Full(grid, create, 2);
        Ui.Full(grid, Ui.Muted("A report for a finished month needs the meter readings PrinterPier took on the 1st of that month and of the next one. The month-to-date report uses the readings from right now."));
        // Defaults to the previous month, the newest one that can be finished.
        _month.Value = DateTime.Today.AddMonths(-1);

        // Reports on this computer
        Ui.Full(grid, Ui.Heading("Reports on this computer"), 8);
        var openRow = new FlowLayoutPanel { AutoSize = true };
        _openPdf = Ui.Btn(openRow, "Open PDF", () => OpenFile(".pdf"));
        _openXlsx = Ui.Btn(openRow, "Open Excel", () => OpenFile(".xlsx"));
        _openFolder = Ui.Btn(openRow, "Open folder", OpenFolder);
        _mailAgain = Ui.BtnAsync(openRow, "Mail it again", MailAgainAsync);
        Ui.Btn(openRow, "Refresh", () => _ = LoadListAsync());
        Ui.Full(grid, openRow, 2);
        Ui.Full(grid, _mailSelected);

        grid.Dock = DockStyle.Top;
        var top = Ui.Scroll(grid);
        // The splitter lets the user share the height between the settings above and the list below.
        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterWidth = 6 };
        split.Panel1.Controls.Add(top);
        _list.AccessibleName = "Reports on this computer";
        var listPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 4, 12, 8) };
        listPanel.Controls.Add(_list);
        split.Panel2.Controls.Add(listPanel);
        Controls.Add(split);
        // The sizes are set on Load because the container's height is not final in the
        // constructor; with a height of 600 the splitter goes to 460, and with 300 it goes to
        // Math.Max(200, 160) = 200.
        Load += (_, _) =>
        {
            split.Panel1MinSize = 200;
            split.Panel2MinSize = 90;
            // Give the settings everything but 140 pixels for the list, and at least 200 pixels.
            split.SplitterDistance = Math.Max(200, split.Height - 140);
        };
        _list.SelectedIndexChanged += (_, _) => ApplyState();
        // A first pass while the list is empty disables the open buttons, because no folder is
        // selected.
        ApplyState();
    }

    private void Dirty() { if (!_loading) { _dirty = true; } }

    /// <summary>
    /// Fetches the recipients again on every showing, and runs the three loads side by side without
    /// awaiting them, so the order in which they finish is not fixed.
    /// </summary>
    public override void OnShown()
    {
        _recipLoaded = false;
        _ = LoadAsync();
        _ = LoadMailAsync();
        _ = LoadListAsync();
    }
    public override void OnStateChanged() => ApplyState();

    /// <summary>
    /// Every 10th tick reloads the mail info and the list; LoadMailAsync also reloads the list at
    /// its end, so the list is rebuilt twice on those ticks.
    /// </summary>
    public override void OnTick()
    {
        if (++_ticks % 10 == 0)
        {
            _ = LoadMailAsync();     // keeps "last mail" current after an automatic build
            _ = LoadListAsync();     // picks up a report the service built on the 1st
        }
        // Keep an unconfirmed recipient's status current while the addressee is deciding.
        if (_ticks % 20 == 0 && SelectedMode() == ReportMailMode.Solmevio && _recipients.Any(r => r.State == "Waiting"))
        {
            _ = LoadRecipientsAsync(false);
        }
    }

    /// <summary>
    /// Editing needs both Ctx.CanChange and a plan that includes the monthly report, but the open
    /// buttons depend only on a folder being selected and its files existing, so finished reports
    /// can be opened on any plan.
    /// </summary>
    private void ApplyState()
    {
        var plan = Ctx.Plan;
        bool can = Ctx.CanChange;
        bool hasReports = plan.MonthlyReport;
        _planNote.Text = hasReports ? "" : "The monthly meter report is part of the paid plans (and the 7-day trial): upgrade at https://www.vendor.example/products_services.";
        _planNote.Visible = !hasReports;
        _planNote.SetRole(TextRole.Warning);
        foreach (var control in new Control[] { _enabled, _hour, _title, _copy, _browse })
        {
            control.Enabled = can && hasReports;
        }
        Ui.SetAllowed(_save, can && hasReports);
        Ui.SetAllowed(_createMonth, can && hasReports);
        Ui.SetAllowed(_createToDate, can && hasReports);
        _month.Enabled = can && hasReports;
        var folder = SelectedFolder();
        _openFolder.Enabled = folder is not null;
        _openPdf.Enabled = folder is not null && FirstFile(folder, ".pdf") is not null;
        _openXlsx.Enabled = folder is not null && FirstFile(folder, ".xlsx") is not null;
        ApplyMailState();
    }

    /// <summary>
    /// Returns at once while there are unsaved edits. _loading keeps Dirty from firing while the
    /// fields are filled in, and the finally block clears _dirty again. The clamp keeps an
    /// out-of-range stored hour from making NumericUpDown throw ArgumentOutOfRangeException.
    /// </summary>
    private async Task LoadAsync()
    {
        if (_dirty) { return; }
        var settings = await Ctx.GetSettingsAsync();
        _loading = true;
        try
        {
            _enabled.Checked = settings.MonthlyReportEnabled;
            _hour.Value = Math.Clamp(settings.ReportHour, 0, 23);
            _title.Text = settings.ReportTitle;
            _copy.Text = settings.ReportCopyFolder;
        }
        finally { _loading = false; _dirty = false; }
    }

    private void Browse()
    {
        // The dialog opens at the path now in the text box, and a chosen folder only fills the
        // box; it is stored by SaveAsync.
        using var dialog = new FolderBrowserDialog { Description = "Choose the folder that should also receive every report", UseDescriptionForTitle = true, SelectedPath = _copy.Text };
        if (dialog.ShowDialog(FindForm()) == DialogResult.OK) { _copy.Text = dialog.SelectedPath; }
    }

    /// <summary>
    /// Reads the current settings and replaces only the four report fields through a with
    /// expression, so the other general settings keep their stored values. _dirty is cleared only
    /// when RunAsync reports success, and GetSettingsAsync is called again afterwards with its
    /// result unused here.
    /// </summary>
    private async Task SaveAsync()
    {
        if (await Ctx.RunAsync(this, async () =>
        {
            var settings = GeneralSettings.From(await Ctx.GetSettingsAsync()) with
            {
                MonthlyReportEnabled = _enabled.Checked, ReportHour = (int)_hour.Value, ReportTitle = _title.Text.Trim(), ReportCopyFolder = _copy.Text.Trim(),
            };
            await Ctx.Client.CallAsync("settings.general", settings);
        }, busy: "Saving...", done: "Report settings saved."))
        { _dirty = false; await Ctx.GetSettingsAsync(); }
    }

    /// <summary>
    /// A month-to-date report uses today's year and month; otherwise only the picker's year and
    /// month go into ReportRequest. Afterwards the list is reloaded with the new folder's name
    /// selected.
    /// </summary>
    private async Task CreateAsync(bool toDate)
    {
        var when = toDate ? DateTime.Today : _month.Value;
        ReportResult? result = null;
        // RunAsync returns false when the call failed, and then nothing more is done.
        if (!await Ctx.RunAsync(this, async () => { result = await Ctx.Client.CallAsync<ReportResult>("report.run", new ReportRequest(when.Year, when.Month, toDate)); }, busy: "Building the report...")) { return; }
        if (result is null) { return; }
        Ctx.Say($"Report built: {result.Printers} printers, {result.PagesText}.");
        await LoadListAsync(Path.GetFileName(result.Folder));
    }

    private void MailDirty() { if (!_mailLoading) { _mailDirty = true; } }
    /// <summary>
    /// Any other index, including -1 when nothing is selected, counts as Off.
    /// </summary>
    private ReportMailMode SelectedMode() => _mailMode.SelectedIndex switch { 1 => ReportMailMode.OwnSmtp, 2 => ReportMailMode.Solmevio, _ => ReportMailMode.Off };
    /// <summary>
    /// Returns null both for the "every Email destination" entry at index 0 and whenever the mode
    /// is not the own mail server; the bounds check covers a combo box that is out of step with
    /// _destIds.
    /// </summary>
    private Guid? SelectedDestination() => SelectedMode() == ReportMailMode.OwnSmtp && _mailDest.SelectedIndex >= 0 && _mailDest.SelectedIndex < _destIds.Count ? _destIds[_mailDest.SelectedIndex] : null;

    /// <summary>
    /// Sets the mail section's controls from the chosen mode, the plan, the recipients and
    /// _mailInfo. The mail-again button follows the saved mode in _mailInfo rather than the combo
    /// box, and it needs a finished-month folder (not "-to-date") that holds both a PDF and an
    /// Excel file.
    /// </summary>
    private void ApplyMailState()
    {
        var plan = Ctx.Plan;
        bool can = Ctx.CanChange && plan.MonthlyReport;
        var mode = SelectedMode();
        _mailMode.Enabled = can;
        _mailDest.Enabled = can && mode == ReportMailMode.OwnSmtp;
        Ui.SetAllowed(_mailSave, can);
        Ui.SetAllowed(_mailTestBtn, can && mode != ReportMailMode.Off);
        var hosted = mode == ReportMailMode.Solmevio && plan.MonthlyReport;
        _destRow.Visible = _ownHelp.Visible = mode == ReportMailMode.OwnSmtp;
        _recipList.Visible = _recipBar.Visible = hosted;
        var selected = SelectedRecipient();
        Ui.SetAllowed(_recipAdd, can && hosted && _recipients.Count < SolmevioReportMailSender.MaxRecipients);
        Ui.SetAllowed(_recipResend, can && hosted && selected is { State: SolmevioRecipient.Waiting });
        Ui.SetAllowed(_recipRemove, can && hosted && selected is not null);
        Ui.SetAllowed(_recipRefresh, Ctx.ServiceAlive && hosted);
        // In order of priority: the service message, then the selected recipient's text, then the
        // "no recipients" failure text, which appears only after a load has finished with an empty
        // list.
        _recipNote.Text = !hosted ? ""
            : _recipMessage.Length > 0 ? _recipMessage
            : selected?.Text ?? (_recipients.Count == 0 && _recipLoaded ? ReportMailText.Failure("no_recipients", true) : "");
        _recipNote.Visible = _recipNote.Text.Length > 0;
        // Uses the warning role only when there is no message, no selection and no recipient at
        // all.
        _recipNote.SetRole(_recipMessage.Length == 0 && selected is null && _recipients.Count == 0 ? TextRole.Warning : TextRole.Hint);
        var folder = SelectedFolder();
        var month = folder is not null && !folder.EndsWith("-to-date", StringComparison.Ordinal) ? Path.GetFileName(folder) : null;
        Ui.SetAllowed(_mailAgain, can && month is not null && _mailInfo?.Mode is ReportMailMode.OwnSmtp or ReportMailMode.Solmevio && FirstFile(folder!, ".pdf") is not null && FirstFile(folder!, ".xlsx") is not null);
        // Both checks use the saved destinations in _mailInfo. For example, with two destinations,
        // neither of them ReceivesReport, and entry 0 selected, noneTakesIt is true and the note
        // turns into a warning.
        bool noDestinations = mode == ReportMailMode.OwnSmtp && _mailInfo?.Destinations is { Count: 0 };
        bool noneTakesIt = mode == ReportMailMode.OwnSmtp && SelectedDestination() is null && _mailInfo?.Destinations is { Count: > 0 } all && !all.Any(d => d.ReceivesReport);
        // The first matching case wins: no plan, the hosted mode, off, no destinations, no
        // destination that takes the report, and otherwise the normal own-server text.
        _mailNote.Text = !plan.MonthlyReport
            ? "The monthly meter report is part of the paid plans (and the 7-day trial): upgrade at https://www.vendor.example/products_services."
            : mode == ReportMailMode.Solmevio
                ? "SOLMEVIO sends the report for you, to the people you add below. SOLMEVIO first emails each of them a confirmation link; the report goes only to those who clicked it. The report is also always saved on this computer. Press \"Send test mail\" to check that it reaches the people below."
            : mode != ReportMailMode.OwnSmtp
                ? ReportMailText.Off
            : noDestinations
                ? ReportMailText.NeedsDestination
            : noneTakesIt
                ? "None of your Email destinations is set to take the monthly report. Pick one in the list above, or edit a destination on the Notifications tab and tick \"Also send the monthly report\"."
                : "The report is mailed as soon as it is built on the 1st, and PrinterPier tries again by itself if your mail server is not reachable. Press \"Send test mail\" first to check the login and that attachments get through.";
        _mailNote.SetRole(!plan.MonthlyReport || noneTakesIt || noDestinations ? TextRole.Warning : TextRole.Hint);
        // Looks up the selected folder's month by matching the folder name against each entry's
        // Month.
        var latest = month is null ? null : _mailInfo?.Months.FirstOrDefault(m => m.Month == month);
        _mailSelected.Text = latest is null ? "" : $"{latest.MonthName}: {latest.Status}. {latest.Reason}";
        _mailSelected.Visible = _mailSelected.Text.Length > 0;
        _mailSelected.SetRole(latest?.Status == "Failed" ? TextRole.Error : latest?.Status == "Sent" ? TextRole.Inline : TextRole.Hint);
        // The first entry of Months is shown as the last mail.
        var last = _mailInfo?.Months.FirstOrDefault();
        _mailLatest.Text = last is null ? "" : $"Last mail: {last.MonthName}: {last.Status}. {last.Reason}";
        _mailLatest.Visible = _mailLatest.Text.Length > 0;
        _mailLatest.SetRole(last?.Status == "Failed" ? TextRole.Error : last?.Status == "Sent" ? TextRole.Inline : TextRole.Hint);
    }

    /// <summary>
    /// Service problems are logged and the load stops. Otherwise _mailInfo is always replaced, but
    /// the combo boxes are refilled only when the user has no unsaved mail edits, with _mailLoading
    /// stopping those assignments from counting as edits.
    /// </summary>
    private async Task LoadMailAsync()
    {
        ReportMailInfo? info;
        try { info = await Ctx.Client.CallAsync<ReportMailInfo>("reportmail.get"); }
        catch (Exception ex) when (UiContext.IsServiceProblem(ex)) { UiContext.LogFailure(ex, "reportmail.get"); return; }
        if (info is null) { return; }
        _mailInfo = info;
        if (!_mailDirty)
        {
            _mailLoading = true;
            try
            {
                _mailMode.SelectedIndex = info.Mode switch { ReportMailMode.OwnSmtp => 1, ReportMailMode.Solmevio => 2, _ => 0 };
                // Both lists are cleared and refilled together so that _destIds stays index for
                // index with the items.
                _destIds.Clear();
                _mailDest.Items.Clear();
                _mailDest.Items.Add("Every Email destination that takes the monthly report");
                _destIds.Add(null);
                foreach (var d in info.Destinations)
                {
                    // A destination that is switched off gets " (switched off)"; one that is on
                    // but not set to take the report gets the other suffix.
                    _mailDest.Items.Add(d.Name + (d.Enabled ? (d.ReceivesReport ? "" : " (not set to take the monthly report)") : " (switched off)"));
                    _destIds.Add(d.Id);
                }
                // If the saved DestinationId is no longer among the destinations, IndexOf returns
                // -1 and the selection falls back to entry 0.
                int index = info.DestinationId is { } id ? _destIds.IndexOf(id) : 0;
                _mailDest.SelectedIndex = index < 0 ? 0 : index;
            }
            finally { _mailLoading = false; }
        }
        ApplyMailState();
        if (SelectedMode() == ReportMailMode.Solmevio && !_recipLoaded) { await LoadRecipientsAsync(explicitRefresh: false); }
        // The Mailed column is built from _mailInfo, so the list is rebuilt after every mail load.
        await LoadListAsync();     // the latest mail may have been sent, and its status shows in the list
    }

    /// <summary>
    /// Counts as a selection only when exactly one row is selected.
    /// </summary>
    private SolmevioRecipient? SelectedRecipient()
        => _recipList.SelectedItems.Count == 1 && _recipList.SelectedItems[0].Tag is SolmevioRecipient r ? r : null;

    /// <summary>
    /// Any state other than the three named ones is shown as "Switched off".
    /// </summary>
    private static string StatusText(SolmevioRecipient r) => r.State switch
    {
        "Confirmed" => "Confirmed",
        "Waiting" => "Waiting for the recipient to confirm",
        "Stopped" => "Stopped by the recipient",
        _ => "Switched off",
    };

    /// <summary>
    /// Restores the selection by recipient Id after the rows are rebuilt, then stores the service
    /// message and sets the button states again.
    /// </summary>
    private void ShowRecipients(SolmevioRecipientList list)
    {
        var keep = SelectedRecipient()?.Id;
        _recipients = list.Items;
        _recipLoaded = true;
        _recipList.BeginUpdate();
        _recipList.Items.Clear();
        foreach (var r in list.Items)
        {
            var item = new ListViewItem(r.Address) { Tag = r };
            item.SubItems.Add(StatusText(r));
            _recipList.Items.Add(item);
            if (r.Id == keep) { item.Selected = true; }
        }
        _recipList.EndUpdate();
        _recipMessage = list.Message;
        ApplyMailState();
    }

    /// <summary>
    /// Does nothing while a fetch is running or when the plan lacks the report. A ControlException
    /// still counts as loaded and shows its message in the note; other service problems are only
    /// logged and leave _recipLoaded unchanged.
    /// </summary>
    private async Task LoadRecipientsAsync(bool explicitRefresh)
    {
        if (_recipLoading || !Ctx.Plan.MonthlyReport) { return; }
        _recipLoading = true;
        try
        {
            var list = await Ctx.Client.CallAsync<SolmevioRecipientList>("reportmail.recipients");
            // A null reply is shown as an empty list with the limit.
            ShowRecipients(list ?? new SolmevioRecipientList([], "", SolmevioReportMailSender.MaxRecipients));
            if (explicitRefresh) { Ctx.Say("The list of recipients was refreshed."); }
        }
        catch (ControlException ex) { _recipLoaded = true; _recipMessage = ex.Message; ApplyMailState(); }
        catch (Exception ex) when (UiContext.IsServiceProblem(ex)) { UiContext.LogFailure(ex, "reportmail.recipients"); }
        finally { _recipLoading = false; }
    }

    /// <summary>
    /// The dialog makes its own call, and its Result is the updated list. The awaited completed
    /// task only makes the method fit the async button handler.
    /// </summary>
    private async Task AddRecipientAsync()
    {
        using var dlg = new AddRecipientDialog(Ctx);
        if (dlg.ShowDialog(FindForm()) == DialogResult.OK && dlg.Result is { } r)
        {
            ShowRecipients(r);
            Ctx.Say(r.Message);
        }
        await Task.CompletedTask;
    }

    /// <summary>
    /// Asks the service to send the selected recipient's confirmation again, and shows the list the
    /// service returns.
    /// </summary>
    private async Task ResendRecipientAsync()
    {
        var r = SelectedRecipient();
        if (r is null) { return; }
        SolmevioRecipientList? list = null;
        if (await Ctx.RunAsync(this, async () => list = await Ctx.Client.CallAsync<SolmevioRecipientList>("reportmail.recipient.resend", new IdArg(r.Id)), busy: "Sending the confirmation again...") && list is not null)
        {
            ShowRecipients(list);
            Ctx.Say(list.Message);
        }
    }

    /// <summary>
    /// Asks for a yes/no confirmation first; the service replies with the updated list.
    /// </summary>
    private async Task RemoveRecipientAsync()
    {
        var r = SelectedRecipient();
        if (r is null) { return; }
        if (MessageBox.Show(FindForm(), "Remove " + r.Address + " from the people who get the report?", "Remove recipient", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { return; }
        SolmevioRecipientList? list = null;
        if (await Ctx.RunAsync(this, async () => list = await Ctx.Client.CallAsync<SolmevioRecipientList>("reportmail.recipient.remove", new IdArg(r.Id)), busy: "Removing...") && list is not null)
        {
            ShowRecipients(list);
            Ctx.Say(list.Message);
        }
    }

    /// <summary>
    /// After a successful save, both flags are cleared so that LoadMailAsync refills the combo
    /// boxes and, in hosted mode, fetches the recipients again.
    /// </summary>
    private async Task SaveMailAsync()
    {
        if (await Ctx.RunAsync(this, () => Ctx.Client.CallAsync("reportmail.set", new ReportMailSet(SelectedMode(), SelectedDestination())), busy: "Saving...", done: "Mail settings saved."))
        {
            _mailDirty = false;
            _recipLoaded = false;
            await LoadMailAsync();
        }
    }

    /// <summary>
    /// Sends the mode and destination as they stand in the controls, even if they are not saved.
    /// The label shows the service message on success or the error text on failure, and gets the
    /// inline role only when the Outcome is "Sent".
    /// </summary>
    private async Task TestMailAsync()
    {
        ReportMailTestResult? result = null;
        var (ok, error) = await Ctx.TryAsync(async () => result = await Ctx.Client.CallAsync<ReportMailTestResult>("reportmail.test", new ReportMailTestRequest(SelectedDestination(), SelectedMode() == ReportMailMode.Solmevio)), busy: "Sending a test mail...");
        var message = ok ? result?.Message ?? "" : error ?? "";
        _mailTest.Text = message;
        _mailTest.Visible = message.Length > 0;
        if (ok && message.Length > 0) { Ctx.Say(message); }
        _mailTest.SetRole(ok && result?.Outcome == "Sent" ? TextRole.Inline : TextRole.Error);
    }

    /// <summary>
    /// Uses the same folder rules as the button's enabled state, taking the month from the folder
    /// name's first seven characters. The mail info is reloaded even when the call fails, so the
    /// shown status is refreshed.
    /// </summary>
    private async Task MailAgainAsync()
    {
        var folder = SelectedFolder();
        if (folder is null || folder.EndsWith("-to-date", StringComparison.Ordinal)) { return; }
        var month = DateTime.ParseExact(Path.GetFileName(folder)[..7], "yyyy-MM", CultureInfo.InvariantCulture);
        ReportMailMonth? result = null;
        if (await Ctx.RunAsync(this, async () => result = await Ctx.Client.CallAsync<ReportMailMonth>("report.mail", new ReportMailSendRequest(month.Year, month.Month)), busy: "Mailing the report...") && result is not null)
        {
            Ctx.Say($"{result.MonthName}: {result.Status}. {result.Reason}");
        }
        await LoadMailAsync();
    }

    private string? SelectedFolder() => _list.SelectedItems.Count == 1 && _list.SelectedItems[0].Tag is string folder ? folder : null;
    /// <summary>
    /// Treats an IO or access error as "no such file", which leaves the matching open button
    /// disabled.
    /// </summary>
    private static string? FirstFile(string folder, string extension) { try { return Directory.EnumerateFiles(folder, "*" + extension).FirstOrDefault(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; } }

    /// <summary>
    /// Keeps the current selection by folder name unless the caller passes a name. Scanning the
    /// disk runs on the thread pool, while the list is filled on the caller's context.
    /// </summary>
    private async Task LoadListAsync(string? select = null)
    {
        select ??= SelectedFolder() is { } folder ? Path.GetFileName(folder) : null;
        var folders = await Task.Run(() =>
        {
            var found = new List<(string Folder, DateTime Written)>();
            try
            {
                var root = Paths.ReportDir;
                if (Directory.Exists(root))
                {
                    foreach (var dir in Directory.EnumerateDirectories(root))
                    {
                        if (FolderName.IsMatch(Path.GetFileName(dir))) { found.Add((dir, Directory.GetLastWriteTime(dir))); }
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            // A descending ordinal sort puts the newest month first; within a month, the
            // "-to-date" folder comes before the finished one, because a longer name with the same
            // prefix compares greater.
            return found.OrderByDescending(x => Path.GetFileName(x.Folder), StringComparer.Ordinal).ToList();
        });
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var (f, written) in folders)
        {
            string name = Path.GetFileName(f);
            bool toDate = name.EndsWith("-to-date", StringComparison.Ordinal);
            var month = DateTime.ParseExact(name[..7], "yyyy-MM", CultureInfo.InvariantCulture);
            // Month names are always written in the en-US culture, whatever the system language.
            var item = new ListViewItem(month.ToString("MMMM yyyy", CultureInfo.GetCultureInfo("en-US")) + (toDate ? " (month to date)" : "")) { Tag = f };
            item.SubItems.Add(FirstFile(f, ".pdf") is not null ? "Yes" : "No");
            item.SubItems.Add(FirstFile(f, ".xlsx") is not null ? "Yes" : "No");
            // To-date folders, and months without an entry in _mailInfo, show "-".
            item.SubItems.Add(toDate ? "-" : _mailInfo?.Months.FirstOrDefault(m => m.Month == name)?.Status ?? "-");
            item.SubItems.Add(Ui.Local(new DateTimeOffset(written)));
            item.SubItems.Add(f);
            _list.Items.Add(item);
            if (name == select) { item.Selected = true; }
        }
        _list.EndUpdate();
        ApplyState();
    }

    /// <summary>
    /// Opens the first matching file in the folder, if there is one.
    /// </summary>
    private void OpenFile(string extension)
    {
        var folder = SelectedFolder(); if (folder is null) { return; }
        var file = FirstFile(folder, extension); if (file is not null) { Ui.OpenPath(file, FindForm()); }
    }
    private void OpenFolder() { var folder = SelectedFolder(); if (folder is not null) { Ui.OpenPath(folder, FindForm()); } }
}

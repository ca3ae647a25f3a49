using System.Globalization;
using System.Text.Json;
using PrinterPier.Core.Engine;
using Serilog;

namespace PrinterPier.Core.ReportMail;

/// <summary>
/// Loads and saves the delivery record of each month's report: <c>mail.json</c> in the month's report folder.
/// </summary>
public sealed class ReportMailStore {
    /// <summary>
    /// Files are written indented so they can be read by hand. Case-insensitive names let files
    /// with differently cased property names still load.
    /// </summary>
    static readonly JsonSerializerOptions Options = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    DataFolders folders;

    /// <summary>
    /// Binds the store to a machine's folder set; every path is derived from it on demand.
    /// </summary>
    public ReportMailStore(DataFolders folders) {
        this.folders = folders;
    }

    /// <summary>
    /// The path of the delivery record of a given month.
    /// </summary>
    /// <param name="month">The report month as "yyyy-MM".</param>
    /// <returns>The path of that month's mail.json.</returns>
    public string FileFor(string month) {
        // The month text becomes a folder name as it stands, so callers must pass the same
        // "yyyy-MM" text the folder was created with.
        return Path.Combine(folders.ReportDir, month, "mail.json");
    }

    /// <summary>
    /// Every month that has a delivery record, newest first. Empty when the report folder is missing or cannot be read.
    /// </summary>
    public List<string> Months() {
        try {
            if (!Directory.Exists(folders.ReportDir)) {
                return new List<string>();
            }
            // Only folders named like a month (the length check plus the exact parse, e.g.
            // "2024-03") that also hold a mail.json count. Zero-padded names sort by date under
            // ordinal order, so "2024-11" comes before "2024-02".
            return Directory.EnumerateDirectories(folders.ReportDir)
                .Select(Path.GetFileName)
                .Where(n => n != null && n.Length == 7 && DateTime.TryParseExact(n, "yyyy-MM", null, DateTimeStyles.None, out _) && File.Exists(FileFor(n)))
                .OrderByDescending(n => n, StringComparer.Ordinal)
                .ToList()!;
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
            // If the folder disappears or cannot be listed during enumeration, callers get an
            // empty list rather than an error.
            return new List<string>();
        }
    }

    /// <summary>
    /// Loads the delivery record of a given month, or <c>null</c> when the month has none or when the file cannot be read.
    /// </summary>
    /// <param name="month">The report month as "yyyy-MM".</param>
    public ReportMailState? Load(string month) {
        var path = FileFor(month);
        try {
            // A missing file is the normal case for a month never handed to mail, so it is not
            // logged.
            if (!File.Exists(path)) {
                return null;
            }
            var loaded = JsonSerializer.Deserialize<ReportMailState>(File.ReadAllText(path), Options);
            // A file holding the JSON literal null deserializes to null rather than throwing.
            if (loaded == null) {
                return null;
            }
            // The folder name wins over any Month stored in the file, so a later Save writes back
            // to the folder it was read from.
            loaded.Month = month;
            // A property written as null replaces the initializer's empty list. It is reset here
            // so callers can always enumerate Targets.
            loaded.Targets ??= new List<MailTargetState>();
            return loaded;
        } catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) {
            // Only the exception type is logged, not its message or the path.
            Log.Warning("The report mail state of {Month} could not be read: {Type}", month, e.GetType().Name);
            // To callers, unreadable and corrupt files look the same as a month without a record.
            return null;
        }
    }

    /// <summary>
    /// Writes a month's delivery record, creating the month's folder when it is missing.
    /// </summary>
    /// <param name="state">The delivery record, with its <see cref="ReportMailState.Month"/> set.</param>
    public void Save(ReportMailState state) {
        var path = FileFor(state.Month);
        // The record may be saved before the month's folder exists. CreateDirectory does nothing
        // when the folder is already there.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a side file and then moving it over mail.json means a reader sees the old or
        // the new record, never a half-written one. Overwrite must be on because mail.json usually
        // exists.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(state, Options));
        File.Move(tmp, path, true);
    }
}

/// <summary>
/// The wording of report mail.
/// </summary>
public static class ReportMailText {
    /// <summary>
    /// The sending option when SOLMEVIO sends the report.
    /// </summary>
    public const string SolmevioOn = "SOLMEVIO sends the report for you, to the people you add below. SOLMEVIO first emails each of them a confirmation link; the report goes only to those who clicked it. The report is also always saved on this computer.";

    /// <summary>
    /// The SOLMEVIO option where sending by SOLMEVIO is not available.
    /// </summary>
    public const string SolmevioUnavailable = "Sending by SOLMEVIO is not available in this installation. Use your own mail server instead.";

    /// <summary>
    /// The sending option when the report is not mailed.
    /// </summary>
    public const string Off = "The report is not mailed. It is saved on this computer, and announced by notification.";

    /// <summary>
    /// The hint when no mail destination is available.
    /// </summary>
    public const string NeedsDestination = "Add an Email (SMTP) destination on the Notifications tab first: it holds your mail server, login and the people who get the report.";

    /// <summary>
    /// What one kind in <c>mail.json</c> means to the organizer, as one sentence.
    /// With <paramref name="solmevio"/> set, the wording for mail sent by SOLMEVIO comes first.
    /// </summary>
    public static string Failure(string kind, bool solmevio = false)
        => (solmevio ? SolmevioFailure(kind) : null) ?? kind switch {
            null or "" => "The mail could not be sent.",

            "invalid_mail" => "The mail could not be put together. Try Send again; if it keeps failing, contact SOLMEVIO support.",

            "attachment_too_large" => "A report file is bigger than one mail attachment may be (5 MB). Open the files from the Reports folder instead.",
            "attachments_too_large_total" => "The report files together are bigger than one mail may be (10 MB). Open the files from the Reports folder instead.",
            "too_many_attachments" => "The mail had more files than one mail may carry. Contact SOLMEVIO support.",
            "attachment_empty" => "A report file is empty. Create the report again, then press Send again.",

            "attachment_type_not_allowed" => "A report file was not accepted as an attachment (its content does not match its type). Create the report again, then press Send again.",
            "attachment_name_invalid" => "The name of a report file cannot be used in a mail. Contact SOLMEVIO support.",

            "no_recipients" => "There is nobody to send it to: no Email (SMTP) destination that takes the monthly report is switched on. Check the Notifications tab.",

            "smtp_too_large" => "Your mail server refused the message because it is too big. Ask your mail administrator to allow larger mails, or use the files in the Reports folder.",

            "not_allowed" => "Mail with attachments is not switched on for this product at SOLMEVIO. Use your own mail server instead.",

            "quota_exceeded" => "The monthly mail limit is used up. PrinterPier tries again later.",

            "service_unavailable" => "The mail service could not be reached. PrinterPier tries again later.",
            "not_configured" => "Report mail is not set up: pick an Email (SMTP) destination that is switched on, or add one on the Notifications tab.",

            "smtp_auth" => "Your mail server refused the login. Check the user name and password of the Email destination on the Notifications tab.",
            "smtp_connect" => "Your mail server could not be reached or did not answer in time. Check the server name, the port and the firewall.",
            "smtp_tls" => "The secure connection to your mail server failed. Check that the security setting matches the port (STARTTLS usually 587, SSL/TLS usually 465) and that the server's certificate is trusted.",
            "smtp_recipient" => "Your mail server refused a recipient address. Check the addresses of the Email destination.",
            "smtp_sender" => "Your mail server refused the From address. Use a mailbox that is allowed to send mail through this server.",
            "smtp_other" => "Your mail server did not accept the message. Check the settings of the Email destination.",

            ReportMailKinds.ReportMissing => "The report files of that month are not on this computer any more and could not be built again.",
            ReportMailKinds.ReportUnreadable => "The report files could not be read just now (another program may be using them). PrinterPier tries again later.",

            var k when k.StartsWith("smtp_", StringComparison.Ordinal) => $"Your mail server did not accept the message ({k}). Check the settings of the Email destination.",

            _ => $"The mail could not be sent ({kind})."
        };

    /// <summary>
    /// Returns null for kinds without their own wording here, so Failure falls through to the
    /// general sentence.
    /// </summary>
    static string? SolmevioFailure(string kind) => kind switch {
        "quota_exceeded" => "The monthly limit for mail that SOLMEVIO sends is used up. Open the files from the Reports folder, or use your own mail server.",
        "not_allowed" => "SOLMEVIO did not accept this license for mailing the report (the license or trial may have ended, or mail with attachments is not switched on for PrinterPier). Check the License tab, or use your own mail server.",
        "no_recipients" => "SOLMEVIO has not confirmed any recipient address yet. Add an address below: that person gets an email from SOLMEVIO and must click its link before the report goes to them.",
        "service_unavailable" => "SOLMEVIO's mail service could not be reached right now.",
        "not_configured" => "SOLMEVIO can send the report only with a valid license or trial. Check the License tab.",
        _ => null
    };

    /// <summary>
    /// Whether <see cref="Failure"/> has a sentence of its own for the kind, rather than the generic one.
    /// </summary>
    public static bool IsKnown(string kind) {
        // This checks only the general wording, never the variant chosen by the solmevio flag.
        var text = Failure(kind);
        // Every fallback sentence embeds the kind itself, so finding it means there is no
        // dedicated sentence. For example "smtp_auth" is known, while "smtp_xyz" yields
        // "...(smtp_xyz)..." and counts as unknown.
        return !text.Contains(kind, StringComparison.Ordinal);
    }
}

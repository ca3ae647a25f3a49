using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PrinterPier.Core.Updates;

/// <summary>
/// The update check and the user's choices about its notices. The check asks SOLMEVIO's Ratchet service, at the address in
/// <see cref="ServerVariable"/>, whether a newer version exists, sending the version number only; an administrator's
/// DisableUpdateChecks policy turns it off. The choices are kept per user.
/// </summary>
public sealed class UpdateNoticeModel
{
    /// <summary>The environment variable that holds Ratchet's address; without it no check is made.</summary>
    public const string ServerVariable = "PRINTERPIER_RATCHET_URL";

    /// <summary>
    /// "Remind me later" hides the Ratchet reminder for this long.
    /// </summary>
    public static readonly TimeSpan ReminderPause = TimeSpan.FromDays(14);

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly Regex Url = new(@"https?://[^\s""<>]*[^\s""<>.,;:!?)]", RegexOptions.CultureInvariant);
    private readonly string _version;
    private readonly string _choicesPath;
    private readonly Uri? _server;
    private readonly Func<DateTimeOffset> _clock;
    private readonly Choices _choices;
    private readonly object _saveLock = new();

    public UpdateNoticeModel(string version, string choicesPath, Uri? server, Func<DateTimeOffset>? clock = null)
    {
        _version = version;
        _choicesPath = choicesPath;
        _server = server;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        try { _choices = JsonSerializer.Deserialize<Choices>(File.ReadAllText(choicesPath)) ?? new(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { _choices = new(); }
    }

    /// <summary>
    /// The model for this user: choices under the local application data folder; no server when the policy is set.
    /// </summary>
    public static UpdateNoticeModel ForProduct(string version) => new(version,
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SOLMEVIO", "PrinterPier", "updates.json"),
        !PolicyOff() && Uri.TryCreate(Environment.GetEnvironmentVariable(ServerVariable), UriKind.Absolute, out var server) ? server : null);

    /// <summary>HKLM\SOFTWARE\Policies\SOLMEVIO\PrinterPier DisableUpdateChecks = 1; never set outside Windows.</summary>
    private static bool PolicyOff()
    {
        try { return Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\SOLMEVIO\PrinterPier", "DisableUpdateChecks", 0) is int v && v != 0; }
        catch (Exception ex) when (ex is PlatformNotSupportedException or System.Security.SecurityException or UnauthorizedAccessException or IOException) { return false; }
    }

    public bool MessagesOff => _choices.MessagesOff;

    /// <summary>Asks Ratchet; any failure but a cancellation gives <see cref="UpdateCheckResult.Failed"/>.</summary>
    public async Task<UpdateCheckResult> CheckAsync(CancellationToken ct = default)
    {
        if (_server is null) return UpdateCheckResult.Failed;
        try
        {
            using var response = await Http.GetAsync(new Uri(_server, "printerpier/check?version=" + Uri.EscapeDataString(_version)), ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return UpdateCheckResult.Failed;
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            var root = doc.RootElement;
            string? Text(string name) => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            return new UpdateCheckResult(true, Text("latest"), Text("notes"), Text("download"),
                root.TryGetProperty("ratchet", out var r) && r.ValueKind == JsonValueKind.True);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested && ex is HttpRequestException or OperationCanceledException or JsonException or InvalidOperationException)
        {
            return UpdateCheckResult.Failed;
        }
    }

    /// <summary>
    /// The notices to show for a check: a newer version unless skipped, and the Ratchet reminder while Ratchet offers to take
    /// PrinterPier and the user has neither added it nor dismissed the reminder. Nothing when messages are off or the check failed.
    /// </summary>
    public IReadOnlyList<UpdateNotice> NoticesFor(UpdateCheckResult result)
    {
        List<UpdateNotice> notices = [];
        if (!result.Ok || MessagesOff) return notices;
        if (IsNewer(result.LatestVersion, _version) && result.LatestVersion != _choices.SkippedVersion)
            notices.Add(new(UpdateNoticeKind.NewVersion, $"PrinterPier {result.LatestVersion} is available (this is {_version})."
                + (result.DownloadUrl is { } d ? " Download it from " + d : ""), result.LatestVersion, result.ReleaseNotesUrl));
        if (result.RatchetOffered && !_choices.RatchetAdded && !_choices.ReminderOff
            && !(_choices.ReminderUtc is { } shown && _clock() - shown < ReminderPause))
            notices.Add(new(UpdateNoticeKind.Ratchet, "Ratchet, SOLMEVIO's update service, can keep PrinterPier up to date: add PrinterPier to it.",
                OfferAddToRatchet: true));
        return notices;
    }

    private static bool IsNewer(string? latest, string current) =>
        Version.TryParse(latest, out var l) && Version.TryParse(current, out var c) && l > c;

    public void SkipVersion(UpdateNotice notice) { _choices.SkippedVersion = notice.Version; Save(); }

    /// <summary>
    /// Without saveNow the choice is written off the calling thread.
    /// </summary>
    public void SetMessages(bool on, bool saveNow)
    {
        _choices.MessagesOff = !on;
        if (saveNow) Save(); else _ = Task.Run(Save);
    }

    public void ReminderShown() { _choices.ReminderUtc = _clock(); Save(); }

    public void DontShowReminderAgain() { _choices.ReminderOff = true; Save(); }

    /// <summary>Asks Ratchet to take PrinterPier, with the version number only.</summary>
    public async Task<(bool Success, string Message)> AddToRatchetAsync()
    {
        if (_server is null) return (false, "Ratchet cannot be reached from this computer.");
        try
        {
            using var response = await Http.PostAsync(new Uri(_server, "printerpier/ratchet?version=" + Uri.EscapeDataString(_version)), null).ConfigureAwait(true);
            if (!response.IsSuccessStatusCode) return (false, $"Ratchet did not take PrinterPier ({(int)response.StatusCode}). Try again later.");
            _choices.RatchetAdded = true;
            Save();
            return (true, "PrinterPier was added to Ratchet.");
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            return (false, "Ratchet could not be reached: " + ex.Message);
        }
    }

    /// <summary>The web addresses in a notice's text, as start, length and address.</summary>
    public static IEnumerable<(int Start, int Length, string Url)> LinksIn(string text) =>
        Url.Matches(text).Cast<Match>().Select(m => (m.Index, m.Length, m.Value));

    private void Save()
    {
        lock (_saveLock)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_choicesPath)!);
                File.WriteAllText(_choicesPath, JsonSerializer.Serialize(_choices));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Serilog.Log.Warning(ex, "Update choices not saved"); }
        }
    }

    private sealed class Choices
    {
        public string? SkippedVersion { get; set; }
        public bool MessagesOff { get; set; }
        public DateTimeOffset? ReminderUtc { get; set; }
        public bool ReminderOff { get; set; }
        public bool RatchetAdded { get; set; }
    }
}

using System.Globalization;
using PrinterPier.Core.Config;
using PrinterPier.Core.Control;
using PrinterPier.Core.Engine;
using PrinterPier.Core.Licensing;
using PrinterPier.Core.Reports;
using Serilog;
using TelteFen.NotificationCentral;

namespace PrinterPier.Core.ReportMail;

/// <summary>
/// Mails the finished monthly report. It never asks any printer anything: it only reads the PDF
/// and Excel files the report tab already wrote (rebuilding them when they are missing), so a
/// report that fails to mail does not fail.
///
/// Two ways to send, chosen by ReportMail.Mode in the settings: the user's own SMTP server
/// (IReportMailSender), or SOLMEVIO mailing it for him (IHostedReportMail).
///
/// A report that fails is not lost. It is kept in the month's mail.json under Reports as one queue
/// entry per month and tried again: by the background pass, and at once when the user presses Send
/// again. The grid shows the reason in plain words, never a raw exception.
/// </summary>
public sealed class ReportMailer
{
    /// <summary>After this many tries one destination is marked failed for good; changing the
    /// destination, the mail choice or pressing Send again puts things back in order.</summary>
    public const int MaxAttempts = 12;

    /// <summary>Waiting between tries: five minutes, a quarter of an hour, an hour, three hours, six
    /// hours, then half a day for every further try.</summary>
    public static readonly TimeSpan[] Backoff =
    [
        TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(15), TimeSpan.FromHours(1),
        TimeSpan.FromHours(3), TimeSpan.FromHours(6), TimeSpan.FromHours(12),
    ];

    /// <summary>A month that is no longer pending and is older than this is left alone by the
    /// background retries; pressing Send still tries it.</summary>
    public static readonly TimeSpan AutoRetryWindow = TimeSpan.FromDays(45);

    /// <summary>The single target id that stands for "SOLMEVIO sends it".</summary>
    public static readonly Guid SolmevioTargetId = new("5a6f7e00-0000-4000-8000-000000000001");

    /// <summary>How long SOLMEVIO's recipient list is reused before it is asked for again.</summary>
    public static readonly TimeSpan RecipientCacheTtl = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The same limit is checked before adding a recipient and is passed to the card.
    /// </summary>
    private const int MaxRecipients = 20;

    private readonly DataFolders _folders;
    private readonly IReportMailSender? _sender;
    private readonly IHostedReportMail? _hosted;
    private readonly Func<DateTimeOffset> _clock;
    private readonly Func<Settings> _settings;
    private readonly Func<Plan> _plan;
    private readonly Func<int, int, bool> _rebuild;
    private readonly ReportMailStore _store;
    /// <summary>
    /// The gate serializes whole send attempts across awaits. _lock only guards the in-memory
    /// dictionaries and is never held across an await.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _lock = new();
    private Dictionary<string, ReportMailState>? _cache;
    private (DateTimeOffset At, IReadOnlyList<SolmevioRecipient> Items)? _recipientCache;

    /// <param name="hosted">
    /// Sends through SOLMEVIO. Optional: an installation built without it simply has no "SOLMEVIO sends it"
    /// mode, and a user's own mail server keeps working exactly as it did.
    /// </param>
    public ReportMailer(DataFolders folders, IReportMailSender? sender, Func<DateTimeOffset> clock,
        Func<Settings> settings, Func<Plan> plan, Func<int, int, bool> rebuild,
        IHostedReportMail? hosted = null)
    {
        _folders = folders;
        _sender = sender;
        _hosted = hosted;
        _clock = clock;
        _settings = settings;
        _plan = plan;
        _rebuild = rebuild;
        _store = new ReportMailStore(folders);
    }

    /// <summary>A month's name the way the user reads it: "May 2026".</summary>
    public static string MonthName(int year, int month)
        => new DateTime(year, month, 1).ToString("MMMM yyyy", CultureInfo.GetCultureInfo("en-US"));

    /// <summary>The queue key of a month: "2026-05".</summary>
    private static string Key(int year, int month) => $"{year:D4}-{month:D2}";

    /// <summary>
    /// The key must have the "yyyy-MM" shape that Key writes. Any other shape throws here.
    /// </summary>
    private static (int Year, int Month) Parse(string key)
        => (int.Parse(key.Substring(0, 4), CultureInfo.InvariantCulture),
            int.Parse(key.Substring(5, 2), CultureInfo.InvariantCulture));

    /// <summary>Every queue entry on disk, read once and then kept in memory.</summary>
    private Dictionary<string, ReportMailState> Cache()
    {
        lock (_lock)
        {
            // The disk is read only on the first call; later calls never reread the folder.
            if (_cache is not null) return _cache;
            _cache = new Dictionary<string, ReportMailState>(StringComparer.Ordinal);
            foreach (var key in _store.Months())
            {
                var loaded = _store.Load(key);
                // An entry that Load returns as null is left out of the queue.
                if (loaded is not null) _cache[key] = loaded;
            }
            return _cache;
        }
    }

    private void Save(ReportMailState state)
    {
        // Memory is updated first. If the disk write fails, the queue keeps working in this
        // process but the change is not on disk.
        lock (_lock) Cache()[state.Month] = state;
        try { _store.Save(state); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Log.Warning("The report mail state of {Month} could not be saved: {Type}", state.Month, ex.GetType().Name); }
    }

    /// <summary>Whether the chosen mail mode has a sender in this installation.</summary>
    private bool IsActive(Settings s) => s.ReportMail.Mode switch
    {
        ReportMailMode.OwnSmtp => _sender is not null,
        ReportMailMode.Solmevio => _hosted is not null,
        _ => false,
    };

    /// <summary>Registers a finished month for mailing, once the report files are written.
    ///
    /// A no-op unless mailing is set up and the plan includes the monthly report. Registering one
    /// month more than once never resets its delivery.
    /// </summary>
    public void Register(int year, int month, string text)
    {
        var settings = _settings();
        // With mailing off, or a plan without the report, nothing is queued, so such a month never
        // appears in the grid.
        if (!IsActive(settings) || !_plan().MonthlyReport) return;
        var key = Key(year, month);
        // Registering a month that is already queued returns here, so its status and tries are
        // kept.
        lock (_lock) if (Cache().ContainsKey(key)) return;

        Save(new ReportMailState
        {
            Month = key,
            CreatedUtc = _clock(),
            Text = text,
            Status = MailStatus.Pending,
        });
        Log.Information("The report of {Month} is waiting to be mailed", key);
    }

    /// <summary>Tries every open month, oldest first: each pending one, and each other one that is not
    /// sent and still within AutoRetryWindow. When another mailing attempt holds the gate this pass
    /// does nothing, so a slow mail server never piles passes up.</summary>
    public async Task ProcessDueAsync(CancellationToken ct)
    {
        var settings = _settings();
        // The same guards as Register: an inactive mode leaves the queue untouched, without
        // failing or resetting any entry.
        if (!IsActive(settings) || !_plan().MonthlyReport) return;
        List<ReportMailState> open;
        lock (_lock)
            open = Cache().Values
                .Where(x => x.Status != MailStatus.Sent
                            && (x.Status == MailStatus.Pending
                                || _clock() - x.CreatedUtc <= AutoRetryWindow))
                .OrderBy(x => x.Month, StringComparer.Ordinal).ToList();
        if (open.Count == 0) return;
        // A zero timeout returns false at once instead of queueing behind a running attempt.
        if (!await _gate.WaitAsync(0, ct).ConfigureAwait(false)) return; // another sender is working
        try
        {
            // A file or control error on one month is logged and the loop goes on to the next
            // month. Cancellation is rethrown and ends the pass.
            foreach (var state in open)
                try { await AttemptAsync(state, forceNew: false, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ControlException)
                { Log.Warning("The report mail of {Month} was not tried: {Type}", state.Month, ex.GetType().Name); }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The destinations the queue is trying to reach right now, and the fingerprint that goes with them.
    /// Own mail server: the chosen destination if it is enabled, otherwise every enabled destination
    /// that receives the report. SOLMEVIO: its one target, as long as at least one recipient is confirmed;
    /// the fingerprint names the confirmed recipients in a fixed order.
    ///
    /// It never falls back to another destination when the chosen one is gone or disabled; the month
    /// then reads failed until the destination is back.
    /// </summary>
    private async Task<Resolved> ResolveAsync(Settings s, ReportMailState state, bool fresh, CancellationToken ct)
    {
        if (s.ReportMail.Mode == ReportMailMode.Solmevio)
        {
            var recipients = await RecipientsAsync(fresh, ct).ConfigureAwait(false);
            if (recipients is null)
            {
                // SOLMEVIO cannot be reached or is not answering; keep whatever the queue already names so a
                // brief outage does not change the fingerprint.
                var held = state.Fingerprint.StartsWith("Solmevio|", StringComparison.Ordinal)
                    ? state.Fingerprint : "Solmevio|?";
                return new(new() { SolmevioTargetId }, held, "no_recipients");
            }
            // The ids are sorted so the order the service returns them in never changes the
            // fingerprint on its own.
            var confirmed = recipients.Where(r => r.State == SolmevioRecipient.Confirmed)
                .Select(r => r.Id.ToString("N")).Order(StringComparer.Ordinal).ToList();
            // With nobody confirmed the id list is empty and the month reads failed with
            // no_recipients. The fingerprint "Solmevio|" differs from any list with a confirmed id,
            // so the next confirmation resets the month on the next pass.
            return confirmed.Count == 0
                ? new(new(), "Solmevio|", "no_recipients")
                : new(new() { SolmevioTargetId },
                    "Solmevio|" + string.Join(",", confirmed), "no_recipients");
        }
        // Reached only in own-server mode with a sender: IsActive or RequireMailOn checked that
        // first.
        var targets = await _sender!.ListSmtpAsync(ct).ConfigureAwait(false);
        // A chosen destination that is missing or disabled yields an empty list and the reason
        // not_configured; no other destination is used in its place.
        var chosen = s.ReportMail.DestinationId is { } id
            ? targets.Where(t => t.Id == id && t.Enabled).ToList()
            : targets.Where(t => t.Enabled && t.ReceivesReport).ToList();
        return new(chosen.Select(t => t.Id).ToList(), FingerprintOf(s, chosen), "not_configured");
    }

    /// <summary>
    /// Example: own server with no chosen destination gives "OwnSmtp||&lt;idA&gt;,&lt;idB&gt;". A
    /// null DestinationId formats as an empty string, and the ids are sorted ordinally.
    /// </summary>
    private static string FingerprintOf(Settings s, List<SmtpTarget> targets)
        => $"{s.ReportMail.Mode}|{s.ReportMail.DestinationId:N}|{string.Join(",", targets.Select(t => t.Id.ToString("N")).Order(StringComparer.Ordinal))}";

    /// <summary>The mode part of a fingerprint (what comes before the first '|'), or the whole
    /// fingerprint when it has no such part.</summary>
    private static string ModeOf(string fingerprint)
    {
        var bar = fingerprint.IndexOf('|');
        return bar >= 0 ? fingerprint[..bar] : fingerprint;
    }

    private static bool IsSolmevio(ReportMailState state) => ModeOf(state.Fingerprint) == "Solmevio";

    /// <summary>SOLMEVIO's recipient list, through a five-minute cache that ListRecipientsAsync keeps
    /// current as well. fresh bypasses the cache. null when SOLMEVIO could not be read.</summary>
    private async Task<IReadOnlyList<SolmevioRecipient>?> RecipientsAsync(bool fresh, CancellationToken ct)
    {
        lock (_lock)
            if (!fresh && _recipientCache is { } cached && _clock() - cached.At < RecipientCacheTtl)
                return cached.Items;
        try
        {
            var items = await _hosted!.ListAsync(ct).ConfigureAwait(false);
            lock (_lock) _recipientCache = (_clock(), items);
            return items;
        }
        catch (SolmevioMailException ex)
        {
            Log.Warning("SOLMEVIO's recipient list could not be read: {Kind}", ex.Kind);
            return null;
        }
    }

    private void ForgetRecipients()
    {
        lock (_lock) _recipientCache = null;
    }

    /// <summary>
    /// One delivery pass for one month: every destination that is pending and due is asked once,
    /// and the outcome of each is saved right away. When the destinations changed since the last
    /// pass (the fingerprint differs), the month's destinations are brought up to date first.
    /// </summary>
    private async Task AttemptAsync(ReportMailState state, bool forceNew, CancellationToken ct)
    {
        var s = _settings();
        var now = _clock();
        var resolved = await ResolveAsync(s, state, forceNew, ct).ConfigureAwait(false);
        var fingerprint = resolved.Fingerprint;
        // Set when the destination list was rebuilt. It forces a save and lets a finished failed
        // month be tried again.
        var newSend = false;

        // Every destination of the current settings starts over with zero tries and no back-off.
        if (forceNew)
        {
            // The user's own request: every destination of the current settings is sent to again this
            // time, however it read until now (an already-sent month is mailed once more on purpose).
            // Other months keep their own progress: this is one month, not the whole grid.
            state.Targets = resolved.Ids.Select(id => new MailTargetState { Id = id }).ToList();
            state.Fingerprint = fingerprint;
            if (s.ReportMail.Mode == ReportMailMode.Solmevio)
                // A fresh send id lets the hosted service record this as another operator-chosen send
                // of the month, instead of a retry of the last one.
                state.SendId = $"report-{state.Month}-{now.UtcDateTime:yyyyMMddHHmmss}";
            newSend = true;
        }
        else if (state.Fingerprint != fingerprint)
        {
            // The destinations or the mail choice changed: destinations no longer chosen are dropped
            // unless they already got the report, failed ones start over, and newly chosen ones are
            // added, except when the mail mode changed after the report had already gone out.
            var ids = resolved.Ids.ToHashSet();
            // Destinations that already got the report stay in the list even when they are no
            // longer chosen, so a partial delivery keeps its record.
            var kept = state.Targets.Where(t => t.Status == MailStatus.Sent || ids.Contains(t.Id)).ToList();
            foreach (var t in kept.Where(t => t.Status == MailStatus.Failed))
            {
                t.Status = MailStatus.Pending;
                t.Attempts = 0;
                t.NextUtc = null;
            }
            // New destinations are added on the first resolution (empty fingerprint), within the
            // same mode, or while nothing has been sent yet. Switching mode after a destination
            // already got the report only drops or resets destinations; it never mails the month
            // again through the new mode.
            if (state.Fingerprint.Length <= 0 || ModeOf(state.Fingerprint) == ModeOf(fingerprint)
                || !kept.Any(t => t.Status == MailStatus.Sent))
                foreach (var id in resolved.Ids)
                    if (kept.All(t => t.Id != id)) kept.Add(new() { Id = id });
            state.Targets = kept;
            state.Fingerprint = fingerprint;
            newSend = true;
        }

        if (state.Targets.Count == 0)
        {
            // The state is saved only when the status, the reason or the destinations changed.
            // Each background pass over an unconfigured month therefore does not rewrite its file
            // or log again.
            if (state.Status != MailStatus.Failed || state.Kind != resolved.NoneKind || newSend)
            {
                state.Status = MailStatus.Failed;
                state.Kind = resolved.NoneKind;
                state.LastUtc = now;
                state.NextUtc = null;
                Log.Warning("The report of {Month} was not mailed: {Kind}", state.Month, state.Kind);
                Save(state);
            }
            return; // nothing to send: never mark this month done
        }
        // Every destination is finished and nothing changed. Only a settings change or Send
        // (newSend) can reopen this month.
        if (state.Status == MailStatus.Failed && state.Targets.Count > 0
            && state.Targets.All(t => t.Status is MailStatus.Sent or MailStatus.Failed) && !newSend)
            return; // a finished outcome and nobody retrying: the history holds the reason

        // Send ignores the back-off time; the background pass honours NextUtc.
        var mailable = state.Targets.Where(t => t.Status == MailStatus.Pending
            && (forceNew || t.NextUtc is null || t.NextUtc <= now)).ToList();
        if (mailable.Count == 0)
        {
            // The state is saved only when the destinations changed; otherwise there is nothing
            // new to persist.
            state.Recompute();
            if (newSend) Save(state);
            return;
        }

        var (year, month) = Parse(state.Month);
        // The files are read once per pass and shared by every destination, so the reason is the
        // same for all of them.
        var files = LoadAttachments(year, month, out var fileKind, out var transientFile);
        foreach (var t in mailable)
        {
            // Destinations handled before cancellation are already saved; the rest stay as they
            // were.
            ct.ThrowIfCancellationRequested(); // leaving the rest Pending for the next pass
            if (files is null)
            {
                // The report itself cannot be read or rebuilt: every destination carries that reason.
                Apply(state, t, fileKind!, transientFile ? MailOutcome.Transient : MailOutcome.Failed, now);
                Save(state);
                continue;
            }
            var request = new MailRequest(
                "PrinterPier meter report for " + MonthName(year, month),
                state.Text, files, NotificationLevel.Info, null,
                state.SendId ?? "report-" + state.Month);
            MailResult result;
            try
            {
                result = s.ReportMail.Mode == ReportMailMode.Solmevio
                    ? await _hosted!.SendAsync(request, ct).ConfigureAwait(false)
                    : await _sender!.SendAsync(request, t.Id, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // The senders report their own refusals as results; this is for the unexpected.
                Log.Warning("The report mail of {Month} failed in the mail transport: {Type}",
                    state.Month, ex.GetType().Name);
                // An unexpected transport exception counts as a transient try, so it uses up one
                // of the MaxAttempts.
                result = new MailResult(MailOutcome.Transient,
                    s.ReportMail.Mode == ReportMailMode.Solmevio ? "service_unavailable" : "smtp_other",
                    null, 1, []);
            }
            // A result without a reason is recorded as smtp_other, whatever the mode.
            Apply(state, t, result.FailureKind ?? "smtp_other", result.Outcome, now);
            Save(state);
        }
        if (state.Status == MailStatus.Sent) Log.Information("The report of {Month} was mailed", state.Month);
    }

    /// <summary>One destination's result of one attempt. Transient backs off and asks again until
    /// MaxAttempts; any other failure marks that destination failed for good (the grid shows the
    /// reason). Any other destination that already reads sent is unaffected.</summary>
    private void Apply(ReportMailState state, MailTargetState t, string kind, MailOutcome outcome, DateTimeOffset now)
    {
        // The first try of a destination counts as 1.
        t.Attempts++;
        t.LastUtc = now;
        switch (outcome)
        {
            case MailOutcome.Sent: t.Status = MailStatus.Sent; t.SentUtc = now; t.LastKind = null; t.NextUtc = null; break;
            // The guard is checked after Attempts++. A transient result on try 12 therefore falls
            // through to default and marks the destination failed for good.
            case MailOutcome.Transient when t.Attempts < MaxAttempts:
                t.Status = MailStatus.Pending; t.LastKind = kind;
                // Attempts was already raised, so try 1 waits 5 minutes, try 2 waits 15 minutes,
                // and tries 6 to 11 all wait 12 hours. Transient tries that keep failing therefore
                // span 5m+15m+1h+3h+6h+6×12h = 82h20m before the twelfth try.
                t.NextUtc = now + Backoff[Math.Min(t.Attempts, Backoff.Length) - 1];
                break;
            default: t.Status = MailStatus.Failed; t.LastKind = kind; t.NextUtc = null; break;
        }
        if (outcome != MailOutcome.Sent)
            Log.Warning("The report mail of {Month} to destination {Destination}: {Outcome} ({Kind}, try {Attempt})",
                state.Month, t.Id, t.Status, kind, t.Attempts);
        state.Recompute();
        // CALLER: persists once per destination, so the grid always holds the reason of the latest try.
    }

    /// <summary>Both report files as attachments, or null plus the reason, which is the same for
    /// every destination. A file that cannot be read right now is transient; a missing report
    /// that cannot be rebuilt, or a file over the size limit, is not.</summary>
    private IReadOnlyList<NotificationAttachment>? LoadAttachments(int year, int month,
        out string? kind, out bool transient)
    {
        kind = null; transient = false;
        var (pdf, xlsx) = ReportFiles.PathsFor(_folders.ReportDir, year, month);
        // A rebuild is attempted only when either file is missing. The month is then checked
        // again, because a rebuild that reports success may still leave a file absent.
        if (!File.Exists(pdf) || !File.Exists(xlsx))
        {
            // The report can be gone from disk (deleted report folder, or a custom save location that
            // is unavailable); rebuilding it from the snapshots is the same move the report's own
            // Regenerate makes.
            if (!SafeRebuild(year, month) || !File.Exists(pdf) || !File.Exists(xlsx))
            {
                // This reason is not transient, so the destination fails at once instead of
                // backing off.
                kind = ReportMailKinds.ReportMissing;
                return null;
            }
        }
        try
        {
            return
            [
                NotificationAttachment.FromFile(pdf, null, 5 * 1024 * 1024),
                NotificationAttachment.FromFile(xlsx, null, 5 * 1024 * 1024),
            ];
        }
        catch (InvalidDataException) { kind = "attachment_too_large"; return null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { kind = ReportMailKinds.ReportUnreadable; transient = true; return null; }
    }

    /// <summary>Rebuilds the month's report files; a file error counts as not rebuilt.</summary>
    private bool SafeRebuild(int year, int month)
    {
        // Only file errors are turned into false; any other exception from the rebuild reaches the
        // caller.
        try { return _rebuild(year, month); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    // === one-step operations and the pane's read ===========================================

    /// <summary>The guards of the Send button: the plan includes the report, mailing is switched on,
    /// and the chosen mode has a sender, each refused in the user's own words.</summary>
    private void RequireMailOn()
    {
        var s = _settings();
        if (!_plan().MonthlyReport)
            throw new ControlException(
                "The monthly meter report is part of the paid plans (and the 7-day trial): upgrade at https://www.vendor.example/products_services.");
        if (s.ReportMail.Mode == ReportMailMode.Off)
            throw new ControlException(
                "Mailing the report is switched off. Choose \"My own mail server\" or \"SOLMEVIO sends it\" first.");
        if (s.ReportMail.Mode == ReportMailMode.Solmevio ? _hosted is null : _sender is null)
            throw new ControlException(
                s.ReportMail.Mode == ReportMailMode.Solmevio
                    ? ReportMailText.SolmevioUnavailable
                    : ReportMailText.NeedsDestination);
    }

    /// <summary>The report tab's Send button: one attempt at one month, right now, because the user
    /// asked, with the report's own files rebuilt first when they are missing. With mailing off or
    /// not possible it says so instead of reporting success.
    ///
    /// Runs under the same gate as the background retries: a Send while a retry is already going
    /// just waits its turn.</summary>
    public async Task<ReportMailMonth> SendNowAsync(int year, int month, CancellationToken ct)
    {
        RequireMailOn();
        var key = Key(year, month);
        var (pdf, xlsx) = ReportFiles.PathsFor(_folders.ReportDir, year, month);
        // The rebuild and this refusal happen before the gate, so a month without a report is
        // refused without waiting for a background pass.
        if ((!File.Exists(pdf) || !File.Exists(xlsx)) && !SafeRebuild(year, month))
            throw new ControlException(
                "There is no finished report for " + MonthName(year, month) + " on this computer. Create it on this tab first.");
        // No timeout, unlike ProcessDueAsync: Send waits for a running pass to finish.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            ReportMailState? state;
            lock (_lock) Cache().TryGetValue(key, out state);
            // A month never registered gets an entry here. It has an empty fingerprint and first
            // reaches disk when AttemptAsync saves it.
            state ??= new ReportMailState
            {
                Month = key, CreatedUtc = _clock(),
                Text = "The meter report for " + MonthName(year, month) + " is attached (PDF and Excel).",
            };
            await AttemptAsync(state, forceNew: true, ct).ConfigureAwait(false);
            return ToMonth(state);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The monthly report's test mail. Using the own mail server it sends one test message to one
    /// destination: the given one, else the chosen one, else the first enabled one that receives the
    /// report, else the first enabled one. Using SOLMEVIO (or when hosted is asked for), SOLMEVIO sends it to
    /// the confirmed recipients.
    /// </summary>
    public async Task<ReportMailTestResult> TestAsync(Guid? destinationId, CancellationToken ct, bool hosted = false)
    {
        var s = _settings();
        if (!_plan().MonthlyReport)
            throw new ControlException(
                "The monthly meter report is part of the paid plans (and the 7-day trial): upgrade at https://www.vendor.example/products_services.");
        if (hosted || s.ReportMail.Mode == ReportMailMode.Solmevio)
            return await TestHostedAsync(ct).ConfigureAwait(false);
        if (_sender is null)
            throw new ControlException(
                ReportMailText.NeedsDestination);
        var targets = await _sender.ListSmtpAsync(ct).ConfigureAwait(false);
        // An explicitly given destination is used even when it is disabled, so the user is told
        // its name below instead of getting another destination.
        var pick = destinationId is { } id
            ? targets.FirstOrDefault(t => t.Id == id)
            : (s.ReportMail.DestinationId is { } chosen ? targets.FirstOrDefault(t => t.Id == chosen)
               : targets.FirstOrDefault(t => t.Enabled && t.ReceivesReport)
                 ?? targets.FirstOrDefault(t => t.Enabled));
        if (pick is null)
            throw new ControlException(targets.Count == 0
                ? ReportMailText.NeedsDestination
                : "That Email destination no longer exists.");
        if (!pick.Enabled)
            throw new ControlException(
                "The Email destination \"" + pick.Name + "\" is switched off. Switch it on in the Notifications tab first.");
        var result = await _sender.TestAsync(pick.Id, ct).ConfigureAwait(false);
        if (result.Outcome != MailOutcome.Sent)
            Log.Warning("Report mail test to destination {Destination}: {Outcome} ({Kind})",
                pick.Id, result.Outcome, result.FailureKind);
        return result.Outcome switch
        {
            MailOutcome.Sent => new("Sent",
                "The test mail was handed to your mail server for \"" + pick.Name + "\". Check that it arrived and that its attachment opens.",
                null),
            MailOutcome.Transient => new("Transient",
                ReportMailText.Failure(result.FailureKind, false) + " (Nothing was sent.)", result.FailureKind),
            _ => new("Failed", ReportMailText.Failure(result.FailureKind, false), result.FailureKind),
        };
    }

    /// <summary>A test mail through SOLMEVIO to its confirmed recipients. When SOLMEVIO answers that nobody is
    /// confirmed, nothing is sent; when the list cannot be read, the test is tried anyway.</summary>
    private async Task<ReportMailTestResult> TestHostedAsync(CancellationToken ct)
    {
        if (_hosted is null)
            throw new ControlException(
                ReportMailText.SolmevioUnavailable);
        var recipients = await RecipientsAsync(true, ct).ConfigureAwait(false);
        int? confirmed = recipients?.Count(r => r.State == SolmevioRecipient.Confirmed);
        // Only a list that was read and has no confirmed recipient stops the test; an unreadable
        // list (null) lets it go ahead.
        if (confirmed == 0)
            return new ReportMailTestResult("Failed", ReportMailText.Failure("no_recipients", true), "no_recipients");

        var request = new MailRequest(
            "[Test] PrinterPier report mail",
            "This is a test of the monthly meter report mail. The attached text file is only there to prove that attachments arrive. No report was sent.",
            [SolmevioReportMailSender.TestAttachment()], default, null,
            "test-" + Guid.NewGuid().ToString("N"));
        MailResult result;
        try { result = await _hosted.SendAsync(request, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            Log.Warning("Report mail test through SOLMEVIO failed in the mail transport: {Type}", ex.GetType().Name);
            result = new MailResult(MailOutcome.Transient, "service_unavailable", null, 1, []);
        }
        if (result.Outcome != MailOutcome.Sent)
            Log.Warning("Report mail test through SOLMEVIO: {Outcome} ({Kind})",
                result.Outcome, result.FailureKind);
        // The service's own count comes first. Otherwise the confirmed count is used, which stays
        // null when the list could not be read, and the sentence then gives no number.
        var reached = result.Recipients.Count > 0 ? result.Recipients.Count : confirmed;
        return result.Outcome switch
        {
            MailOutcome.Sent => new("Sent",
                "SOLMEVIO sent the test mail"
                + (reached > 0 ? $" to {reached} confirmed {(reached == 1 ? "recipient" : "recipients")}" : "")
                + ". Ask them to check that it arrived and that its attachment opens.",
                null),
            MailOutcome.Transient => new("Transient",
                ReportMailText.Failure(result.FailureKind, true) + " (Nothing was sent.)", result.FailureKind),
            _ => new("Failed", ReportMailText.Failure(result.FailureKind, true), result.FailureKind),
        };
    }

    /// <summary>The hosted sender for the recipients card, refused in the user's own words when the
    /// plan lacks the report or this installation has no hosted sender.</summary>
    private IHostedReportMail RequireHosted()
    {
        if (!_plan().MonthlyReport)
            throw new ControlException(
                "The monthly meter report is part of the paid plans (and the 7-day trial): upgrade at https://www.vendor.example/products_services.");
        return _hosted
            ?? throw new ControlException(
                ReportMailText.SolmevioUnavailable);
    }

    /// <summary>SOLMEVIO's list, in the order SOLMEVIO returned it: the card shows it as it is.</summary>
    private static List<SolmevioRecipient> AsListed(IReadOnlyList<SolmevioRecipient> items) => [.. items];

    /// <summary>The Notifications tab's recipients card: SOLMEVIO's live list, which also refreshes the
    /// cache the queue uses, with an optional message to show above it.</summary>
    public async Task<SolmevioRecipientList> ListRecipientsAsync(CancellationToken ct, string message = "")
    {
        var hosted = RequireHosted();
        try
        {
            var items = await hosted.ListAsync(ct).ConfigureAwait(false);
            lock (_lock) _recipientCache = (_clock(), items);
            return new SolmevioRecipientList(AsListed(items), message, MaxRecipients);
        }
        catch (SolmevioMailException ex)
        {
            throw new ControlException(ex.Message);
        }
    }

    /// <summary>Adds one address: SOLMEVIO emails that address a confirmation link, and no report goes to
    /// it until that person clicks it.</summary>
    public async Task<SolmevioRecipientList> AddRecipientAsync(string address, CancellationToken ct)
    {
        var hosted = RequireHosted();
        try
        {
            // Every recipient at the service counts toward the limit, confirmed or not.
            if ((await hosted.ListAsync(ct).ConfigureAwait(false)).Count >= MaxRecipients)
                throw new ControlException($"SOLMEVIO can mail the report to at most {MaxRecipients} people. Remove one first.");
            var added = await hosted.AddAsync(address, ct).ConfigureAwait(false);
            // The cache is dropped so the queue's next resolution reads the changed list;
            // ListRecipientsAsync then fills it again.
            ForgetRecipients();
            Log.Information("A report recipient was added at SOLMEVIO ({State})", added.State);
            return await ListRecipientsAsync(ct, "Added " + added.Address + ". SOLMEVIO emailed that address a confirmation link: the report goes there only after that person clicks it.").ConfigureAwait(false);
        }
        catch (SolmevioMailException ex)
        {
            throw new ControlException(ex.Message);
        }
    }

    /// <summary>Removes one address at SOLMEVIO.</summary>
    public async Task<SolmevioRecipientList> RemoveRecipientAsync(Guid id, CancellationToken ct)
    {
        var hosted = RequireHosted();
        try
        {
            var removed = await hosted.RemoveAsync(id, ct).ConfigureAwait(false);
            ForgetRecipients();
            return await ListRecipientsAsync(ct, removed ? "The recipient was removed. They get no more reports from PrinterPier."
                : "That recipient was already gone.").ConfigureAwait(false);
        }
        catch (SolmevioMailException ex)
        {
            throw new ControlException(ex.Message);
        }
    }

    /// <summary>Asks SOLMEVIO to send the confirmation request again and shows SOLMEVIO's answer as the list's
    /// message.</summary>
    public async Task<SolmevioRecipientList> ResendRecipientAsync(Guid id, CancellationToken ct)
    {
        var hosted = RequireHosted();
        try
        {
            var message = await hosted.ResendAsync(id, ct).ConfigureAwait(false);
            ForgetRecipients();
            return await ListRecipientsAsync(ct, message).ConfigureAwait(false);
        }
        catch (SolmevioMailException ex)
        {
            throw new ControlException(ex.Message);
        }
    }

    /// <summary>
    /// The pane's read. A failure to list the Email destinations only leaves that list empty;
    /// cancellation still propagates.
    /// </summary>
    public async Task<ReportMailInfo> GetInfoAsync(CancellationToken ct)
    {
        var s = _settings();
        var plan = _plan();
        var destinations = new List<ReportMailDestination>();
        if (_sender is not null)
            try
            {
                var targets = await _sender.ListSmtpAsync(ct).ConfigureAwait(false);
                destinations = targets.Select(t => new ReportMailDestination(
                        t.Id, t.Name, t.Enabled, t.Enabled && t.ReceivesReport))
                    .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ToList();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The grid of months needs no destination and is complete on its own.
                Log.Warning("The Email destinations could not be listed: {Type}", ex.GetType().Name);
            }
        // Order of the status line: the plan first, then the hosted mode, then mailing off, then
        // own server without destinations. An empty string means there is nothing to warn about.
        var status = !plan.MonthlyReport
            ? "The monthly meter report is part of the paid plans (and the 7-day trial): upgrade at https://www.vendor.example/products_services."
            : s.ReportMail.Mode == ReportMailMode.Solmevio
                ? (_hosted is null
                    ? ReportMailText.SolmevioUnavailable
                    : ReportMailText.SolmevioOn)
                : s.ReportMail.Mode == ReportMailMode.Off
                    ? ReportMailText.Off
            : destinations.Count == 0
                ? ReportMailText.NeedsDestination
                : "";
        return new ReportMailInfo(s.ReportMail.Mode, s.ReportMail.DestinationId,
            plan.MonthlyReport, status, destinations, Months());
    }

    /// <summary>Every known month, newest first, at most twelve: one grid row per month.</summary>
    public List<ReportMailMonth> Months()
    {
        lock (_lock)
            return Cache().Values.OrderByDescending(x => x.Month, StringComparer.Ordinal).Take(MaxAttempts)
                .Select(ToMonth).ToList();
    }

    /// <summary>What one queue entry reads as in the pane: its status, the explanation, the tries,
    /// the last and next try and the reason.</summary>
    public static ReportMailMonth ToMonth(ReportMailState state)
    {
        var (year, month) = Parse(state.Month);
        var targets = state.Targets;
        // This tells a destination that ran out of tries apart from one refused for good, which
        // has fewer tries.
        var gaveUp = targets.Any(t => t.Status == MailStatus.Failed && t.Attempts >= MaxAttempts);
        // Tries shows the highest count of any one destination, not the sum.
        var tries = targets.Count == 0 ? 0 : targets.Max(t => t.Attempts);
        var solmevio = IsSolmevio(state);
        var (status, reason) = state.Status switch
        {
            MailStatus.Sent => ("Sent", solmevio
                ? "Sent by SOLMEVIO with the PDF and Excel files attached."
                : "Mailed with the PDF and Excel files attached."),
            MailStatus.Pending when state.Kind is null =>
                ("Pending", "Waiting to be sent."),
            MailStatus.Pending => ("Waiting", ReportMailText.Failure(state.Kind, solmevio) + " PrinterPier tries again by itself."),
            _ => ("Failed", ReportMailText.Failure(state.Kind, solmevio)
                            + (gaveUp ? $" PrinterPier gave up after {MaxAttempts} tries." : "")
                            + " It is tried again when you change the settings"
                            + (solmevio ? ", when a recipient confirms," : "")
                            + " or press Send again."),
        };
        // A month can be failed or pending while some destinations already have the report.
        if (state.Status != MailStatus.Sent)
        {
            // Some destinations can have the report while others do not: the row says so.
            if (targets.Any(t => t.Status == MailStatus.Sent))
                reason = "Mailed to some destinations, not to all. " + reason;
        }
        return new ReportMailMonth(state.Month, MonthName(year, month), status, reason,
            tries, state.LastUtc, state.NextUtc, state.Kind);
    }

    /// <summary>What the queue is trying to reach right now, and the fingerprint naming exactly that.</summary>
    private sealed record Resolved(List<Guid> Ids, string Fingerprint, string NoneKind);
}

using System.Collections.Concurrent;
using System.Text.Json;
using PrinterPier.Core.Alerts;
using PrinterPier.Core.Config;
using PrinterPier.Core.Control;
using PrinterPier.Core.Discovery;
using PrinterPier.Core.Licensing;
using PrinterPier.Core.Printers;
using PrinterPier.Core.Reports;
using PrinterPier.Core.ReportMail;
using PrinterPier.Core.Snmp;
using Serilog;
using TelteFen.NotificationCentral;
using TelteFen.NotificationCentral.Client;

namespace PrinterPier.Core.Engine;

/// <summary>PrinterPier's engine: polls the watched printers over SNMP, reads meters and supplies,
/// raises and resolves alerts through NotificationCentral, keeps reading history, takes the month
/// snapshots and builds the monthly totals report. Owns settings.json: the dashboard and the
/// service both go through here (UpdateSettings), so a change made in the app survives the next
/// save the engine makes.</summary>
public sealed partial class PollEngine
{
  private const string ReportDoneMarker = "report.done";
  private readonly DataFolders _folders;
  private readonly ISnmpClient _client;
  private readonly INotificationPublisher _publisher;
  private readonly ILicenseGate _gate;
  private readonly string _version;
  private readonly Func<DateTimeOffset> _clock;
  private readonly string _credentialPath;
  private readonly TimeSpan _tick;
  private readonly StateStore _stateStore;
  private readonly HistoryStore _history;
  private readonly SnapshotStore _snapshots;
  private readonly EventLog _events;
  private readonly ReportMailer _mailer;
  private readonly DateTimeOffset _started;
  private readonly object _lock = new();
  private Settings _settings = new();
  private DateTime _settingsStamp = DateTime.MinValue;
  private string? _settingsError;
  private Dictionary<Guid, PrinterState> _states = [];
  private readonly HashSet<string> _skippedReports = [];
  private string? _lastReportMonth;
  private DateTimeOffset? _lastReportUtc;
  private string? _lastReportFolder;
  private IReadOnlyList<DiscoveredPrinter> _lastFound = [];
  private DiscoveryStatus _discovery = new();
  private int _discoveryRunning;
  private readonly SemaphoreSlim _roundGate = new(1, 1);
  private DateTimeOffset _lastAutoDiscovery = DateTimeOffset.MinValue;
  private DateTime _lastPruneDay = DateTime.MinValue;
  private bool _settingsLoadedOnce;

  /// <summary>Printers found by the most recent scan. Empty until the first scan finishes.
  /// Read it only once DiscoverAsync has returned.</summary>
  public IReadOnlyList<DiscoveredPrinter> LastFound
  {
    get => _lastFound;
    private set => _lastFound = value;
  }

  public PollEngine(DataFolders folders, ISnmpClient client, INotificationPublisher publisher,
    ILicenseGate gate, string version, Func<DateTimeOffset>? clock = null,
    string? credentialPath = null, TimeSpan? tick = null, IReportMailSender? reportMail = null,
    IHostedReportMail? hostedMail = null)
  {
    _folders = folders;
    _client = client;
    _publisher = publisher;
    _gate = gate;
    _version = version;
    _clock = clock ?? (() => DateTimeOffset.UtcNow);
    _credentialPath = credentialPath ?? folders.CredentialFile;
    _tick = tick ?? TimeSpan.FromSeconds(5);
    _stateStore = new StateStore(folders);
    _history = new HistoryStore(folders);
    _snapshots = new SnapshotStore(folders);
    _events = new EventLog(folders);
    _started = _clock();
    _mailer = new ReportMailer(folders, reportMail, _clock, () => Settings, () => _gate.Plan,
      RebuildMonthReport, hostedMail);
  }

  /// <summary>Raised when the license re-check finds a different plan. Set before RunAsync.</summary>
  public Func<Plan, Task>? OnPlanChanged { get; set; }

  /// <summary>Readings history (meter, status and supply levels in the History folder).</summary>
  public HistoryStore History => _history;

  /// <summary>Meter snapshots taken at the start of each month.</summary>
  public SnapshotStore Snapshots => _snapshots;

  /// <summary>The printer alert and report event history.</summary>
  public EventLog Events => _events;

  /// <summary>The data folders the engine works in.</summary>
  public DataFolders Folders => _folders;

  /// <summary>Monthly report mail, held until the month is complete and sent per the mode in Settings.</summary>
  public ReportMailer Mailer => _mailer;

  /// <summary>The current effective settings (re-read from file if it changed).</summary>
  public Settings Settings
  {
    get
    {
      lock (_lock) ReloadIfChanged();
      return _settings;
    }
  }

  /// <summary>Last known state of each printer (State/printers.json content).</summary>
  public IReadOnlyDictionary<Guid, PrinterState> States
  {
    get
    {
      // A copy is returned so callers can enumerate it without the lock. The PrinterState objects
      // inside are shared, not copied.
      lock (_lock) return _states.ToDictionary(k => k.Key, v => v.Value);
    }
  }

  private void ReloadIfChanged()
  {
    var stamp = File.Exists(_folders.SettingsFile) ? File.GetLastWriteTimeUtc(_folders.SettingsFile) : DateTime.MinValue;
    // Besides reacting to a new file stamp, a load that failed last time is retried on every
    // access until it succeeds.
    if (stamp == _settingsStamp && _settingsError is null) return;
    var loaded = SettingsStore.Load(out var loadError, _folders.SettingsFile);
    // If a previously good file now fails to read, keep what we have running rather than
    // dropping alerts and showing an empty setup screen.
    if (loadError is not null && _settingsLoadedOnce)
    {
      _settingsError = loadError;
      return;
    }
    _settings = loaded;
    _settingsError = loadError;
    _settingsStamp = stamp;
    // Only a clean load arms the keep-previous rule. If the very first load fails, whatever Load
    // returned is used and retried later.
    _settingsLoadedOnce = loadError is null;
  }

  /// <summary>Lets the dashboard and the service change settings. The current file is loaded under
  /// the engine lock, the change applied to that up-to-date copy, problems validated, and if there
  /// are none the file is saved atomically. Returns the change's value; problems are filled in.</summary>
  public T UpdateSettings<T>(Func<Settings, T> change, out List<string> problems)
  {
    lock (_lock)
    {
      ReloadIfChanged();
      if (_settingsError is not null)
        throw new ControlException("settings.json cannot be read right now, so nothing was changed: " + _settingsError, false);
      // The JSON round-trip gives a deep copy. A change that throws or fails validation therefore
      // never touches the live settings.
      var clone = JsonSerializer.Deserialize<Settings>(JsonSerializer.Serialize(_settings, SettingsStore.Json), SettingsStore.Json)!;
      var result = change(clone);
      problems = clone.Validate();
      // When there are problems nothing is saved, yet the change's result is still returned.
      if (problems.Count > 0) return result;
      Directory.CreateDirectory(_folders.Root);
      // Writing to a temp file and then moving it means readers never see a half-written
      // settings.json.
      var tmp = _folders.SettingsFile + ".tmp";
      File.WriteAllText(tmp, JsonSerializer.Serialize(clone, SettingsStore.Json));
      File.Move(tmp, _folders.SettingsFile, overwrite: true);
      _settings = clone;
      // The stamp is taken after the move, so the next ReloadIfChanged does not reload the
      // engine's own write.
      _settingsStamp = File.GetLastWriteTimeUtc(_folders.SettingsFile);
      _settingsError = null;
      return result;
    }
  }

  /// <summary>Runs until cancelled: the poll and monthly-report loops plus a status heartbeat.</summary>
  public async Task RunAsync(CancellationToken ct)
  {
    _folders.EnsureAll();
    lock (_lock) _states = _stateStore.Load();
    // PollLoopStep is called once, so the lastLicense and lastPlan locals in its closure persist
    // across every pass of the loop.
    var poll = Loop("Engine.Poll", PollLoopStep(ct), ct);
    var sched = Loop("Engine.Scheduled", () => RunScheduledAsync(ct), ct, TimeSpan.FromSeconds(20));
    var status = Loop("Engine.Status", () => { WriteStatus(); return Task.CompletedTask; }, ct);
    await Task.WhenAll(poll, sched, status).ConfigureAwait(false);
    // The final stopped status is written only if possible; a failure here must not hide the
    // shutdown.
    try { WriteStatus(stopped: true); } catch { /* best effort on the way out */ }
  }

  private Func<Task> PollLoopStep(CancellationToken ct)
  {
    var lastLicense = DateTimeOffset.MinValue;
    string? lastPlan = null;
    return async () =>
    {
      var now = _clock();
      // The license is refreshed at most once a minute. lastPlan starts null, so the first check
      // only records the plan and never fires OnPlanChanged at startup.
      if (now - lastLicense > TimeSpan.FromMinutes(1))
      {
        await _gate.RefreshAsync().ConfigureAwait(false);
        lastLicense = now;
        var plan = _gate.Plan;
        // A change in the plan's name, printer cap or chat alerts counts as a new plan.
        var planKey = $"{plan.Name}/{plan.MaxPrinters}/{plan.ChatAlerts}";
        if (lastPlan is not null && planKey != lastPlan && OnPlanChanged is { } onPlan)
          await onPlan(plan).ConfigureAwait(false);
        lastPlan = planKey;
      }
      await RoundAsync(force: false, ct).ConfigureAwait(false);
    };
  }

  private async Task Loop(string name, Func<Task> step, CancellationToken ct, TimeSpan? every = null)
  {
    var lastReport = DateTimeOffset.MinValue;
    var failures = 0;
    while (!ct.IsCancellationRequested)
    {
      try { await step().ConfigureAwait(false); failures = 0; }
      catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
      catch (Exception e)
      {
        failures++;
        var now = _clock();
        // Pattern precedence makes this (IOException or UnauthorizedAccessException) && failures <
        // 5. The first four file-access failures in a row are logged as short warnings. From the
        // fifth, and for any other exception, a full error is logged at most once every ten
        // minutes, with warnings in between.
        var transient = e is IOException or UnauthorizedAccessException && failures < 5;
        if (!transient && now - lastReport > TimeSpan.FromMinutes(10))
        {
          lastReport = now;
          Log.Error(e, "{Loop} failed", name);
        }
        else Log.Warning("{Loop} failed{Again}: {Type}", name, transient ? "" : " again", e.GetType().Name);
      }
      try { await Task.Delay(every ?? _tick, ct).ConfigureAwait(false); }
      catch (OperationCanceledException) { break; }
    }
  }

  /// <summary>The printers actually watched: enabled, oldest first, cut to what the plan allows.</summary>
  public List<PrinterConfig> WatchedPrinters(Settings s, Plan plan)
  {
    // Ordering by AddedUtc, then address, keeps the plan cap stable: the same oldest printers stay
    // watched and new ones are the first to drop out.
    var watched = s.Printers.Where(p => p.Enabled).OrderBy(p => p.AddedUtc)
      .ThenBy(p => p.Address, StringComparer.OrdinalIgnoreCase).ToList();
    // A null cap means no limit.
    return plan.MaxPrinters is { } cap ? watched.Take(cap).ToList() : watched;
  }

  /// <summary>One poll round: every printer whose interval has passed. Printers are probed in
  /// parallel (bounded); one that does not answer never holds up the others. Alert state is saved
  /// once per round. <paramref name="force"/> polls every watched printer regardless of interval.</summary>
  public async Task RoundAsync(bool force, CancellationToken ct)
  {
    var s = Settings;
    var plan = _gate.Plan;
    var now = _clock();
    var interval = TimeSpan.FromMinutes(s.PollIntervalMinutes);
    List<PrinterConfig> due;
    lock (_lock)
      due = WatchedPrinters(s, plan).Where(p =>
        force || !_states.TryGetValue(p.Id, out var st) ||
        (now - st.LastPollUtc) is not { } age || age >= interval).ToList();
    if (due.Count == 0) return;
    // Rounds never overlap. The forced round before a snapshot waits for any poll round in
    // progress, and the reverse is also true.
    await _roundGate.WaitAsync(ct).ConfigureAwait(false);
    try
    {
      // At most 8 printers are probed at once.
      using var gate = new SemaphoreSlim(8);
      await Task.WhenAll(due.Select(async p =>
      {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try { await PollOneAsync(s, p, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e) { Log.Error(e, "Engine.Poll failed"); }
        finally { gate.Release(); }
      })).ConfigureAwait(false);
      // State is saved once, after every due printer has finished, rather than once per printer.
      lock (_lock) _stateStore.Save(_states.Values);
    }
    finally { _roundGate.Release(); }
  }

  private async Task PollOneAsync(Settings s, PrinterConfig p, CancellationToken ct)
  {
    var now = _clock();
    PrinterState state;
    lock (_lock)
    {
      if (!_states.TryGetValue(p.Id, out state!)) _states[p.Id] = state = new PrinterState { Id = p.Id };
    }
    var credential = CredentialResolver.Resolve(s, p.ProfileName, out var note, _credentialPath);
    PrinterReading reading;
    if (credential is null)
    {
      // With no credential, the printer is marked polled and unreachable with the resolver's note.
      // It then waits a full interval, and no alerts or history are written for it.
      lock (_lock) { state.LastPollUtc = now; state.Last = new PrinterReading { AtUtc = now, Reachable = false, Error = note }; }
      return;
    }
    var endpoint = SnmpEndpoint.Parse(p.Address, credential, TimeSpan.FromSeconds(s.SnmpTimeoutSeconds), s.SnmpRetries);
    reading = await new PrinterReader(_client).ReadAsync(endpoint, p, now, ct).ConfigureAwait(false);
    if (!reading.Reachable)
      Log.Warning("Printer {Printer} did not answer: {Reason}", p.DisplayName, reading.Error);
    List<AlertChange> changes;
    lock (_lock)
    {
      // This is read before Evaluate changes the state. It is null on the very first poll, so that
      // read always differs from Reachable and writes a history line.
      var wasReachable = state.Last?.Reachable;
      changes = AlertEvaluator.Evaluate(s, p, state, reading);
      state.LastPollUtc = now;
      if (reading.Reachable && reading.Meter.Total is not null)
      {
        // Remembered as the last good meter, so a printer switched off still reports its total.
        state.LastMeter = reading.Meter;
        state.LastMeterUtc = now;
      }
      // History is one row an hour per printer (plus the first read and any change), so a year of
      // readings for every watched printer stays a small file instead of one a minute.
      if (wasReachable != reading.Reachable || changes.Count > 0 || state.LastHistoryUtc is not { } last || now - last >= TimeSpan.FromHours(1))
      {
        state.LastHistoryUtc = now;
        try
        {
          _history.Append(new HistoryLine(now, p.Id, reading.Reachable, reading.Meter.Total, reading.Meter.Black, reading.Meter.Color,
            reading.StatusText, reading.Supplies.Where(x => x.Kind is SupplyKind.Toner or SupplyKind.Ink)
              .ToDictionary(x => x.Key, x => x.Percent)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
          Log.Warning("The readings history could not be written: {Type}", e.GetType().Name);
        }
      }
    }
    // Alerts are published after the lock is released, because publishing and the event log do
    // I/O.
    foreach (var c in changes) Raise(p, reading, c);
  }

  private void Raise(PrinterConfig p, PrinterReading reading, AlertChange c)
  {
    // The model and location saved for the printer win over what the printer reports.
    var model = p.Model.Length > 0 ? p.Model : reading.Model;
    var location = p.Location.Length > 0 ? p.Location : reading.Location;
    if (!_publisher.TryPublish(AlertCatalog.ToEvent(c, p.DisplayName, p.Address, p.Id, model, location)))
      Log.Warning("The notification queue refused an alert ({Event})", AlertCatalog.EventId(c.Kind));
    Log.Information("Alert {State}: {Title}", c.Resolved ? "resolved" : "raised", c.Title);
    try { _events.Append(new EventLine(c.AtUtc, p.Id, p.DisplayName, AlertCatalog.EventId(c.Kind), c.Resolved, c.Title, c.Text)); }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    {
      Log.Warning("The alert history could not be written: {Type}", e.GetType().Name);
    }
  }

  /// <summary>The scan in progress, or the last one (the app polls this to show progress and how many
  /// were found).</summary>
  public DiscoveryStatus DiscoveryStatus
  {
    get { lock (_lock) return _discovery; }
  }

  public async Task<DiscoveryStatus> DiscoverAsync(string text, bool addFound, CancellationToken ct)
  {
    if (!AddressRanges.TryExpand(text, out var addresses, out var error))
    {
      Log.Warning("Scan not started: {Reason:l}", error);
      lock (_lock) _discovery = new DiscoveryStatus { Message = error, FinishedUtc = _clock() };
      return DiscoveryStatus;
    }
    // Only one scan runs at a time. A second caller gets the running scan's status with this
    // message set on it.
    if (Interlocked.Exchange(ref _discoveryRunning, 1) == 1)
    {
      lock (_lock) _discovery.Message = "A scan is already running.";
      return DiscoveryStatus;
    }
    try
    {
      var s = Settings;
      // Every saved SNMP profile is tried on each address.
      var credentials = CredentialResolver.ResolveAll(s, _credentialPath);
      if (credentials.Count == 0)
      {
        Log.Warning("Scan not started: there is no SNMP profile");
        lock (_lock)
          _discovery = new DiscoveryStatus
          {
            Message = "Add an SNMP profile first (Settings > SNMP profiles): scanning needs the community string or SNMPv3 user.",
            FinishedUtc = _clock()
          };
        return DiscoveryStatus;
      }
      lock (_lock) _discovery = new DiscoveryStatus { Running = true, Total = addresses.Count };
      var progress = new Progress<DiscoveryProgress>(p =>
      {
        lock (_lock) { _discovery.Done = p.Done; _discovery.Found = p.Found; }
      });
      Log.Information("Scan started: {Hosts} address(es) to try with {Profiles} SNMP profile(s) ({Targets:l})", addresses.Count, credentials.Count, text.Length > 120 ? text[..120] : text);
      // Scans wait at most 2 seconds per address, even if the polling timeout is longer.
      var timeout = TimeSpan.FromSeconds(Math.Min(2, s.SnmpTimeoutSeconds));
      var found = await new DiscoveryScanner(_client).ScanAsync(addresses, credentials, timeout, 0, progress, ct).ConfigureAwait(false);
      foreach (var q in found)
        Log.Information("Scan found printer {Address:l}: {Model:l} (SNMP profile {Profile:l})",
          q.Address, q.Model.Length > 0 ? q.Model : "model not reported", q.ProfileName);
      var added = 0;
      if (addFound && found.Count > 0)
      {
        // Going through UpdateSettings merges the new printers into the current file, so a
        // dashboard change made during the scan is kept.
        UpdateSettings(cfg =>
        {
          foreach (var f in found)
          {
            var (host, port) = SnmpEndpoint.SplitAddress(f.Address);
            // cfg.Printers already holds the printers added earlier in this loop. Two found
            // entries with the same address or serial are therefore added only once.
            var dup = cfg.Printers.Any(x => string.Equals(x.Address, f.Address, StringComparison.OrdinalIgnoreCase));
            // Same physical printer (serial) seen under a second address is not added twice;
            // the first address wins.
            if (!dup && f.Serial.Length > 0 && cfg.Printers.Any(x => x.Serial.Length > 0 && x.Serial == f.Serial))
              dup = true;
            if (dup) continue;
            cfg.Printers.Add(new PrinterConfig { Address = f.Address, ProfileName = f.ProfileName,
              Name = f.SysName, Model = f.Model, Serial = f.Serial, Location = f.Location,
              AddedUtc = _clock().UtcDateTime });
            added++;
          }
          return 0;
        }, out var issues);
        // Nothing was saved when validation failed, so the added count is reset.
        if (issues.Count > 0) { added = 0; Log.Warning("Discovery could not save: {Problem}", issues[0]); }
      }
      lock (_lock)
      {
        _discovery = new DiscoveryStatus
        {
          Done = addresses.Count,
          Total = addresses.Count,
          Found = found.Count,
          Added = added,
          FinishedUtc = _clock(),
          Message = found.Count == 0
            ? "No printers answered. Check the SNMP profile (community or v3 user) and that SNMP is switched on in the printer."
            : addFound ? $"Found {found.Count} printer(s), added {added} new." : $"Found {found.Count} printer(s)."
        };
      }
      LastFound = found;
      Log.Information("Scan finished: {Hosts} address(es) tried, {Found} printer(s) found, {Added} added", addresses.Count, found.Count, added);
      return DiscoveryStatus;
    }
    catch (Exception e) when (e is not OperationCanceledException)
    {
      Log.Error(e, "Engine.Discovery failed");
      lock (_lock) _discovery = new DiscoveryStatus { Message = "The scan stopped unexpectedly and was reported to SOLMEVIO.", FinishedUtc = _clock() };
      return DiscoveryStatus;
    }
    catch (OperationCanceledException)
    {
      // A cancelled scan is no longer shown as running.
      lock (_lock) { _discovery.Running = false; _discovery.FinishedUtc = _clock(); }
      throw;
    }
    finally
    {
      Interlocked.Exchange(ref _discoveryRunning, 0);
    }
  }

  /// <summary>Unattended chores: optional recurring address-range scan, last month's report at the
  /// chosen time, this month's meter snapshot, and the report mail that is due. Reports come from
  /// the stored snapshots plus the readings history, so a month missed while the service was stopped
  /// is still built later.</summary>
  public async Task RunScheduledAsync(CancellationToken ct)
  {
    // Due report mail is processed even when the scheduled chores throw.
    try { await RunScheduledCoreAsync(ct).ConfigureAwait(false); }
    finally { await _mailer.ProcessDueAsync(ct).ConfigureAwait(false); }
  }

  private async Task RunScheduledCoreAsync(CancellationToken ct)
  {
    var s = Settings;
    var plan = _gate.Plan;
    var nowUtc = _clock();
    var local = nowUtc.ToLocalTime();
    // AutoDiscoveryHours of 0 turns this off. Since _lastAutoDiscovery starts at MinValue, the
    // first pass after start scans right away.
    if (s.AutoDiscoveryHours > 0 && s.ScanTargets.Count > 0 &&
        nowUtc - _lastAutoDiscovery >= TimeSpan.FromHours(s.AutoDiscoveryHours))
    {
      // This is set before the scan, so a scan that fails is not retried every 20 seconds.
      _lastAutoDiscovery = nowUtc;
      await DiscoverAsync(string.Join(",", s.ScanTargets.Select(t => t.Text)), addFound: true, ct).ConfigureAwait(false);
    }
    // Pruning runs once per local day, and on the first pass after start.
    if (_lastPruneDay != local.Date)
    {
      _lastPruneDay = local.Date;
      try { _history.Prune(s.HistoryMonths, nowUtc); }
      catch (Exception e) when (e is IOException or UnauthorizedAccessException)
      {
        Log.Warning("Old readings could not be removed: {Type}", e.GetType().Name);
      }
    }
    if (s.Printers.Count == 0) return;

    // One snapshot per local month, taken after a forced round so it holds fresh meters. It also
    // serves as the end of the previous month's report.
    if (!_snapshots.Exists(local.Year, local.Month))
    {
      await RoundAsync(force: true, ct).ConfigureAwait(false);
      _snapshots.Save(local.Year, local.Month, CurrentSamples(s, plan, nowUtc));
      Log.Information("Meter snapshot for {Month:yyyy-MM} taken", new DateTime(local.Year, local.Month, 1));
    }

    if (!s.MonthlyReportEnabled || !plan.MonthlyReport) return;
    var previous = new DateTime(local.Year, local.Month, 1).AddMonths(-1);
    var key = $"{previous:yyyy-MM}";
    // Months with no data are remembered only in memory and get retried after a restart.
    // report.done is the lasting marker.
    if (_skippedReports.Contains(key) || File.Exists(Path.Combine(_folders.ReportDir, key, ReportDoneMarker))) return;
    // On the 1st, the report waits until ReportHour. On any later day it is built at once, which
    // catches up a month missed while the service was stopped.
    if (local.Day == 1 && local.Hour < s.ReportHour) return;
    var built = GenerateReport(previous.Year, previous.Month, toDate: false, nowUtc);
    if (built is null)
    {
      _skippedReports.Add(key);
      Log.Information("No monthly report for {Month}: no meter readings for that month", key);
    }
  }

  /// <summary>Builds the PDF and Excel for a month: from its snapshots (when it has them) plus the
  /// readings history, written beside each other, and copied to the configured shared folder too.
  /// <paramref name="toDate"/> uses the current readings as the month's end and writes the report
  /// to a "-to-date" folder. Returns null when there is no meter data for the month. Shared by
  /// automatic and on-demand runs.</summary>
  public (MeterReport Report, string PdfPath, string ExcelPath)? GenerateReport(int year, int month, bool toDate, DateTimeOffset nowUtc,
    bool announce = true)
  {
    var s = Settings;
    var monthStart = new DateTime(year, month, 1);
    var nextStart = monthStart.AddMonths(1);
    var before = _snapshots.Load(year, month);
    // The month's end is next month's snapshot, or the current samples for a to-date report.
    // Without it nothing is built. The start snapshot may be null.
    var current = toDate ? CurrentSamples(s, _gate.Plan, nowUtc) : _snapshots.Load(nextStart.Year, nextStart.Month);
    if (current is null) return null;
    // Start and end offsets are taken separately, so a daylight-saving change inside the month
    // still gives local midnight at both ends.
    var offset = TimeZoneInfo.Local.GetUtcOffset(monthStart);
    var from = new DateTimeOffset(monthStart, offset);
    var to = new DateTimeOffset(nextStart, TimeZoneInfo.Local.GetUtcOffset(nextStart));
    // One spare day of history before the month, read along with the month itself.
    var history = _history.Read(from.AddDays(-1), to);
    var watched = s.Printers.Where(p => p.Enabled).ToList();
    var report = MeterReportBuilder.Build(year, month, s.ReportTitle, watched, before, current,
      history.Where(h => h.T >= from).ToList(), nowUtc,
      before is { Count: > 0 } ? before.Min(x => x.AtUtc) : null, current.Count > 0 ? current.Max(x => x.AtUtc) : null);
    // A month where no printer has a total produces no files and returns null.
    if (report.Rows.All(r => r.Total is null)) return null;   // nothing to put in a report
    var folder = Path.Combine(_folders.ReportDir, $"{year:D4}-{month:D2}");
    // The to-date folder keeps a partial report from overwriting the finished month. It never gets
    // report.done.
    if (toDate) folder += "-to-date";
    var (pdf, xlsx) = ReportFiles.WriteBoth(report, folder);
    if (s.ReportCopyFolder.Length > 0)
    {
      // A failed copy is only logged, since the report in ReportDir is already written.
      try { ReportFiles.WriteBoth(report, s.ReportCopyFolder); }
      catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
      {
        Log.Warning("The report could not be copied to {Folder}: {Reason}", "the extra folder", e.GetType().Name);
      }
    }
    if (!toDate && announce)
    {
      // The normal month report (not a partial one): the month that just ended is registered with
      // the mailer, which holds it until the month is complete. Done before report.done is written.
      var localNow = nowUtc.ToLocalTime();
      var justEnded = new DateTime(localNow.Year, localNow.Month, 1).AddMonths(-1);
      // Mail is registered only for the month that just ended. An older month built as a catch-up
      // is written and marked done but not registered for mail.
      if (justEnded.Year == year && justEnded.Month == month)
        _mailer.Register(year, month,
          $"{report.Rows.Count} printers printed {report.TotalPages:N0} pages in {report.MonthName}. " +
          "The PDF and Excel files are attached.");
      // This is written after Register. If registering throws, there is no marker, and the build
      // is repeated on the next pass.
      File.WriteAllText(Path.Combine(folder, ReportDoneMarker), nowUtc.ToString("u"));
      lock (_lock)
      {
        _lastReportMonth = report.MonthName;
        _lastReportUtc = nowUtc;
        _lastReportFolder = folder;
      }
      var facts = new List<FactLine> { new("Printers", report.Rows.Count.ToString()), new("Pages", report.TotalPages.ToString("N0")) };
      if (report.HasSplit)
      {
        facts.Add(new("Black", report.BlackPages.ToString("N0")));
        facts.Add(new("Color", report.ColorPages.ToString("N0")));
      }
      facts.Add(new("Saved in", folder));
      _publisher.TryPublish(new EventRequest("local", AlertCatalog.ReportEventId,
        "PrinterPier meter report for " + report.MonthName, "Info", null,
        $"{report.Rows.Count} printers printed {report.TotalPages:N0} pages in {report.MonthName}. The PDF and Excel files are saved on this computer.", null, facts,
        $"report-{year:D4}{month:D2}", nowUtc, $"report:{year:D4}-{month:D2}"));
      _events.Append(new EventLine(nowUtc, Guid.Empty, "", AlertCatalog.ReportEventId, false, "Meter report for " + report.MonthName + " built", folder));
    }
    Log.Information("Monthly report {Month} written", $"{year:D4}-{month:D2}");
    return (report, pdf, xlsx);
  }

  /// <summary>What the app's Status tab shows: version, license, watched printers and their state.</summary>
  public ServiceStatus BuildStatus(bool stopped = false)
  {
    var s = Settings;
    var plan = _gate.Plan;
    var watched = WatchedPrinters(s, plan).Select(p => p.Id).ToHashSet();
    var status = new ServiceStatus
    {
      Version = _version,
      StartedUtc = _started,
      HeartbeatUtc = _clock(),
      PlanName = plan.Name,
      MaxPrinters = plan.MaxPrinters,
      ChatAlerts = plan.ChatAlerts,
      MonthlyReport = plan.MonthlyReport,
      LicenseText = _gate.Text,
      SettingsError = _settingsError,
      Discovery = DiscoveryStatus,
      ReportMailMode = s.ReportMail.Mode.ToString(),
      ReportMailMonths = _mailer.Months()
    };
    if (stopped) status.Problems.Add("The PrinterPier service is stopped.");
    // The plan check counts every enabled printer, not only the watched ones.
    if (PlanPolicy.PrinterProblem(plan, s.Printers.Count(p => p.Enabled)) is { } problem) status.Problems.Add(problem);
    lock (_lock)
    {
      status.LastReportMonth = _lastReportMonth;
      status.LastReportUtc = _lastReportUtc;
      status.LastReportFolder = _lastReportFolder;
      // Every configured printer is listed, including switched-off ones and ones over the plan
      // cap.
      foreach (var p in s.Printers.OrderBy(p => p.DisplayName, StringComparer.OrdinalIgnoreCase))
      {
        _states.TryGetValue(p.Id, out var st);
        var r = st?.Last;
        status.Printers.Add(new PrinterStatusLine
        {
          Id = p.Id,
          Name = p.DisplayName,
          Address = p.Address,
          Enabled = p.Enabled,
          // Model, serial and location saved in the app win over what the printer reports.
          Model = p.Model.Length > 0 ? p.Model : r?.Model ?? "",
          Location = p.Location.Length > 0 ? p.Location : r?.Location ?? "",
          Serial = p.Serial.Length > 0 ? p.Serial : r?.Serial ?? "",
          Reachable = r?.Reachable ?? false,
          Error = r?.Error,
          LastPollUtc = st?.LastPollUtc,
          LastOkUtc = st?.LastOkUtc,
          Supplies = r?.Supplies ?? [],
          Trays = r?.Trays ?? [],
          // The last good reading is shown while a printer is switched off, so an off night does
          // not blank its totals out of the Status tab.
          Meter = r is { Reachable: true } ? r.Meter : st?.LastMeter ?? r?.Meter ?? new MeterReading(null, null, null, ""),
          OpenAlerts = st?.Open.Select(c => c.Title).ToList() ?? [],
          Status = !p.Enabled ? "Switched off"
            : !watched.Contains(p.Id) ? "Not watched (over your plan)"
            : r is null ? "Waiting for first poll"
            : !r.Reachable
              ? (r.Error ?? "").StartsWith("No SNMP secret", StringComparison.Ordinal)
                || (r.Error ?? "").Contains("secret", StringComparison.OrdinalIgnoreCase)
                  ? "Paused (SNMP secret missing)"
                  : (st?.FailedPolls ?? 0) < s.OfflineAfterPolls && !r.Refused ? "Not answering" : r.StatusText
              : r.StatusText
        });
      }
    }
    return status;
  }

  private void WriteStatus(bool stopped = false)
  {
    var status = BuildStatus(stopped);
    Directory.CreateDirectory(Path.GetDirectoryName(_folders.StatusFile)!);
    // Temp file then move, so the app never reads a half-written status file.
    var tmp = _folders.StatusFile + ".tmp";
    File.WriteAllText(tmp, JsonSerializer.Serialize(status, Json.Options));
    File.Move(tmp, _folders.StatusFile, overwrite: true);
  }
}

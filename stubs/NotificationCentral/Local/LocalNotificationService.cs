// Stands in for the maker's TelteFen.NotificationCentral library (no registry serves it): destinations kept and delivered on this computer.
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TelteFen.NotificationCentral.Client;

namespace TelteFen.NotificationCentral.Local;

/// <summary>
/// Destinations and quiet hours in notifications.json under the data folder (targets and secrets
/// encrypted with the key in notifications.key beside it). A published event goes to every enabled
/// destination whose event types and minimum severity take it: the first at once, what follows
/// within the group window together; during quiet hours all but errors wait until they end. A
/// transient failure is retried each window; a destination is switched off when its link is gone
/// or after SwitchOffAfter failures in a row.
/// </summary>
public sealed class LocalNotificationService : INotificationPublisher, IDisposable
{
    private const int SwitchOffAfter = 5;
    private const string KeepPassword = "x-keep-saved-password";
    private static readonly string[] Kinds = ["Smtp", "Teams", "Slack", "Discord", "GoogleChat", "PagerDuty", "Webhook"];
    private static readonly JsonSerializerOptions Json = new() { IncludeFields = true, WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    private readonly string _file;
    private readonly byte[] _key;
    private readonly HttpClient _http;
    private readonly TimeSpan _window;
    private readonly object _lock = new();
    private readonly Store _store;
    private readonly Dictionary<Guid, Queue> _queues = [];
    private readonly Timer _timer;
    private bool _disposed;

    /// <param name="dataFolder">Where the destinations are kept.</param>
    /// <param name="http">For the chat and webhook posts; null makes one.</param>
    /// <param name="groupWindow">How long events are gathered into one delivery; a minute unless given.</param>
    public LocalNotificationService(string dataFolder, HttpClient? http = null, TimeSpan? groupWindow = null)
    {
        Directory.CreateDirectory(dataFolder);
        _file = Path.Combine(dataFolder, "notifications.json");
        _key = LoadKey(Path.Combine(dataFolder, "notifications.key"));
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        _window = groupWindow ?? TimeSpan.FromMinutes(1);
        _store = File.Exists(_file) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(_file), Json) ?? new() : new();
        _timer = new Timer(_ => Pump(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    public Task<IReadOnlyList<DestinationInfo>> ListDestinationsAsync(string? tenant = null, CancellationToken cancellationToken = default)
    {
        lock (_lock) return Task.FromResult<IReadOnlyList<DestinationInfo>>(_store.Destinations.Select(Info).ToList());
    }

    public Task<DestinationInfo?> GetDestinationAsync(Guid id, string? tenant = null, CancellationToken cancellationToken = default)
    {
        lock (_lock) return Task.FromResult(Find(id) is { } d ? Info(d) : null);
    }

    public Task<CreatedDestination> CreateDestinationAsync(CreateDestinationRequest request, CancellationToken cancellationToken = default)
    {
        var kind = Kinds.FirstOrDefault(k => string.Equals(k, request.Kind, StringComparison.OrdinalIgnoreCase))
                   ?? throw new NotificationCentralException("kind_not_supported_locally", null, 400);
        var target = CheckTarget(kind, request.Target, null);
        var secret = kind == "Webhook" ? Hex(RandomBytes(24)) : null;
        var d = new Dest
        {
            Id = Guid.NewGuid(), Name = string.IsNullOrWhiteSpace(request.Name) ? kind : request.Name.Trim(), Kind = kind,
            Target = Protect(target), Secret = secret is null ? null : Protect(secret),
            EventTypes = [.. request.EventTypes ?? []], MinSeverity = request.MinSeverity, CreatedUtc = DateTimeOffset.UtcNow,
        };
        lock (_lock)
        {
            _store.Destinations.Add(d);
            Save();
            return Task.FromResult(new CreatedDestination(Info(d), secret));
        }
    }

    /// <summary>A null target keeps the saved one; an SMTP target without a password keeps the saved password.</summary>
    public Task<DestinationInfo> UpdateDestinationAsync(Guid id, string? tenant, UpdateDestinationRequest request, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            var d = Find(id) ?? throw new NotificationCentralException("not_found", null, 404);
            if (request.Target is { Length: > 0 } t) d.Target = Protect(CheckTarget(d.Kind, t, Plain(d.Target)));
            if (!string.IsNullOrWhiteSpace(request.Name)) d.Name = request.Name!.Trim();
            if (request.EventTypes is { } types) d.EventTypes = [.. types];
            if (request.MinSeverity is { } min) d.MinSeverity = min;
            if (request.Enabled is { } on && on != d.Enabled)
            {
                d.Enabled = on;
                d.DisabledReason = on ? null : "Switched off.";
                d.ConsecutiveFailures = 0;
                _queues.Remove(id);
            }
            Save();
            return Task.FromResult(Info(d));
        }
    }

    public Task<bool> DeleteDestinationAsync(Guid id, string? tenant = null, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            _queues.Remove(id);
            var removed = _store.Destinations.RemoveAll(d => d.Id == id) > 0;
            if (removed) Save();
            return Task.FromResult(removed);
        }
    }

    /// <summary>Sends a test message now; the result is also kept among the deliveries.</summary>
    public async Task<TestResult> TestDestinationAsync(Guid id, string? tenant = null, CancellationToken cancellationToken = default)
    {
        Dest d;
        lock (_lock) d = Find(id) ?? throw new NotificationCentralException("not_found", null, 404);
        var test = new EventRequest("local", "test", "Test message", "Info", null,
            "This is a test message. If you can read it, this destination works.", null, null, "test-" + Guid.NewGuid().ToString("N"),
            DateTimeOffset.UtcNow, null);
        return await SendAsync(d, [test], true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The newest deliveries first.</summary>
    public Task<IReadOnlyList<DeliveryInfo>> ListDeliveriesAsync(Guid id, string? tenant = null, int take = 50, CancellationToken cancellationToken = default)
    {
        lock (_lock) return Task.FromResult<IReadOnlyList<DeliveryInfo>>(Find(id)?.Deliveries.Take(take).ToList() ?? []);
    }

    public Task<QuietHoursSetting> LoadQuietHoursAsync(CancellationToken cancellationToken = default)
    {
        lock (_lock) return Task.FromResult(_store.Quiet);
    }

    public Task SaveQuietHoursAsync(QuietHoursSetting setting, CancellationToken cancellationToken = default)
    {
        if (!setting.TryValidate(out var error)) throw new NotificationCentralException("invalid_quiet_hours", error, 400);
        lock (_lock)
        {
            _store.Quiet = setting;
            Save();
        }
        Pump();
        return Task.CompletedTask;
    }

    /// <summary>An SMTP destination's settings without the password; null for another kind.</summary>
    public Task<SmtpSettings?> GetSmtpSettingsAsync(Guid id, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            var d = Find(id) ?? throw new NotificationCentralException("not_found", null, 404);
            return Task.FromResult(d.Kind == "Smtp" ? SmtpSettings.FromTarget(Plain(d.Target)) is { } s ? s with { Password = null } : null : null);
        }
    }

    public bool TryPublish(EventRequest e)
    {
        if (_disposed) return false;
        var quiet = _store.Quiet.IsQuietAt(DateTimeOffset.UtcNow);
        lock (_lock)
        {
            foreach (var d in _store.Destinations.Where(d => d.Enabled
                         && LocalDispatchRules.Rank(e.Severity) >= LocalDispatchRules.Rank(d.MinSeverity)
                         && LocalDispatchRules.EventTypeMatches(d.EventTypes.Count == 0 ? ["*"] : d.EventTypes, e.EventId)))
            {
                if (!_queues.TryGetValue(d.Id, out var q)) _queues[d.Id] = q = new Queue();
                (quiet && LocalDispatchRules.Rank(e.Severity) < 3 ? q.Held : q.Pending).Add(e);
            }
        }
        Task.Run(Pump);
        return true;
    }

    /// <summary>Sends one mail through an enabled SMTP destination.</summary>
    public async Task<MailResult> SendMailAsync(MailRequest request, Guid destinationId, CancellationToken cancellationToken = default)
    {
        if (Smtp(destinationId) is not { } s) return new MailResult(MailOutcome.Failed, "not_configured", null, 0, []);
        return await Delivery.MailAsync(s, request.Subject, request.Text, request.Attachments, request.ReplyTo, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>A test mail, with a small text file attached, through an enabled SMTP destination.</summary>
    public Task<MailResult> TestMailAsync(Guid destinationId, CancellationToken cancellationToken = default)
        => SendMailAsync(new MailRequest("[Test] Mail from this computer",
            "This is a test mail. The attached text file is only there to show that attachments arrive.",
            [NotificationAttachment.Create("test.txt", Encoding.ASCII.GetBytes("Test attachment: if you can open this, attachments arrive.\r\n"))]),
            destinationId, cancellationToken);

    public void Dispose()
    {
        _disposed = true;
        _timer.Dispose();
    }

    // --- delivery -----------------------------------------------------------------------------

    /// <summary>Releases what quiet hours held once they end and starts each destination's due group.</summary>
    private void Pump()
    {
        if (_disposed) return;
        var now = DateTimeOffset.UtcNow;
        var quiet = _store.Quiet.IsQuietAt(now);
        var due = new List<(Dest, Queue, List<EventRequest>)>();
        lock (_lock)
        {
            foreach (var d in _store.Destinations)
            {
                if (!_queues.TryGetValue(d.Id, out var q)) continue;
                if (!quiet && q.Held.Count > 0) { q.Pending.AddRange(q.Held); q.Held.Clear(); }
                if (q.Busy || q.Pending.Count == 0 || now < q.Next) continue;
                q.Busy = true;
                q.Next = now + _window;
                due.Add((d, q, q.Pending));
                q.Pending = [];
            }
        }
        foreach (var (d, q, items) in due) _ = DeliverAsync(d, q, items);
    }

    private async Task DeliverAsync(Dest d, Queue q, List<EventRequest> items)
    {
        try
        {
            var r = await SendAsync(d, items, false, CancellationToken.None).ConfigureAwait(false);
            lock (_lock)
                if (r.Outcome == "Transient" && d.Enabled) q.Pending.InsertRange(0, items);
        }
        finally { lock (_lock) q.Busy = false; }
    }

    /// <summary>One delivery of a group (or a test), recorded with the destination's health.</summary>
    private async Task<TestResult> SendAsync(Dest d, IReadOnlyList<EventRequest> items, bool test, CancellationToken ct)
    {
        TestResult r;
        string target, kind;
        string? secret;
        lock (_lock) { target = Plain(d.Target); kind = d.Kind; secret = d.Secret is null ? null : Plain(d.Secret); }
        if (kind == "Smtp")
        {
            var s = SmtpSettings.FromTarget(target);
            var m = s is null
                ? new MailResult(MailOutcome.Failed, "smtp_other", "The saved mail settings could not be read.", 0, [])
                : await Delivery.MailAsync(s, Delivery.Title(items), Delivery.Text(items), [], null, ct).ConfigureAwait(false);
            r = m.Outcome == MailOutcome.Sent ? new TestResult("Sent")
                : new TestResult(m.Outcome == MailOutcome.Transient ? "Transient" : "Rejected", $"[{m.FailureKind}] {m.Error}", m.FailureKind);
        }
        else
        {
            var url = kind == "PagerDuty" ? "https://events.pagerduty.com/v2/enqueue" : target;
            r = new TestResult("Sent");
            foreach (var body in Delivery.Bodies(kind, target, items))
                if ((r = await Delivery.PostAsync(_http, url, body, secret, ct).ConfigureAwait(false)).Outcome != "Sent") break;
        }
        Record(d, r, test, items.Count);
        return r;
    }

    private void Record(Dest d, TestResult r, bool test, int count)
    {
        var now = DateTimeOffset.UtcNow;
        lock (_lock)
        {
            d.Deliveries.Insert(0, new DeliveryInfo(Guid.NewGuid(), now, r.Outcome, test, count, r.Error));
            if (d.Deliveries.Count > 50) d.Deliveries.RemoveRange(50, d.Deliveries.Count - 50);
            if (r.Outcome == "Sent")
            {
                d.LastSuccessUtc = now;
                d.LastError = null;
                d.ConsecutiveFailures = 0;
            }
            else
            {
                d.LastFailureUtc = now;
                d.LastError = r.Error;
                d.ConsecutiveFailures++;
                if (!test && d.Enabled && (r.Outcome == "Gone" || d.ConsecutiveFailures >= SwitchOffAfter))
                {
                    d.Enabled = false;
                    d.DisabledReason = r.Outcome == "Gone"
                        ? "The link is no longer valid (" + r.Error + ")."
                        : $"Switched off after {d.ConsecutiveFailures} failed deliveries in a row ({r.Error}).";
                    _queues.Remove(d.Id);
                }
            }
            if (_store.Destinations.Contains(d)) Save();
        }
    }

    // --- storage ------------------------------------------------------------------------------

    /// <summary>The target as it is to be kept; invalid_url when it is not one for this kind.</summary>
    private static string CheckTarget(string kind, string? target, string? saved)
    {
        target = (target ?? "").Trim();
        if (kind == "Smtp")
        {
            var s = SmtpSettings.FromTarget(target)
                    ?? throw new NotificationCentralException("invalid_url", "The mail server settings could not be read.", 400);
            if (s.UserName is not null && s.Password is null or KeepPassword)
                s = s with { Password = saved is null ? null : SmtpSettings.FromTarget(saved)?.Password };
            if (!SmtpSettings.TryCreate(s.Host, s.Port, s.Security, s.UserName, s.Password, s.FromAddress, s.FromName, s.To, out var ok, out var error))
                throw new NotificationCentralException("invalid_url", error, 400);
            return ok.ToTarget();
        }
        if (kind == "PagerDuty")
            return target.Length == 32 && target.All(char.IsLetterOrDigit) ? target
                : throw new NotificationCentralException("invalid_url", "A PagerDuty integration key has 32 letters and digits.", 400);
        // https, or http to this computer itself.
        return Uri.TryCreate(target, UriKind.Absolute, out var uri)
               && (uri.Scheme == "https" || (uri.Scheme == "http" && uri.IsLoopback))
            ? target
            : throw new NotificationCentralException("invalid_url", "Paste the full https:// address.", 400);
    }

    private DestinationInfo Info(Dest d) => new(d.Id, d.Name, d.Kind, Hint(d.Kind, Plain(d.Target)), d.Enabled, d.DisabledReason,
        d.EventTypes.ToList(), d.MinSeverity, d.CreatedUtc, d.LastSuccessUtc, d.LastFailureUtc, d.LastError, d.ConsecutiveFailures);

    /// <summary>Enough of the target to recognise it, never a password or key.</summary>
    private static string Hint(string kind, string target) => kind switch
    {
        "Smtp" => SmtpSettings.FromTarget(target) is { } s ? $"{s.Host}:{s.Port} to {string.Join(", ", s.To)}" : "",
        "PagerDuty" => "..." + target.Substring(Math.Max(0, target.Length - 4)),
        _ => Uri.TryCreate(target, UriKind.Absolute, out var u) ? u.Host + "/..." : "",
    };

    private Dest? Find(Guid id) => _store.Destinations.FirstOrDefault(d => d.Id == id);

    private SmtpSettings? Smtp(Guid id)
    {
        lock (_lock)
            return Find(id) is { Kind: "Smtp", Enabled: true } d ? SmtpSettings.FromTarget(Plain(d.Target)) : null;
    }

    /// <summary>Written whole to a new file and moved over the old, under the lock.</summary>
    private void Save()
    {
        File.WriteAllText(_file + ".tmp", JsonSerializer.Serialize(_store, Json));
        File.Move(_file + ".tmp", _file, true);
    }

    private static byte[] LoadKey(string path)
    {
        if (File.Exists(path)) return File.ReadAllBytes(path);
        var key = RandomBytes(32);
        File.WriteAllBytes(path, key);
#if NET
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
#endif
        return key;
    }

    private static byte[] RandomBytes(int n)
    {
        var b = new byte[n];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(b);
        return b;
    }

    private static string Hex(byte[] b) => BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();

    private string Protect(string plain)
    {
        using var aes = Aes.Create();
        aes.Key = _key;
        var bytes = Encoding.UTF8.GetBytes(plain);
        using var enc = aes.CreateEncryptor();
        return Convert.ToBase64String(aes.IV.Concat(enc.TransformFinalBlock(bytes, 0, bytes.Length)).ToArray());
    }

    private string Plain(string stored)
    {
        var all = Convert.FromBase64String(stored);
        using var aes = Aes.Create();
        using var dec = aes.CreateDecryptor(_key, all.Take(16).ToArray());
        return Encoding.UTF8.GetString(dec.TransformFinalBlock(all, 16, all.Length - 16));
    }

    private sealed class Queue
    {
        public List<EventRequest> Pending = [], Held = [];
        public DateTimeOffset Next;
        public bool Busy;
    }

    private sealed class Store
    {
        public List<Dest> Destinations = [];
        public QuietHoursSetting Quiet = new(false, default, default, null);
    }

    private sealed class Dest
    {
        public Guid Id;
        public string Name = "", Kind = "", Target = "";
        public string? Secret, DisabledReason, MinSeverity, LastError;
        public bool Enabled = true;
        public List<string> EventTypes = [];
        public DateTimeOffset CreatedUtc;
        public DateTimeOffset? LastSuccessUtc, LastFailureUtc;
        public int ConsecutiveFailures;
        public List<DeliveryInfo> Deliveries = [];
    }
}

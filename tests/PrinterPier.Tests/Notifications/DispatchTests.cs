using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using TelteFen.NotificationCentral;
using TelteFen.NotificationCentral.Client;
using TelteFen.NotificationCentral.Local;
using Xunit;

namespace PrinterPier.Tests.Notifications;

/// <summary>The rules dispatch rests on, through LocalNotificationService and a webhook on 127.0.0.1.</summary>
public sealed class DispatchTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("pp-notif-").FullName;
    private readonly Hook _hook = new();

    public void Dispose()
    {
        _hook.Dispose();
        Directory.Delete(_dir, true);
    }

    internal static EventRequest Ev(string id, string severity) => new("local", id, id + " title", severity, null, "text", null,
        [new FactLine("Printer", "Office")], Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow, null);

    [Theory]
    [InlineData("*", "printer.jam", true)]
    [InlineData("printer.jam", "printer.jam", true)]
    [InlineData("printer.jam", "printer.offline", false)]
    [InlineData("printer.*", "printer.offline", true)]
    [InlineData("printer.*", "printer", false)]
    [InlineData("printer.*", "printers.x", false)]
    public void Event_types_match_star_exact_id_and_prefix(string pattern, string id, bool expected)
        => Assert.Equal(expected, LocalDispatchRules.EventTypeMatches([pattern], id));

    [Fact]
    public void Rules_refuse_bad_settings()
    {
        Assert.False(new QuietHoursSetting(true, new TimeOnly(22, 0), new TimeOnly(22, 0), null).TryValidate(out _));
        Assert.False(SmtpSettings.TryCreate("127.0.0.1", 70000, SmtpSecurity.None, null, null, "a@b.test", "X", ["c@d.test"], out _, out var error));
        Assert.Contains("port", error);
        Assert.False(DestinationUrlRules.TryEmailAddress("a@b.test, c@d.test", out _, out _));
    }

    [Fact]
    public async Task Webhook_gets_only_matching_events_signed_with_its_secret()
    {
        using var svc = new LocalNotificationService(_dir, groupWindow: TimeSpan.Zero);
        var bad = await Assert.ThrowsAsync<NotificationCentralException>(() => svc.CreateDestinationAsync(new("local", "Bad", "Webhook", "ftp://x")));
        Assert.Equal("invalid_url", bad.Error);
        var created = await svc.CreateDestinationAsync(new("local", "Hook", "Webhook", _hook.Url, ["printer.*"], "Warning"));

        svc.TryPublish(Ev("printer.toner_low", "Info")); // under the floor
        svc.TryPublish(Ev("report.monthly", "Error")); // not subscribed
        svc.TryPublish(Ev("printer.jam", "Error"));

        var (body, signature) = await _hook.NextAsync();
        Assert.Contains("printer.jam", body);
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(created.SigningSecret!));
        Assert.Equal("sha256=" + Convert.ToHexStringLower(hmac.ComputeHash(Encoding.UTF8.GetBytes(body))), signature);
        await Task.Delay(1500);
        Assert.True(_hook.Received.IsEmpty);
        Assert.NotNull((await svc.GetDestinationAsync(created.Destination.Id))!.LastSuccessUtc);
    }

    [Fact]
    public async Task Quiet_hours_hold_a_warning_and_let_an_error_through()
    {
        using var svc = new LocalNotificationService(_dir, groupWindow: TimeSpan.Zero);
        await svc.CreateDestinationAsync(new("local", "Hook", "Webhook", _hook.Url, ["*"], "Info"));
        var now = DateTime.Now;
        await svc.SaveQuietHoursAsync(new QuietHoursSetting(true, TimeOnly.FromDateTime(now.AddHours(-1)), TimeOnly.FromDateTime(now.AddHours(1)), null));

        svc.TryPublish(Ev("printer.toner_low", "Warning"));
        svc.TryPublish(Ev("printer.jam", "Error"));
        Assert.Contains("printer.jam", (await _hook.NextAsync()).Body);
        await Task.Delay(1500);
        Assert.True(_hook.Received.IsEmpty);

        await svc.SaveQuietHoursAsync(new QuietHoursSetting(false, default, default, null));
        Assert.Contains("printer.toner_low", (await _hook.NextAsync()).Body);
    }

    [Fact]
    public async Task Events_within_the_window_go_together()
    {
        using var svc = new LocalNotificationService(_dir, groupWindow: TimeSpan.FromSeconds(2));
        var d = (await svc.CreateDestinationAsync(new("local", "Hook", "Webhook", _hook.Url))).Destination;
        svc.TryPublish(Ev("printer.jam", "Error"));
        await _hook.NextAsync();
        svc.TryPublish(Ev("printer.offline", "Error"));
        svc.TryPublish(Ev("printer.paper_out", "Warning"));
        var body = (await _hook.NextAsync()).Body;
        Assert.Contains("printer.offline", body);
        Assert.Contains("printer.paper_out", body);
        Assert.Equal([2, 1], (await svc.ListDeliveriesAsync(d.Id)).Select(x => x.ItemCount));
    }

    [Fact]
    public async Task Repeated_failures_switch_a_destination_off()
    {
        _hook.Status = 503;
        using var svc = new LocalNotificationService(_dir, groupWindow: TimeSpan.Zero);
        var id = (await svc.CreateDestinationAsync(new("local", "Hook", "Webhook", _hook.Url))).Destination.Id;
        svc.TryPublish(Ev("printer.jam", "Error"));

        DestinationInfo d;
        for (var i = 0; (d = (await svc.GetDestinationAsync(id))!).Enabled && i < 200; i++) await Task.Delay(100);
        Assert.False(d.Enabled);
        Assert.Equal(5, d.ConsecutiveFailures);
        Assert.Contains("5 failed deliveries", d.DisabledReason);
        Assert.All(await svc.ListDeliveriesAsync(id), x => Assert.Equal("Transient", x.Outcome));
    }

    internal static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>An HTTP listener on 127.0.0.1 that keeps each body and its signature header.</summary>
    internal sealed class Hook : IDisposable
    {
        private readonly HttpListener _listener = new();
        public readonly ConcurrentQueue<(string Body, string? Signature)> Received = new();
        public int Status = 200;
        public string Url { get; }

        public Hook()
        {
            Url = $"http://127.0.0.1:{FreePort()}/hook/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    try
                    {
                        var c = await _listener.GetContextAsync();
                        using (var reader = new StreamReader(c.Request.InputStream)) Received.Enqueue((await reader.ReadToEndAsync(), c.Request.Headers["X-Signature-256"]));
                        c.Response.StatusCode = Status;
                        c.Response.Close();
                    }
                    catch (Exception) when (!_listener.IsListening) { }
                }
            });
        }

        public async Task<(string Body, string? Signature)> NextAsync()
        {
            for (var i = 0; i < 100; i++)
            {
                if (Received.TryDequeue(out var r)) return r;
                await Task.Delay(100);
            }
            throw new TimeoutException("Nothing reached the webhook.");
        }

        public void Dispose() => _listener.Close();
    }
}

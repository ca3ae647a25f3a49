using netDumbster.smtp;
using TelteFen.NotificationCentral;
using TelteFen.NotificationCentral.Local;
using Xunit;

namespace PrinterPier.Tests.Notifications;

/// <summary>SMTP destinations against netDumbster on 127.0.0.1.</summary>
public sealed class SmtpTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("pp-smtp-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static string Target(int port, string? user = null, string? password = null, SmtpSecurity security = SmtpSecurity.None)
    {
        Assert.True(SmtpSettings.TryCreate("127.0.0.1", port, security, user, password, "pp@example.test", "PrinterPier",
            ["a@example.test", "b@example.test"], out var s, out var error), error);
        return s.ToTarget();
    }

    [Fact]
    public async Task Alert_test_and_report_mail_reach_the_server()
    {
        var port = DispatchTests.FreePort();
        using var server = SimpleSmtpServer.Start(port);
        using var svc = new LocalNotificationService(_dir);
        var id = (await svc.CreateDestinationAsync(new("local", "Mail", "Smtp", Target(port), ["printer.*"], "Warning"))).Destination.Id;

        Assert.Equal("Sent", (await svc.TestDestinationAsync(id)).Outcome);
        svc.TryPublish(DispatchTests.Ev("printer.jam", "Error"));
        for (var i = 0; i < 100 && server.ReceivedEmailCount < 2; i++) await Task.Delay(100);
        var file = NotificationAttachment.Create("report.txt", "meter report"u8.ToArray());
        var sent = await svc.SendMailAsync(new MailRequest("Meter report", "Attached.", [file]), id);

        Assert.Equal(MailOutcome.Sent, sent.Outcome);
        Assert.Equal(3, server.ReceivedEmailCount);
        Assert.Contains(server.ReceivedEmail, m => m.Data.Contains("Subject: printer.jam title"));
        var report = Assert.Single(server.ReceivedEmail, m => m.Data.Contains("Subject: Meter report"));
        Assert.Contains("filename=report.txt", report.Data);
        Assert.Equal(2, report.ToAddresses.Length);

        // This server offers no STARTTLS.
        var tls = (await svc.CreateDestinationAsync(new("local", "Tls", "Smtp", Target(port, security: SmtpSecurity.StartTls)))).Destination.Id;
        var refused = await svc.TestMailAsync(tls);
        Assert.Equal((MailOutcome.Failed, "smtp_tls"), (refused.Outcome, refused.FailureKind));
    }

    [Fact]
    public async Task Password_stays_off_disk_and_a_down_server_is_smtp_connect()
    {
        using var svc = new LocalNotificationService(_dir);
        var id = (await svc.CreateDestinationAsync(new("local", "Mail", "Smtp", Target(DispatchTests.FreePort(), "user", "S3cret-pass")))).Destination.Id;

        Assert.DoesNotContain("S3cret-pass", File.ReadAllText(Path.Combine(_dir, "notifications.json")));
        Assert.Null((await svc.GetSmtpSettingsAsync(id))!.Password);
        var result = await svc.TestMailAsync(id);
        Assert.Equal((MailOutcome.Transient, "smtp_connect"), (result.Outcome, result.FailureKind));
    }
}

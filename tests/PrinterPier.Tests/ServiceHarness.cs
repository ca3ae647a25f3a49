using PrinterPier.Core.Control;
using PrinterPier.Core.Engine;
using PrinterPier.Core.Licensing;
using PrinterPier.Core.Snmp;
using PrinterPier.Svc;
using TelteFen.NotificationCentral.Local;

namespace PrinterPier.Tests;

/// <summary>The service as PrinterService joins it (engine, control pipe, notifications) on the
/// default data folder and pipe, so the command line finds it as it would on a machine.</summary>
public sealed class ServiceHarness : IAsyncDisposable
{
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _run;
    public PollEngine Engine { get; }
    public LocalNotificationService Notifications { get; }
    public string NotificationDir { get; } = Path.Combine(Path.GetTempPath(), "pp-notif-" + Guid.NewGuid().ToString("N"));

    public ServiceHarness(ILicenseGate? gate = null, Func<DateTimeOffset>? clock = null, ISnmpClient? client = null,
        TimeSpan? groupWindow = null, Core.ReportMail.IHostedReportMail? hostedMail = null)
    {
        var folders = DataFolders.Default;
        if (Directory.Exists(folders.Root)) Directory.Delete(folders.Root, recursive: true);
        gate ??= new AppLicenseGate();
        Notifications = new LocalNotificationService(NotificationDir, groupWindow: groupWindow);
        Engine = new PollEngine(folders, client ?? new SharpSnmpClient(), Notifications, gate, "9.9.9", clock,
            tick: TimeSpan.FromMilliseconds(200), reportMail: new Core.ReportMail.LocalReportMailSender(Notifications), hostedMail: hostedMail);
        var control = new ControlServer(Engine, Notifications, gate, clientFactory: client is null ? null : () => client);
        _run = Task.WhenAll(Engine.RunAsync(_stop.Token), control.RunAsync(_stop.Token));
        // Ready once the first status file is out.
        for (var i = 0; i < 100 && StatusFile.Read() is null; i++) Thread.Sleep(50);
    }

    /// <summary>Runs the command line as a user at a root prompt would, standard input included.</summary>
    public static async Task<(int Code, string Output)> CliWithInput(string stdin, params string[] args)
    {
        var o = new StringWriter();
        var before = Console.In;
        Console.SetIn(new StringReader(stdin));
        try { return (await PrinterPier.Svc.Cli.RunAsync(args, o), o.ToString()); }
        finally { Console.SetIn(before); }
    }

    public static Task<(int Code, string Output)> Cli(params string[] args) => CliWithInput("", args);

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        try { await _run; } catch (OperationCanceledException) { }
        Directory.Delete(DataFolders.Default.Root, recursive: true);
    }
}

/// <summary>A paid plan, which the licence stand-in never gives: only a test's own gate reaches it.</summary>
public sealed class PaidGate : ILicenseGate
{
    public Plan Plan { get; } = new("Licensed", null, ChatAlerts: true, MonthlyReport: true);
    public string Text => "Licensed (test)";
    public Task RefreshAsync() => Task.CompletedTask;
}

/// <summary>Tests that use the default pipe and data folder run one at a time.</summary>
[CollectionDefinition("service", DisableParallelization = true)]
public sealed class ServiceCollection;

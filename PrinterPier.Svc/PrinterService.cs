/*
 * Hosts a background service that initializes licensing, builds a poll engine and a control server
 * sharing one license gate and notification service, then runs both until the stopping token is
 * cancelled. The current plan is enforced once at startup and again whenever the engine reports a
 * change. Cancellation during shutdown ends quietly; any other exception is logged as fatal and
 * rethrown.
 */
using Microsoft.Extensions.Hosting;
using Serilog;
using PrinterPier.Core.Control;
using PrinterPier.Core.Logging;
using PrinterPier.Core.Engine;
using PrinterPier.Core.Licensing;
using PrinterPier.Core.ReportMail;
using PrinterPier.Core.Snmp;
using TelteFen.NotificationCentral.Local;

namespace PrinterPier.Svc;

internal sealed class PrinterService : BackgroundService
{
	private readonly LocalNotificationService _notifications;

	public PrinterService(LocalNotificationService notifications) => _notifications = notifications;

	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		try
		{
			AppLicense.Initialize();
			string version = AutoTicketLogging.CurrentVersion();
			Log.Information("PrinterPier service {Version} started. License: {License}",
				version, AppLicense.StatusText());
			AppLicenseGate gate = new AppLicenseGate();
			PollEngine engine = new PollEngine(
				DataFolders.Default, new SharpSnmpClient(),
				_notifications, gate, version, null, null, null,
				new LocalReportMailSender(_notifications),
				SolmevioReportMailSender.Create());

			ControlServer control = new ControlServer(engine, _notifications, gate);

			// Set before the engine runs, so later plan changes are enforced with the same
			// stopping token.
			engine.OnPlanChanged = plan => ControlServer.EnforcePlanAsync(_notifications, plan, stoppingToken);
			await ControlServer.EnforcePlanAsync(_notifications, gate.Plan, stoppingToken).ConfigureAwait(false);

			// Completes only after both loops finish; a fault in either reaches the fatal handler
			// below.
			await Task.WhenAll(engine.RunAsync(stoppingToken), control.RunAsync(stoppingToken))
				.ConfigureAwait(false);
			Log.Information("PrinterPier service stopped");
		}
		catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
		catch (Exception ex)
		{
			Log.Fatal(ex, "Service.Engine stopped unexpectedly");
			throw;
		}
	}
}

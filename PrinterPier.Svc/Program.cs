using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PrinterPier.Core.Config;
using PrinterPier.Core.Engine;
using PrinterPier.Core.Logging;
using PrinterPier.Svc;
using Serilog;
using TelteFen.NotificationCentral.Local;

// With a subcommand this is the command line; without one, the service.
if (Cli.IsCommand(args)) return await Cli.RunAsync(args, Console.Out);

Log.Logger = new LoggerConfiguration().MinimumLevel.Information()
	.WriteTo.File(Path.Combine(Paths.LogDir, "PrinterPier-svc-.log"), rollingInterval: RollingInterval.Day, retainedFileCountLimit: 14)
	.AddAutoTicket("PrinterPier.Svc", AutoTicketLogging.CurrentVersion())
	.CreateLogger();
try
{
	var builder = Host.CreateApplicationBuilder(args);
	builder.Services.AddWindowsService(o => o.ServiceName = "PrinterPier");
	builder.Services.AddSerilog();
	builder.Services.AddSingleton(new LocalNotificationService(Path.Combine(DataFolders.Default.Root, "Notifications")));
	builder.Services.AddHostedService<PrinterService>();
	await builder.Build().RunAsync();
	return 0;
}
finally
{
	await Log.CloseAndFlushAsync();
}

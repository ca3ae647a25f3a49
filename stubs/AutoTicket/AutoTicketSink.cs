// Stand-in for the AutoTicket Serilog sink: a plain sink that takes each event and sends nothing, so no error report leaves this machine.
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Serilog.Sinks.AutoTicket;

public sealed class AutoTicketSinkOptions
{
    public string AppName { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public string Environment { get; set; } = "";
    public bool IncludeProperties { get; set; } = true;
}

public static class AutoTicketSinkExtensions
{
    public static LoggerConfiguration AutoTicket(this LoggerSinkConfiguration writeTo, string key,
        Action<AutoTicketSinkOptions>? configure = null, LogEventLevel restrictedToMinimumLevel = LevelAlias.Minimum)
    {
        var options = new AutoTicketSinkOptions();
        configure?.Invoke(options);
        return writeTo.Sink(new AutoTicketSink(), restrictedToMinimumLevel);
    }
}

internal sealed class AutoTicketSink : ILogEventSink
{
    public void Emit(LogEvent logEvent) { }
}

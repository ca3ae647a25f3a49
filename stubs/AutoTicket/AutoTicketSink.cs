// Stand-in for the AutoTicket Serilog sink: posts each event it gets as JSON to the ingest address it is given.
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Serilog.Sinks.AutoTicket;

public sealed class AutoTicketSinkOptions
{
    /// <summary>Where events are posted; with none, nothing is sent.</summary>
    public Uri? IngestUrl { get; set; }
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
        return writeTo.Sink(new AutoTicketSink(key, options), restrictedToMinimumLevel);
    }
}

internal sealed class AutoTicketSink(string key, AutoTicketSinkOptions options) : ILogEventSink
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public void Emit(LogEvent logEvent)
    {
        if (options.IngestUrl is null)
        {
            return;
        }

        var body = new Dictionary<string, object?>
        {
            ["timestamp"] = logEvent.Timestamp.ToString("o"),
            ["level"] = logEvent.Level.ToString(),
            ["message"] = logEvent.RenderMessage(),
            ["exception"] = logEvent.Exception?.ToString(),
            ["app"] = options.AppName,
            ["version"] = options.AppVersion,
            ["environment"] = options.Environment,
        };
        if (options.IncludeProperties)
        {
            body["properties"] = logEvent.Properties.ToDictionary(p => p.Key, p => p.Value.ToString());
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, options.IngestUrl)
            {
                Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
            };
            request.Headers.Authorization = new("Bearer", key);
            using var response = Http.SendAsync(request).GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                Debugging.SelfLog.WriteLine("AutoTicket: the ingest answered {0}", (int)response.StatusCode);
            }
        }
        catch (Exception ex)
        {
            // A failed report must never break logging.
            Debugging.SelfLog.WriteLine("AutoTicket: the event was not sent ({0})", ex.GetType().Name);
        }
    }
}

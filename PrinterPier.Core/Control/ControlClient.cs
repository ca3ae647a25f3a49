/*
 * Sends one JSON request line over a local named pipe and reads back one JSON answer line. Every
 * pipe, connection and parse failure is turned into a ControlException whose message a user can
 * act on. SendAsync does the raw exchange. CallAsync<T> checks Ok, rethrows the service's error
 * with its NeedsAdmin flag, and deserializes Data into T. Each call opens and disposes its own
 * pipe, so calls share no connection state.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using PrinterPier.Core.Config;

namespace PrinterPier.Core.Control;

/// <summary>
/// Talks to the PrinterPier service over the named pipe. One request and one answer per
/// connection.
/// </summary>
public sealed class ControlClient
{
    private readonly string _pipe;
    private readonly TimeSpan _connect;

    public ControlClient(string? pipeName = null, TimeSpan? connectTimeout = null)
    {
        _pipe = pipeName ?? Paths.PipeName;
        _connect = connectTimeout ?? TimeSpan.FromSeconds(3);
    }

    public async Task<ControlResponse> SendAsync(string op, object? args, CancellationToken ct = default)
    {
        using var pipe = new NamedPipeClientStream(
            ".", _pipe, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            // The timeout is passed as whole milliseconds, so the 3-second default becomes 3000.
            await pipe.ConnectAsync((int)_connect.TotalMilliseconds, ct).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // Transport failures always pass false as the second argument; only CallAsync forwards
            // the service's NeedsAdmin value.
            throw new ControlException(
                "The PrinterPier service is not running (or not answering). " +
                "Start the \"PrinterPier\" service in Windows Services, then try again.", false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new ControlException("The PrinterPier service could not be reached: " + ex.Message, false);
        }

        try
        {
            // AutoFlush pushes the request out before the read begins, and "\n" ends the line the
            // service reads. leaveOpen stops disposing the writer from closing the pipe the reader
            // still uses.
            using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, leaveOpen: true)
                { AutoFlush = true, NewLine = "\n" };
            using var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, leaveOpen: true);

            var req = new ControlRequest
            {
                Op = op,
                Args = args is null ? null : JsonSerializer.SerializeToElement(args, args.GetType(), ControlJson.Options),
            };
            await writer.WriteLineAsync(JsonSerializer.Serialize(req, ControlJson.Options)).ConfigureAwait(false);

            // A null line means the service closed its end before sending a full answer.
            var line = await reader.ReadLineAsync(ct).ConfigureAwait(false)
                       ?? throw new ControlException("The PrinterPier service closed the connection.", false);
            return JsonSerializer.Deserialize<ControlResponse>(line, ControlJson.Options)
                   ?? throw new ControlException("The PrinterPier service sent an answer that could not be read.", false);
        }
        catch (Exception ex) when (ex is IOException or JsonException or ObjectDisposedException or
                                        UnauthorizedAccessException)
        {
            // OperationCanceledException is not in the filter, so cancellation through ct reaches
            // the caller unchanged.
            throw new ControlException("The PrinterPier service stopped answering (it may be restarting). " +
                                       "Try again in a moment.", false);
        }
    }

    public async Task<T?> CallAsync<T>(string op, object? args = null, CancellationToken ct = default)
    {
        var r = await SendAsync(op, args, ct).ConfigureAwait(false);
        if (!r.Ok) throw new ControlException(r.Error ?? "The request failed.", r.NeedsAdmin);
        // Absent or JSON-null data yields default(T), for example null for classes or 0 for int.
        if (r.Data is null || r.Data.Value.ValueKind == JsonValueKind.Null) return default;
        return JsonSerializer.Deserialize<T>(r.Data.Value, ControlJson.Options);
    }

    public async Task CallAsync(string op, object? args = null, CancellationToken ct = default)
        => await CallAsync<object?>(op, args, ct).ConfigureAwait(false);
}

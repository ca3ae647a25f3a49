using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using PrinterPier.Core.Config;
using PrinterPier.Core.Engine;
using PrinterPier.Core.Licensing;
using PrinterPier.Core.Printers;
using PrinterPier.Core.Alerts;
using PrinterPier.Core.Reports;
using PrinterPier.Core.Snmp;
using TelteFen.NotificationCentral;
using TelteFen.NotificationCentral.Client;
using TelteFen.NotificationCentral.Local;
using PrinterPier.Core.ReportMail;
using Serilog;

namespace PrinterPier.Core.Control;

/// <summary>
/// The service's side of the control pipe. The pipe is reachable by every local account but only
/// administrators may change anything. Each accepted connection carries newline-delimited JSON
/// commands until the client disconnects.
/// </summary>
public sealed partial class ControlServer
{
    private readonly PollEngine _engine;
    private readonly LocalNotificationService _notifications;
    private readonly ILicenseGate _gate;
    private readonly string _pipeName;
    private readonly string _credentialPath;
    private readonly Func<bool>? _adminOverride;
    private readonly Func<ISnmpClient> _clientFactory;

    // One request line cannot grow without bound.
    private const int MaxLineChars = 1000000;
    // A client that connects and then says nothing is freed after a while.
    private static readonly TimeSpan IdleTimeout = TimeSpan.FromMinutes(2);

    private const string UpgradeAddress = "https://vendor.example/products_services";

    // Commands anyone local may run: everything else needs administrator rights.
    private static readonly HashSet<string> ReadOnlyOps =
        new(StringComparer.Ordinal)
        {
            "ping", "settings.get", "profile.list", "discover.found",
            "notif.list", "notif.events", "notif.deliveries", "notif.quiet.get", "plan.get",
            "events.recent", "reportmail.get", "reportmail.recipients",
        };

    /// <param name="credentialPath">Where the encrypted secrets live; null uses the engine's folder layout.</param>
    /// <param name="adminOverride">Tests and dev runs without a user token: null checks the pipe client.</param>
    /// <param name="clientFactory">The printer reader's SNMP transport; tests substitute a fake.</param>
    public ControlServer(PollEngine engine, LocalNotificationService notifications, ILicenseGate gate, string? pipeName = null, string? credentialPath = null, Func<bool>? adminOverride = null, Func<ISnmpClient>? clientFactory = null)
    {
        _engine = engine;
        _notifications = notifications;
        _gate = gate;
        _pipeName = pipeName ?? Paths.PipeName;
        _credentialPath = credentialPath ?? engine.Folders.CredentialFile;
        _adminOverride = adminOverride;
        _clientFactory = clientFactory ?? (() => new SharpSnmpClient());
    }

    /// <summary>
    /// Several accept loops keep one free instance of the pipe at all times, so the engine's own
    /// short connections never meet "pipe busy".
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        // Four loops each keep one instance waiting. Since CreatePipe allows at most 8 instances
        // of this name, four waiting instances leave room for four conversations in progress.
        var loops = Enumerable.Range(0, 4)
            .Select(_ => AcceptLoopAsync(ct))
            .ToList();
        // The loops end by returning. A cancellation that escapes here is swallowed so that
        // shutdown is not reported as a failure.
        try
        {
            await Task.WhenAll(loops).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Every authenticated local user may talk; network logons are refused outright. System and
    /// administrators have full control of the pipe object, while a client gets ReadWrite on its
    /// own connection — no delete, write-DAC or write-owner, and nothing inherits to objects
    /// created later.
    /// </summary>
    private NamedPipeServerStream CreatePipe()
    {
        // Where there are no ACLs (Linux, macOS) the same pipe is made without one.
        if (!System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            return new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 8, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        // In canonical order this Deny entry is checked before the Allow for authenticated users,
        // so a network logon is refused even though it is also authenticated.
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
            PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Deny));
        // ReadWrite is enough to exchange lines. It does not allow changing the pipe's security or
        // taking ownership.
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));

        // The 8 is the instance limit shared by all accept loops. Buffer sizes of 0 leave the
        // sizing to the system.
        return NamedPipeServerStreamAcl.Create(
            _pipeName, PipeDirection.InOut,
            8,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
            inBufferSize: 0, outBufferSize: 0,
            security, HandleInheritability.None,
            additionalAccessRights: 0);
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Each client gets a fresh instance. Once connected, the instance belongs to
            // ServeAsync, which disposes it. While every instance is taken, this loop waits for a
            // conversation to end instead of stopping.
            NamedPipeServerStream pipe;
            try { pipe = CreatePipe(); }
            catch (IOException)
            {
                try { await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
                continue;
            }
            try
            {
                await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
            }
            catch
            {
                // Cancellation or a pipe failure ends this loop for good. The instance was never
                // handed to ServeAsync, so it is disposed here.
                pipe.Dispose();
                return;
            }

            // Serve on its own task so the next client can be accepted at once.
            _ = Task.Run(() => ServeAsync(pipe, ct), CancellationToken.None);
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        // The conversation owns the pipe from here on. It is closed however the conversation ends.
        using (pipe)
        {
            bool? admin = null;
            // leaveOpen is set because the using above owns the stream. Neither reader nor writer
            // uses a byte-order mark.
            using var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, leaveOpen: true);
            // AutoFlush sends each reply as soon as it is written. Replies end in a bare \n to
            // match what the reader expects.
            using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, leaveOpen: true)
            { AutoFlush = true, NewLine = "\n" };

            try
            {
                while (!ct.IsCancellationRequested && pipe.IsConnected)
                {
                    var line = await ReadBoundedLineAsync(reader, ct).ConfigureAwait(false);
                    if (line is null)
                    {
                        return; // the client went away
                    }
                    // Impersonation needs something to have been read from the pipe first, so the
                    // check waits for the first line. The result is then kept for the rest of the
                    // connection.
                    admin ??= IsAdmin(pipe);

                    // A non-administrator still reaches HandleLineAsync, because the permission
                    // split happens there.
                    var response = await HandleLineAsync(line, admin.Value, ct).ConfigureAwait(false);
                    await writer.WriteLineAsync(JsonSerializer.Serialize(response, ControlJson.Options))
                        .ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
            {
                // The client went away mid-conversation.
            }
        }
    }

    /// <summary>
    /// Reads one line without ever holding more than MaxLineChars, and gives up after IdleTimeout:
    /// an unbounded line would let any local process use up the service's memory.
    /// </summary>
    private static async Task<string?> ReadBoundedLineAsync(StreamReader reader, CancellationToken ct)
    {
        // The limit restarts for each line, so it covers a slow line as well as silence. When it
        // fires, ReadAsync throws OperationCanceledException, and ServeAsync treats that as the
        // client going away.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(IdleTimeout);

        var sb = new StringBuilder();
        // Reading one character at a time lets the length check run after every character. The
        // StreamReader's own 4096-char buffer means this is not one pipe read per character.
        var one = new char[1];
        while (true)
        {
            var read = await reader.ReadAsync(one, cts.Token).ConfigureAwait(false);
            if (read == 0)
            {
                // At end of stream a partial line is still returned. Null is returned only when
                // nothing was pending.
                return sb.Length == 0 ? null : sb.ToString();
            }
            if (one[0] == '\n')
            {
                return sb.ToString();
            }
            // CR is dropped anywhere in the line, so \r\n endings read the same as \n.
            if (one[0] != '\r')
            {
                sb.Append(one[0]);
            }
            // The request fails once MaxLineChars + 1 characters are kept. The IOException closes
            // the connection in ServeAsync.
            if (sb.Length > MaxLineChars)
            {
                throw new IOException("request too long");
            }
        }
    }

    /// <summary>
    /// True if the connected user is an administrator. The check runs while impersonating the
    /// client, and the flag is set from inside the impersonated call.
    /// </summary>
    private bool IsAdmin(NamedPipeServerStream pipe)
    {
        if (_adminOverride is not null)
        {
            return _adminOverride();
        }
        try
        {
            // Where there is no Windows identity the pipe names its peer; root is the administrator.
            if (!System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                return pipe.GetImpersonationUserName() == "root";
            var result = false;
            // Inside RunAsClient, WindowsIdentity.GetCurrent returns the client's token, not the
            // service's.
            pipe.RunAsClient(() =>
            {
                using var identity = WindowsIdentity.GetCurrent();
                result = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            });
            return result;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            Log.Warning("The control pipe client could not be checked: {Type}", ex.GetType().Name);
            // Any failure to check counts as not an administrator, so the client keeps only the
            // read-only commands.
            return false;
        }
    }

    /// <summary>
    /// On a plan without chat alerts every enabled destination other than email is switched off.
    /// </summary>
    public static async Task EnforcePlanAsync(LocalNotificationService notifications, Plan plan, CancellationToken ct)
    {
        if (plan.ChatAlerts)
        {
            return;
        }
        var destinations = await notifications.ListDestinationsAsync(cancellationToken: ct).ConfigureAwait(false);
        foreach (var destination in destinations)
        {
            // Email destinations stay whatever the plan. Kind is compared without case, the same
            // test that notif.create and notif.update use.
            if (destination.Enabled && !string.Equals(destination.Kind, "Smtp", StringComparison.OrdinalIgnoreCase))
            {
                // A destination that fails is logged and skipped, so the rest are still switched
                // off.
                try
                {
                    await notifications.UpdateDestinationAsync(
                        destination.Id, null,
                        new UpdateDestinationRequest(null, null, null, null, null, Enabled: false),
                        ct).ConfigureAwait(false);
                }
                catch (NotificationCentralException ex)
                {
                    Log.Warning("Destination could not be switched off: {Error}", ex.Error);
                }
            }
        }
    }
}

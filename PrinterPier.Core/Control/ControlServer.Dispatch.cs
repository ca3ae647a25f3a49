using System.Text.Json;
using PrinterPier.Core.ReportMail;
using PrinterPier.Core.Config;
using PrinterPier.Core.Engine;
using PrinterPier.Core.Licensing;
using PrinterPier.Core.Printers;
using PrinterPier.Core.Alerts;
using PrinterPier.Core.Reports;
using PrinterPier.Core.Snmp;
using TelteFen.NotificationCentral.Client;
using Serilog;

namespace PrinterPier.Core.Control;

public sealed partial class ControlServer
{
    /// <summary>
    /// One request from one JSON line, and the reply that goes back. The privileged/ordinary
    /// split is decided here, not by the caller, so the command list has exactly one home.
    /// </summary>
    public async Task<ControlResponse> HandleLineAsync(string line, bool admin, CancellationToken ct)
    {
        ControlRequest? request;
        try
        {
            // Args stay raw here and are read only by the command that uses them. Their shape
            // errors therefore surface as the JsonException caught below.
            request = JsonSerializer.Deserialize<ControlRequest>(line, ControlJson.Options);
        }
        catch (JsonException)
        {
            return new ControlResponse { Error = "That request could not be read." };
        }

        if (request is null || string.IsNullOrEmpty(request.Op))
        {
            return new ControlResponse { Error = "No operation." };
        }

        // Every op not listed in ReadOnlyOps needs an administrator, unknown names included. A new
        // command is therefore privileged until it is added to the list.
        if (!admin && !ReadOnlyOps.Contains(request.Op))
        {
            return new ControlResponse
            {
                NeedsAdmin = true,
                Error = "Changing PrinterPier needs an administrator. Use \"Edit as administrator\"."
            };
        }

        try
        {
            var response = await DispatchAsync(request.Op, request.Args, ct).ConfigureAwait(false);
            return new ControlResponse
            {
                Ok = true,
                // A command without a result sends no data.
                Data = response is null ? null : JsonSerializer.SerializeToElement(response, response.GetType(), ControlJson.Options),
            };
        }
        catch (ControlException ex)
        {
            return new ControlResponse { Error = ex.Message, NeedsAdmin = ex.NeedsAdmin };
        }
        // The arguments did not match the shape the command expects.
        catch (JsonException)
        {
            return new ControlResponse
            {
                Error = "The request has missing or wrong fields.",
            };
        }
        // Notification Central's own answers are put into plain words.
        catch (NotificationCentralException ex)
        {
            return new ControlResponse { Error = Describe(ex) };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of this request's own token propagates. Any other cancellation
            // falls to the generic branch and is logged.
            throw;
        }
        catch (Exception ex)
        {
            // Only the exception type goes back to the client; the details stay in the log.
            Log.Error(ex, "Control.{Op} failed", request.Op);
            return new ControlResponse
            {
                Error = "Something went wrong and was reported to SOLMEVIO: " + ex.GetType().Name,
            };
        }
    }
}

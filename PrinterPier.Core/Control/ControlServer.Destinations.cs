using TelteFen.NotificationCentral.Client;

namespace PrinterPier.Core.Control;

public sealed partial class ControlServer
{
    /// <summary>
    /// What a Notification Central error means to the person reading it. Known codes get their
    /// own words; everything else keeps its detail, or its code when there is none.
    /// </summary>
    private static string Describe(NotificationCentralException ex) =>
        ex.Error switch
        {
            "invalid_url" => "That address or setting was not accepted: " + (ex.Detail ?? "check it and try again."),
            "too_many_destinations" => "You have reached the limit of destinations.",
            "not_found" => "That destination no longer exists.",
            "kind_not_supported_locally" => "That kind of destination needs SOLMEVIO's servers and is not available in PrinterPier.",
            _ => string.IsNullOrEmpty(ex.Detail) ? ex.Error : ex.Detail!,
        };
}

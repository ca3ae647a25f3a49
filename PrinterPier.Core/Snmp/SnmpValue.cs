namespace PrinterPier.Core.Snmp;

/// <summary>
/// One variable bind pulled off the wire, normalised to the handful of kinds a printer
/// actually answers with.
/// </summary>
public sealed record SnmpValue(
    string Oid,
    SnmpValueKind Kind,
    long Integer = 0,
    string Text = "",
    byte[]? Bytes = null)
{
    /// <summary>True when the agent answered "there is no such thing here".</summary>
    public bool IsMissing => Kind == SnmpValueKind.Missing;

    /// <summary>True for counters, gauges and plain integers.</summary>
    public bool IsNumber => Kind is SnmpValueKind.Integer or SnmpValueKind.Counter
        or SnmpValueKind.Gauge or SnmpValueKind.TimeTicks;
}

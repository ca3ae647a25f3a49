namespace PrinterPier.Core.Snmp;

/// <summary>Thrown when a query times out or the host cannot be reached at all.</summary>
public sealed class SnmpUnreachableException : Exception
{
    /// <summary>Creates an instance wrapping the underlying transport failure.</summary>
    public SnmpUnreachableException(string message, Exception? inner = null) : base(message, inner) { }
}

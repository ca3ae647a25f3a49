namespace PrinterPier.Core.Snmp;

/// <summary>Thrown when the printer answered, but refused the credential.</summary>
public sealed class SnmpRefusedException : Exception
{
    /// <summary>Creates an instance carrying the agent's rejection.</summary>
    public SnmpRefusedException(string message, Exception? inner = null, bool auth = false)
        : base(message, inner) => Auth = auth;

    /// <summary>True for an authentication rejection (SNMPv3 wrong key, community mismatch).</summary>
    public bool Auth { get; }
}

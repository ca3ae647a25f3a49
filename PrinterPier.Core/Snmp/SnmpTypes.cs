namespace PrinterPier.Core.Snmp;

/// <summary>Reads values from an SNMP agent.</summary>
public interface ISnmpClient
{
    /// <summary>Reads the given objects in one request.</summary>
    Task<IReadOnlyList<SnmpValue>> GetAsync(SnmpEndpoint endpoint, IReadOnlyList<string> oids, CancellationToken cancellationToken);

    /// <summary>Reads every object below a root.</summary>
    Task<IReadOnlyList<SnmpValue>> WalkAsync(SnmpEndpoint endpoint, string rootOid, CancellationToken cancellationToken);
}

/// <summary>SNMP version.</summary>
public enum SnmpVersion { V1 = 0, V2c = 1, V3 = 2 }

/// <summary>SNMPv3 authentication protocol.</summary>
public enum SnmpAuth { None = 0, MD5 = 1, SHA1 = 2, SHA256 = 3, SHA384 = 4, SHA512 = 5 }

/// <summary>SNMPv3 privacy protocol.</summary>
public enum SnmpPriv { None = 0, DES = 1, AES128 = 2, AES192 = 3, AES256 = 4 }

/// <summary>How a single value was typed on the wire.</summary>
public enum SnmpValueKind
{
    /// <summary>A signed 32-bit integer. Enums and signed counters use this.</summary>
    Integer,

    /// <summary>An unsigned 32-bit counter that wraps.</summary>
    Counter,

    /// <summary>An unsigned 32-bit gauge that does not wrap.</summary>
    Gauge,

    /// <summary>Centiseconds since the device started, which restarts with power.</summary>
    TimeTicks,

    /// <summary>Raw text or binary.</summary>
    OctetString,

    /// <summary>An object identifier.</summary>
    ObjectId,

    /// <summary>An IPv4 address.</summary>
    IpAddress,

    /// <summary>The agent replied but the object is not implemented there.</summary>
    Missing,

    /// <summary>Anything else the agent sent, surfaced as text rather than dropped.</summary>
    Other,
}

using System.Net.Sockets;

namespace PrinterPier.Core.Snmp;

/// <summary>
/// A reachable SNMP agent: where it is, how to talk to it, and how long to wait before
/// deciding it is not coming.
/// </summary>
/// <param name="Host">Address literal or DNS name.</param>
/// <param name="Port">Agent port, usually 161.</param>
/// <param name="Credential">Version and secret.</param>
/// <param name="Timeout">Per-request timeout, applied to each retry.</param>
/// <param name="Retries">Extra attempts after the first times out. Zero means one shot.</param>
public sealed record SnmpEndpoint(
    string Host,
    int Port,
    SnmpCredential Credential,
    TimeSpan Timeout,
    int Retries)
{
    /// <summary>Builds an endpoint from an address with an optional port suffix.</summary>
    public static SnmpEndpoint Parse(string address, SnmpCredential credential,
                                     TimeSpan timeout, int retries)
    {
        var (host, port) = SplitAddress(address);
        return new SnmpEndpoint(host, port, credential, timeout, retries);
    }

    /// <summary>
    /// Splits an optional <c>:port</c> suffix off an address, accepting bracketed IPv6.
    /// Without a valid port, 161 is used.
    /// </summary>
    public static (string Host, int Port) SplitAddress(string address)
    {
        address = address.Trim();
        if (address.StartsWith('['))
        {
            var close = address.IndexOf(']');
            // Without a closing bracket the address falls through to the plain-colon parsing
            // below.
            if (close > 0)
            {
                var tail = address[(close + 1)..];
                // "[::1]:162" gives ("::1", 162). A missing, non-numeric or out-of-range port
                // falls back to 161.
                return (address[1..close],
                    tail.StartsWith(':') && int.TryParse(tail[1..], out var p) && p is > 0 and < 65536
                        ? p : 161);
            }
        }
        var colon = address.LastIndexOf(':');
        if (colon > 0 && address.IndexOf(':') == colon
            && int.TryParse(address[(colon + 1)..], out var port) && port is > 0 and < 65536)
            return (address[..colon], port);
        return (address, 161);
    }

    /// <summary>Log text: host:port (credential).</summary>
    public override string ToString() => $"{Host}:{Port} ({Credential})";
}

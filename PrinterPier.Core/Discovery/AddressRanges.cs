using System.Net;
using System.Net.Sockets;

namespace PrinterPier.Core.Discovery;

/// <summary>
/// Expands "192.168.1.10-192.168.1.50", "192.168.1.0/24" and single addresses into a flat, ordered,
/// de-duplicated list. Also the place the sanity caps live (a typo of /8 must not allocate 16M addresses).
/// </summary>
public static class AddressRanges
{
    public const int MaxAddresses = 4096;

    /// <summary>Accepts comma, semicolon and whitespace separated items, each itself a range.</summary>
    public static bool TryExpand(string? text, out List<string> addresses, out string error)
    {
        addresses = [];
        error = "";
        // Duplicates across items are dropped and the first position is kept. Hostnames that
        // differ only in case count once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Null or blank input gives no items and ends in the "at least one address" error below.
        var items = (text ?? "").Split([',', ';', ' ', '\t', '\r', '\n'],
                                       StringSplitOptions.RemoveEmptyEntries);
        foreach (var raw in items)
        {
            var item = raw.Trim();
            if (item.Length == 0) continue;

            List<string> expanded;
            if (item.Contains('/'))
            {
                if (!TryCidr(item, out expanded, out error)) return false;
            }
            else
            {
                // "10.0.0.5-10.0.0.9" or "10.0.0.5-9", a single address, or a bare hostname.
                expanded = [item];
                if (item.Contains('-'))
                {
                    // wasRange stays false when the part before the first dash is not a dotted
                    // IPv4 address, so "printer-2" stays a single hostname.
                    var ok = TryDash(item, out var range, out error, out var wasRange);
                    if (wasRange)
                    {
                        if (error.Length > 0) return false;     // it looked like a range and was malformed
                        if (ok) expanded = range;
                    }
                    else
                    {
                        error = "";                     // "host-1" style hostname, not a range
                    }
                }
            }

            foreach (var a in expanded)
            {
                if (seen.Add(a)) addresses.Add(a);
                // The cap is on unique addresses across all items, so several ranges that each fit
                // can still fail together.
                if (addresses.Count > MaxAddresses)
                {
                    error = $"That is more than {MaxAddresses} addresses. Scan a smaller range " +
                            $"(for example one /24 subnet at a time).";
                    return false;
                }
            }
        }

        if (addresses.Count == 0)
            error = "Enter at least one address, range (192.168.1.10-192.168.1.50) or subnet (192.168.1.0/24).";

        return addresses.Count > 0;
    }

    private static bool TryCidr(string item, out List<string> list, out string error)
    {
        list = [];
        error = "";
        var parts = item.Split('/');
        if (parts.Length != 2
            || !IPAddress.TryParse(parts[0], out var ip)
            || ip.AddressFamily != AddressFamily.InterNetwork
            || !int.TryParse(parts[1], out var prefix) || prefix is < 0 or > 32)
        {
            error = $"\"{item}\" is not a valid subnet (example: 192.168.1.0/24).";
            return false;
        }
        // /20 is the largest allowed: 4,096 addresses less network and broadcast gives 4,094,
        // under the cap.
        if (prefix < 20)
        {
            // /19 and larger are 4,096+ addresses; one scan that size would allocate all of it.
            error = $"\"{item}\" is too large to scan (more than {MaxAddresses} addresses). Use /20 or smaller.";
            return false;
        }

        var network = ToUInt(ip) & UInt32.MaxValue << (32 - prefix);
        var count = 1UL << (32 - prefix);
        // Skip network + broadcast addresses for subnets big enough to have them.
        var lo = prefix <= 30 ? 1UL : 0UL;
        var hi = prefix <= 30 ? count - 1UL : count;
        for (var x = lo; x < hi; x++) list.Add(FromUInt((uint)(network + x)).ToString());
        return true;
    }

    private static bool TryDash(string item, out List<string> list, out string error, out bool wasRange)
    {
        list = [];
        error = "";
        wasRange = false;

        var dash = item.IndexOf('-');
        var first = item[..dash];
        var rest = item[(dash + 1)..];

        // Only treat it as a range when the first half is an address; otherwise it is a hostname
        // containing a dash ("printer-2") and not something this function should touch.
        if (first.Count(c => c == '.') != 3 || !IPAddress.TryParse(first, out var a)
            || a.AddressFamily != AddressFamily.InterNetwork) return false;

        wasRange = true;
        // "10.0.0.5-9" is shorthand for last-octet range; accept both forms.
        IPAddress? b;
        if (int.TryParse(rest, out var last) && last is >= 0 and <= 255)
        {
            var bytes = a.GetAddressBytes();
            bytes[3] = (byte)last;
            b = new IPAddress(bytes);
        }
        else if (!IPAddress.TryParse(rest, out b) || b.AddressFamily != AddressFamily.InterNetwork)
        {
            error = $"\"{item}\" is not a valid range (example: 192.168.1.10-192.168.1.50 or 192.168.1.10-50).";
            // Once wasRange is set the return value is true even on failure. The caller detects
            // failure by a non-empty error.
            return true;
        }

        var lo = ToUInt(a);
        var hi = ToUInt(b);
        if (hi < lo) { error = $"\"{item}\": the range ends before it starts."; return true; }
        if (hi - lo + 1UL > MaxAddresses)
        {
            error = $"\"{item}\" is more than {MaxAddresses} addresses.";
            return true;
        }
        for (ulong x = lo; x <= hi; x++) list.Add(FromUInt((uint)x).ToString());
        return true;
    }

    private static uint ToUInt(IPAddress ip)
    {
        var b = ip.GetAddressBytes();
        return (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3];
    }

    private static IPAddress FromUInt(uint v) => new([(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v]);
}

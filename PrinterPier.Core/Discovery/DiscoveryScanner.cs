using PrinterPier.Core.Printers;
using PrinterPier.Core.Snmp;

namespace PrinterPier.Core.Discovery;

public sealed record DiscoveredPrinter(string Address, string ProfileName,
                                       string? Model, string? Serial,
                                       string? SysName, string? Location, string? SysDescr);

public sealed record DiscoveryProgress(int Done, int Total, int Found, string Current);

/// <summary>
/// Finds printers by SNMP. A device counts as a printer when it answers with something that only a
/// printer says: the printer device type in hrDeviceType, a Printer-MIB name or serial number, or a
/// Printer-MIB supplies table that answers at all.
/// </summary>
public sealed class DiscoveryScanner(ISnmpClient client)
{
    public int Parallelism { get; init; } = 32;

    public async Task<List<DiscoveredPrinter>> ScanAsync(
        IReadOnlyList<string> addresses,
        IReadOnlyList<(string Name, SnmpCredential Credential)> profiles,
        TimeSpan timeout, int retries,
        IProgress<DiscoveryProgress>? progress,
        CancellationToken ct)
    {
        var found = new List<DiscoveredPrinter>();
        var done = 0;
        // At least one slot. A count of zero would leave every WaitAsync waiting forever, and a
        // negative count throws.
        using var gate = new SemaphoreSlim(Math.Max(1, Parallelism));

        await Task.WhenAll(addresses.Select(async address =>
        {
            // The wait is outside the try, so an address cancelled before it gets a slot neither
            // releases one nor reports progress.
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var hit = await ProbeAsync(address, profiles, timeout, retries, ct).ConfigureAwait(false);
                if (hit is not null) { lock (found) found.Add(hit); }
            }
            finally
            {
                // This runs even when a probe throws, so the slot is freed. Exceptions other than
                // the two SNMP ones caught in ProbeAsync still fail the whole scan through
                // WhenAll.
                gate.Release();
                var d = Interlocked.Increment(ref done);
                int foundCount;
                lock (found) foundCount = found.Count;
                // Done counts finished addresses in completion order, so Current does not follow
                // list order.
                progress?.Report(new DiscoveryProgress(d, addresses.Count, foundCount, address));
            }
        }).ToList()).ConfigureAwait(false);

        // Numeric sort: "10.0.0.10" after "10.0.0.9", which a plain string sort gets wrong.
        return found.OrderBy(f => f.Address, NaturalAddressComparer.Instance).ToList();
    }

    public async Task<DiscoveredPrinter?> ProbeAsync(
        string address,
        IReadOnlyList<(string Name, SnmpCredential Credential)> profiles,
        TimeSpan timeout, int retries, CancellationToken ct)
    {
        // Profiles are tried in order, and the first one that gets an answer decides. If that
        // answer shows no printer, the remaining profiles are not tried.
        foreach (var (name, credential) in profiles)
        {
            ct.ThrowIfCancellationRequested();
            var ep = SnmpEndpoint.Parse(address, credential, timeout, retries);
            try
            {
                // Strong printer signals, any one of which is conclusive.
                var isPrinter = (await client.WalkAsync(ep, "1.3.6.1.2.1.25.3.2.1.2", ct).ConfigureAwait(false))
                                .Any(t => t.Kind == SnmpValueKind.ObjectId
                                          && t.Text == "1.3.6.1.2.1.25.3.1.5");

                if (!isPrinter)
                {
                    var identity = await client.GetAsync(ep,
                        ["1.3.6.1.2.1.43.5.1.1.16.1", "1.3.6.1.2.1.43.5.1.1.17.1"], ct).ConfigureAwait(false);
                    // An empty string answer does not count, but a numeric value does even if its
                    // text is empty.
                    isPrinter = identity.Any(v => !v.IsMissing && (v.Text.Length > 0 || v.IsNumber));
                }

                if (!isPrinter)
                {
                    // Last resort: a printer supplies table that answers at all.
                    var supplies = await client.WalkAsync(
                        ep, "1.3.6.1.2.1.43.11.1.1.6", ct).ConfigureAwait(false);
                    isPrinter = supplies.Count > 0;
                }

                if (!isPrinter) return null;

                var reading = await new PrinterReader(client).ReadAsync(
                    ep, null, DateTimeOffset.UtcNow, ct).ConfigureAwait(false);

                return new DiscoveredPrinter(address, name,
                    reading.Model, reading.Serial, reading.SysName, reading.Location, reading.SysDescr);
            }
            catch (SnmpUnreachableException) { /* no answer with this profile; try the next one */ }
            catch (SnmpRefusedException) { /* wrong credential for this device; try the next profile */ }
        }
        // Also reached when profiles is empty or every profile was unreachable or refused.
        return null;
    }
}

/// <summary>
/// Sorts IP addresses by their octets as numbers. Anything that is not an IP falls back to
/// a plain string comparison, so hostnames still order sensibly.
/// </summary>
public sealed class NaturalAddressComparer : IComparer<string>
{
    public static NaturalAddressComparer Instance { get; } = new();

    public int Compare(string? x, string? y)
    {
        if (System.Net.IPAddress.TryParse(x, out var a)
            && System.Net.IPAddress.TryParse(y, out var b)
            && a.AddressFamily == b.AddressFamily)
        {
            var ab = a.GetAddressBytes();
            var bb = b.GetAddressBytes();
            // Both addresses have the same family, so the byte arrays are the same length and
            // bb[i] is in range.
            for (var i = 0; i < ab.Length; i++)
            {
                var c = ab[i].CompareTo(bb[i]);
                if (c != 0) return c;
            }
            return 0;
        }
        return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
    }
}

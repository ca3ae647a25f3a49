using System.Diagnostics;
using PrinterPier.Core.Printers;
using PrinterPier.Core.Snmp;

namespace PrinterPier.Tests.Snmp;

/// <summary>Reads the printer stand-in (stubs/printer, snmpd on 127.0.0.12) through SharpSnmpClient, v2c and v3.</summary>
public sealed class StandInReadTests
{
    private const string Address = "127.0.0.12";

    internal static void Printer(string command, string instance)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs", "printer", "printer.sh")))
            dir = dir.Parent ?? throw new FileNotFoundException("stubs/printer/printer.sh");
        var p = Process.Start(new ProcessStartInfo("/bin/sh") { ArgumentList = { Path.Combine(dir.FullName, "stubs", "printer", "printer.sh"), command, instance }, RedirectStandardError = true })!;
        var error = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, $"printer.sh {command} {instance}: {error}");
    }

    [Fact]
    public async Task The_stand_in_reads_the_same_over_v2c_and_v3_with_every_USM_protocol()
    {
        Printer("start", "12");
        try
        {
            var client = new SharpSnmpClient();
            var reader = new PrinterReader(client);
            SnmpEndpoint At(SnmpCredential c) => new(Address, 161, c, TimeSpan.FromSeconds(2), 1);
            Task<PrinterReading> Read(SnmpCredential c) => reader.ReadAsync(At(c), null, DateTimeOffset.UtcNow, CancellationToken.None);

            foreach (var credential in new[] { new SnmpCredential(SnmpVersion.V2c, "public"), new SnmpCredential(SnmpVersion.V3, null, "labuser", SnmpAuth.SHA1, "labpass123", SnmpPriv.AES128, "labpriv123") })
            {
                var r = await Read(credential);
                Assert.True(r.Reachable, credential + ": " + r.Error);
                Assert.Equal(("PP-SN-00012", "PierJet 4200 MFP", "Idle", ErrorFlags.LowToner), (r.Serial, r.Model, r.StatusText, r.Errors));
                Assert.Equal(new MeterReading(19134, 12345, 6789, "Printer-MIB (markers)"), r.Meter);
                Assert.Equal([7, 45, 62, 80, 40], r.Supplies.Select(s => s.Percent ?? -1));
                Assert.Equal(("black", SupplyKind.Waste), (r.Supplies[0].Color, r.Supplies[4].Kind));
                Assert.Equal(["Tray 1", "Tray 2", "Bypass Tray"], r.Trays.Select(t => t.Name));
                Assert.Equal([1104, 808], r.Alerts.Select(a => a.Code));
            }

            // printer.conf has one user per protocol pair, so every SnmpAuth and SnmpPriv member is tried against snmpd.
            foreach (var (user, auth, priv) in new[] { ("labmd5", SnmpAuth.MD5, SnmpPriv.DES), ("labsha256", SnmpAuth.SHA256, SnmpPriv.AES192),
                ("labsha384", SnmpAuth.SHA384, SnmpPriv.AES256), ("labsha512", SnmpAuth.SHA512, SnmpPriv.AES256), ("labmd5aes", SnmpAuth.MD5, SnmpPriv.AES256),
                ("labsha192", SnmpAuth.SHA1, SnmpPriv.AES192), ("labshaauth", SnmpAuth.SHA1, SnmpPriv.None), ("labnoauth", SnmpAuth.None, SnmpPriv.None) })
            {
                var c = new SnmpCredential(SnmpVersion.V3, null, user, auth, auth == SnmpAuth.None ? null : "labpass123", priv, priv == SnmpPriv.None ? null : "labpriv123");
                var got = await client.GetAsync(At(c), ["1.3.6.1.2.1.43.5.1.1.17.1"], CancellationToken.None);
                Assert.Equal("PP-SN-00012", Assert.Single(got).Text);
            }

            var refused = await Read(new SnmpCredential(SnmpVersion.V3, null, "labuser", SnmpAuth.SHA1, "wrongpass1", SnmpPriv.AES128, "labpriv123"));
            Assert.Equal((false, true, "Access refused"), (refused.Reachable, refused.Refused, refused.StatusText));
            Assert.Contains("authentication password is wrong", refused.Error);
        }
        finally
        {
            Printer("stop", "12");
        }
    }
}

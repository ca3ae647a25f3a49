/*
 * Checks settings validation without a service, then how profile names resolve to credentials from
 * a credential file, then how the control server sorts requests by whether they need an
 * administrator. Validate and CredentialResolver work on settings built in the test. The pipe test
 * calls HandleLineAsync directly, one JSON line per request.
 */
using PrinterPier.Core.Config;
using PrinterPier.Core.Control;
using PrinterPier.Core.Engine;
using PrinterPier.Core.Snmp;

namespace PrinterPier.Tests.Service;

public sealed class ConfigRulesTests
{
    [Fact]
    public void Validate_names_each_problem_in_plain_words()
    {
        Assert.Empty(new Settings().Validate());
        var s = new Settings { TonerLowPercent = 0, SnmpTimeoutSeconds = 0 };
        s.Profiles.Add(new SnmpProfile { Name = "Lab" });
        // The printers name profile lab while the profile is called Lab, and no problem is raised
        // for this.
        s.Printers.Add(new PrinterConfig { Address = "10.0.0.1", ProfileName = "lab" });
        s.Printers.Add(new PrinterConfig { Address = "10.0.0.1", ProfileName = "lab", TotalCounterOid = "1.3.x" });
        s.Printers.Add(new PrinterConfig { Address = " ", ProfileName = "lab" });
        var problems = s.Validate();
        Assert.Contains("The toner alert level (%) must be between 1 and 99.", problems);
        Assert.Contains("The SNMP timeout (seconds) must be between 1 and 60.", problems);
        Assert.Contains("\"1.3.x\" is not a valid OID (digits separated by dots).", problems);
        Assert.Contains("Every printer needs an address.", problems);
        Assert.Contains("The address 10.0.0.1 is listed more than once.", problems);
        // Exactly five problems: the blank address is not also counted as a duplicate, and the
        // case difference in the profile name adds nothing.
        Assert.Equal(5, problems.Count);
    }

    [Fact]
    public void Credentials_resolve_only_with_every_secret_the_profile_declares()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "credentials.dat");
        var s = new Settings();
        s.Profiles.Add(new SnmpProfile { Name = "v2", Version = SnmpVersion.V2c });
        s.Profiles.Add(new SnmpProfile { Name = "v3", Version = SnmpVersion.V3, UserName = "u", Auth = SnmpAuth.SHA256, Priv = SnmpPriv.AES128 });
        CredentialStore.Save(new() { [CredentialStore.CommunityKey("v2")] = "public", [CredentialStore.AuthKey("v3")] = "authpass1" }, path);

        // V2 finds the profile v2, so lookup ignores case.
        Assert.Equal("public", CredentialResolver.Resolve(s, "V2", out _, path)!.Community);
        // The v3 profile declares both auth and privacy, but only the auth secret is saved.
        Assert.Null(CredentialResolver.Resolve(s, "v3", out var missing, path));
        Assert.Contains("secret", missing);
        Assert.Null(CredentialResolver.Resolve(s, "nope", out var unknown, path));
        Assert.Equal("The SNMP profile \"nope\" does not exist.", unknown);
        // Only the v2 profile has every secret it declares.
        Assert.Single(CredentialResolver.ResolveAll(s, path));
    }

    [Fact]
    public async Task Only_an_administrator_may_change_anything_over_the_pipe()
    {
        await using var service = new ServiceHarness();
        var control = new ControlServer(service.Engine, service.Notifications, new AppLicenseGate(), pipeName: "pp-test-" + Guid.NewGuid().ToString("N"));
        var read = await control.HandleLineAsync("{\"op\":\"settings.get\"}", admin: false, CancellationToken.None);
        Assert.True(read.Ok);
        var change = await control.HandleLineAsync("{\"op\":\"printer.pollnow\"}", admin: false, CancellationToken.None);
        Assert.True(change.NeedsAdmin);
        var unknown = await control.HandleLineAsync("{\"op\":\"no.such\"}", admin: false, CancellationToken.None);
        // An unknown operation is treated like a change and requires an administrator.
        Assert.True(unknown.NeedsAdmin);
        // Malformed JSON is refused even for an administrator.
        Assert.Equal("That request could not be read.", (await control.HandleLineAsync("{", true, CancellationToken.None)).Error);
    }
}

namespace PrinterPier.Core.Snmp;

/// <summary>
/// How we talk SNMP to a printer: SNMPv1/v2c with a community, or SNMPv3 USM with a user name and
/// authentication and privacy protocols and passwords.
/// </summary>
public sealed record SnmpCredential(
    SnmpVersion Version,
    string? Community = null,
    string? UserName = null,
    SnmpAuth Auth = SnmpAuth.None,
    string? AuthPassword = null,
    SnmpPriv Priv = SnmpPriv.None,
    string? PrivPassword = null)
{
    /// <summary>
    /// Unlike the generated record ToString, this prints no community or password, only the version
    /// and, for v3, the user and protocols.
    /// </summary>
    public override string ToString() => "SNMP " + Version + (Version == SnmpVersion.V3
        ? " user=" + UserName + " auth=" + Auth + " priv=" + Priv : "");
}

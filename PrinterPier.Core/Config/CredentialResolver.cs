using PrinterPier.Core.Snmp;

namespace PrinterPier.Core.Config;

/// <summary>
/// Builds a live credential from what's stored: the profile (what each secret is) plus the
/// credential store (the secret itself). This is the only place that pairs the two, so every
/// consumer asks the same question the same way.
/// </summary>
public static class CredentialResolver
{
    /// <summary>
    /// Resolve a profile's credential. An unknown profile, or a store that can't be read on
    /// this machine, resolves to null with a plain explanation in <paramref name="error"/> —
    /// never a throw, because the caller usually has other work to do.
    /// </summary>
    public static SnmpCredential? Resolve(Settings settings, string profileName, out string? error,
                                          string? credentialPath = null)
    {
        error = null;
        SnmpProfile? profile = settings.ProfileNamed(profileName);
        if (profile is null) { error = $"The SNMP profile \"{profileName}\" does not exist."; return null; }

        // Any version but V3 is built from the community string alone, with auth and privacy set
        // to None.
        if (profile.Version != SnmpVersion.V3)
        {
            string? community = CredentialStore.TryGet(CredentialStore.CommunityKey(profile.Name), out error, credentialPath);
            // Returning here keeps the error TryGet wrote into the out parameter, so the caller
            // sees why the lookup failed.
            if (community is null) return null;
            return new SnmpCredential(profile.Version, community, null, SnmpAuth.None, null, SnmpPriv.None, null);
        }

        // V3 security is a floor: "no auth / no privacy" is only what profile.Auth/Priv
        // actually say, never something a missing store entry silently turns it into. A
        // missing secret resolves to null rather than to a credential with an empty password.
        string? authPassphrase = null, privPassphrase = null;
        // A secret is read only for a level the profile declares, so an auth-less profile never
        // asks the store for an auth key.
        if (profile.Auth != SnmpAuth.None)
        {
            authPassphrase = CredentialStore.TryGet(CredentialStore.AuthKey(profile.Name), out error, credentialPath);
            if (authPassphrase is null) return null;
        }
        if (profile.Priv != SnmpPriv.None)
        {
            // If this fails, the auth passphrase already read is dropped; no partial credential is
            // returned.
            privPassphrase = CredentialStore.TryGet(CredentialStore.PrivKey(profile.Name), out error, credentialPath);
            if (privPassphrase is null) return null;
        }
        return new SnmpCredential(SnmpVersion.V3, null, profile.UserName,
                                  profile.Auth, authPassphrase, profile.Priv, privPassphrase);
    }

    /// <summary>
    /// Every profile that resolves, paired with its profile name. A profile whose secret is
    /// missing or unreadable on this machine is simply absent.
    /// </summary>
    /// <remarks>
    /// Returns an ordered list in profile order, not a dictionary.
    /// </remarks>
    public static List<(string ProfileName, SnmpCredential Credential)> ResolveAll(Settings settings,
                                                                                    string? credentialPath = null)
    {
        var resolved = new List<(string, SnmpCredential)>();
        foreach (SnmpProfile profile in settings.Profiles)
        {
            // The reason is discarded, so a profile that fails to resolve is skipped; the list can
            // be shorter than settings.Profiles but keeps its order.
            SnmpCredential? credential = Resolve(settings, profile.Name, out _, credentialPath);
            if (credential is not null) resolved.Add((profile.Name, credential));
        }
        return resolved;
    }
}

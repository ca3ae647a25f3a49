/*
 * Manages SNMP profiles and their secrets. The profile settings live in the engine's settings,
 * while community strings and SNMPv3 passwords live in the credential store under per-profile
 * keys. Saving validates first, then writes the profile, then rewrites the credential file.
 * Listing and testing read the store to tell which secrets exist, or to fill in any left empty in
 * the form. An empty secret in a save means keep the saved one.
 */
using PrinterPier.Core.Config;
using PrinterPier.Core.Engine;
using PrinterPier.Core.Printers;
using PrinterPier.Core.Snmp;

namespace PrinterPier.Core.Control;

public sealed partial class ControlServer
{
    /// <summary>The profile that <c>profile.delete</c> names.</summary>
    public sealed record ProfileDelete(string Name);

    /// <summary>
    /// Returns the names of the saved secrets, compared ignoring case. A credential file that
    /// cannot be read, decrypted, parsed or accessed gives an empty set, so every profile then
    /// looks as if it had no secret.
    /// </summary>
    private HashSet<string> SecretNames()
    {
        try
        {
            return CredentialStore.Load(_credentialPath).Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException
                                       or IOException or System.Text.Json.JsonException
                                       or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>
    /// SNMPv3 needs a saved password only for authentication and privacy where each is switched on.
    /// For example, with authentication on and privacy None, the profile is complete once the auth
    /// key is saved. Other versions need the community key.
    /// </summary>
    private static bool HasSecret(SnmpProfile p, HashSet<string> secrets) =>
        p.Version == SnmpVersion.V3
            ? (p.Auth == SnmpAuth.None || secrets.Contains(CredentialStore.AuthKey(p.Name)))
              && (p.Priv == SnmpPriv.None || secrets.Contains(CredentialStore.PrivKey(p.Name)))
            : secrets.Contains(CredentialStore.CommunityKey(p.Name));

    /// <summary>
    /// Validates before anything is saved: a missing community string or SNMPv3 password, or an
    /// SNMPv3 password shorter than 8 characters, is refused instead of being written.
    /// </summary>
    private void SaveProfile(ProfileSave save)
    {
        var profile = save.Profile;
        // A null name becomes empty and surrounding spaces are trimmed before any check, so "  lab
        // " is saved as "lab".
        profile.Name = (profile.Name ?? "").Trim();
        if (profile.Name.Length == 0)
        {
            throw new ControlException("Give the profile a name.");
        }
        if (profile.Name.Contains(':'))
        {
            // the credential key separator
            throw new ControlException("The profile name cannot contain a colon.");
        }
        // Outside SNMPv3, an empty community string is accepted only when one is already saved
        // under this name.
        if (profile.Version != SnmpVersion.V3
            && string.IsNullOrEmpty(save.Community)
            && !SecretNames().Contains(CredentialStore.CommunityKey(profile.Name)))
        {
            throw new ControlException("Enter the community string (often \"public\").");
        }
        if (profile.Version == SnmpVersion.V3)
        {
            if (string.IsNullOrWhiteSpace(profile.UserName))
            {
                throw new ControlException("SNMPv3 needs a user name.");
            }
            // empty means "keep the saved one", and only then can there be nothing to check
            if (profile.Auth != SnmpAuth.None && string.IsNullOrEmpty(save.AuthPassword) && !SecretNames().Contains(CredentialStore.AuthKey(profile.Name)))
            {
                throw new ControlException("Enter the SNMPv3 authentication password.");
            }
            if (profile.Priv != SnmpPriv.None && string.IsNullOrEmpty(save.PrivPassword) && !SecretNames().Contains(CredentialStore.PrivKey(profile.Name)))
            {
                throw new ControlException("Enter the SNMPv3 privacy password.");
            }
            // an empty one means "keep the saved one" (untouched)
            if (profile.Auth != SnmpAuth.None && !string.IsNullOrEmpty(save.AuthPassword) && save.AuthPassword.Length < 8)
            {
                throw new ControlException("SNMPv3 passwords must be at least 8 characters.");
            }
            if (profile.Priv != SnmpPriv.None && !string.IsNullOrEmpty(save.PrivPassword) && save.PrivPassword.Length < 8)
            {
                throw new ControlException("SNMPv3 passwords must be at least 8 characters.");
            }
        }

        _engine.UpdateSettings(s =>
        {
            // A profile with the same name, ignoring case, is replaced, and the saved name keeps
            // the new spelling. Otherwise the profile is added.
            var i = s.Profiles.FindIndex(x => string.Equals(x.Name, profile.Name, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) { s.Profiles[i] = profile; }
            else { s.Profiles.Add(profile); }
            return 0;
        }, out var warnings);
        if (warnings.Count > 0)
        {
            throw new ControlException(warnings[0]);
        }

        // Secrets are written only after the settings update has succeeded. A warning stops the
        // save before the credential file is touched.
        var credentials = CredentialStore.Load(_credentialPath);
        // Moving away from SNMPv3 drops the v3 passwords, and moving to it drops the community
        // string, so the store keeps only the secrets the current version uses.
        if (profile.Version != SnmpVersion.V3)
        {
            if (!string.IsNullOrEmpty(save.Community))
            {
                credentials[CredentialStore.CommunityKey(profile.Name)] = save.Community;
            }
            credentials.Remove(CredentialStore.AuthKey(profile.Name));
            credentials.Remove(CredentialStore.PrivKey(profile.Name));
        }
        else
        {
            credentials.Remove(CredentialStore.CommunityKey(profile.Name));
            if (!string.IsNullOrEmpty(save.AuthPassword))
            {
                credentials[CredentialStore.AuthKey(profile.Name)] = save.AuthPassword;
            }
            if (!string.IsNullOrEmpty(save.PrivPassword))
            {
                credentials[CredentialStore.PrivKey(profile.Name)] = save.PrivPassword;
            }
            // A method switched to None loses its stored password, even one typed in the same
            // save.
            if (profile.Auth == SnmpAuth.None)
            {
                credentials.Remove(CredentialStore.AuthKey(profile.Name));
            }
            if (profile.Priv == SnmpPriv.None)
            {
                credentials.Remove(CredentialStore.PrivKey(profile.Name));
            }
        }
        // The whole dictionary is written back with one Save.
        CredentialStore.Save(credentials, _credentialPath);
    }

    /// <summary>
    /// Tries one profile against an address; secrets left empty in the form are taken from the
    /// saved ones (it changes nothing).
    /// </summary>
    private async Task<PrinterReading> TestProfileAsync(ProfileTest t, CancellationToken ct)
    {
        var settings = _engine.Settings;
        SnmpCredential? credential;
        // Values from the unsaved form come first, and empty ones fall back to the store under the
        // form's profile name. Without a form profile, the saved profile named by ProfileName is
        // resolved from the settings instead.
        if (t.Profile is not null)
        {
            var p = t.Profile;
            credential = p.Version != SnmpVersion.V3
                ? new SnmpCredential(p.Version, string.IsNullOrEmpty(t.Community) ? CredentialStore.TryGet(CredentialStore.CommunityKey(p.Name), out _, _credentialPath) : t.Community, null, SnmpAuth.None, null, SnmpPriv.None, null)
                : new SnmpCredential(SnmpVersion.V3, null, p.UserName,
                    p.Auth,
                    string.IsNullOrEmpty(t.AuthPassword) ? CredentialStore.TryGet(CredentialStore.AuthKey(p.Name), out _, _credentialPath) : t.AuthPassword,
                    p.Priv,
                    string.IsNullOrEmpty(t.PrivPassword) ? CredentialStore.TryGet(CredentialStore.PrivKey(p.Name), out _, _credentialPath) : t.PrivPassword);
        }
        else
        {
            // A missing profile name is passed as empty.
            credential = CredentialResolver.Resolve(settings, t.ProfileName ?? "", out _, _credentialPath);
        }
        // The test is refused here, before any SNMP traffic is sent.
        if (credential is null)
        {
            throw new ControlException("That profile has no saved secret yet. Enter the community string or SNMPv3 passwords.");
        }
        // The timeout and retry count come from the current settings. For example,
        // SnmpTimeoutSeconds of 3 gives a 3-second timeout.
        var endpoint = SnmpEndpoint.Parse(t.Address, credential, TimeSpan.FromSeconds(settings.SnmpTimeoutSeconds), settings.SnmpRetries);
        // A fresh SNMP client from the factory serves this one read.
        return await new PrinterReader(_clientFactory()).ReadAsync(endpoint, null, DateTimeOffset.UtcNow, ct).ConfigureAwait(false);
    }
}

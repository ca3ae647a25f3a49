using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PrinterPier.Core.Engine;

namespace PrinterPier.Core.Config;

/// <summary>
/// The SNMP secrets (communities and SNMPv3 passwords), kept encrypted: with DPAPI in machine
/// scope on Windows, elsewhere with AES under a random key in a file beside the store that only
/// its owner can read. Keys are "snmp:PROFILE:community|auth|priv".
/// </summary>
public static class CredentialStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PrinterPier.Credentials");

    public static string CommunityKey(string profile) => $"snmp:{profile}:community";
    public static string AuthKey(string profile) => $"snmp:{profile}:auth";
    public static string PrivKey(string profile) => $"snmp:{profile}:priv";

    /// <summary>Every saved secret; an empty store when there is no file. Throws when the file
    /// cannot be read or decrypted.</summary>
    public static Dictionary<string, string> Load(string? path = null)
    {
        path ??= DataFolders.Default.CredentialFile;
        if (!File.Exists(path)) return new(StringComparer.OrdinalIgnoreCase);
        var json = Encoding.UTF8.GetString(Unprotect(File.ReadAllBytes(path), path));
        var loaded = JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? [];
        return new(loaded, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Written to a temporary file first, so the store is either complete or unchanged.</summary>
    public static void Save(Dictionary<string, string> secrets, string? path = null)
    {
        path ??= DataFolders.Default.CredentialFile;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllBytes(path + ".tmp", Protect(JsonSerializer.SerializeToUtf8Bytes(secrets), path));
        File.Move(path + ".tmp", path, overwrite: true);
    }

    /// <summary>The secret under a key, or null with the reason in plain words.</summary>
    public static string? TryGet(string key, out string? error, string? path = null)
    {
        error = null;
        try
        {
            if (Load(path).TryGetValue(key, out var secret)) return secret;
            error = "No SNMP secret is saved for this profile on this computer. Enter it again under SNMP profiles.";
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or JsonException or UnauthorizedAccessException)
        {
            error = "The saved SNMP secrets cannot be read on this computer: " + ex.Message;
        }
        return null;
    }

    /// <summary>Drops every secret whose key starts with the prefix (a deleted profile's).</summary>
    public static void RemoveWithPrefix(string prefix, string? path = null)
    {
        var secrets = Load(path);
        foreach (var key in secrets.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList())
            secrets.Remove(key);
        Save(secrets, path);
    }

    private static bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    private static byte[] Protect(byte[] data, string path)
    {
        if (IsWindows) return ProtectedData.Protect(data, Entropy, DataProtectionScope.LocalMachine);
        using var aes = Aes.Create();
        aes.Key = KeyFor(path, create: true);
        aes.GenerateIV();
        using var enc = aes.CreateEncryptor();
        return [.. aes.IV, .. enc.TransformFinalBlock(data, 0, data.Length)];
    }

    private static byte[] Unprotect(byte[] data, string path)
    {
        if (IsWindows) return ProtectedData.Unprotect(data, Entropy, DataProtectionScope.LocalMachine);
        using var aes = Aes.Create();
        aes.Key = KeyFor(path, create: false);
        aes.IV = data.Take(16).ToArray();
        using var dec = aes.CreateDecryptor();
        return dec.TransformFinalBlock(data, 16, data.Length - 16);
    }

    /// <summary>The random key beside the store, made on first save, readable by its owner only.</summary>
    private static byte[] KeyFor(string path, bool create)
    {
        var keyFile = path + ".key";
        if (File.Exists(keyFile)) return File.ReadAllBytes(keyFile);
        if (!create) throw new CryptographicException("The key of the secret store is missing.");
        var key = new byte[32];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(key);
        using (File.Create(keyFile)) { }
#if NET
        File.SetUnixFileMode(keyFile, UnixFileMode.UserRead | UnixFileMode.UserWrite);
#endif
        File.WriteAllBytes(keyFile, key);
        return key;
    }
}

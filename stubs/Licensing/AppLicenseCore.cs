// Stand-in for the maker's licensing library and its licence server: the server always refuses; a token counts only when its signature checks against a pinned key.
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SOLMEVIO.Tools;

/// <summary>
/// The licence state of one product. A token in license.json (<c>{"token": "PAYLOAD.SIGNATURE"}</c>, both parts
/// base64url; the payload is JSON with kid, product, tier, expires and features) is accepted only when its RS256
/// signature checks against the pinned key named by its kid. The licence server is not part of this build.
/// </summary>
public sealed class AppLicenseCore
{
    private readonly AppLicenseOptions _options;
    private readonly Dictionary<string, RSA> _keys = new(StringComparer.OrdinalIgnoreCase);
    private (AppLicenseTier Tier, LicenseStatus Status, DateTimeOffset? Expires) _state = (AppLicenseTier.Free, LicenseStatus.NoLicense, null);

    public AppLicenseCore(AppLicenseOptions options)
    {
        _options = options;
        // The pins are read once: keys added to the dictionary later are never trusted.
        foreach (var pin in options.PinnedKeys)
        {
            if (ReadKey(pin.Value) is { } rsa)
            {
                _keys[pin.Key] = rsa;
            }
        }
    }

    public event EventHandler? LicenseChanged;

    /// <summary>True when no pinned key is a usable public key, so no token can ever be accepted.</summary>
    public bool IsPinRejected => _keys.Count == 0;

    public AppLicenseTier Tier => _state.Tier;

    public LicenseStatus Status => _state.Status;

    public bool IsAllowedToRun => _state.Status == LicenseStatus.Active;

    /// <summary>Reads the licence file and takes its token when the signature checks and the product matches.</summary>
    public void Initialize()
    {
        var before = _state;
        var claims = Verify(ReadToken(_options.LicenseFilePath()));
        var features = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (claims is null)
        {
            _state = (AppLicenseTier.Free, LicenseStatus.NoLicense, null);
        }
        else if (claims.Value.Expires <= DateTimeOffset.UtcNow)
        {
            _state = (AppLicenseTier.Free, LicenseStatus.Expired, claims.Value.Expires);
        }
        else
        {
            _state = (claims.Value.Tier, LicenseStatus.Active, claims.Value.Expires);
            features = claims.Value.Features;
        }

        LicenseManager.SetFeatures(features);
        if (_state != before)
        {
            LicenseChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public Task<(bool Ok, string Message)> StartTrialAsync(string email, Action<string>? progress = null)
        => Task.FromResult(IsValidEmail(email) ? (false, Refusal("start the trial")) : (false, "That is not a valid email address."));

    public Task<(bool Ok, string Message)> ActivateAsync(string licenseKey, string email, Action<string>? progress = null)
        => Task.FromResult(string.IsNullOrWhiteSpace(licenseKey) ? (false, "Enter the license key.")
            : !IsValidEmail(email) ? (false, "That is not a valid email address.")
            : (false, Refusal("activate the key")));

    /// <summary>A re-check is due only for an accepted licence; the server's stand-in refuses it.</summary>
    public Task RevalidateIfDueAsync()
        => IsAllowedToRun ? throw new InvalidOperationException(Refusal("confirm the license")) : Task.CompletedTask;

    /// <summary>Takes a licence file whose token checks against the pinned key; refuses anything else.</summary>
    public Task<(bool Ok, string Message)> ImportLicenseFileAsync(string path)
    {
        if (!File.Exists(path))
        {
            return Task.FromResult((false, $"There is no file at {path}."));
        }

        if (Verify(ReadToken(path)) is null)
        {
            return Task.FromResult((false, IsPinRejected
                ? $"The license file cannot be checked: this build of {_options.DisplayName} holds no real license key, so no license file is accepted."
                : $"The license file is not signed for {_options.DisplayName}: its signature does not check."));
        }

        var target = _options.LicenseFilePath();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target))!);
        File.Copy(path, target, overwrite: true);
        Initialize();
        return Task.FromResult(IsAllowedToRun ? (true, "The license file was imported.") : (false, "The license in that file has ended."));
    }

    public static bool IsValidEmail(string email)
    {
        try
        {
            var trimmed = email.Trim();
            return trimmed.Length > 0 && new MailAddress(trimmed).Address == trimmed && trimmed.Split('@')[1].Contains('.');
        }
        catch (FormatException)
        {
            return false;
        }
    }

    public string StatusText() => _state switch
    {
        (AppLicenseTier.Trial, LicenseStatus.Active, var end) => $"{_options.DisplayName} trial: ends {end:yyyy-MM-dd}.",
        (_, LicenseStatus.Active, var end) => $"{_options.DisplayName} licensed until {end:yyyy-MM-dd}.",
        (_, LicenseStatus.Expired, var end) => $"Free edition: the license ended on {end:yyyy-MM-dd}. Renew at {_options.PurchaseUrl}.",
        _ => $"Free edition: no license or trial is active. The paid plans and the {_options.TrialDays}-day trial: {_options.PurchaseUrl}.",
    };

    /// <summary>The banner line: the days left when seven or fewer remain, else empty.</summary>
    public string ExpiryWarning()
    {
        var days = _state.Expires is { } end ? (int)Math.Ceiling((end - DateTimeOffset.UtcNow).TotalDays) : int.MaxValue;
        return _state.Status == LicenseStatus.Active && days <= 7 ? $"Your {(_state.Tier == AppLicenseTier.Trial ? "trial" : "license")} ends in {days} day(s)." : "";
    }

    private string Refusal(string what)
        => $"Could not {what}: the licensing server is not available to this installation. {_options.DisplayName} stays on the free edition.";

    private static string? ReadToken(string path)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            return document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty("token", out var token)
                && token.ValueKind == JsonValueKind.String ? token.GetString()?.Trim() : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private (AppLicenseTier Tier, DateTimeOffset Expires, Dictionary<string, string> Features)? Verify(string? token)
    {
        var parts = token?.Split('.') ?? [];
        try
        {
            if (parts.Length != 2)
            {
                return null;
            }

            using var payload = JsonDocument.Parse(FromBase64Url(parts[0]));
            var root = payload.RootElement;
            if (!_keys.TryGetValue(root.GetProperty("kid").GetString() ?? "", out var rsa)
                || !rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0]), FromBase64Url(parts[1]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                || root.GetProperty("product").GetString() != _options.ProductKey)
            {
                return null;
            }

            var features = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (root.TryGetProperty("features", out var list))
            {
                foreach (var feature in list.EnumerateObject())
                {
                    features[feature.Name] = feature.Value.ToString();
                }
            }

            var tier = root.GetProperty("tier").GetString() == "Licensed" ? AppLicenseTier.Licensed : AppLicenseTier.Trial;
            return (tier, root.GetProperty("expires").GetDateTimeOffset(), features);
        }
        catch (Exception ex) when (ex is FormatException or JsonException or KeyNotFoundException or InvalidOperationException or CryptographicException)
        {
            return null;
        }
    }

    private static byte[] FromBase64Url(string text)
    {
        var b64 = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '='));
    }

    /// <summary>An RSA public key from a PEM SubjectPublicKeyInfo, or null when it is not one.</summary>
    private static RSA? ReadKey(string pem)
    {
        try
        {
            var der = Convert.FromBase64String(string.Concat(pem.Split('\n').Where(l => !l.StartsWith("-----", StringComparison.Ordinal)).Select(l => l.Trim())));
            var pos = 0;
            Enter(der, ref pos, 0x30);
            var algorithm = Enter(der, ref pos, 0x30);
            pos += algorithm;
            Enter(der, ref pos, 0x03);
            pos++;
            Enter(der, ref pos, 0x30);
            var modulus = Integer(der, ref pos);
            var exponent = Integer(der, ref pos);
            var rsa = RSA.Create();
            rsa.ImportParameters(new RSAParameters { Modulus = modulus, Exponent = exponent });
            return rsa;
        }
        catch (Exception ex) when (ex is FormatException or IndexOutOfRangeException or CryptographicException)
        {
            return null;
        }
    }

    /// <summary>Reads a DER tag and length, leaving pos at the content; returns the content length.</summary>
    private static int Enter(byte[] der, ref int pos, byte tag)
    {
        if (der[pos++] != tag)
        {
            throw new FormatException("Not the expected DER element.");
        }

        int length = der[pos++];
        if (length > 0x80)
        {
            var count = length & 0x7F;
            for (length = 0; count-- > 0;)
            {
                length = length << 8 | der[pos++];
            }
        }

        return pos + length <= der.Length ? length : throw new FormatException("DER element runs past the end.");
    }

    private static byte[] Integer(byte[] der, ref int pos)
    {
        var length = Enter(der, ref pos, 0x02);
        var value = der.Skip(pos).Take(length).SkipWhile(b => b == 0).ToArray();
        pos += length;
        return value;
    }
}

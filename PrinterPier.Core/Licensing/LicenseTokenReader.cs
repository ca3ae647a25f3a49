using System.Text.Json;

namespace PrinterPier.Core.Licensing;

/// <summary>
/// Produces the raw signed token, exactly as stored.
/// </summary>
/// <remarks>
/// Split out from <see cref="AppLicense"/> so callers can read the token without
/// taking a dependency on the whole licensing surface. The token itself is never
/// parsed or verified here.
/// </remarks>
public static class LicenseTokenReader
{
    private static readonly object Lock = new();
    private static string? _path;
    private static DateTime _stamp;
    private static string? _token;

    /// <summary>
    /// The raw signed token embedded in the current <c>license.json</c>,
    /// or null when there is no usable token.
    /// </summary>
    /// <remarks>
    /// Returns null when the shared license state has rejected the pinned keys.
    /// </remarks>
    public static string? Current()
    {
        // A pin rejection returns null without reading the file or touching the cache.
        return AppLicense.Core.IsPinRejected ? null : Read(AppLicense.LicenseFilePath);
    }

    /// <summary>
    /// The raw token in <paramref name="path"/>, or null when the file is absent or is
    /// not an entitlement envelope.
    /// </summary>
    public static string? Read(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                return null;
            }

            lock (Lock)
            {
                // The cache holds one entry, keyed by path and last-write time, so switching
                // between paths forces a re-read each time.
                if (_path == path && _stamp == info.LastWriteTimeUtc)
                {
                    return _token;
                }

                var token = (string?)null;
                using (var document = JsonDocument.Parse(File.ReadAllText(path)))
                {
                    if (document.RootElement.ValueKind == JsonValueKind.Object
                        && document.RootElement.TryGetProperty("token", out var element)
                        && element.ValueKind == JsonValueKind.String)
                    {
                        // A blank string here becomes null when the cache is stored below.
                        token = element.GetString()?.Trim();
                    }
                }

                // The cache is updated even when no token was found, so an unusable file is not
                // parsed again until its write time changes.
                _path = path;
                _stamp = info.LastWriteTimeUtc;
                _token = string.IsNullOrEmpty(token) ? null : token;
                return _token;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable or malformed file yields null and leaves the cache as it was.
            return null;
        }
    }
}

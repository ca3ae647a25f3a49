// Stand-in for the maker's licensing library (SOLMEVIO.Tools): options, tier, status and the feature lookup.
namespace SOLMEVIO.Tools;

/// <summary>What the product tells the licence core about itself.</summary>
public sealed class AppLicenseOptions
{
    public string ProductKey { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string PurchaseUrl { get; set; } = "";
    public string PrivacyUrl { get; set; } = "";
    public string SupportUrl { get; set; } = "";
    public int TrialDays { get; set; }

    /// <summary>KeyId → PEM public key (RSA, SubjectPublicKeyInfo) that licence tokens must be signed with.</summary>
    public IDictionary<string, string> PinnedKeys { get; set; } = new Dictionary<string, string>();

    /// <summary>Where license.json lives; read on every use.</summary>
    public Func<string> LicenseFilePath { get; set; } = () => "license.json";
}

public enum AppLicenseTier { Free, Trial, Licensed }

public enum LicenseStatus { NoLicense, Active, Expired }

/// <summary>The features of the accepted token.</summary>
public static class LicenseManager
{
    private static IReadOnlyDictionary<string, string> _features = new Dictionary<string, string>();

    /// <summary>The feature's value in the accepted token, or null.</summary>
    public static string? GetFeature(string name) => _features.TryGetValue(name, out var value) ? value : null;

    internal static void SetFeatures(IReadOnlyDictionary<string, string> features) => _features = features;
}

using PrinterPier.Core.Config;
using SOLMEVIO.Tools;
using static PrinterPier.Core.Licensing.AppLicense;

namespace PrinterPier.Core.Licensing;

/// <summary>
/// License status: the one public key, the cached signed token, the 7-day trial,
/// and the UI wrapper.
/// </summary>
public static class AppLicense
{
    /// <summary>
    /// Exact product name used in the licence file, signed claims, UI wording, and audit/support output.
    /// </summary>
    public const string ProductKey = "PrinterPier";

    /// <summary>
    /// Official product purchase / setup page.
    /// </summary>
    public const string PurchaseUrl = "https://www.vendor.example/products_services";

    /// <summary>
    /// Trial length in days.
    /// </summary>
    public const int TrialDays = 7;

    /// <summary>
    /// Privacy reference.
    /// </summary>
    public const string PrivacyUrl = "https://www.vendor.example/privacy";

    /// <summary>
    /// Optional support / activation contact.
    /// </summary>
    public const string SupportUrl = "https://support.example/d/helpdesk";
    /// <summary>
    /// Pins compiled into this app: KeyId → PEM public key.
    /// </summary>
    public static Dictionary<string, string> PinnedKeys { get; } = new(StringComparer.OrdinalIgnoreCase)
    {
        ["KEY_ID_PLACEHOLDER"] = "-----BEGIN PUBLIC KEY-----\nPUBLIC_KEY_PLACEHOLDER\n-----END PUBLIC KEY-----",
    };

    /// <summary>
    /// The shared license state machine, configured for this product.
    /// </summary>
    public static AppLicenseCore Core { get; } = CreateCore();

    /// <summary>
    /// Raised after the license state changes.
    /// </summary>
    public static event Action? LicenseChanged;

    /// <summary>
    /// Core is built by its initializer before the static constructor subscribes to its event. The
    /// file path goes in as a delegate, so a later LicenseFilePathOverride is seen on every read
    /// rather than fixed at construction.
    /// </summary>
    private static AppLicenseCore CreateCore() => new(new AppLicenseOptions
    {
        ProductKey = ProductKey,
        DisplayName = ProductKey,
        PurchaseUrl = PurchaseUrl,
        PrivacyUrl = PrivacyUrl,
        SupportUrl = SupportUrl,
        TrialDays = TrialDays,
        PinnedKeys = PinnedKeys,
        LicenseFilePath = () => LicenseFilePath,
    });

    /// <summary>
    /// Forwards the shared core's change event.
    /// </summary>
    static AppLicense() => Core.LicenseChanged += (_, _) => LicenseChanged?.Invoke();

    /// <summary>
    /// Test override for where the token lives; when blank, <see cref="Paths.LicenseFile"/> is used.
    /// </summary>
    public static string? LicenseFilePathOverride { get; set; }

    /// <summary>
    /// The license file path. The override lets tests point at a temporary directory.
    /// </summary>
    public static string LicenseFilePath =>
        string.IsNullOrWhiteSpace(LicenseFilePathOverride) ? Paths.LicenseFile : LicenseFilePathOverride;

    /// <summary>
    /// True when the shared license state allows the product to run.
    /// </summary>
    public static bool IsAllowedToRun => Core.IsAllowedToRun;

    /// <summary>
    /// The current license status for the banner and the Info page.
    /// </summary>
    public static LicenseStatus Status => Core.Status;

    /// <summary>
    /// Loads the stored state.
    /// </summary>
    public static void Initialize() => Core.Initialize();

    /// <summary>
    /// An online re-validation when one is due.
    /// </summary>
    public static Task RevalidateIfDueAsync() => Core.RevalidateIfDueAsync();

    /// <summary>
    /// Exchanges a license key + email for a signed token.
    /// </summary>
    public static Task<(bool Ok, string Message)> ActivateAsync(string licenseKey, string email, Action<string>? progress = null)
        => Core.ActivateAsync(licenseKey, email, progress);

    /// <summary>
    /// Imports a license file.
    /// </summary>
    public static Task<(bool Ok, string Message)> ImportLicenseFileAsync(string path) => Core.ImportLicenseFileAsync(path);

    /// <summary>
    /// Starts the 7-day trial: exchanges the email for a signed trial token.
    /// </summary>
    public static Task<(bool Ok, string Message)> StartTrialAsync(string email, Action<string>? progress = null)
        => Core.StartTrialAsync(email, progress);

    /// <summary>
    /// True when <paramref name="email"/> is accepted as an email address.
    /// </summary>
    public static bool IsValidEmail(string email) => AppLicenseCore.IsValidEmail(email);

    /// <summary>
    /// A one-line license summary for the Info page.
    /// </summary>
    public static string StatusText() => Core.StatusText();

    /// <summary>
    /// The banner warning line.
    /// </summary>
    public static string ExpiryWarning() => Core.ExpiryWarning();
}

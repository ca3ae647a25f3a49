using SOLMEVIO.Tools;

namespace PrinterPier.Core.Licensing;
/// <summary>
/// MaxPrinters is null when the plan has no printer cap.
/// </summary>
public sealed record Plan(string Name, int? MaxPrinters, bool ChatAlerts, bool MonthlyReport)
{
    /// <summary>True for the unpaid local allowance.</summary>
    public bool IsFree => Name == "Free";
}

/// <summary>
/// Converts the cached entitlement into the limits the engine meters against.
/// </summary>
/// <remarks>
/// Without a license to run, the plan is the free edition with
/// <see cref="FreePrinters"/> printers and no chat alerts or monthly report.
/// Any other tier that may run is a trial with no printer cap. A licensed
/// install is capped by a signed <c>maxPrinters</c> feature, and is uncapped
/// when the feature is absent or "unlimited".
/// </remarks>
public static class PlanPolicy
{
    /// <summary>
    /// License feature carrying how many printers the entitlement allows.
    /// </summary>
    public const string MaxPrintersFeature = "maxPrinters";

    /// <summary>
    /// Printers covered without any license.
    /// </summary>
    public const int FreePrinters = 3;

    /// <summary>
    /// Printers covered when the <c>maxPrinters</c> feature is present but not a positive number.
    /// </summary>
    public const int OfficePrinters = 25;

    /// <summary>
    /// Shared plan note for status/reporting surfaces.
    /// </summary>
    public const string ReportNote = "The monthly meter report is part of the paid plans (and the 7-day trial): upgrade at https://www.vendor.example/products_services.";

    /// <summary>
    /// Shared plan note for chat channel restrictions.
    /// </summary>
    public const string ChatNote = "The free edition sends alerts by email. Teams, Slack and the other destinations are part of the paid plans (and the 7-day trial): upgrade at https://www.vendor.example/products_services.";

    /// <summary>
    /// The plan for the current licence state.
    /// </summary>
    /// <param name="allowedToRun">True while the license state allows the product to run.</param>
    /// <param name="tier">The license tier. Only <see cref="AppLicenseTier.Licensed"/> is paid; any other tier that may run is treated as a trial.</param>
    /// <param name="maxPrintersFeature">The raw <c>maxPrinters</c> feature; null, blank or "unlimited" means no cap.</param>
    public static Plan PlanFor(bool allowedToRun, AppLicenseTier tier, string? maxPrintersFeature)
    {
        // Checked first: without a right to run, the plan is always Free, whatever the tier.
        if (!allowedToRun)
        {
            return new Plan("Free", FreePrinters, ChatAlerts: false, MonthlyReport: false);
        }

        // Any tier other than Licensed that may run gets the trial plan, with no cap.
        if (tier != AppLicenseTier.Licensed)
        {
            return new Plan("Trial", null, ChatAlerts: true, MonthlyReport: true);
        }

        // Examples: null, "  " or "Unlimited" give no cap; "10" or " 10 " give 10; "0", "-5" or
        // "ten" give OfficePrinters (25).
        var maxPrinters = string.IsNullOrWhiteSpace(maxPrintersFeature) || maxPrintersFeature.Trim().Equals("unlimited", StringComparison.OrdinalIgnoreCase)
            ? (int?)null
            : int.TryParse(maxPrintersFeature, out var parsed) && parsed > 0 ? parsed : OfficePrinters;

        return new Plan("Licensed", maxPrinters, ChatAlerts: true, MonthlyReport: true);
    }

    /// <summary>
    /// The current plan, from the shared license state.
    /// </summary>
    public static Plan Current() => PlanFor(
        AppLicense.IsAllowedToRun,
        AppLicense.Core.Tier,
        LicenseManager.GetFeature(MaxPrintersFeature));

    /// <summary>
    /// Names the conflict when more printers are switched on than the plan covers,
    /// or null when there is none.
    /// </summary>
    public static string? PrinterProblem(Plan plan, int enabledPrinters)
    {
        // Uncapped plans never conflict, and a count equal to the cap is allowed: with a cap of 3,
        // 3 printers are fine and 4 produce the message.
        if (plan.MaxPrinters is not { } max || enabledPrinters <= max)
        {
            return null;
        }

        return $"Your plan covers {max} printers and {enabledPrinters} are switched on. The first {max} are watched; switch some off, or upgrade at {AppLicense.PurchaseUrl}.";
    }
}

namespace PrinterPier.Core.Engine;

/// <summary>
/// The <see cref="ILicenseGate"/> this product wires in: the cached signed token
/// and its 7-day trial.
/// </summary>
/// <remarks>
/// The engine asks a small interface rather than reaching for <see cref="Licensing.AppLicense"/> itself,
/// so a test can drive it with a premium or free status.
/// </remarks>
public sealed class AppLicenseGate : ILicenseGate
{
    /// <summary>
    /// The monitoring plan whose printer cap applies.
    /// </summary>
    public Licensing.Plan Plan => Licensing.PlanPolicy.Current();

    /// <summary>
    /// Current license text.
    /// </summary>
    public string Text => Licensing.AppLicense.StatusText();

    /// <summary>
    /// Best-effort license revalidation.
    /// </summary>
    public async Task RefreshAsync()
    {
        // Runs outside the try, so a failure here reaches the caller. It reloads the stored state
        // before any online check.
        Licensing.AppLicense.Initialize();
        try
        {
            // Cancellation is not caught and reaches the caller; any other failure is only logged.
            await Licensing.AppLicense.RevalidateIfDueAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The last-known state stays in force.
            Serilog.Log.Warning(ex, "License re-check failed");
        }
    }
}

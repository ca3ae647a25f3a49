// Stands in for SOLMEVIO.Tools.LicensingUI's options and core adapter: the product's words and its licence core, for the panel.
namespace SOLMEVIO.Tools.LicensingUI;

/// <summary>The product's own words on the licence screen.</summary>
public sealed class LicenseScreenOptions
{
    public string Intro { get; set; } = "";
    public string MachineNote { get; set; } = "";
    public string Disclosure { get; set; } = "";
}

/// <summary>What the panel asks of a licence core.</summary>
public sealed class AppLicenseCoreAdapter(AppLicenseCore core, LicenseScreenOptions options)
{
    public LicenseScreenOptions Options { get; } = options;
    public string StatusText() => core.StatusText();
    public Task<(bool Ok, string Message)> StartTrialAsync(string email, Action<string> progress) => core.StartTrialAsync(email, progress);
    public Task<(bool Ok, string Message)> ActivateAsync(string key, string email, Action<string> progress) => core.ActivateAsync(key, email, progress);
    public Task<(bool Ok, string Message)> ImportLicenseFileAsync(string path) => core.ImportLicenseFileAsync(path);
}

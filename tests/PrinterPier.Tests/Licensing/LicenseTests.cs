using PrinterPier.Core.Licensing;
using SOLMEVIO.Tools;
using static PrinterPier.Tests.ServiceHarness;

namespace PrinterPier.Tests.Licensing;

public sealed class LicenseTests
{
    [Theory]
    [InlineData(false, AppLicenseTier.Licensed, "10", "Free", 3)]
    [InlineData(true, AppLicenseTier.Trial, "10", "Trial", null)]
    [InlineData(true, AppLicenseTier.Free, null, "Trial", null)]
    [InlineData(true, AppLicenseTier.Licensed, " Unlimited ", "Licensed", null)]
    [InlineData(true, AppLicenseTier.Licensed, "  ", "Licensed", null)]
    [InlineData(true, AppLicenseTier.Licensed, " 10 ", "Licensed", 10)]
    [InlineData(true, AppLicenseTier.Licensed, "-5", "Licensed", 25)]
    [InlineData(true, AppLicenseTier.Licensed, "ten", "Licensed", 25)]
    public void PlanFor_turns_the_licence_state_into_a_plan(bool allowed, AppLicenseTier tier, string? feature, string name, int? max)
    {
        var plan = PlanPolicy.PlanFor(allowed, tier, feature);
        Assert.Equal((name, max, !plan.IsFree, !plan.IsFree), (plan.Name, plan.MaxPrinters, plan.ChatAlerts, plan.MonthlyReport));
    }

    [Fact]
    public void PrinterProblem_only_when_more_printers_are_on_than_the_cap()
    {
        var free = PlanPolicy.PlanFor(false, AppLicenseTier.Free, null);
        Assert.Null(PlanPolicy.PrinterProblem(free, 3));
        Assert.StartsWith("Your plan covers 3 printers and 4 are switched on.", PlanPolicy.PrinterProblem(free, 4));
        Assert.Null(PlanPolicy.PrinterProblem(PlanPolicy.PlanFor(true, AppLicenseTier.Trial, null), 500));
    }

    [Fact]
    public async Task The_licence_server_stand_in_refuses_and_a_run_stays_free()
    {
        var (code, output) = await Cli("license", "status");
        Assert.Equal(1, code);
        Assert.StartsWith("Free edition: no license or trial is active.", output);
        Assert.True(AppLicense.Core.IsPinRejected);
        Assert.Null(LicenseTokenReader.Current());
        Assert.True(PlanPolicy.Current().IsFree);

        await Refused("Could not start the trial: the licensing server is not available", "trial", "admin@example.com");
        await Refused("That is not a valid email address.", "trial", "not-an-address");
        await Refused("Could not activate the key: the licensing server is not available", "activate", "KEY-1234", "admin@example.com");
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(file, "{\"token\":\"eyJraWQiOiJLRVlfSURfUExBQ0VIT0xERVIifQ.c2lnbmF0dXJl\"}");
        await Refused("The license file cannot be checked", "import", file);
        await Refused("There is no file at", "import", file + ".missing");
    }

    private static async Task Refused(string reason, params string[] args)
    {
        var (code, output) = await Cli(["license", .. args]);
        Assert.Equal(1, code);
        Assert.StartsWith("Refused: " + reason, output);
    }
}

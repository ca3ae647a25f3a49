using System.Runtime.CompilerServices;
using PrinterPier.Core.Engine;

namespace PrinterPier.Tests;

/// <summary>Both test projects start here: their tests take the service's data folder and pipe.</summary>
internal static class ServiceGuard
{
    [ModuleInitializer]
    internal static void StopIfTheServiceRuns()
    {
        if (!StatusFile.IsServiceAlive(StatusFile.Read(), DateTimeOffset.UtcNow)) return;
        Console.Error.WriteLine("The PrinterPier service is running on this computer: stop it before running the tests, which replace its data folder and take its pipe.");
        Environment.Exit(1);
    }
}

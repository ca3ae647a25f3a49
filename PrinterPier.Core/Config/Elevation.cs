using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace PrinterPier.Core.Config;

/// <summary>Administrator rights of the current process.</summary>
public static class Elevation
{
    private static bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    /// <summary>A member of the Administrators group on Windows; root elsewhere.</summary>
    public static bool IsAdministrator()
    {
        if (!IsWindows) return Environment.UserName == "root";
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>Starts this program again with the administrator prompt, with "--edit"; false when
    /// the prompt was cancelled or there is none.</summary>
    public static bool RelaunchElevated()
    {
        if (!IsWindows) return false;
        try
        {
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--edit") { UseShellExecute = true, Verb = "runas" });
            return true;
        }
        catch (System.ComponentModel.Win32Exception) { return false; }
    }
}

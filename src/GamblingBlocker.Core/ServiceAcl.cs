using System.Diagnostics;

namespace GamblingBlocker.Core;

/// <summary>
/// Härtet die Windows-Dienste über sc.exe. Best effort: Fehler werden verschluckt.
/// </summary>
public static class ServiceAcl
{
    // SYSTEM (steht vorn, da es auch zu den Administratoren zählt) behält Vollzugriff;
    // Administratoren und Benutzern werden Stoppen, Konfigurieren, Löschen und ACL-Änderung verweigert.
    private const string LockedSddl =
        "D:(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;SY)(D;;DCWPSDWDWO;;;BA)(D;;DCWPSDWDWO;;;BU)(A;;CCLCSWRPLOCRRC;;;BA)(A;;CCLCSWLOCRRC;;;BU)";

    /// <summary>Neustart bei Absturz: drei Neustarts nach je 5 s, Zähler nach einem Tag zurückgesetzt.</summary>
    public static void ConfigureAutoRestartOnCrash(string serviceName) =>
        RunSc($"failure \"{serviceName}\" reset= 86400 actions= restart/5000/restart/5000/restart/5000");

    /// <summary>
    /// sdset replaces the service's DACL with LockedSddl. For Administrators and Users, the deny
    /// entries come before their allow entries, so the denials win.
    /// </summary>
    public static void Lock(string serviceName) => RunSc($"sdset \"{serviceName}\" {LockedSddl}");

    private static void RunSc(string arguments)
    {
        try
        {
            // Waits at most 10 s. The exit code is not checked, so a failed sc call goes
            // unnoticed.
            using var process = Process.Start(new ProcessStartInfo("sc.exe", arguments) { UseShellExecute = false, CreateNoWindow = true });
            process?.WaitForExit(10000);
        }
        catch (Exception)
        {
            // best effort
        }
    }
}

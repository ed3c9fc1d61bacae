using System.Runtime.InteropServices;

namespace GamblingBlocker.Core;

/// <summary>
/// Zentrale Pfade aller Teile. Datenverzeichnis und hosts-Datei lassen sich über
/// GAMBLINGBLOCKER_DATA_DIR bzw. GAMBLINGBLOCKER_HOSTS_FILE umlenken.
/// </summary>
public static class Paths
{
    /// <summary>
    /// Evaluated on every access, so a changed variable applies immediately. An empty variable
    /// counts as unset. CommonApplicationData is machine-wide, so the service and the user
    /// processes share the same files.
    /// </summary>
    public static string DataDirectory =>
        Environment.GetEnvironmentVariable("GAMBLINGBLOCKER_DATA_DIR") is { Length: > 0 } dir
            ? dir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GamblingBlocker");

    public static string ConfigFile => Path.Combine(DataDirectory, "config.json");
    public static string LastBlockedFile => Path.Combine(DataDirectory, "last-blocked.json");
    public static string StatsFile => Path.Combine(DataDirectory, "stats.json");
    public static string RemoteDomainsFile => Path.Combine(DataDirectory, "remote-domains.json");
    public static string UpdateAttemptFile => Path.Combine(DataDirectory, "update-attempt.json");
    public static string UninstallTokenFile => Path.Combine(DataDirectory, "uninstall.token");
    public static string LastServiceVersionFile => Path.Combine(DataDirectory, "last-service-version.txt");
    public static string LastTrayVersionFile => Path.Combine(DataDirectory, "last-tray-version.txt");

    /// <summary>
    /// Follows the same override rule. By default it is the system hosts file on Windows and
    /// /etc/hosts elsewhere.
    /// </summary>
    public static string HostsFile =>
        Environment.GetEnvironmentVariable("GAMBLINGBLOCKER_HOSTS_FILE") is { Length: > 0 } file
            ? file
            : RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "etc", "hosts")
                : "/etc/hosts";
}

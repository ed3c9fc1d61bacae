/*
 * Runs the main service loop: on start it sets restart-on-crash, initializes BlockerEngine and, if
 * the executable's file version differs from the one stored on the previous start, relaunches the
 * tray app in the active user session. Then every 30 seconds it reasserts the engine's protection,
 * starts the watchdog service if it has stopped, and flushes block statistics, logging failures
 * without leaving the loop.
 */
using System.Diagnostics;
using System.ServiceProcess;
using GamblingBlocker.Core;

namespace GamblingBlocker.Service;

public class Worker : BackgroundService
{
    private static readonly TimeSpan ReassertInterval = TimeSpan.FromSeconds(30);

    private readonly BlockerEngine _engine;
    private readonly ILogger<Worker> _logger;

    public Worker(BlockerEngine engine, ILogger<Worker> logger)
    {
        _engine = engine;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Runs first on each start, so the restart setting is applied even when initialization
        // fails.
        ServiceAcl.ConfigureAutoRestartOnCrash("GamblingBlockerService");

        try
        {
            _engine.EnsureInitialized();
            _logger.LogInformation("GamblingBlockerService gestartet, Schutz initialisiert.");
        }
        catch (Exception ex)
        {
            // Not fatal: the periodic Reassert below runs whether or not initialization succeeded.
            _logger.LogError(ex, "Initialisierung fehlgeschlagen - wird periodisch erneut versucht.");
        }

        CheckForPostUpdateTrayRelaunch();

        using var timer = new PeriodicTimer(ReassertInterval);
        // Unlike RemoteUpdateWorker's do-while, the first tick comes only after 30 seconds.
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            try
            {
                // A single try block covers all three steps, so an exception in Reassert skips the
                // watchdog check and the stats flush for that tick only.
                _engine.Reassert();
                EnsureWatchdogRunning();
                BlockStats.FlushIfDirty();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Fehler bei periodischer Selbstheilung.");
            }
        }
    }

    private void CheckForPostUpdateTrayRelaunch()
    {
        try
        {
            string? ownFileVersion = GetOwnFileVersion();
            if (ownFileVersion == null)
            {
                return;
            }

            bool lastVersionFileExisted = File.Exists(Paths.LastServiceVersionFile);
            string? previousVersion = lastVersionFileExisted
                ? File.ReadAllText(Paths.LastServiceVersionFile).Trim()
                : null;

            Directory.CreateDirectory(Paths.DataDirectory);
            File.WriteAllText(Paths.LastServiceVersionFile, ownFileVersion);

            if (lastVersionFileExisted && previousVersion != ownFileVersion)
            {
                string? trayExe = GetTrayExePath();
                if (trayExe != null && File.Exists(trayExe))
                {
                    bool launched = InteractiveProcessLauncher.TryLaunchInActiveSession(trayExe);
                    _logger.LogInformation(
                        "Nach Update von {Previous} auf {Current}: Tray-Relaunch {Result}.",
                        previousVersion,
                        ownFileVersion,
                        launched
                            ? "erfolgreich"
                            : "nicht moeglich (kein interaktiver Benutzer angemeldet - erscheint beim naechsten Login)");
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Post-Update-Tray-Relaunch-Pruefung fehlgeschlagen (unkritisch).");
        }
    }

    private static string? GetOwnFileVersion()
    {
        string? exePath = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exePath))
        {
            return null;
        }

        return FileVersionInfo.GetVersionInfo(exePath).FileVersion;
    }

    private static string? GetTrayExePath()
    {
        // Assumes the service executable sits one folder below the install root:
        // root\folder\service.exe gives root\Tray\GamblingBlockerTray.exe.
        string? ownDir = Path.GetDirectoryName(Environment.ProcessPath);
        if (ownDir == null)
        {
            return null;
        }

        string? installRoot = Path.GetDirectoryName(ownDir);
        if (installRoot == null)
        {
            return null;
        }

        return Path.Combine(installRoot, "Tray", "GamblingBlockerTray.exe");
    }

    private void EnsureWatchdogRunning()
    {
        // While the uninstall token file exists, the watchdog is not restarted.
        if (File.Exists(Paths.UninstallTokenFile))
        {
            return;
        }

        try
        {
            using var watchdog = new ServiceController("GamblingBlockerWatchdog");
            // Only Stopped and StopPending trigger a start; any other state is left alone, and a
            // failed start is tried again on the next tick.
            if (watchdog.Status is ServiceControllerStatus.Stopped or ServiceControllerStatus.StopPending)
            {
                watchdog.Start();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Watchdog-Dienst konnte nicht überprüft/gestartet werden.");
        }
    }
}

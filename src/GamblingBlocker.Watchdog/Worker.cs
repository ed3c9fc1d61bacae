using GamblingBlocker.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.ServiceProcess;

namespace GamblingBlocker.Watchdog;

/// <summary>
/// Watchdog: prüft alle 15 Sekunden, ob der Hauptdienst läuft, und startet
/// ihn (falls gestoppt) neu – außer wenn der Uninstall-Token-Schalter aktiv ist
/// (dann ist ein geplanter Stopp als legitim zu werten). Zusätzlich sperrt er
/// bei aktivem Lock-Modus die Dienst-ACLs beider Dienste.
/// </summary>
public class Worker : BackgroundService
{
    private readonly ILogger<Worker> _logger;
    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(15);

    public Worker(ILogger<Worker> logger)
    {
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Selbst-Heilung: der Watchdog-Dienst erhält Neustart-bei-Fehler-Optionen.
        ServiceAcl.ConfigureAutoRestartOnCrash("GamblingBlockerWatchdog");
        using var timer = new PeriodicTimer(CheckInterval);

        // The first check runs only after one full 15-second interval, and cancelling
        // stoppingToken ends the loop.
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            // A failed check is only logged, so the watchdog keeps running and retries on the next
            // tick.
            try
            {
                // Uninstall-Freiraum hat Vorrang: solange das Marker-File existiert,
                // greift der Watchdog in nichts ein.
                if (File.Exists(Paths.UninstallTokenFile))
                    continue;

                // Konfiguration prüfen: Wenn ein Lock-Modus aktiv ist,
                // werden die Dienste gehärtet.
                var cfg = ConfigStore.Load();
                if (cfg.LockMode != LockMode.None)
                {
                    // The lock is reapplied on every tick while lock mode is active. Nothing here
                    // undoes it when the mode returns to None.
                    ServiceAcl.Lock("GamblingBlockerService");
                    ServiceAcl.Lock("GamblingBlockerWatchdog");
                }

                // The restart does not depend on lock mode. Only the uninstall token skips it.
                EnsureMainServiceRunning();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Fehler bei der Watchdog-Prüfung.");
            }
        }
    }

    /// <summary>
    /// Startet den Hauptdienst, falls er gestoppt ist oder gerade stoppt.
    /// </summary>
    private void EnsureMainServiceRunning()
    {
        try
        {
            using var controller = new ServiceController("GamblingBlockerService");
            // StopPending counts as stopped. If Start fails, the warning is logged and the next
            // tick tries again.
            if (controller.Status == ServiceControllerStatus.Stopped ||
                controller.Status == ServiceControllerStatus.StopPending)
            {
                controller.Start();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Hauptdienst konnte nicht überprüft/gestartet werden.");
        }
    }
}

/*
 * Runs a background loop that, two minutes after start and then every six hours, refreshes a
 * remote domain blocklist and checks for a newer installer of the app. The domain path fetches
 * JSON and drops it unless its structure, size, every hostname, its timestamp and its growth all
 * pass. A list that passes is saved to RemoteDomainsCache and then handed, de-duplicated, to the
 * shared BlockerEngine. The update path compares the published version with the running
 * executable's file version and throttles repeats per version through a small JSON record. It then
 * downloads the installer to a temp file, checks its SHA-256, stops the watchdog service and
 * launches msiexec, while a failed step logs and returns, leaving the current list and version in
 * place.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text.Json;
using System.Text.RegularExpressions;
using GamblingBlocker.Core;

namespace GamblingBlocker.Service;

public partial class RemoteUpdateWorker : BackgroundService
{
    /// <summary>
    /// Accepts dotted lowercase hostnames of at least two labels, each 1 to 63 characters of a-z,
    /// 0-9 and hyphens and not starting or ending with a hyphen: "example.com" passes, while
    /// "localhost", "-a.com" and "Example.com" fail.
    /// </summary>
    [GeneratedRegex("^[a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?(\\.[a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?)+$")]
    private static partial Regex HostnamePattern();

    private const string DomainsUrl = "https://updates.example/domains.json";
    private const string LatestVersionUrl = "https://updates.example/downloads/latest.json";

    private static readonly TimeSpan InitialDelay = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);
    /// <summary>
    /// Applies only when the recorded attempt targets the same version string; a different target
    /// version is tried at once.
    /// </summary>
    private static readonly TimeSpan SameVersionRetryThrottle = TimeSpan.FromHours(1);

    /// <summary>
    /// Case-insensitive matching lets payload keys such as "msiUrl" or "sha256" bind to the
    /// PascalCase properties below.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly BlockerEngine _engine;
    private readonly ILogger<RemoteUpdateWorker> _logger;
    /// <summary>
    /// One client serves the domain fetch, the version check and the installer download; each call
    /// gets its own deadline through a linked cancellation token.
    /// </summary>
    private readonly HttpClient _http;

    public RemoteUpdateWorker(BlockerEngine engine, ILogger<RemoteUpdateWorker> logger)
    {
        _engine = engine;
        _logger = logger;
        _http = new HttpClient();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // A stop request during this first wait returns without running any check.
            await Task.Delay(InitialDelay, stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        using var timer = new PeriodicTimer(CheckInterval);
        // The do-while runs the first cycle right after the delay, then once per tick; on stop,
        // WaitForNextTickAsync throws OperationCanceledException, which ends ExecuteAsync.
        do
        {
            try
            {
                await RefreshDomainListAsync(stoppingToken);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Fehler beim Aktualisieren der Domain-Liste.");
            }

            // Kept in a separate try block so a failed list refresh still lets the update check
            // run in the same cycle.
            try
            {
                await CheckForAppUpdateAsync(stoppingToken);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Fehler bei der Auto-Update-Pruefung.");
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }

    // --- (1) Aktualisierte Domain-Liste ---

    // 1000 far exceeds real list sizes (tens to low hundreds) - this only
    // guards against a broken/hostile file making the cache and the watched
    // hosts file grow without bound, as a plausibility cap.
    private const int MaxDomains = 1000;

    // A single update adding more than this many *new* domains at once (and
    // more than 20% of the current list) is treated as a suspicious spike and
    // rejected - it's far more likely a compromised/garbage file than a real
    // expansion of the blocklist.
    private const int MinDeltaCap = 50;
    private const double MaxDeltaPercent = 0.2;

    private async Task RefreshDomainListAsync(CancellationToken stoppingToken)
    {
        // The fetch ends after 15 seconds or when the service stops, whichever comes first.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        cts.CancelAfter(TimeSpan.FromSeconds(15));

        string raw;
        try
        {
            raw = await _http.GetStringAsync(DomainsUrl, cts.Token);
        }
        catch (Exception ex)
        {
            _logger.LogInformation(ex, "Domain-Liste konnte nicht abgerufen werden - vorhandene Liste bleibt aktiv.");
            return;
        }

        RemoteDomainsPayload? payload;
        try
        {
            payload = JsonSerializer.Deserialize<RemoteDomainsPayload>(raw, JsonOptions);
        }
        catch (JsonException)
        {
            _logger.LogWarning("Domain-Liste war kein gueltiges JSON - verworfen.");
            return;
        }

        // A field missing from the JSON deserializes to null, so any of the three being absent
        // discards the payload.
        if (payload?.Domains == null || payload.Version == null || payload.UpdatedAt == null)
        {
            _logger.LogWarning("Domain-Liste hatte unerwartete Struktur - verworfen.");
            return;
        }

        // Example: 0 or 1001 entries are discarded; 1 to 1000 continue.
        if (payload.Domains.Count == 0 || payload.Domains.Count > MaxDomains)
        {
            _logger.LogWarning("Domain-Liste hatte unplausible Groesse ({Count}) - verworfen.", payload.Domains.Count);
            return;
        }

        foreach (string domain in payload.Domains)
        {
            // 253 is the overall hostname length limit; a single bad entry discards the whole list
            // instead of filtering it, so a partial list is never applied.
            if (domain.Length > 253 || !HostnamePattern().IsMatch(domain))
            {
                _logger.LogWarning("Domain-Liste enthielt einen ungueltigen Eintrag ('{Domain}') - komplette Liste verworfen.", domain);
                return;
            }
        }

        // Cheap, quiet skip when the cached list already has this version.
        RemoteDomainsCacheEntry? existing = RemoteDomainsCache.TryLoad();
        // Plain string equality: any different Version, even a lower one, goes on to the timestamp
        // checks, and with nothing cached existing is null, so the non-null payload version never
        // matches.
        if (existing?.Version == payload.Version)
        {
            return; // already at this version - nothing to do, no disk writes.
        }

        // Monotonic UpdatedAt - reject a rollback to an older
        // list, even if its Version string is new.
        if (!DateTime.TryParse(
                payload.UpdatedAt,
                null,
                System.Globalization.DateTimeStyles.RoundtripKind,
                out DateTime updatedAtUtc))
        {
            _logger.LogWarning("Domain-Liste hatte ein ungueltiges updatedAt - verworfen.");
            return;
        }

        DateTime now = DateTime.UtcNow;
        // Five minutes of slack allows small clock differences: with now at 12:00 UTC, 12:04
        // passes and 12:06 is discarded.
        if (updatedAtUtc > now.AddMinutes(5))
        {
            _logger.LogWarning("Domain-Liste hatte ein updatedAt in der Zukunft - verworfen.");
            return;
        }

        // Equal timestamps pass, so a new Version with the same UpdatedAt is accepted; without a
        // cached entry or stored UpdatedAtUtc no rollback check applies.
        if (existing?.UpdatedAtUtc is { } prior && updatedAtUtc < prior)
        {
            _logger.LogWarning("Domain-Liste war aelter als der vorhandene Stand (moeglicher Rollback) - verworfen.");
            return;
        }

        // Reject a suspicious delta (too many new entries at
        // once) as another defense against a bad file.
        List<string>? current = existing?.Domains;
        // Skipped when nothing is cached or the cached list is empty, so a first list faces only
        // the size and format checks.
        if (current is { Count: > 0 })
        {
            var currentSet = new HashSet<string>(current, StringComparer.OrdinalIgnoreCase);
            // Counted before de-duplication and ignoring case, so a new domain repeated in the
            // payload counts once per occurrence.
            int newCount = payload.Domains.Count(d => !currentSet.Contains(d));
            // Example: 100 cached entries allow max(50, 20) = 50 new ones, 400 allow max(50, 80) =
            // 80; the cast truncates, so 253 gives 50.
            int maxAllowedNew = Math.Max(MinDeltaCap, (int)(current.Count * MaxDeltaPercent));
            if (newCount > maxAllowedNew)
            {
                _logger.LogWarning("Domain-Liste enthielt zu viele neue Eintraege auf einmal ({New} > {Max}) - verworfen.", newCount, maxAllowedNew);
                return;
            }
        }

        // Keeps the first spelling of case-insensitive duplicates; this same list goes to both the
        // cache and the engine.
        var final = payload.Domains.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // The cache is written before the engine is updated, and FetchedAtUtc and the engine
        // timestamp share the same now.
        RemoteDomainsCache.Save(new RemoteDomainsCacheEntry
        {
            Version = payload.Version,
            UpdatedAtUtc = updatedAtUtc,
            FetchedAtUtc = now,
            Domains = final,
        });

        _engine.UpdateRemoteDomains(final, now);

        _logger.LogInformation(
            "Domain-Liste aktualisiert: {Count} Eintraege (Version {Version}).",
            final.Count, payload.Version);
    }

    // --- (2) Auto-Update der App selbst ---

    private async Task CheckForAppUpdateAsync(CancellationToken stoppingToken)
    {
        // The own version comes from the running executable's file version resource; with no
        // process path or an unparsable version, no update is tried.
        string? exePath = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exePath))
        {
            return;
        }

        string? rawVersion = FileVersionInfo.GetVersionInfo(exePath).FileVersion;
        if (!Version.TryParse(rawVersion, out Version? ownVersion))
        {
            _logger.LogWarning("Eigene Version ('{Raw}') konnte nicht geparst werden - Auto-Update wird uebersprungen.", rawVersion);
            return;
        }

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        cts.CancelAfter(TimeSpan.FromSeconds(15));

        string raw;
        try
        {
            raw = await _http.GetStringAsync(LatestVersionUrl, cts.Token);
        }
        catch (Exception ex)
        {
            _logger.LogInformation(ex, "Versionscheck fehlgeschlagen - vorhandene Version bleibt aktiv.");
            return;
        }

        LatestVersionPayload? latest;
        try
        {
            latest = JsonSerializer.Deserialize<LatestVersionPayload>(raw, JsonOptions);
        }
        catch (JsonException)
        {
            _logger.LogWarning("latest.json war kein gueltiges JSON - verworfen.");
            return;
        }

        if (string.IsNullOrEmpty(latest?.Version) || string.IsNullOrEmpty(latest.MsiUrl) ||
            string.IsNullOrEmpty(latest.Sha256))
        {
            _logger.LogWarning("latest.json hatte unerwartete Struktur - verworfen.");
            return;
        }

        if (!Version.TryParse(latest.Version, out Version? latestVersion))
        {
            _logger.LogWarning("latest.json hatte eine nicht parsebare Version ('{Version}') - verworfen.", latest.Version);
            return;
        }

        // Version compares numerically per component, so 1.2.10 is newer than 1.2.9; equal or
        // older published versions end here quietly.
        if (latestVersion.CompareTo(ownVersion) <= 0)
        {
            return; // already on (or ahead of) the published version - nothing to do.
        }

        // Only absolute https addresses are accepted for the installer; http or relative values
        // discard the payload.
        if (!Uri.TryCreate(latest.MsiUrl, UriKind.Absolute, out Uri? msiUri) || msiUri.Scheme != Uri.UriSchemeHttps)
        {
            _logger.LogWarning("latest.json enthielt eine ungueltige msiUrl - verworfen.");
            return;
        }

        // Checked only after the version and URL checks, so only a newer, well-formed target is
        // throttled or recorded.
        if (WasAttemptedRecently(latest.Version))
        {
            return;
        }

        _logger.LogInformation("Neue Version verfuegbar: {Current} -> {Latest}. Starte Download.", ownVersion, latestVersion);
        // Recorded before downloading, so a failed download or hash mismatch still waits an hour
        // before the same version is tried again.
        RecordAttempt(latest.Version);

        // A fresh GUID per attempt keeps the name from colliding with files left by earlier
        // attempts.
        string tempMsiPath = Path.Combine(Path.GetTempPath(), $"GamblingBlockerUpdate-{Guid.NewGuid():N}.msi");
        try
        {
            // A separate five-minute budget for the download; leaving this block disposes the file
            // stream, so the file is closed before it is hashed.
            using (CancellationTokenSource downloadCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken))
            {
                downloadCts.CancelAfter(TimeSpan.FromMinutes(5));
                using HttpResponseMessage response =
                    await _http.GetAsync(msiUri, HttpCompletionOption.ResponseHeadersRead, downloadCts.Token);
                response.EnsureSuccessStatusCode();
                await using FileStream fileStream = File.Create(tempMsiPath);
                // ResponseHeadersRead above lets the body stream straight into the file instead of
                // being buffered in memory first.
                await response.Content.CopyToAsync(fileStream, downloadCts.Token);
            }

            string actualSha256 = ComputeSha256(tempMsiPath);
            // ComputeSha256 yields lowercase hex and the published value may use either case, so
            // the comparison ignores case; a mismatch deletes the file before anything is stopped
            // or installed.
            if (!string.Equals(actualSha256, latest.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogError(
                    "SHA-256 der heruntergeladenen MSI stimmt nicht ueberein (erwartet {Expected}, erhalten {Actual}) - Update abgebrochen.",
                    latest.Sha256, actualSha256);
                TryDeleteFile(tempMsiPath);
                return;
            }

            // Reached only after the hash matches, so a bad download never stops the watchdog;
            // Worker.EnsureWatchdogRunning starts it again on its next 30-second tick unless the
            // uninstall token file exists.
            StopWatchdogBeforeUpdate();

            _logger.LogInformation("Integritaet bestaetigt, starte stille Installation von Version {Version}.", latest.Version);
            // Returns as soon as msiexec starts; the temp MSI is kept on this path because the
            // installer still reads it.
            LaunchSilentInstall(tempMsiPath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Herunterladen/Installieren des Updates fehlgeschlagen.");
            TryDeleteFile(tempMsiPath);
        }
    }

    private static string ComputeSha256(string path)
    {
        using FileStream stream = File.OpenRead(path);
        byte[] hash = SHA256.HashData(stream);
        // 32 digest bytes become 64 lowercase hex characters.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    // Stop the watchdog service BEFORE msiexec runs.
    private void StopWatchdogBeforeUpdate()
    {
        try
        {
            using var watchdog = new ServiceController("GamblingBlockerWatchdog");
            if (watchdog.Status == ServiceControllerStatus.Running)
            {
                watchdog.Stop();
                // If the watchdog is not stopped within 10 seconds this throws; the catch below
                // logs it and the install still proceeds.
                watchdog.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Watchdog-Dienst konnte vor dem Update nicht gestoppt werden (Update wird trotzdem versucht).");
        }
    }

    // msiexec runs as a separate process that survives this service process -
    // when it's the one replacing GamblingBlockerService.exe, stopping the
    // service (and likely this very worker) is expected and not an error here.
    private static void LaunchSilentInstall(string msiPath)
    {
        // /quiet hides the UI, /norestart suppresses a reboot and /l*v writes a verbose log to the
        // data directory; both paths are quoted so spaces survive.
        string logPath = Path.Combine(Paths.DataDirectory, "update.log");
        var startInfo = new ProcessStartInfo
        {
            FileName = "msiexec.exe",
            Arguments = $"/i \"{msiPath}\" /quiet /norestart /l*v \"{logPath}\"",
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // The exit code is not awaited, so the install outcome shows up only in update.log.
        Process.Start(startInfo);
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Best-effort: a leftover temp MSI is harmless.
        }
    }

    // --- Per-version retry throttle ---

    private class RemoteDomainsPayload
    {
        /// <summary>
        /// Every property is nullable so missing JSON fields come through as null and fail the
        /// structure check.
        /// </summary>
        public string? Version { get; set; }
        public string? UpdatedAt { get; set; }
        public List<string>? Domains { get; set; }
    }

    private class LatestVersionPayload
    {
        /// <summary>
        /// All three must be non-empty, or the payload is discarded.
        /// </summary>
        public string? Version { get; set; }
        public string? MsiUrl { get; set; }
        public string? Sha256 { get; set; }
    }

    private class UpdateAttemptRecord
    {
        /// <summary>
        /// Holds only the latest attempt; it is written and read with default serializer options,
        /// so the names match.
        /// </summary>
        public string? Version { get; set; }
        public DateTime LastAttemptUtc { get; set; }
    }

    private static bool WasAttemptedRecently(string version)
    {
        try
        {
            if (!File.Exists(Paths.UpdateAttemptFile))
            {
                return false;
            }

            string json = File.ReadAllText(Paths.UpdateAttemptFile);
            UpdateAttemptRecord? record = JsonSerializer.Deserialize<UpdateAttemptRecord>(json);
            if (record?.Version != version)
            {
                return false; // a new target version is never throttled
            }

            // Example: attempted at 10:00 UTC, a check at 10:45 returns true and skips, while
            // 11:00 or later returns false.
            return DateTime.UtcNow - record.LastAttemptUtc < SameVersionRetryThrottle;
        }
        catch
        {
            return false; // a corrupt/unreadable record must not block updates forever
        }
    }

    private static void RecordAttempt(string version)
    {
        try
        {
            // The data directory may not exist yet on a fresh install; overwriting the file means
            // a newer target version replaces the older record.
            Directory.CreateDirectory(Paths.DataDirectory);
            string json = JsonSerializer.Serialize(new UpdateAttemptRecord
            {
                Version = version,
                LastAttemptUtc = DateTime.UtcNow,
            });
            File.WriteAllText(Paths.UpdateAttemptFile, json);
        }
        catch
        {
            // Best-effort: failing to record the attempt only risks a duplicate
            // download attempt sooner than the throttle intends, not corruption.
        }
    }
}

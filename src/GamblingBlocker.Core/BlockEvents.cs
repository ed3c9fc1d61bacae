namespace GamblingBlocker.Core;

/// <summary>Zuletzt gesperrte Seite (last-blocked.json): vom Dienst geschrieben, vom Tray abgefragt.</summary>
public class LastBlockedEvent
{
    /// <summary>
    /// Serializes writes from the HTTP and HTTPS block page servers in this process. The lock is
    /// per process, so the tray's reads are not covered by it.
    /// </summary>
    private static readonly object Sync = new();

    public string Hostname { get; set; } = "";
    public DateTime TimestampUtc { get; set; }

    public static void Write(string hostname)
    {
        lock (Sync)
        {
            JsonFile.Write(Paths.LastBlockedFile, new LastBlockedEvent { Hostname = hostname, TimestampUtc = DateTime.UtcNow });
        }
    }

    /// <summary>
    /// Returns null when the file is missing or cannot be parsed.
    /// </summary>
    public static LastBlockedEvent? TryRead() => JsonFile.TryRead<LastBlockedEvent>(Paths.LastBlockedFile);
}

/// <summary>
/// Zählt aufgerufene Blockseiten (gesamt und im laufenden Monat) im Speicher;
/// FlushIfDirty schreibt sie nach stats.json, wenn sie sich geändert haben.
/// </summary>
public static class BlockStats
{
    private static readonly object Sync = new();
    private static StatsData? _data;
    /// <summary>
    /// Set whenever the in-memory counters change. Only FlushIfDirty clears it, so blocks counted
    /// since the last flush are lost if the process ends first.
    /// </summary>
    private static bool _dirty;

    public static long TotalBlocked
    {
        get { lock (Sync) return Current().Total; }
    }

    public static long BlockedThisMonth
    {
        get { lock (Sync) return Current().ThisMonth; }
    }

    public static void RecordBlock()
    {
        lock (Sync)
        {
            var data = Current();
            data.Total++;
            data.ThisMonth++;
            _dirty = true;
        }
    }

    public static void FlushIfDirty()
    {
        lock (Sync)
        {
            // If nothing has been loaded yet, nothing was counted, so there is nothing to write.
            if (!_dirty || _data is null) return;
            JsonFile.Write(Paths.StatsFile, _data);
            _dirty = false;
        }
    }

    // Beim ersten Zugriff aus der Datei laden; in einem neuen Monat beginnt die Monatszählung neu.
    private static StatsData Current()
    {
        // Loaded only once. A missing or unreadable stats.json starts from zero and is overwritten
        // by the next flush.
        _data ??= JsonFile.TryRead<StatsData>(Paths.StatsFile) ?? new StatsData();
        // The month key uses UTC, so the monthly count resets at midnight UTC rather than local
        // midnight.
        string month = DateTime.UtcNow.ToString("yyyy-MM");
        if (_data.Month != month)
        {
            _data.Month = month;
            _data.ThisMonth = 0;
            // Marked dirty so the reset is saved even if no further block happens this month.
            _dirty = true;
        }
        return _data;
    }

    internal class StatsData
    {
        public long Total { get; set; }
        public string? Month { get; set; }
        public long ThisMonth { get; set; }
    }
}

public class RemoteDomainsCacheEntry
{
    public string? Version { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
    public DateTime FetchedAtUtc { get; set; }
    public List<string> Domains { get; set; } = new();
}

/// <summary>Zuletzt geladene Remote-Sperrliste (remote-domains.json).</summary>
public static class RemoteDomainsCache
{
    public static RemoteDomainsCacheEntry? TryLoad() => JsonFile.TryRead<RemoteDomainsCacheEntry>(Paths.RemoteDomainsFile);

    public static void Save(RemoteDomainsCacheEntry entry) => JsonFile.Write(Paths.RemoteDomainsFile, entry);
}

using GamblingBlocker.Core;

namespace GamblingBlocker.Service;

/// <summary>
/// Hält die Sperrliste (kuratiert + eigene Domains aus der Konfiguration + Remote-Liste) und
/// schreibt sie als markierten Abschnitt in die hosts-Datei: jede Domain und ihre www.-Form
/// zeigen auf 127.0.0.1, wo die Blockseiten-Server lauschen. Zeilen außerhalb des Abschnitts
/// bleiben unverändert.
/// </summary>
public class BlockerEngine
{
    private const string SectionBegin = "# BEGIN GamblingBlocker";
    private const string SectionEnd = "# END GamblingBlocker";
    /// <summary>
    /// The window during which Reassert leaves the hosts file alone after PauseForHelper.
    /// </summary>
    private static readonly TimeSpan HelperPause = TimeSpan.FromMinutes(5);

    private readonly object _sync = new();
    private readonly ILogger<BlockerEngine> _logger;
    private readonly List<string> _curated;
    private List<string> _remote = new();
    /// <summary>
    /// MinValue means not paused.
    /// </summary>
    private DateTime _pausedUntilUtc = DateTime.MinValue;

    public BlockerEngine(ILogger<BlockerEngine> logger)
    {
        _logger = logger;
        // Throws if curated-domains.txt is missing next to the executable, so the engine cannot be
        // constructed. Blank lines and lines starting with # are skipped.
        _curated = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "curated-domains.txt"))
            .Select(line => line.Trim().ToLowerInvariant())
            .Where(line => line.Length > 0 && !line.StartsWith('#'))
            .ToList();

        var cached = RemoteDomainsCache.TryLoad();
        if (cached is not null)
        {
            // The cached list applies from startup until the next UpdateRemoteDomains, even
            // without network access.
            _remote = cached.Domains;
            RemoteDomainsFetchedAtUtc = cached.FetchedAtUtc;
        }
    }

    public int CuratedCount => _curated.Count;
    public int RemoteDomainsCount => _remote.Count;
    public DateTime? RemoteDomainsFetchedAtUtc { get; private set; }

    public void EnsureInitialized() => ApplyBlockList();

    /// <summary>Stellt den Abschnitt wieder her, falls er entfernt oder verändert wurde.</summary>
    public void Reassert()
    {
        // Während der Deinstallation (Token) oder einer Pause für den Deinstallations-Helfer nicht eingreifen.
        if (File.Exists(Paths.UninstallTokenFile) || DateTime.UtcNow < _pausedUntilUtc) return;
        // True means the file differed from the computed section and has been rewritten.
        if (ApplyBlockList())
            _logger.LogWarning("Sperrabschnitt der hosts-Datei war verändert - wiederhergestellt.");
    }

    public void UpdateRemoteDomains(List<string> domains, DateTime fetchedAtUtc)
    {
        _remote = domains;
        RemoteDomainsFetchedAtUtc = fetchedAtUtc;
        ApplyBlockList();
    }

    /// <summary>Der Deinstallations-Helfer arbeitet: Reassert ruht für einige Minuten.</summary>
    public void PauseForHelper() => _pausedUntilUtc = DateTime.UtcNow + HelperPause;

    /// <summary>Schreibt den Abschnitt nach der aktuellen Liste; true, wenn die Datei geändert wurde.</summary>
    public bool ApplyBlockList()
    {
        var section = new List<string> { SectionBegin };
        foreach (var domain in _curated.Concat(ConfigStore.Load().CustomDomains).Concat(_remote)
                     .Select(d => d.Trim().ToLowerInvariant()).Distinct())
        {
            section.Add("127.0.0.1 " + domain);
            if (!domain.StartsWith("www.")) section.Add("127.0.0.1 www." + domain);
        }
        section.Add(SectionEnd);
        return WriteSection(section);
    }

    /// <summary>
    /// An empty section removes both markers and everything between them.
    /// </summary>
    public void RemoveSection() => WriteSection(new List<string>());

    private bool WriteSection(List<string> section)
    {
        // Serializes hosts file edits from Reassert, remote updates and pipe requests.
        lock (_sync)
        {
            string path = Paths.HostsFile;
            var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
            // Marker lines must match exactly. An altered marker, or an END missing after BEGIN,
            // counts as no section, and the new section is appended at the end of the file.
            int begin = lines.IndexOf(SectionBegin);
            int end = begin < 0 ? -1 : lines.IndexOf(SectionEnd, begin);
            if (end < 0)
            {
                begin = lines.Count;
            }
            else
            {
                // An identical section is not rewritten and returns false, so Reassert only logs
                // real changes.
                if (lines.GetRange(begin, end - begin + 1).SequenceEqual(section)) return false;
                lines.RemoveRange(begin, end - begin + 1);
            }
            // Removing a section that is not there leaves the file untouched.
            if (section.Count == 0 && end < 0) return false;
            lines.InsertRange(begin, section);
            File.WriteAllLines(path, lines);
            return true;
        }
    }
}

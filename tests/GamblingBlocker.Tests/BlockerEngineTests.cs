using GamblingBlocker.Core;

namespace GamblingBlocker.Tests;

public class BlockerEngineTests : TestEnvironment
{
    [Fact]
    public void Start_WritesTheSectionAndKeepsForeignLines()
    {
        NewEngine().EnsureInitialized();

        var hosts = File.ReadAllLines(HostsFile);
        Assert.Equal(new[] { "127.0.0.1 localhost", ForeignLine }, hosts[..2]);
        Assert.Contains("127.0.0.1 bet365.com", hosts);
        Assert.Contains("127.0.0.1 www.bet365.com", hosts);
    }

    [Fact]
    public void Reassert_RepairsATamperedSection()
    {
        var engine = NewEngine();
        engine.EnsureInitialized();
        var intact = File.ReadAllLines(HostsFile);
        // Drops one blocked line to simulate tampering; the repaired file is compared as an array,
        // so it must match the intact one line for line, order included.
        File.WriteAllLines(HostsFile, intact.Where(line => line != "127.0.0.1 bet365.com"));

        engine.Reassert();

        Assert.Equal(intact, File.ReadAllLines(HostsFile));
    }

    [Fact]
    public void Reassert_LeavesTheFileAloneWhileTheUninstallTokenExists()
    {
        var engine = NewEngine();
        File.WriteAllText(Paths.UninstallTokenFile, "");

        engine.Reassert();

        Assert.DoesNotContain("127.0.0.1 bet365.com", File.ReadAllLines(HostsFile));
    }

    [Fact]
    public void RemoteList_ReachesTheFileAndTheStatus()
    {
        var engine = NewEngine();
        var fetchedAt = DateTime.UtcNow;

        engine.UpdateRemoteDomains(new List<string> { "remote-casino.example" }, fetchedAt);

        Assert.Contains("127.0.0.1 remote-casino.example", File.ReadAllLines(HostsFile));
        Assert.Equal(1, engine.RemoteDomainsCount);
        Assert.Equal(fetchedAt, engine.RemoteDomainsFetchedAtUtc);
    }
}

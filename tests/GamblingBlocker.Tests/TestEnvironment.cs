/*
 * Gives each test its own temporary data folder and hosts file by pointing two environment
 * variables at them, and writes a hosts file with two lines for tests to compare against. Because
 * these variables are process-wide, the assembly attribute below turns off parallel tests.
 * StartServiceAsync builds a host with the engine and the hosted service parts; Dispose stops it
 * and then deletes the folder.
 */
using GamblingBlocker.Service;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GamblingBlocker.Tests;

/// <summary>
/// Eigenes Datenverzeichnis und eigene hosts-Datei je Test (nie die des Rechners); auf Wunsch
/// der Dienst mit denselben Teilen wie in Program.cs.
/// </summary>
public abstract class TestEnvironment : IDisposable
{
    protected const string ForeignLine = "10.1.2.3 intranet.local";

    protected TestEnvironment()
    {
        // DataDirectory's initializer runs before this body, so the folder already exists when the
        // variables and the hosts file are set.
        Environment.SetEnvironmentVariable("GAMBLINGBLOCKER_DATA_DIR", DataDirectory);
        Environment.SetEnvironmentVariable("GAMBLINGBLOCKER_HOSTS_FILE", HostsFile);
        File.WriteAllText(HostsFile, "127.0.0.1 localhost\n" + ForeignLine + "\n");
    }

    protected string DataDirectory { get; } = Directory.CreateTempSubdirectory("gb-test").FullName;
    protected string HostsFile => Path.Combine(DataDirectory, "hosts");
    protected IHost? Service { get; private set; }

    protected BlockerEngine NewEngine() => new(NullLogger<BlockerEngine>.Instance);

    protected async Task StartServiceAsync()
    {
        var builder = Host.CreateApplicationBuilder();
        builder.Services.AddSingleton<BlockerEngine>();
        builder.Services.AddHostedService<Worker>();
        builder.Services.AddHostedService<PipeServer>();
        builder.Services.AddHostedService<BlockedPageServer>();
        builder.Services.AddHostedService<HttpsBlockedPageServer>();
        builder.Services.AddHostedService<RemoteUpdateWorker>();
        Service = builder.Build();
        await Service.StartAsync();
    }

    public void Dispose()
    {
        // Service is null when a test never called StartServiceAsync, and then only the folder is
        // removed.
        Service?.StopAsync().GetAwaiter().GetResult();
        Service?.Dispose();
        Directory.Delete(DataDirectory, true);
    }
}

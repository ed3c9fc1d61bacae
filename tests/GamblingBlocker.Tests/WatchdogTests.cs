/*
 * Runs the watchdog worker with lock mode Password saved and a PATH that puts the stubs folder
 * first, so the sc found there is run instead of the system one. The test then reads the file
 * named by SC_EXE_LOG for its calls and expects sdset on both services.
 */
using GamblingBlocker.Core;
using Microsoft.Extensions.Logging.Abstractions;

namespace GamblingBlocker.Tests;

public class WatchdogTests : TestEnvironment
{
    [Fact]
    public async Task LockMode_LocksBothServicesOnTheNextCheck()
    {
        string stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));
        string log = Path.Combine(DataDirectory, "sc.log");
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("SC_EXE_LOG", log);
        ConfigStore.Save(new BlockerConfig { LockMode = LockMode.Password });
        using var watchdog = new Watchdog.Worker(NullLogger<Watchdog.Worker>.Instance);

        await watchdog.StartAsync(CancellationToken.None);
        // The 16-second wait has to reach the watchdog's next check.
        await Task.Delay(TimeSpan.FromSeconds(16));
        await watchdog.StopAsync(CancellationToken.None);

        var calls = File.ReadAllText(log);
        Assert.Contains("sdset GamblingBlockerService", calls);
        Assert.Contains("sdset GamblingBlockerWatchdog", calls);
    }
}

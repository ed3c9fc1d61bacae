/*
 * Hosts Worker in a generic host that runs as the Windows service GamblingBlockerWatchdog.
 */
using GamblingBlocker.Watchdog;
using Microsoft.Extensions.Hosting;

var builder = Host.CreateApplicationBuilder(args);
// This name must match the one Worker passes to ServiceAcl for self-protection.
builder.Services.AddWindowsService(options => options.ServiceName = "GamblingBlockerWatchdog");
builder.Services.AddHostedService<Worker>();

var host = builder.Build();
host.Run();

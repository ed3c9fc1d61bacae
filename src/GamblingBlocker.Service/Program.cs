/*
 * Runs the blocker as a Windows service under a fixed name. It registers BlockerEngine as a shared
 * singleton and five hosted services, which start when the host runs.
 */
using GamblingBlocker.Service;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

var builder = Host.CreateApplicationBuilder(args);

builder.Services.AddWindowsService(options =>
{
    options.ServiceName = "GamblingBlockerService";
});

builder.Services.AddSingleton<BlockerEngine>();
builder.Services.AddHostedService<Worker>();
builder.Services.AddHostedService<PipeServer>();
builder.Services.AddHostedService<BlockedPageServer>();
builder.Services.AddHostedService<HttpsBlockedPageServer>();
builder.Services.AddHostedService<RemoteUpdateWorker>();

var host = builder.Build();
host.Run();

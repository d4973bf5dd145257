/*
 * Starts a test host with logging providers removed and a singleton Inbox registered before the
 * test's own configuration runs, returning it already started.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Solo.Connect.Tests;

internal static class Hosts
{
    public static readonly TimeSpan Period = TimeSpan.FromMilliseconds(50);

    public static async Task<IHost> Start(Action<IServiceCollection> configure)
    {
        var builder = Host.CreateApplicationBuilder();
        builder.Logging.ClearProviders();
        builder.Services.AddSingleton<Inbox>();
        configure(builder.Services);

        var host = builder.Build();
        await host.StartAsync();
        return host;
    }
}

/*
 * Runs each transport end to end against the fixtures. The test transport hands messages straight
 * to handlers, the in-memory transport queues them for a poller, the folder transport writes and
 * reads package files, and the web transport posts to a webhook. Tests await the Inbox instead of
 * sleeping, and polling transports use the short Hosts.Period so they act well within the Inbox's
 * wait.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Testing;
using Solo.Connect.Serialization;

namespace Solo.Connect.Tests;

public class TransportTests
{
    [Fact]
    public async Task TestTransport_HandsMessageToItsHandler_AndDropsOneWithout()
    {
        using var host = await Hosts.Start(x => x
            .AddConnector<TestConnector>()
            .UseTestTransport()
            .AddMessagesAndHandlersFrom(typeof(TestConnector).Assembly));
        var connector = host.Services.GetRequiredService<TestConnector>();

        // Unhandled has no handler; sending it first checks that Send neither throws nor holds up
        // the next message.
        await connector.Send(new Unhandled());
        await connector.Send(new Ping { Text = "direct" });

        Assert.Equal("direct", (await host.Services.GetRequiredService<Inbox>().Next<Ping>()).Text);
    }

    [Fact]
    public async Task InMemoryTransport_PollerHandlesWhatSendQueued()
    {
        using var host = await Hosts.Start(x => x
            .AddConnector<TestConnector>(o => o.HandlingPeriod = Hosts.Period)
            .UseInMemoryTransport(o => o.IncomingQueue = o.OutgoingQueue)
            .AddMessagesAndHandlersFrom(typeof(TestConnector).Assembly));

        await host.Services.GetRequiredService<TestConnector>().Send(new Ping { Text = "queued" });

        Assert.Equal("queued", (await host.Services.GetRequiredService<Inbox>().Next<Ping>()).Text);
    }

    [Fact]
    public async Task FolderTransport_WritesPackageFile_AndHandlesIncomingOldestFirst_KeepingBrokenOne_AndLogsMissingFolder()
    {
        var outgoing = Directory.CreateTempSubdirectory().FullName;
        var incoming = Directory.CreateTempSubdirectory().FullName;
        // Files are completed in staging so incoming only ever sees whole files.
        var staging = Directory.CreateTempSubdirectory().FullName;
        var businessProcessId = Guid.NewGuid();
        // Fake logging keeps records in memory so the missing-folder error can be found later.
        using var host = await Hosts.Start(x => x
            .AddFakeLogging()
            .AddConnector<TestConnector>(o => o.HandlingPeriod = Hosts.Period)
            .UseFolderTransport(o =>
            {
                o.OutgoingFolderPath = outgoing;
                o.IncomingFolderPath = incoming;
            })
            .AddMessagesAndHandlersFrom(typeof(TestConnector).Assembly));
        var serializer = host.Services.GetRequiredService<IJsonPackageSerializer>();

        await host.Services.GetRequiredService<TestConnector>().Send(new Ping { Text = "sent" }, businessProcessId);

        // Send has written exactly one file, named after the package Id, by the time it returns.
        var sent = Assert.Single(Directory.GetFiles(outgoing));
        await using (var stream = File.OpenRead(sent))
        {
            var package = await serializer.DeserializeAsync(stream, CancellationToken.None);
            Assert.Equal($"{package.Id}.json", Path.GetFileName(sent));
            Assert.Equal(businessProcessId, package.BusinessProcessId);
        }

        // Written oldest first, a file system tick apart, under names in the other order, then moved in whole.
        await File.WriteAllTextAsync(Path.Combine(staging, "c.json"), "not a package");
        foreach (var (name, text) in new[] { ("b.json", "first"), ("a.json", "second") })
        {
            await Task.Delay(20);
            await using var file = File.Create(Path.Combine(staging, name));
            await serializer.Serialize(new Package { Id = Guid.NewGuid(), Time = DateTime.Now, Message = new Ping { Text = text } }).CopyToAsync(file);
        }
        // The broken c.json arrives first; the test expects it neither to block the others nor to
        // be removed.
        foreach (var name in new[] { "c.json", "b.json", "a.json" })
        {
            File.Move(Path.Combine(staging, name), Path.Combine(incoming, name));
        }

        var inbox = host.Services.GetRequiredService<Inbox>();
        // b.json, written first, must come before a.json even though a.json sorts first by name.
        Assert.Equal("first", (await inbox.Next<Ping>()).Text);
        Assert.Equal("second", (await inbox.Next<Ping>()).Text);
        // Handled files leave the folder; wait up to a hundred periods until only the broken one
        // remains.
        for (var i = 0; i < 100 && Directory.GetFiles(incoming).Length > 1; i++)
        {
            await Task.Delay(Hosts.Period);
        }
        Assert.Equal("c.json", Path.GetFileName(Assert.Single(Directory.GetFiles(incoming))));

        // Removing the incoming folder under the running poller should produce a logged error.
        Directory.Delete(incoming, true);
        var logs = host.Services.GetFakeLogCollector();
        // Polls the log snapshot for up to a hundred periods until a DirectoryNotFoundException
        // appears.
        for (var i = 0; i < 100 && logs.GetSnapshot().All(x => x.Exception is not DirectoryNotFoundException); i++)
        {
            await Task.Delay(Hosts.Period);
        }
        Assert.Contains(logs.GetSnapshot(), x => x.Level == LogLevel.Error && x.Exception is DirectoryNotFoundException);
    }

    [Fact]
    public async Task WebTransport_PostsToWebHook_And400FromHandlerMakesSendThrow()
    {
        // Port 0 lets the OS pick a free port; stopping the listener right away frees it for the
        // web app.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        listener.Stop();

        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        builder.Services.AddSingleton<Inbox>();
        builder.Services
            .AddConnector<TestConnector>()
            .UseWebTransport(o =>
            {
                o.Host = url;
                o.WebHookUrlPath = "/send";
            })
            .AddMessagesAndHandlersFrom(typeof(TestConnector).Assembly);
        await using var app = builder.Build();
        // Wires the connector into the app before it starts, as the example program does.
        app.UseConnector<TestConnector>();
        await app.StartAsync();
        var connector = app.Services.GetRequiredService<TestConnector>();

        // The post goes to this same app's /send path, where the handler records the Ping.
        await connector.Send(new Ping { Text = "posted" });
        Assert.Equal("posted", (await app.Services.GetRequiredService<Inbox>().Next<Ping>()).Text);

        // RejectedHandler's exception must come back as status 400 and surface from Send as
        // HttpRequestException.
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => connector.Send(new Rejected()));
        Assert.Equal(HttpStatusCode.BadRequest, error.StatusCode);
    }

    [Fact]
    public async Task Poller_OfConnectorWithoutHandlers_StopsAtOnce()
    {
        // No AddMessagesAndHandlersFrom call, so this connector has no handlers at all.
        using var host = await Hosts.Start(x => x.AddConnector<TestConnector>().UseInMemoryTransport(_ => { }));

        // Takes the poller to be the single BackgroundService among the hosted services.
        var poller = host.Services.GetServices<IHostedService>().OfType<BackgroundService>().Single();

        // Finishing within five seconds shows the poller returned instead of looping; a timeout
        // throws and fails the test.
        await poller.ExecuteTask!.WaitAsync(TimeSpan.FromSeconds(5));
    }
}

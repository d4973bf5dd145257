/*
 * Checks how message and handler registration picks types from an assembly. The builder returned
 * by AddConnector registers only the handlers for its own connector, while the same call on the
 * service collection registers every handler it finds. A namespace prefix makes a type that is not
 * an IMessage, such as Note, known to the JSON serializer.
 */
using Microsoft.Extensions.DependencyInjection;
using Solo.Connect.Serialization;
using Solo.Connect.Tests.Plain;

namespace Solo.Connect.Tests;

public class DiscoveryTests
{
    [Fact]
    public void Builder_TakesOnlyItsOwnConnectorsHandlers_ServicesTakeAll()
    {
        var services = new ServiceCollection();

        services.AddConnector<TestConnector>().AddMessagesAndHandlersFrom(typeof(TestConnector).Assembly);

        Assert.Contains(services, x => x.ServiceType == typeof(IMessageHandler<Ping, TestConnector>));
        // OtherPingHandler serves OtherConnector, so the TestConnector builder leaves it out.
        Assert.DoesNotContain(services, x => x.ServiceType == typeof(IMessageHandler<OtherPing, OtherConnector>));

        services.AddMessagesAndHandlersFrom(typeof(TestConnector).Assembly);

        Assert.Contains(services, x => x.ServiceType == typeof(IMessageHandler<OtherPing, OtherConnector>));
    }

    [Fact]
    public async Task NamespacePrefix_AddsThatNamespacesMessageTypes()
    {
        var services = new ServiceCollection();
        services.AddConnector<TestConnector>().UseTestTransport();
        services.AddMessagesAndHandlersFrom("Solo.Connect.Tests.Plain", typeof(TestConnector).Assembly);
        var serializer = services.BuildServiceProvider().GetRequiredService<IJsonPackageSerializer>();

        // Note does not implement IMessage, so this round trip depends on the namespace
        // registration above.
        var package = new Package { Id = Guid.NewGuid(), Time = DateTime.Now, Message = new Note { Text = "plain" } };
        var read = await serializer.DeserializeAsync(serializer.Serialize(package), CancellationToken.None);

        Assert.Equal("plain", Assert.IsType<Note>(read.Message).Text);
    }
}

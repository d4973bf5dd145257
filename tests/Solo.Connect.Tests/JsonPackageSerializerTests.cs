/*
 * Tests the JSON package serializer built from a TestConnector registration. A package round-trips
 * its Id, BusinessProcessId and message, with the message type written as a short $type
 * discriminator. A message holding another IMessage still reaches its handler, and input lacking
 * Id or $type, or naming an unknown type, is refused.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Solo.Connect.Serialization;

namespace Solo.Connect.Tests;

public class JsonPackageSerializerTests
{
    /// <summary>
    /// Builds a fresh container on each call, so tests share no serializer state.
    /// </summary>
    private static IJsonPackageSerializer Serializer()
    {
        var services = new ServiceCollection();
        services.AddConnector<TestConnector>().UseTestTransport().AddMessagesAndHandlersFrom(typeof(TestConnector).Assembly);
        return services.BuildServiceProvider().GetRequiredService<IJsonPackageSerializer>();
    }

    [Fact]
    public async Task RoundTripsTypeAndBusinessProcessId()
    {
        var serializer = Serializer();
        var package = new Package { Id = Guid.NewGuid(), BusinessProcessId = Guid.NewGuid(), Time = DateTime.Now, Message = new Ping { Text = "json" } };

        using var written = new MemoryStream();
        serializer.Serialize(package).CopyTo(written);
        using var json = JsonDocument.Parse(written.ToArray());
        // ToArray copied the bytes for parsing; the stream itself sits at its end and must be
        // rewound before reading.
        written.Position = 0;
        var read = await serializer.DeserializeAsync(written, CancellationToken.None);

        // The discriminator is the bare class name, not a namespace-qualified one.
        Assert.Equal("Ping", json.RootElement.GetProperty("Message").GetProperty("$type").GetString());
        Assert.Equal(package.Id, read.Id);
        Assert.Equal(package.BusinessProcessId, read.BusinessProcessId);
        Assert.Equal("json", Assert.IsType<Ping>(read.Message).Text);
    }

    [Fact]
    public async Task MessageWithIMessageMember_ReachesItsHandler_BesideMessageTypesThatAreNotIMessage()
    {
        using var host = await Hosts.Start(x =>
        {
            x.AddConnector<TestConnector>().UseTestTransport().AddMessagesAndHandlersFrom(typeof(TestConnector).Assembly);
            // Also registers Note, which is not an IMessage, so delivery is checked with such
            // types known.
            x.AddMessagesAndHandlersFrom("Solo.Connect.Tests.Plain", typeof(TestConnector).Assembly);
        });

        await host.Services.GetRequiredService<TestConnector>().Send(new Envelope { Inner = new Ping { Text = "inner" } });

        var envelope = await host.Services.GetRequiredService<Inbox>().Next<Envelope>();
        Assert.Equal("inner", Assert.IsType<Ping>(envelope.Inner).Text);
    }

    [Theory]
    [InlineData("""{ "Id": "0e4b3a9c-5f7e-4d8a-9b1c-2a3d4e5f6a7b", "Time": "2026-01-01T00:00:00", "Message": { "Text": "x" } }""")]
    [InlineData("""{ "Id": "0e4b3a9c-5f7e-4d8a-9b1c-2a3d4e5f6a7b", "Time": "2026-01-01T00:00:00", "Message": { "$type": "Nothing", "Text": "x" } }""")]
    [InlineData("""{ "Time": "2026-01-01T00:00:00", "Message": { "$type": "Ping", "Text": "x" } }""")]
    public async Task RefusesPackageWithoutTypeOrWithUnknownTypeOrWithoutId(string json)
    {
        var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(json));

        // Any exception type passes; the test only requires deserializing to fail.
        await Assert.ThrowsAnyAsync<Exception>(() => Serializer().DeserializeAsync(stream, CancellationToken.None));
    }
}

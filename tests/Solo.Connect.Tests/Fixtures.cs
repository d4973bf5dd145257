/*
 * Shared fixtures: two connectors, message types that each exercise one path, and their handlers.
 * InboxHandler records Ping, Envelope and Document in the singleton Inbox that Hosts registers, so
 * tests await arrivals in order. RejectedHandler throws, Unhandled has no handler, and OtherPing
 * belongs to the other connector.
 */
using System.Threading.Channels;
using Solo.Connect.Transport;

namespace Solo.Connect.Tests;

internal sealed class TestConnector : Connector
{
    public TestConnector(ConnectorOptions<TestConnector> options, IServiceProvider serviceProvider)
        : base(options, serviceProvider)
    {
    }
}

internal sealed class OtherConnector : Connector
{
    public OtherConnector(ConnectorOptions<OtherConnector> options, IServiceProvider serviceProvider)
        : base(options, serviceProvider)
    {
    }
}

internal sealed class Ping : IMessage
{
    public string Text { get; set; } = "";
}

/// <summary>
/// Its member is typed IMessage, so a round trip must keep the inner message's concrete type.
/// </summary>
internal sealed class Envelope : IMessage
{
    public IMessage? Inner { get; set; }
}

/// <summary>
/// Its body travels as a zip attachment in ZipPackageSerializerTests rather than inside the JSON.
/// </summary>
internal sealed class Document : IMessage
{
    public byte[]? Body { get; set; }
}

internal sealed class Rejected : IMessage
{
}

internal sealed class Unhandled : IMessage
{
}

internal sealed class OtherPing : IMessage
{
}

/// <summary>
/// Puts each message it handles into the <see cref="Inbox"/>.
/// </summary>
internal sealed class InboxHandler :
    IMessageHandler<Ping, TestConnector>,
    IMessageHandler<Envelope, TestConnector>,
    IMessageHandler<Document, TestConnector>
{
    private readonly Inbox _inbox;

    public Task Handle(Ping message, CancellationToken ct)
    {
        return Add(message);
    }

    public Task Handle(Envelope message, CancellationToken ct)
    {
        return Add(message);
    }

    public Task Handle(Document message, CancellationToken ct)
    {
        return Add(message);
    }

    /// <summary>
    /// Shared by all three Handle overloads; completes at once because writing to the Inbox does
    /// not wait.
    /// </summary>
    private Task Add(object message)
    {
        _inbox.Add(message);
        return Task.CompletedTask;
    }

    public InboxHandler(Inbox inbox)
    {
        _inbox = inbox;
    }
}

internal sealed class RejectedHandler : IMessageHandler<Rejected, TestConnector>
{
    public Task Handle(Rejected message, CancellationToken ct)
    {
        // The web transport test expects this exception to reach the sender as HTTP 400.
        throw new ConnectorValidationException("rejected");
    }
}

/// <summary>
/// Bound to OtherConnector, so only registration on the service collection itself picks it up.
/// </summary>
internal sealed class OtherPingHandler : IMessageHandler<OtherPing, OtherConnector>
{
    public Task Handle(OtherPing message, CancellationToken ct)
    {
        return Task.CompletedTask;
    }
}

/// <summary>
/// What the handlers got, in order; <see cref="Next"/> waits for the next one, at most ten seconds.
/// </summary>
internal sealed class Inbox
{
    /// <summary>
    /// Unbounded and never completed, so TryWrite in Add does not fail for lack of room.
    /// </summary>
    private readonly Channel<object> _messages = Channel.CreateUnbounded<object>();

    public void Add(object message)
    {
        _messages.Writer.TryWrite(message);
    }

    public async Task<T> Next<T>()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // A timeout makes ReadAsync throw OperationCanceledException, and a message of another
        // type fails through Assert.IsType.
        return Assert.IsType<T>(await _messages.Reader.ReadAsync(timeout.Token));
    }
}

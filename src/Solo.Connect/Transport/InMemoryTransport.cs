/*
 * Queue-based transport. Send puts the package stream on the outgoing queue, and Receive empties
 * the incoming queue, handling the streams one at a time. The queues belong to the options object,
 * so any code holding that object can feed or read them.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;

namespace Solo.Connect.Transport;

internal sealed class InMemoryTransport<T> : ITransport<T> where T : Connector
{
    private readonly InMemoryTransportOptions<T>  _options;
    private readonly PackageHandler<T>      _packageHandler;

    internal async Task Receive(CancellationToken ct)
    {
        while (_options.IncomingQueue.TryDequeue(out var stream))
        {
            // An exception here leaves the loop. The stream that failed has already been dequeued,
            // and later streams remain in the queue.
            await _packageHandler.Handle(stream, ct);
        }
    }

    public Task Send(Package package, Stream packageStream)
    {
        // The stream object itself is queued without being read, so the reader of the queue gets
        // it at whatever position it was in.
        _options.OutgoingQueue.Enqueue(packageStream);
        return Task.CompletedTask;
    }

    public InMemoryTransport(InMemoryTransportOptions<T> options, PackageHandler<T> packageHandler)
    {
        _options = options;
        _packageHandler = packageHandler;
    }
}

public class InMemoryTransportOptions<T> : ITransportOptions<T> where T : Connector
{
    public ConcurrentQueue<Stream> IncomingQueue { get; set; } = new();
    public ConcurrentQueue<Stream> OutgoingQueue { get; set; } = new();
}

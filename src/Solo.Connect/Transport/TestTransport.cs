/*
 * Transport that delivers a sent package to this process's own package handler instead of an
 * outside channel. Send first checks that a handler wrapper exists for the message type and
 * connector. If one exists it handles the stream at once with no cancellation token; otherwise it
 * only logs.
 */
using Microsoft.Extensions.Logging;

namespace Solo.Connect.Transport;

internal sealed class TestTransport<TConnector> : ITransport<TConnector> where TConnector : Connector
{
    private readonly PackageHandler<TConnector>     _packageHandler;
    private readonly ILogger                        _logger;
    private readonly IServiceProvider               _serviceProvider;

    public async Task Send(Package package, Stream packageStream)
    {
        var messageHandler = Resolve(package);
        if (messageHandler == null)
        {
            _logger.LogInformation("No registered handler for message type {MessageType}", package.Message.GetType().Name);
            return;
        }

        // The stream must be positioned at the start of the serialized package, because the
        // handler deserializes it again.
        await _packageHandler.Handle(packageStream, CancellationToken.None);
    }

    private MessageHandlerWrapper? Resolve(Package package)
    {
        // This is the same lookup PackageHandler performs, so a missing handler is logged here
        // instead of reaching that method's exception.
        var wrapperType = typeof(MessageHandlerWrapper<,>).MakeGenericType(package.Message.GetType(), typeof(TConnector));
        return _serviceProvider.GetService(wrapperType) as MessageHandlerWrapper;
    }

    public TestTransport(ILogger<TestTransport<TConnector>> logger, IServiceProvider serviceProvider, PackageHandler<TConnector> packageHandler)
    {
        _logger = logger;
        _serviceProvider = serviceProvider;
        _packageHandler = packageHandler;
    }
}

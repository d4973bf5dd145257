/*
 * Deserializes a package from a stream and opens a log scope holding its id and, when present, its
 * business process id. It then dispatches the message to a handler wrapper taken from the service
 * provider, found by closing MessageHandlerWrapper<,> over the message's runtime type and
 * TConnector. The handler runs inside a new DI scope that is disposed after it finishes. Handler
 * exceptions are logged and rethrown to the transport that called Handle.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Solo.Connect.Serialization;

namespace Solo.Connect
{
public sealed class PackageHandler<TConnector> where TConnector : Connector
{
    private readonly IPackageSerializer _packageSerializer;
    private readonly ILogger _logger;
    private readonly IServiceProvider _serviceProvider;

    public async Task Handle(Stream packageStream, CancellationToken ct)
    {
        Package package = await _packageSerializer.DeserializeAsync(packageStream, ct);

        var logScopeData = new Dictionary<string, object>
        {
            ["PackageId"] = package.Id,
        };

        if (package.BusinessProcessId is { } id)
        {
            logScopeData["BusinessProcessId"] = id.ToString("D");
        }
        
        using var _ = _logger.BeginScope(logScopeData);
        
        MessageHandlerWrapper? messageHandler = Resolve(package);

        // Having no wrapper registered for this message and connector pair ends in an exception
        // with no message text.
        if (messageHandler == null)
        {
            throw new InvalidOperationException();
        }

        using IServiceScope scope = _serviceProvider.CreateScope();

        try
        {
            await messageHandler.Handle(package.Message, scope.ServiceProvider, ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "{Connector} exception while message handling. PackageId: '{PackageId}'", GetType().Name, package.Id);
            throw;
        }
    }

    private MessageHandlerWrapper? Resolve(Package package)
    {
        // The lookup uses the exact runtime type, so a wrapper registered for a base type or
        // interface is not found.
        var wrapperType = typeof(MessageHandlerWrapper<,>).MakeGenericType(package.Message.GetType(), typeof(TConnector));

        return _serviceProvider.GetService(wrapperType) as MessageHandlerWrapper;
    }

    public PackageHandler(ConnectorOptions<TConnector> connectorOptions, ILogger<PackageHandler<TConnector>> logger, IServiceProvider serviceProvider)
    {
        // The serializer (JSON, zip or another) is chosen from this connector's options.
        _packageSerializer = serviceProvider.GetPackageSerializer(connectorOptions);
        _logger = logger;
        _serviceProvider = serviceProvider;
    }
}
}

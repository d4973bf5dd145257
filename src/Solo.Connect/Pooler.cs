/*
 * Background service that calls a receive delegate for connector T over and over, waiting
 * HandlingPeriod between calls until the host's token is cancelled. It stops at once if no
 * descriptor for T has a handler type. An exception from a receive call is logged and the loop
 * goes on to the next period.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Solo.Connect;

internal sealed class Pooler<T> : BackgroundService where T : Connector
{
    private readonly ILogger _logger;
    private readonly ConnectorOptions _options;
    /// <summary>
    /// Computed once in the constructor, so descriptors added later are not taken into account.
    /// </summary>
    private readonly bool _connectorHasMessageHandlers;
    
    private readonly Func<CancellationToken, Task> _receive;

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        _logger.LogInformation("Connector worker {Connector} started", typeof(T).Name);
        if (_connectorHasMessageHandlers == false)
        {
            _logger.LogInformation("No handlers registered for {Connector}, connector worker finished", typeof(T).Name);
            return;
        }
        await HandlePeriodically(ct);
        
        // Reached only when the loop condition sees the cancellation. If cancellation happens
        // during Task.Delay, OperationCanceledException leaves ExecuteAsync before this line.
        _logger.LogInformation("Connector worker {Connector} finished", typeof(T).Name);
    }

    private async Task HandlePeriodically(CancellationToken ct)
    {
        while (ct.IsCancellationRequested == false)
        {
            try
            {
                await _receive(ct);
            }
            catch (Exception e)
            {
                // The catch takes every exception, including cancellation thrown from inside
                // _receive. The Delay that follows then throws at once because the token is
                // already cancelled.
                _logger.LogError(e, "Connector worker {Connector} cant receive packages", typeof(T).Name);
            }
            
            _logger.LogInformation("Waiting {Period} for next message handling", _options.HandlingPeriod);
            await Task.Delay(_options.HandlingPeriod, ct);
        }
    }

    public Pooler(Func<CancellationToken, Task> receive, ConnectorOptions<T> options, ILogger<Pooler<T>> logger,
        IEnumerable<MessageDescriptor> messageDescriptors)
    {
        _logger = logger;
        _options = options;
        _receive = receive;
        _connectorHasMessageHandlers = messageDescriptors
            .Where(x => x.ConnectorType == typeof(T))
            .Any(x => x.HandlerType != null);
    }
}

/*
 * Contract for asynchronously handling one message type on behalf of a Connector subtype.
 */
namespace Solo.Connect;

public interface IMessageHandler<in TMessage, TConnector>
    where TMessage : new()
    where TConnector : Connector
{
    Task Handle(TMessage message, CancellationToken ct);
}

/*
 * Contract for sending a Package with its stream; the generic form binds a transport to a
 * Connector subtype.
 */
namespace Solo.Connect.Transport;

public interface ITransport
{
    Task Send(Package package, Stream packageStream);
}

public interface ITransport<TConnector> : ITransport
    where TConnector : Connector
{
}

/*
 * Empty interface tying a transport's options to one connector type through TConnector.
 */
namespace Solo.Connect.Transport;

public interface ITransportOptions<TConnector>
    where TConnector : Connector
{
}

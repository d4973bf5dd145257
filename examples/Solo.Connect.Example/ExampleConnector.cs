/*
 * Example connector type; its constructor only forwards typed options and services to Connector.
 */
namespace Solo.Connect.Example;

public class ExampleConnector : Connector
{
    public ExampleConnector(ConnectorOptions<ExampleConnector> options, IServiceProvider serviceProvider)
        : base(options, serviceProvider)
    {
    }
}

/*
 * Settings for the web transport, and an exception type for connector validation errors.
 */
namespace Solo.Connect.Transport;

public class WebTransportOptions<T> : ITransportOptions<T> where T : Connector
{
    public string Host { get; set; } = null!;
	
    public string WebHookUrlPath { get; set; } = null!;
    /// <summary>
    /// Sent as a ConnectorName header only when it is not blank.
    /// </summary>
    public string? ConnectorName { get; set; }
}

public class ConnectorValidationException : Exception
{
    public ConnectorValidationException(string? message=null, Exception? innerException=null) 
        : base(message, innerException)
    {}
}

namespace Solo.Connect.Transport;

public interface ITransport
{
    Task Send(Package package, Stream packageStream);
}

/*
 * Handles each Greeting sent through ExampleConnector by writing its text to the console, then
 * completes at once.
 */
namespace Solo.Connect.Example;

public class GreetingHandler : IMessageHandler<Greeting, ExampleConnector>
{
    public Task Handle(Greeting message, CancellationToken ct)
    {
        Console.WriteLine(message.Text);

        return Task.CompletedTask;
    }
}

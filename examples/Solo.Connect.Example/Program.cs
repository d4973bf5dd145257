using Solo.Connect;
using Solo.Connect.Example;

var builder = WebApplication.CreateBuilder();
// Used both to listen and to send. It defaults to a loopback port.
var url = builder.Configuration["ExampleUrl"] ?? "http://127.0.0.1:5080/";

builder.WebHost.UseUrls(url);
builder.Logging.SetMinimumLevel(LogLevel.Warning);

builder.Services
    .AddConnector<ExampleConnector>()
    .UseWebTransport(x =>
    {
        // The same address the host listens on, so each send comes back to this app.
        x.Host = url;
        x.WebHookUrlPath = "/send";
    })
    .AddMessagesAndHandlersFrom(typeof(ExampleConnector).Assembly);

var app = builder.Build();
app.UseConnector<ExampleConnector>();
// Started before sending, since the webhook must already be listening.
await app.StartAsync();

// The web transport answers once the handler is done, so each Send returns after its message is handled.
var connector = app.Services.GetRequiredService<ExampleConnector>();
foreach (var text in args)
{
    await connector.Send(new Greeting { Text = text });
}

await app.StopAsync();

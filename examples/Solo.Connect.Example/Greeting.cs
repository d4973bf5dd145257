/*
 * Message type the example sends, carrying one text that defaults to empty.
 */
namespace Solo.Connect.Example;

public class Greeting : IMessage
{
    public string Text { get; set; } = "";
}

/*
 * Plain class that does not implement IMessage, used by the namespace registration tests.
 */
namespace Solo.Connect.Tests.Plain;

internal sealed class Note
{
    public string Text { get; set; } = "";
}

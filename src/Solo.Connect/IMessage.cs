/*
 * Empty marker interface that every message type in this document implements.
 */
namespace Solo.Connect;

public interface IMessage
{
}

/*
 * Folder paths the folder transport reads incoming packages from and writes outgoing ones to.
 */
namespace Solo.Connect.Transport;

public class FolderTransportOptions<T> : ITransportOptions<T> where T : Connector
{
    public string   IncomingFolderPath { get; set; } = null!;
    public string   OutgoingFolderPath { get; set; } = null!;
}

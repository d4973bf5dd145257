/*
 * Checks that a ZipPackageSerializer subclass chosen with UsePackageSerializer carries a
 * document's body as a separate zip entry over the folder transport. DocumentZipSerializer moves
 * the body out of the message before the JSON is written and puts it back after reading, so
 * package.json holds no body while the handler still receives it.
 */
using System.IO.Compression;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Solo.Connect.Serialization;

namespace Solo.Connect.Tests;

/// <summary>
/// Carries a document's body as the attachment body.bin beside the message.
/// </summary>
internal sealed class DocumentZipSerializer : ZipPackageSerializer
{
    protected override List<FileDTO> ExtractAttachments(object message)
    {
        var document = (Document)message;
        var files = new List<FileDTO> { new() { FileName = "body.bin", FileBody = document.Body! } };
        // Clearing the body keeps the bytes out of the JSON written beside the attachment.
        document.Body = null;
        return files;
    }

    /// <summary>
    /// Single throws unless exactly one file is named body.bin.
    /// </summary>
    protected override void RestoreAttachments(object message, IReadOnlyCollection<FileDTO> files)
    {
        ((Document)message).Body = files.Single(x => x.FileName == "body.bin").FileBody;
    }

    public DocumentZipSerializer(IJsonPackageSerializer jsonPackageSerializer, ILogger<ZipPackageSerializer> logger)
        : base(jsonPackageSerializer, logger)
    {
    }
}

public class ZipPackageSerializerTests
{
    [Fact]
    public async Task ChosenSubclass_CarriesAttachmentOverFolderTransport()
    {
        var outgoing = Directory.CreateTempSubdirectory().FullName;
        var incoming = Directory.CreateTempSubdirectory().FullName;
        using var host = await Hosts.Start(x => x
            .AddConnector<TestConnector>(o => o.HandlingPeriod = Hosts.Period)
            .UseFolderTransport(o =>
            {
                o.OutgoingFolderPath = outgoing;
                o.IncomingFolderPath = incoming;
            })
            .UsePackageSerializer<DocumentZipSerializer>()
            .AddMessagesAndHandlersFrom(typeof(TestConnector).Assembly));

        await host.Services.GetRequiredService<TestConnector>().Send(new Document { Body = [1, 2, 3] });

        var sent = Assert.Single(Directory.GetFiles(outgoing));
        using (var archive = ZipFile.OpenRead(sent))
        {
            // Order makes the entry check independent of the order inside the archive.
            Assert.Equal(["attachments/body.bin", "package.json"], archive.Entries.Select(x => x.FullName).Order());
            var package = await host.Services.GetRequiredService<IJsonPackageSerializer>()
                .DeserializeAsync(archive.GetEntry("package.json")!.Open(), CancellationToken.None);
            Assert.Equal($"{package.Id}.zip", Path.GetFileName(sent));
            Assert.Null(Assert.IsType<Document>(package.Message).Body);
        }
        // Moving the sent file into incoming makes the same connector read it back through the
        // subclass.
        File.Move(sent, Path.Combine(incoming, Path.GetFileName(sent)));

        Assert.Equal([1, 2, 3], (await host.Services.GetRequiredService<Inbox>().Next<Document>()).Body);
    }
}

/*
 * File-system transport. Receive handles each file in the incoming folder, oldest creation time
 * first, by passing its stream to the package handler. A file is deleted only after it has been
 * handled successfully; on failure the error is logged and the file stays, to be tried again on
 * the next poll. Send writes a package stream to a file in the outgoing folder, named from the
 * package id and the serializer's extension.
 */
using Microsoft.Extensions.Logging;
using Solo.Connect.Serialization;

namespace Solo.Connect.Transport;
internal sealed class FolderTransport<TConnector> : ITransport<TConnector> where TConnector : Connector
{
    private readonly PackageHandler<TConnector> _packageHandler;
    private readonly FolderTransportOptions<TConnector> _options;
    private readonly IPackageSerializer _serializer;
    private readonly ILogger _logger;

    public async Task Receive(CancellationToken ct)
    {
        foreach (var fileInfo in GetIncomingFileInfos())
        {
            try
            {
                // The read stream is disposed before MarkAsHandled, so the file is no longer open
                // when it is deleted.
                await using (var stream = File.OpenRead(fileInfo.FullName))
                {
                    await _packageHandler.Handle(stream, ct);
                }
                await MarkAsHandled(fileInfo);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Cant handle package from {FilePath}", fileInfo.FullName);
            }
        }
    }

    private Task MarkAsHandled( FileInfo fileInfo)
    {
        File.Delete(fileInfo.FullName);
        return Task.CompletedTask;
    }

    public async Task Send(Package package, Stream packageStream)
    {
        var packageFilePath = GetOutgoingFilePath(package);
        await using var fileStream = File.OpenWrite(packageFilePath);
        // Copies from packageStream's current position, so the caller must pass it rewound, as
        // Serialize returns it.
        await packageStream.CopyToAsync(fileStream);
    }

    private IEnumerable<FileInfo> GetIncomingFileInfos()
    {
        var incomingDirectory = new DirectoryInfo(_options.IncomingFolderPath);
        // Lists only top-level files, of any extension.
        return incomingDirectory.EnumerateFiles().OrderBy(x => x.CreationTime);
    }

    private string GetOutgoingFilePath(Package package)
    {
        // A Guid string has no dot, so ChangeExtension just appends one: an id of 1b4e…-e3 with
        // ".json" becomes "1b4e…-e3.json".
        var fileName = Path.ChangeExtension(package.Id.ToString(), _serializer.FileExtension);
        return Path.Combine(_options.OutgoingFolderPath, fileName);
    }

    public FolderTransport(FolderTransportOptions<TConnector> transportOptions,
        ConnectorOptions<TConnector> connectorOptions, IServiceProvider serviceProvider,
        ILogger<FolderTransport<TConnector>> logger, PackageHandler<TConnector> packageHandler)
    {
        _options = transportOptions;
        _serializer = serviceProvider.GetPackageSerializer(connectorOptions);
        _logger = logger;
        _packageHandler = packageHandler;
    }
}

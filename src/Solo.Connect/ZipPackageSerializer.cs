/*
 * Serializer that stores a package as a zip archive: the package JSON goes in "package.json" and
 * any attachments go under an "attachments" folder, and both are read back the same way.
 * Subclasses take binary data out of the message and put it back through ExtractAttachments and
 * RestoreAttachments. On write, attachments are extracted before the JSON is produced and then
 * restored, so the caller's message ends as it was.
 */
using System.IO.Compression;
using Microsoft.Extensions.Logging;
using Solo.Connect.Serialization;

namespace Solo.Connect
{
public class ZipPackageSerializer : IPackageSerializer
{
    protected class FileDTO
    {
        public string FileName { get; init; } = null!;
        public byte[] FileBody { get; init; } = null!;
    }
    
    public string FileExtension => ".zip";

    private readonly ILogger _logger;
    private readonly IJsonPackageSerializer _jsonPackageSerializer;

    public Stream Serialize(Package package)
    {
        var result = MakeArchive(package);
        // Rewound because writing the archive leaves the position at the end.
        result.Seek(0, SeekOrigin.Begin);
        return result;
    }

    public async Task<Package> DeserializeAsync(Stream stream, CancellationToken ct)
    {
        return await ParseArchive(stream, ct);
    }

    private MemoryStream MakeArchive(Package package)
    {
        var result = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the archive is disposed. Disposal happens
        // when MakeArchive exits and is what writes the central directory, so the archive is
        // complete before Serialize rewinds it.
        using var archive = new ZipArchive(result, ZipArchiveMode.Create, true);
        
        var attachments = ExtractAttachments(package.Message);
        var packageBody = _jsonPackageSerializer.Serialize(package).ReadFully();
        
        AddFileWithNameAndBodyToArchive("package.json", packageBody, archive);
        
        foreach (var attachment in attachments)
        {
            AddFileWithNameAndBodyToArchive(attachment.FileName, attachment.FileBody, archive, "attachments");
        }
        // Restored only after the JSON and the attachment entries have been written.
        RestoreAttachments(package.Message, attachments);
        
        return result;
    }

    private async Task<Package> ParseArchive(Stream archiveStream, CancellationToken ct)
    {
        // leaveOpen is false, so the caller's stream is disposed together with the archive.
        using var archive = new ZipArchive(archiveStream, ZipArchiveMode.Read, false);
        
        // Name ignores folders, so an attachment named package.json also matches. Single throws
        // when there is no match and when there are several.
        var packageEntry = archive.Entries.Single(x => x.Name == "package.json");
        
        var packageEntryStream = packageEntry.Open();
        
        var package = await _jsonPackageSerializer.DeserializeAsync(packageEntryStream, ct);

        var logScopeData = new Dictionary<string, object>
        {
            ["PackageId"] = package.Id,
        };

        if (package.BusinessProcessId is { } id)
        {
            logScopeData["BusinessProcessId"] = id.ToString("D");
        }

        using var _ = _logger.BeginScope(logScopeData);
        
        _logger.LogDebug("Parsing archive with id {PackageId}", package.Id);
        
        // Selected by prefix on the entry's full path; package.json at the root does not match.
        var attachmentsEntries = archive.Entries.Where(x => x.FullName.StartsWith("attachments")).ToList();
        _logger.LogDebug("Found {AttachmentCount} attachments entries", attachmentsEntries.Count);
        
        var attachments = new List<FileDTO>();
        foreach (var attachmentEntry in attachmentsEntries)
        {
            // The whole attachment is read into memory.
            var fileBody = await attachmentEntry.Open().ReadFullyAsync(ct);
            
            attachments.Add(new FileDTO
            {
                FileName = attachmentEntry.Name,
                FileBody = fileBody
            });
            _logger.LogDebug("Parsed {AttachmentName} attachment", attachmentEntry.FullName);
        }

        RestoreAttachments(package.Message, attachments);
        
        return package;
    }

    /// <summary>
    /// Returns dto of message attachments. Used to archive attachments
    /// </summary>
    protected virtual List<FileDTO> ExtractAttachments(object message)
    {
        // The base version returns an empty list, so the archive holds only package.json.
        return new List<FileDTO>();
    }

    /// <summary>
    /// Used to restore message attachments by dto. Used to parse attachments
    /// </summary>
    protected virtual void RestoreAttachments(object message, IReadOnlyCollection<FileDTO> files)
    {
    }
    
    private static void AddFileWithNameAndBodyToArchive(string fileName, byte[] fileBody, ZipArchive archive,
        string? folderPath = null)
    {
        // Without a folder the entry sits at the root. With a folder, "a.pdf" becomes
        // "attachments/a.pdf", using the platform's path separator.
        var path = folderPath == null ? fileName : Path.Combine(folderPath, fileName);
        using (var stream = archive.CreateEntry(path, CompressionLevel.Fastest).Open())
        {
            stream.Write(fileBody);
        }
    }

    public ZipPackageSerializer(IJsonPackageSerializer jsonPackageSerializer, ILogger<ZipPackageSerializer> logger)
    {
        _jsonPackageSerializer = jsonPackageSerializer;
        _logger = logger;
    }
}
}

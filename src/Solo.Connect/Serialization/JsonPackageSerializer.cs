/*
 * JSON serializer for whole packages. It writes indented UTF-8 into a memory stream and reads
 * packages back from any stream. PackageConverter handles the package shape, and
 * JsonMessageTypeResolver handles members declared as IMessage.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace Solo.Connect.Serialization;

internal sealed class JsonPackageSerializer : IJsonPackageSerializer
{
    private readonly JsonSerializerOptions _serializerOptions;
    
    public string FileExtension => ".json";
    
    public Stream Serialize(Package package)
    {
        var json = JsonSerializer.Serialize(package, _serializerOptions);

        // The new MemoryStream starts at position 0, so it can be sent or copied directly. The
        // caller owns its disposal.
        return new MemoryStream(Encoding.UTF8.GetBytes(json));
    }

    public async Task<Package> DeserializeAsync(Stream serializedPackage, CancellationToken ct)
    {
        // The converter either returns a package or throws, so the result is not expected to be
        // null.
        return (await JsonSerializer.DeserializeAsync<Package>(serializedPackage, _serializerOptions, ct))!;
    }

    public JsonPackageSerializer(IEnumerable<MessageDescriptor> descriptors)
    {
        _serializerOptions = new JsonSerializerOptions
        {
            WriteIndented           = true,
            Encoder                 = JavaScriptEncoder.Create(UnicodeRanges.All),
            TypeInfoResolver        = new JsonMessageTypeResolver(descriptors),
        };
        
        _serializerOptions.Converters.Add(new PackageConverter(descriptors));
    }
}

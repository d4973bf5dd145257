/*
 * Contract for turning a Package into a stream and reading it back asynchronously.
 */
namespace Solo.Connect.Serialization;

public interface IPackageSerializer
{
    string FileExtension { get; }

    Stream Serialize(Package package);

    Task<Package> DeserializeAsync(Stream serializedPackage, CancellationToken ct);
}

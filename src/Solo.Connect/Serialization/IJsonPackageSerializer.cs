/*
 * Adds no members to IPackageSerializer; tests resolve the JSON serializer through it.
 */
namespace Solo.Connect.Serialization;

public interface IJsonPackageSerializer : IPackageSerializer
{
}

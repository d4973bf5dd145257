/*
 * Type-info resolver that makes IMessage polymorphic. Each message type from the descriptors that
 * can be assigned to IMessage is registered as a derived type, with its short type name as the
 * "$type" discriminator.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Solo.Connect.Serialization;

internal sealed class JsonMessageTypeResolver : DefaultJsonTypeInfoResolver
{
    private readonly JsonPolymorphismOptions _polymorphismOptions;

    public override JsonTypeInfo GetTypeInfo(Type type, JsonSerializerOptions options)
    {
        var jsonTypeInfo = base.GetTypeInfo(type, options);

        // Applied only when the declared type is exactly IMessage. Members declared as a concrete
        // type or as object get no discriminator from this resolver.
        if (jsonTypeInfo.Type == typeof(IMessage))
        {
            jsonTypeInfo.PolymorphismOptions = _polymorphismOptions;
        }

        return jsonTypeInfo;
    }

    public JsonMessageTypeResolver(IEnumerable<MessageDescriptor> descriptors)
    {
        // Serializing an IMessage whose runtime type is not registered throws. An unrecognized
        // discriminator on input does not throw by itself.
        _polymorphismOptions = new()
        {
            TypeDiscriminatorPropertyName = "$type",
            IgnoreUnrecognizedTypeDiscriminators = true,
            UnknownDerivedTypeHandling = JsonUnknownDerivedTypeHandling.FailSerialization,
        };
        
        // Distinct removes a type that appears in several descriptors, so it is registered only
        // once.
        descriptors
            .Select(x => x.MessageType)
            .Where(x => x.IsAssignableTo(typeof(IMessage)))
            .Distinct()
            .Select(x => new JsonDerivedType(x, x.Name))
            .ToList()
            .ForEach(x => _polymorphismOptions.DerivedTypes.Add(x));
    }
}

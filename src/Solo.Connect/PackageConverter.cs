/*
 * Converts a Package to and from JSON with System.Text.Json. The JSON holds Id, Time, an optional
 * BusinessProcessId and a Message object tagged with a "$type" property that carries the message
 * type's short name. The constructor builds a map from type name to type out of the message
 * descriptors. Read looks up "$type" in that map, drops the tag and deserializes the remaining
 * properties as that concrete type. Write serializes the message by its runtime type and copies
 * its properties after the tag, so Read and Write agree on the tag format.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Solo.Connect;

internal class PackageConverter : JsonConverter<Package>
{
    /// <summary>
    /// Keyed by Type.Name without the namespace. DistinctBy keeps only the first descriptor seen
    /// for each name, so ToDictionary never meets a duplicate key.
    /// </summary>
    private readonly Dictionary<string, Type> _typeMap;

    public PackageConverter(IEnumerable<MessageDescriptor> descriptors)
    {
        _typeMap = descriptors
            .DistinctBy(x => x.MessageType.Name)
            .ToDictionary(x => x.MessageType.Name, x => x.MessageType);
    }
    
    /// <summary>
    /// Each constant's value is its own name ("Id", "Time", "Message"). Read uses these values as
    /// case-sensitive switch labels and Write uses them as property names.
    /// </summary>
    private const string  Id = nameof(Id);
    private const string  Time = nameof(Time);
    private const string Message = nameof(Message);
    
    public override Package Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Ensure that we are at the start of the JSON object
        if (reader.TokenType != JsonTokenType.StartObject)
        {
            throw new JsonException("Expected start of object");
        }

        // Read properties
        Guid?     id = null;
        DateTime? time = null;
        object?   messageObject = null;
        Guid?     businessProcessId = null;
        
        // Each pass reads one property name and then exactly one value. The loop leaves the reader
        // on the package's EndObject token, where a converter's Read must finish.
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject)
            {
                break;
            }

            if (reader.TokenType != JsonTokenType.PropertyName)
            {
                throw new JsonException("Expected property name");
            }

            var propertyName = reader.GetString();
            // Every case below must consume its whole value, so that the next Read lands on the
            // next property name or on EndObject. Skip does this for unknown nested objects and
            // arrays.
            reader.Read(); // Move to the value part of the property
            switch (propertyName)
            {
                case Id:
                    // GetString throws InvalidOperationException if the token is not a string or
                    // null. Guid.Parse throws on null or badly formatted text.
                    id = Guid.Parse(reader.GetString()!); // Assuming Id is serialized as a Guid
                    break;
                case "BusinessProcessId":
                    // A JSON null and a missing property both give null. Otherwise GetGuid needs a
                    // string in a Guid format.
                    businessProcessId = reader.TokenType == JsonTokenType.Null ? null : reader.GetGuid();
                    break;
                case Time:
                    time = JsonSerializer.Deserialize<DateTime>(ref reader, options); // Assuming Time is serialized as a DateTime
                    break;
                case Message:
                    messageObject = DeserializePolymorphicMessage(ref reader, options);
                    break;
                default:
                    reader.Skip(); // Skip unknown properties
                    break;
            }
        }

        // A repeated property overwrites the earlier value. A missing or null Id, Time or Message
        // is reported as ArgumentException, not JsonException.
        if (id.HasValue == false || 
            time.HasValue == false || 
            messageObject == null)
        {
            throw new ArgumentException($"Wrong package structure: {nameof(Message)} - {messageObject}, {nameof(Id)} - {id}, {nameof(Time)} - {time}");
        }

        return new Package
        {
            Id       = id.Value,
            BusinessProcessId = businessProcessId,
            Time     = time.Value,
            Message  = messageObject
        };
    }

    /// <summary>
    /// JsonElement.ParseValue reads the whole message object and moves the reader to its end.
    /// Because of this, "$type" may appear anywhere among the message's properties, not only first.
    /// </summary>
    private object DeserializePolymorphicMessage(ref Utf8JsonReader reader, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartObject)
        {
            throw new JsonException("Message must be a JSON object");
        }
            

        var jsonElement = JsonElement.ParseValue(ref reader);

        if (!jsonElement.TryGetProperty("$type", out var typeProperty))
        {
            throw new JsonException("Missing '$type' property in polymorphic message");
        }

        // GetString throws if "$type" is not a string. A JSON null gives null, which is then
        // reported as an unknown type.
        var typeName = typeProperty.GetString();
        
        if (string.IsNullOrEmpty(typeName) || 
            _typeMap.TryGetValue(typeName, out var type) == false)
        {
            throw new JsonException($"Unknown type name: '{typeName}'");
        }

        // Rebuilds the object with every property except "$type", so the concrete type is
        // deserialized from its own properties only.
        using var memoryStream = new MemoryStream();
        using (var tempWriter = new Utf8JsonWriter(memoryStream))
        {
            tempWriter.WriteStartObject();
            foreach (var property in jsonElement.EnumerateObject())
            {
                if (property.NameEquals("$type")) continue;
                tempWriter.WritePropertyName(property.Name);
                property.Value.WriteTo(tempWriter);
            }
            tempWriter.WriteEndObject();
            tempWriter.Flush();
        }

        var json = Encoding.UTF8.GetString(memoryStream.ToArray());

        // Uses the same options, so converters and the resolver registered there also apply to the
        // message's members.
        return JsonSerializer.Deserialize(json, type, options)!;
    }
    
    /// <summary>
    /// Properties are written in this order: Id, Time, BusinessProcessId (only when set), Message.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, Package value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        
        // Guid.ToString() gives the hyphenated "D" form, which Guid.Parse in Read accepts.
        writer.WriteString(Id, value.Id.ToString());
        // The round-trip "O" format keeps full tick precision and the DateTimeKind suffix, so Read
        // gets back the same value.
        writer.WriteString(Time, value.Time.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        
        // When BusinessProcessId is null the property is left out entirely; Read treats its
        // absence as null.
        if (value.BusinessProcessId is { } businessProcessId)
        {
            writer.WriteString("BusinessProcessId", businessProcessId);
        }

        writer.WritePropertyName(Message);
        WritePolymorphicMessage(writer, value.Message, options);

        writer.WriteEndObject();
    }

    private void WritePolymorphicMessage(Utf8JsonWriter writer, object? value, JsonSerializerOptions options)
    {
        // A null message is written as JSON null, and Read then rejects it because Message must be
        // an object.
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        // The runtime type is used, so a derived type's properties are written even though Message
        // is typed as object. Its Name must be a key in _typeMap for Read to succeed.
        var type = value.GetType();
        var typeName = type.Name;

        writer.WriteStartObject();
        writer.WriteString("$type", typeName);

        // The message is serialized separately and parsed again so its properties can be copied
        // after "$type". EnumerateObject throws if the message does not serialize to a JSON
        // object.
        var jsonElement = JsonDocument.Parse(JsonSerializer.SerializeToUtf8Bytes(value, type, options)).RootElement;

        foreach (var property in jsonElement.EnumerateObject())
        {
            writer.WritePropertyName(property.Name);
            property.Value.WriteTo(writer);
        }

        writer.WriteEndObject();
    }

}

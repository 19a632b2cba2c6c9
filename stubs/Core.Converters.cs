// Stand-in for the Core.Converters library, which no registry serves.
using Newtonsoft.Json;

namespace Core.Converters;

/// <summary>
/// Writes values as they are and reads an empty string as a missing value.
/// </summary>
public class EmptyValueConverter : JsonConverter
{
    public override bool CanConvert(Type objectType) => true;

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer) => writer.WriteValue(value);

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        => reader.TokenType == JsonToken.Null || reader.Value as string == string.Empty
            ? null
            : serializer.Deserialize(reader, Nullable.GetUnderlyingType(objectType) ?? objectType);
}

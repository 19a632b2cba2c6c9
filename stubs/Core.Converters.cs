// Stand-in for the Core.Converters library, which no registry serves.
using Newtonsoft.Json;

namespace Core.Converters;

/// <summary>
/// Writes a missing value as an empty string and reads an empty string back as a missing value.
/// </summary>
public class EmptyValueConverter : JsonConverter
{
    public override bool CanConvert(Type objectType) => true;

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        if (value is null)
        {
            writer.WriteValue(string.Empty);
            return;
        }

        writer.WriteValue(value);
    }

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        => reader.TokenType == JsonToken.Null || reader.Value as string == string.Empty
            ? null
            : serializer.Deserialize(reader, Nullable.GetUnderlyingType(objectType) ?? objectType);
}

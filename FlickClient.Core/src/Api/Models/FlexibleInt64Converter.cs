/*
 * Reads a byte count that the service sends either as a JSON number or as a numeric string, and
 * writes it back as a number.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FlickClient.Core.Api.Models;

public sealed class FlexibleInt64Converter : JsonConverter<long>
{
    public override long Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.TokenType switch
        {
            JsonTokenType.Number => reader.GetInt64(),
            JsonTokenType.String => long.Parse(reader.GetString()!, NumberStyles.Integer, CultureInfo.InvariantCulture),
            _ => throw new JsonException($"Expected a number, not {reader.TokenType}."),
        };

    public override void Write(Utf8JsonWriter writer, long value, JsonSerializerOptions options) =>
        writer.WriteNumberValue(value);
}

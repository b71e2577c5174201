/*
 * Converts JSON of unknown shape into plain .NET values and back. Objects become
 * Dictionary<string, object?> and arrays become object[], recursing through nested containers;
 * strings, booleans, numbers and null become scalars. Writing hands each value back to the
 * serializer under its runtime type.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObmeLor.Core;

/// <summary>
/// Custom JSON converter for objects - since System.Text.Json doesn't include
/// built-in object serialisation, we have to provide it ourselves.
/// </summary>
public class ObjectConverter : CustomJsonConverter<object>
{
    public override object? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.StartObject:
                var dict = new Dictionary<string, object?>();
                ReadObject(ref reader,
                    (ref Utf8JsonReader reader, string property) =>
                    {
                        // ReadObject has already stepped past the property name, so the reader
                        // sits on the value's first token, and the recursive Read consumes the
                        // whole value.
                        dict[property] = Read(ref reader, typeof(object), options);
                    });
                return dict;
            case JsonTokenType.StartArray:
                var list = new List<object?>();
                ReadArray(ref reader,
                    (ref Utf8JsonReader reader) => { list.Add(Read(ref reader, typeof(object), options)); });
                // Elements are collected in a List but returned as object[].
                return list.ToArray();
            case JsonTokenType.String:
                return reader.GetString();
            case JsonTokenType.False:
                return false;
            case JsonTokenType.True:
                return true;
            case JsonTokenType.Number:
                // Numbers take the narrowest type that fits: 5 reads as int, 3000000000 overflows
                // int and reads as long, and 1.5 reads as double.
                if (reader.TryGetInt32(out var i))
                    return i;
                if (reader.TryGetInt64(out var l))
                    return l;
                if (reader.TryGetDouble(out var d))
                    return d;
                return null;
            case JsonTokenType.Null:
                return null;
            default:
                throw new JsonException();
        }
    }

    public override void Write(Utf8JsonWriter writer, object value, JsonSerializerOptions options)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        // An instance of exactly object has nothing to serialize, so it is written as an empty
        // JSON object.
        if (value.GetType() == typeof(object))
        {
            writer.WriteStartObject();
            writer.WriteEndObject();
            return;
        }


        // The runtime type here is never object, so this converter is not picked again for the
        // same value.
        JsonSerializer.Serialize(writer, value, value.GetType(), options);
    }
}

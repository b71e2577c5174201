/*
 * Reads and writes value tuples as JSON objects keyed by field name, so (1, "a") becomes
 * {"Item1":1,"Item2":"a"}. Reading places each property in the constructor argument that matches
 * its position, then builds the tuple from those arguments.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObmeLor.Core;

/// <summary>
/// Custom JSON converter for ValueTuples, since System.Text.Json doesn't seem
/// to support ValueTuples by default.
/// </summary>
public class ValueTupleJsonConverter : CustomJsonConverter<object>
{
    public override bool CanConvert(Type typeToConvert)
    {
        // Only value types implementing ITuple qualify, which excludes the class-based Tuple.
        return typeToConvert.HasInterface<ITuple>() &&
               !typeToConvert.IsClass &&
               !typeToConvert.IsInterface;
    }

    public override object? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var values = new object?[typeToConvert.GenericTypeArguments.Length];
        var typeArgs = typeToConvert.GenericTypeArguments;
        ReadObject(ref reader,
            (ref Utf8JsonReader reader, string property) =>
            {
                if (property.StartsWith("Item"))
                {
                    // "Item3" parses to 3 and fills slot 2, matching the third generic argument.
                    if (int.TryParse(property[4..], out var index) &&
                        index - 1 < values.Length)
                    {
                        values[index - 1] = JsonSerializer.Deserialize(ref reader, typeArgs[index - 1], options);
                    }

                    return;
                }

                if (property == "Rest")
                {
                    // Rest holds the eighth and later elements as a nested tuple and is the last
                    // generic argument.
                    values[^1] = JsonSerializer.Deserialize(ref reader, typeArgs[^1], options);
                }
            });
        return Activator.CreateInstance(typeToConvert, values);
    }

    public override void Write(Utf8JsonWriter writer, object value, JsonSerializerOptions options)
    {
        if (value is ITuple tuple)
        {
            var tupleType = value.GetType();
            writer.WriteStartObject();
            // Each public field, including Rest, is written with its declared type.
            foreach (var field in tupleType.GetFields())
            {
                writer.WritePropertyName(field.Name);
                JsonSerializer.Serialize(writer, field.GetValue(tuple), field.FieldType, options);
            }

            writer.WriteEndObject();
            return;
        }

        writer.WriteNullValue();
    }
}

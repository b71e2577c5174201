/*
 * Supplies JSON converters for values whose declared type hides their real type.
 * PolymorphicConverter writes a marked interface or abstract value as an object that starts with a
 * "$type" property naming the concrete type, followed by that type's own properties. On read it
 * resolves "$type" and deserializes the remaining properties as that type. CustomJsonConverter<T>
 * is the base for hand-written converters, with token-walking helpers driven by callbacks and a
 * writer for common scalar types.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObmeLor.Core;

/// <summary>
/// Marks an interface or abstract type whose values are written to JSON with their concrete type,
/// so they can be read back as that type.
/// </summary>
public interface IPolymorphicallySerialisable
{
}

/// <summary>
/// JSON converter that supports polymorphic serialistion, that is
/// the ability to serialise an object interface into JSON and retain the
/// underlying type information, and upon deserlisation to convert the JSON
/// content to the underyling type rather than the interface type.
/// </summary>
public class PolymorphicConverter : JsonConverter<object>
{
    /// <summary>
    /// Concrete types fail this test, so Read's second Deserialize call and Write's inner Serialize
    /// call use normal serialization instead of landing here again.
    /// </summary>
    public override bool CanConvert(Type typeToConvert)
    {
        return typeof(IPolymorphicallySerialisable).IsAssignableFrom(typeToConvert) &&
               (typeToConvert.IsInterface || typeToConvert.IsAbstract);
    }

    private static string TypeName(Type type)
    {
        if (!type.IsGenericType) return $"{type.FullName}, {type.Assembly.GetName().Name}";

        // Generic types use the bracketed form that Type.GetType parses, naming each argument
        // recursively: Box`1 in namespace N of assembly A, holding N.Item, gives "N.Box`1[[N.Item,
        // A]], A".
        return
            $"{type.Namespace}.{type.Name}[{string.Join(", ", type.GenericTypeArguments.Select(x => $"[{TypeName(x)}]"))}], {type.Assembly.GetName().Name}";
    }


    public override object? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // The whole object is buffered so "$type" can be found wherever it appears among the
        // properties.
        var json = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(ref reader, options);
        if (json == null) return null;
        if (json.TryGetValue("$type", out var typeVal))
        {
            var typeString = typeVal.GetString();
            // An unresolvable name and a type outside the declared interface or base both end in
            // the same JsonException.
            var type = Type.GetType(typeString ?? "");
            if (type == null || !typeToConvert.IsAssignableFrom(type))
                throw new JsonException($"Type '{typeString}' is not assignable to {typeToConvert}");
            // The marker is removed before the remaining properties are re-serialized and read
            // back as the concrete type. Input with no "$type" reads as null.
            json.Remove("$type");
            return JsonSerializer.Deserialize(JsonSerializer.Serialize(json, options), type!, options);
        }

        return null;
    }

    public override void Write(Utf8JsonWriter writer, object value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString("$type", TypeName(value.GetType()));
        // The object overload serializes by runtime type, which yields the concrete type's own
        // JSON object.
        var @object = JsonSerializer.Serialize(value, options);
        // Dropping the first and last characters strips that object's braces: {"A":1} becomes
        // "A":1. This text is written raw after "$type", inside the object opened above. An empty
        // object leaves nothing to write.
        var sanitised = @object.Substring(1, @object.Length - 2);
        if(!sanitised.IsNullOrWhiteSpace())
            writer.WriteRawValue(sanitised, skipInputValidation: true);
        writer.WriteEndObject();
    }
}

/// <summary>
/// Base class for Type-specific Custom JSON (de)serialisation.
/// </summary>
/// <typeparam name="T"></typeparam>
public abstract class CustomJsonConverter<T> : JsonConverter<T>
{
    /// <summary>
    /// Utf8JsonReader is a ref struct, so callbacks receive it as a ref parameter instead of
    /// capturing it.
    /// </summary>
    protected delegate void ArrayValueHandler(ref Utf8JsonReader reader);

    protected delegate void ObjectPropertyHandler(ref Utf8JsonReader reader, string propertyName);

    /// <summary>
    /// Reads the current value into loose .NET values: arrays become List&lt;object&gt;, numbers
    /// become int or else double, and objects are skipped and read as null. The reader is left on
    /// the value's last token.
    /// </summary>
    protected object? ReadJson(ref Utf8JsonReader reader)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.String:
                return reader.GetString();
            case JsonTokenType.Number:
                if (reader.TryGetInt32(out var i))
                    return i;
                if (reader.TryGetDouble(out var d))
                    return d;
                return null;
            case JsonTokenType.True:
                return true;
            case JsonTokenType.False:
                return false;
            case JsonTokenType.Null:
                return null;
            case JsonTokenType.StartArray:
                var list = new List<object>();
                reader.Read();
                while (reader.TokenType != JsonTokenType.EndArray)
                {
                    list.Add(ReadJson(ref reader));
                    reader.Read();
                }

                return list;
            default:
                if (reader.TokenType == JsonTokenType.StartObject)
                    reader.Skip();
                return null;
        }
    }

    /// <summary>
    /// Accepts an enum written either as its integer value or as a member name.
    /// </summary>
    protected T0 ReadEnum<T0>(ref Utf8JsonReader reader) where T0 : struct
    {
        if (reader.TokenType == JsonTokenType.Number) return (T0)Enum.ToObject(typeof(T0), reader.GetInt32());

        return Enum.Parse<T0>(reader.GetString()!);
    }

    /// <summary>
    /// Requires the reader on StartArray. Each element's first token goes to onValue, which must
    /// leave the reader on that element's last token. The loop ends with the reader on EndArray.
    /// </summary>
    protected void ReadArray(ref Utf8JsonReader reader, ArrayValueHandler onValue)
    {
        if (reader.TokenType != JsonTokenType.StartArray) throw new JsonException();
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndArray) break;

            onValue(ref reader);
        }
    }

    /// <summary>
    /// Requires the reader on StartObject. The reader is moved onto each property's value before
    /// onProperty runs, and the callback must consume that value up to its last token.
    /// </summary>
    protected void ReadObject(ref Utf8JsonReader reader, ObjectPropertyHandler onProperty)
    {
        if (reader.TokenType != JsonTokenType.StartObject) throw new JsonException();

        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject) break;
            if (reader.TokenType != JsonTokenType.PropertyName) throw new JsonException();
            var propertyName = reader.GetString() ?? "";
            reader.Read();

            onProperty(ref reader, propertyName);
        }
    }

    /// <summary>
    /// Cases are tried in order, so byte[] is written as Base64 before the general Array case could
    /// write it element by element.
    /// </summary>
    protected void WriteJson(Utf8JsonWriter writer, object? value)
    {
        switch (value)
        {
            case null:
                writer.WriteNullValue();
                break;
            case string itemString:
                writer.WriteStringValue(itemString);
                break;
            case bool itemBool:
                writer.WriteBooleanValue(itemBool);
                break;
            case byte itemByte:
                writer.WriteNumberValue(itemByte);
                break;
            case short itemShort:
                writer.WriteNumberValue(itemShort);
                break;
            case int itemLong:
                writer.WriteNumberValue(itemLong);
                break;
            case long itemLong:
                writer.WriteNumberValue(itemLong);
                break;
            case float itemSingle:
                writer.WriteNumberValue(itemSingle);
                break;
            case double itemDouble:
                writer.WriteNumberValue(itemDouble);
                break;
            case DateTime itemDateTime:
                writer.WriteStringValue(itemDateTime.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
                break;
            case TimeSpan itemTimeSpan:
                writer.WriteStringValue(itemTimeSpan.ToString());
                break;
            case Guid itemGuid:
                writer.WriteStringValue(itemGuid.ToString());
                break;
            case byte[] itemBytes:
                writer.WriteBase64StringValue(itemBytes);
                break;
            case Array itemArray:
                writer.WriteStartArray();
                foreach (var itemElement in itemArray)
                    WriteJson(writer, itemElement);
                writer.WriteEndArray();
                break;
            case Enum itemEnum:
                // An enum is written as its underlying integer by recursing with the converted
                // value.
                WriteJson(writer, Convert.ChangeType(itemEnum, itemEnum.GetType().GetEnumUnderlyingType()));
                break;
            // An unsupported type is logged and written as null, so a property name already
            // written still gets a value.
            default:
                Logger.Send(LogType.Error, "", $"Could not write object of type {value.GetType()} as JSON");
                writer.WriteNullValue();
                break;
        }
    }

    protected void WriteJson(Utf8JsonWriter writer, string name, object? value)
    {
        writer.WritePropertyName(name);
        WriteJson(writer, value);
    }
}

/*
 * JSON converters write a Columns set as an array of column objects, each with "$type" (the full
 * type name) and "Property" (the path). Reading a set finds T from the Columns<> base of the
 * target type and reads each element as Column<T>. Reading a column uses the recorded type only
 * when it loads and is assignable to the requested type; otherwise it builds the requested type. A
 * JSON null, or a missing type or property, reads as null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObmeLor.Core;

public class ColumnsJsonConverter: CustomJsonConverter<IColumns>
{
    public override bool CanConvert(Type objectType)
    {
        return typeof(IColumns).IsAssignableFrom(objectType);
    }

    public override IColumns Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
            return null!;

        // The target type needs a parameterless constructor, which may be non-public; for
        // Columns<T> this gives an empty list.
        var columns = Activator.CreateInstance(typeToConvert, true) as IColumns;
        // GetSuperclassDefinition finds the Columns<> base, so derived classes also work; its
        // first generic argument is T.
        var columnType = typeof(Column<>).MakeGenericType(CoreUtils.GetSuperclassDefinition(columns!.GetType(), typeof(Columns<>)).GenericTypeArguments[0]);
        
        // Each element goes through Add(IColumn), which drops anything that is not a Column<T>,
        // null included.
        ReadArray(ref reader, (ref Utf8JsonReader r) => columns.Add(JsonSerializer.Deserialize(ref r, columnType, options) as IColumn));

        return columns;
    }

    public override void Write(Utf8JsonWriter writer, IColumns value, JsonSerializerOptions options)
    {
        var columnType = typeof(Column<>).MakeGenericType(CoreUtils.GetSuperclassDefinition(value.GetType(), typeof(Columns<>)).GenericTypeArguments[0]);
        writer.WriteStartArray();

        foreach (var column in value)
        {
            JsonSerializer.Serialize(writer, column, columnType, options);
        }
        
        writer.WriteEndArray();
    }
}

public class ColumnJsonConverter : CustomJsonConverter<IColumn>
{
    public override bool CanConvert(Type objectType)
    {
        return typeof(IColumn).IsAssignableFrom(objectType);
    }

    public override IColumn Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
            return null!;

        // Unknown tags are skipped so that extra fields do not break reading; if either value
        // stays empty, null is returned.
        string sType = "";
        string sProp = "";

        ReadObject(ref reader, (ref Utf8JsonReader r, string tag) =>
        {
            if (tag.Equals("$type"))
            {
                sType = r.GetString() ?? "";
            }
            else if (tag.Equals("Property"))
            {
                sProp = r.GetString() ?? "";
            }
            else
            {
                r.Skip();
            }
        });

        if (!string.IsNullOrWhiteSpace(sType) && !string.IsNullOrWhiteSpace(sProp))
        {
            var resolved = Type.GetType(sType);
            // If the written type cannot be loaded or is unrelated to the requested one,
            // typeToConvert is used instead; for example, a "$type" naming an unrelated class
            // still yields a column of the requested type.
            var type = resolved != null && typeToConvert.IsAssignableFrom(resolved) ? resolved : typeToConvert;
            if (type != null)
            {
                // The single-string constructor, Column<T>(string property), is called, so the
                // definition is looked up later when first needed.
                return Activator.CreateInstance(type, sProp) as IColumn;
                
            }
        }

        return null!;
    }

    public override void Write(Utf8JsonWriter writer, IColumn? value, JsonSerializerOptions options)
    {
        if (value is not IColumn column)
        {
            writer.WriteNullValue();
            return;
        }
        
        writer.WriteStartObject();

        writer.WriteString("$type", value.GetType().FullName);
        // column.Name comes from IBaseColumn.Name, which IColumn maps to Property.
        writer.WriteString("Property", column.Name);
        
        writer.WriteEndObject();
    }
}

using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObmeLor.Core;

/// <summary>
/// Custom JSON converter for types - since System.Text.Json doesn't include
/// support for serialising types, we have to provide it ourselves.
/// </summary>
public class TypeJsonConverter : CustomJsonConverter<Type>
{
    public override Type? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String)
        {
            var name = reader.GetString();
            // Type.GetType returns null for names it cannot resolve. Names without an assembly are
            // looked up only in the calling assembly and core library.
            return Type.GetType(name!);
        }

        return null;
    }

    public override void Write(Utf8JsonWriter writer, Type value, JsonSerializerOptions options)
    {
        // The assembly-qualified name is written so that Read can resolve types from any loaded
        // assembly.
        writer.WriteStringValue(value.AssemblyQualifiedName);
    }
}

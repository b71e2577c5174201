/*
 * Converts IFilter trees to and from JSON objects. Write emits the concrete type name, the
 * property expression, the operator and IsNot, then one of FilterConstant, CustomValue or Value,
 * followed by optional Ands and Ors arrays written recursively. Read walks the same properties
 * through ReadObject and reads child arrays recursively. It then creates the filter instance and
 * converts the raw value to a type chosen by the operator. Sub-query values travel as a JSON
 * string holding a serialized wrapper, so Write and Read must agree on that nesting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

using Expressive;

namespace ObmeLor.Core;

public class FilterJsonConverter : CustomJsonConverter<IFilter>
{
    public override bool CanConvert(Type objectType)
    {
        return typeof(IFilter).IsAssignableFrom(objectType);
    }

    public override IFilter? Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // A JSON null gives a null filter, and null children inside Ands or Ors are dropped where
        // this method is called recursively.
        if (reader.TokenType == JsonTokenType.Null)
            return default;

        // Stays null unless a usable $type appears; after reading, it falls back to typeToConvert.
        Type? _type = null;
        string? propertyName = null;
        // These defaults hold when a property is absent: IsEqualTo, not negated and no value.
        Operator op = Operator.IsEqualTo;
        bool isNot = false;
        object? value = null;

        List<IFilter> ands = new List<IFilter>();
        List<IFilter> ors = new List<IFilter>();
        
        ReadObject(ref reader, (ref Utf8JsonReader reader, string tag) =>
        {
            if (string.Equals(tag, "$type"))
            {
                var typestr = reader.GetString();
                if (!string.IsNullOrWhiteSpace(typestr))
                {
                    var resolved = Type.GetType(typestr);
                    // A $type is used only when it resolves, implements IFilter and fits the
                    // requested type; otherwise it is ignored.
                    if (resolved != null
                        && typeof(IFilter).IsAssignableFrom(resolved)
                        && typeToConvert.IsAssignableFrom(resolved))
                    {
                        _type = resolved;
                    }
                }
            }
            else if (string.Equals(tag, "Expression"))
            {
                var exstr = reader.GetString() ?? "";
                // Text starting with '{' is a serialized expression and is turned into a property
                // path; other text is taken as the path already.
                if (exstr.StartsWith('{'))
                {
                    var expression = CoreUtils.StringToExpression(exstr);
                    propertyName = CoreUtils.ExpressionToString(typeof(object), expression);
                }
                else
                {
                    propertyName = exstr;
                }
            }
            else if (string.Equals(tag, "Operator"))
            {
                op = ReadEnum<Operator>(ref reader);
            }
            else if (string.Equals(tag, "IsNot"))
            {
                isNot = reader.GetBoolean();
            }
            else if (string.Equals(tag, "FilterConstant"))
            {
                value = ReadEnum<FilterConstant>(ref reader);
            }
            else if (string.Equals(tag, "CustomValue"))
            {
                // CustomValue holds base64 text, matching WriteBase64String in Write.
                value = new CustomFilterValue(Convert.FromBase64String(reader.GetString()!));
            }
            else if (string.Equals(tag, "Value"))
            {
                value = ReadJson(ref reader);
            }
            else if (string.Equals(tag, "Ands"))
            {
                // Each array element is read as a whole filter of the requested type, recursively,
                // until the closing bracket.
                while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                {
                    var newand = Read(ref reader, typeToConvert, options);
                    if (newand != null)
                    {
                        ands.Add(newand);
                    }
                }
            }
            else if (string.Equals(tag, "Ors"))
            {
                while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                {
                    var newor = Read(ref reader, typeToConvert, options);
                    if (newor != null)
                    {
                        ors.Add(newor);
                    }
                }
            }
            else
            {
                // Unknown properties are skipped, including their nested objects or arrays.
                reader.Skip();
            }
        });
        
        _type ??= typeToConvert;
        // The chosen type is created through its parameterless constructor, and the read fields
        // are assigned afterwards.
        var filter = (Activator.CreateInstance(_type!) as IFilter)!;
        filter.Property = propertyName ?? "";
        filter.Operator = op;
        filter.IsNot = isNot;
        // Sub-query values arrive as a JSON string holding a wrapper with the entity name and the
        // serialized sub-query, so they are unwrapped in two steps into a SubQuery of that entity.
        if (op is Operator.InQuery or Operator.NotInQuery)
        {
            var subQuerySerializationWrapper = Serialization.Deserialize<SubQuerySerializationWrapper>((value as string)!);
            if (subQuerySerializationWrapper != null)
            {
                filter.Value = Serialization.Deserialize(
                    typeof(SubQuery<>).MakeGenericType(CoreUtils.GetEntity(subQuerySerializationWrapper.Type)),
                    subQuerySerializationWrapper.SerializedSubquery);
            }
        }
        else if (op is Operator.InList or Operator.NotInList)
        {
            // List values become an array of the filter's property type, which matches the
            // empty-array check in MatchOperator.
            filter.Value = CoreUtils.ChangeType(value!, filter.Type.MakeArrayType());
        }
        else if (value is FilterConstant || value is CustomFilterValue)
        {
            filter.Value = value;
        }
        else
        {
            filter.Value = CoreUtils.ChangeType(value!, filter.Type);
        }

        // Ors are attached before Ands.
        foreach(var x in ors)
        {
            filter.Or(x);
        }
        foreach(var x in ands)
        {
            filter.And(x);
        }
        
        return filter;
    }
        
    public override void Write(
        Utf8JsonWriter writer,
        IFilter filter,
        JsonSerializerOptions options)
    {
        var expression = filter.Property;
        var op = filter.Operator;
        var value = filter.Value;
        
        writer.WriteStartObject();
        writer.WriteString("$type", filter.GetType().FullName!);
        writer.WriteString("Expression", expression);
        // Enums are written as integers, which ReadEnum reads back.
        writer.WriteNumber("Operator", (int)op);
        writer.WriteBoolean("IsNot", filter.IsNot);
        if (value is FilterConstant iterator)
        {
            writer.WriteNumber("FilterConstant", (int)iterator);
        }
        else if(value is CustomFilterValue customValue)
        {
            writer.WriteBase64String("CustomValue", customValue.Data);
        }
        else
        {
            writer.WritePropertyName("Value");
            // With a null value the filter's own type is checked instead of the value's type.
            var type = value == null ? filter.Type : value.GetType();
            if (type.IsConstructedGenericType && type.GetGenericTypeDefinition() == typeof(SubQuery<>))
            {
                // The sub-query is serialized, wrapped with its entity name, serialized again and
                // written as a JSON string, which Read undoes in the same two steps.
                var serialized = Serialization.Serialize(value!);
                var wrapped = Serialization.Serialize(new SubQuerySerializationWrapper(CoreUtils.EntityName(type.GenericTypeArguments[0]), serialized));
                writer.WriteStringValue(wrapped);
            }
            else
            {
                WriteJson(writer, value);
            }
        }

        // Empty Ands and Ors arrays are left out, and Read then leaves both lists empty.
        if (filter.Ands.Any())
        {
            writer.WritePropertyName("Ands");
            writer.WriteStartArray();
            foreach (var ands in filter.Ands)
            {
                Write(writer, ands, options);
            }
            writer.WriteEndArray();
        }
        
        if (filter.Ors.Any())
        {
            writer.WritePropertyName("Ors");
            writer.WriteStartArray();
            foreach (var ors in filter.Ors)
            {
                Write(writer, ors, options);
            }
            writer.WriteEndArray();
        }
        
        writer.WriteEndObject();
    }
}

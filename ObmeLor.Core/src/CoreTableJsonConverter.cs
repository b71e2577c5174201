/*
 * Serializes a CoreTable as a JSON object with a "Columns" object that maps each column name to
 * its data type's entity name, and a "Rows" array of positional value arrays, then rebuilds a
 * table from that shape. Write emits columns before rows. Read fills result.Columns from
 * "Columns", then appends one new row per inner array, converting each value to its column's type,
 * so values are matched to columns only by position.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObmeLor.Core;

public class CoreTableJsonConverter : CustomJsonConverter<CoreTable>
{
    public override void Write(Utf8JsonWriter writer, CoreTable value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WritePropertyName("Columns");
        writer.WriteStartObject();
        foreach (var col in value.Columns)
        {
            // Types are stored by entity name and resolved back with CoreUtils.GetEntity when
            // reading.
            writer.WriteString(col.ColumnName, CoreUtils.EntityName(col.DataType));
        }
        writer.WriteEndObject();
        writer.WritePropertyName("Rows");
        writer.WriteStartArray();
        foreach (var row in value.Rows)
        {
            writer.WriteStartArray();
            // Values follow the same column order as the Columns object, so columns ID and Name
            // give rows like [1,"a"].
            foreach (var col in value.Columns)
            {
                WriteJson(writer, row[col.ColumnName]);
            }
            writer.WriteEndArray();
        }
        writer.WriteEndArray();
        writer.WriteEndObject();
    }

    public override CoreTable? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
            return null;
        var result = new CoreTable();
        ReadObject(ref reader, ReadProperty);

        return result;

        void ReadProperty(ref Utf8JsonReader reader, string propertyName)
        {
            if (propertyName == "Columns")
            {
                this.ReadObject(ref reader, ReadColumn);
            }
            else if (propertyName == "Rows")
            {
                this.ReadArray(ref reader, ReadRow);
            }
            else
            {
                reader.Skip();
            }
        }
        
        void ReadColumn(ref Utf8JsonReader reader, string name)
        {
            var columnDataType = reader.GetString();
            result.Columns.Add(new CoreColumn()
            {
                ColumnName = name,
                DataType = CoreUtils.GetEntity(columnDataType ?? "")
            });
        }

        // Relies on Columns already being filled, which Write ensures by emitting "Columns" before
        // "Rows".
        void ReadRow(ref Utf8JsonReader reader)
        {
            int iCol = 0;
            var newRow = result.NewRow(false);

            this.ReadArray(ref reader, (ref Utf8JsonReader reader) =>
            {
                var column = result.Columns[iCol];
                // The iCol-th value goes to the iCol-th column and is converted from its raw JSON
                // value to that column's DataType.
                newRow[column.ColumnName] = CoreUtils.ChangeType(ReadJson(ref reader), column.DataType);
                iCol++;
            });

            result.Rows.Add(newRow);            
        }
    }

    public override bool CanConvert(Type objectType)
    {
        return typeof(CoreTable).IsAssignableFrom(objectType);
    }
}

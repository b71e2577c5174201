/*
 * Extension methods write a nullable Columns<T> as a boolean presence flag, followed by its binary
 * body when present, and read it back in the same order. A false flag reads back as null, so the
 * reader and writer must consume the stream in step.
 */
using System.Text.Json;
using System.Text.Json.Serialization;


namespace ObmeLor.Core
{
    public static class ColumnSerialization
    {
        public static Columns<T>? ReadColumns<T>(this CoreBinaryReader reader)
        {
            if (reader.ReadBoolean()) // columns are not null
            {
                // DeserializeBinary clears this set and refills it from the stream, so starting
                // with None adds nothing.
                Columns<T> columns = Columns.None<T>();

                columns.DeserializeBinary(reader);

                return columns;
            }
            return null;
        }

        public static void Write<T>(this CoreBinaryWriter writer, Columns<T>? columns)
        {
            if (columns == null)
            {
                writer.Write(false);
            }
            else
            {
                writer.Write(true);
                columns.SerializeBinary(writer);
            }
        }

        

    }
}

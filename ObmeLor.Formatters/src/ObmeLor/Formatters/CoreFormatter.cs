/*
 * Connects binary self-serialization to FormatterBase: serializing has the object write itself
 * into a memory buffer, and deserializing builds a new T that reads the bytes back.
 */
using System;
using System.IO;
using System.Linq;
using H.Formatters;

namespace ObmeLor.Formatters;

public class CoreFormatter<T1> : FormatterBase
    where T1 : ICoreFormattable
{
    protected override byte[] SerializeInternal(object obj)
    {
        byte[] bytes;
        // Objects without the interface become an empty array, which deserializes to default.
        if (obj is ICoreFormattable coreFormattable)
        {
            using var stream = new MemoryStream();
            // Disposing the writer flushes it before ToArray, which still works on a closed
            // MemoryStream.
            using (var writer = new BinaryWriter(stream))
            {
                coreFormattable.Write(writer);
            }

            bytes = stream.ToArray();
        }
        else
            return Array.Empty<byte>();

        return bytes;
    }

    protected override T DeserializeInternal<T>(byte[] bytes)
    {
        if (!bytes.Any())
            return default;

        // T needs a parameterless constructor, and yields default if it lacks the interface.
        if (Activator.CreateInstance<T>() is ICoreFormattable formattable)
        {
            using (var stream = new MemoryStream(bytes))
            {
                using (var reader = new BinaryReader(stream))
                {
                    formattable.Read(reader);
                }

                return (T) formattable;
            }
        }

        return default;
    }
}

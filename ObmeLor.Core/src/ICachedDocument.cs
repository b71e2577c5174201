/*
 * A document keyed by a Guid that writes itself to, and reads itself from, the core binary format;
 * the read takes a full flag.
 */
using System;

namespace ObmeLor.Core;

public interface ICachedDocument
{
    Guid ID { get; }

    void SerializeBinary(CoreBinaryWriter writer);

    void DeserializeBinary(CoreBinaryReader reader, bool full);
}

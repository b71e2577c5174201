/*
 * A type that writes itself to a CoreBinaryWriter and restores itself from a CoreBinaryReader.
 */
namespace ObmeLor.Core;

public interface ISerializeBinary
{
    void SerializeBinary(CoreBinaryWriter writer);
    void DeserializeBinary(CoreBinaryReader reader);
}

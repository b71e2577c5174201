using System.IO;

namespace ObmeLor.Core;

/// <summary>
/// IPackable defines an object that can be written to, and read back from, a binary stream.
/// </summary>
public interface IPackable
{
    /// <summary>
    /// Unpack must read fields in the same order that Pack writes them.
    /// </summary>
    void Pack(BinaryWriter writer);

    void Unpack(BinaryReader reader);
}

/*
 * Types implementing this contract write and restore their own binary form.
 */
using System.IO;

public interface ICoreFormattable
{
    void Write(BinaryWriter writer);
    void Read(BinaryReader reader);
}

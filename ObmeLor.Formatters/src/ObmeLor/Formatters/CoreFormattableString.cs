/*
 * Wraps one string so it can pass through the binary read/write contract.
 */
using System.IO;

namespace ObmeLor.Formatters;

public class CoreFormattableString : ICoreFormattable
{
    public string Content { get; set; }

    public CoreFormattableString()
    {
    }

    public CoreFormattableString(string content)
    {
        Content = content;
    }

    public void Write(BinaryWriter writer)
    {
        // Content must be set first, because BinaryWriter.Write(string) throws on null.
        writer.Write(Content);
    }

    public void Read(BinaryReader reader)
    {
        Content = reader.ReadString();
    }
}

// Stand-in for WindowsShortcutFactory (not served): the WindowsShortcut the program saves, written as a shell link
// (.lnk) holding only its description, target path and arguments as Unicode strings.
using System.Text;

namespace WindowsShortcutFactory;

public class WindowsShortcut : IDisposable
{
    public string? Path { get; set; }
    public string? Arguments { get; set; }
    public string? Description { get; set; }

    private static readonly Guid LinkClassId = new("00021401-0000-0000-C000-000000000046");

    public void Save(string fileName)
    {
        const int HasName = 0x04, HasRelativePath = 0x08, HasArguments = 0x20, IsUnicode = 0x80;
        var strings = new[] { (HasName, Description), (HasRelativePath, Path), (HasArguments, Arguments) }
            .Where(x => !string.IsNullOrEmpty(x.Item2)).ToArray();

        using var writer = new BinaryWriter(File.Create(fileName));
        writer.Write(0x4C);
        writer.Write(LinkClassId.ToByteArray());
        writer.Write(strings.Aggregate(IsUnicode, (flags, x) => flags | x.Item1));
        writer.Write(0); // file attributes
        writer.Write(new byte[24]); // creation, access and write times
        writer.Write(0); // file size
        writer.Write(0); // icon index
        writer.Write(1); // show normal
        writer.Write(new byte[12]); // hot key and reserved
        foreach (var (_, text) in strings)
        {
            writer.Write((ushort)text!.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }
        writer.Write(0); // terminal block
    }

    public void Dispose()
    {
    }
}

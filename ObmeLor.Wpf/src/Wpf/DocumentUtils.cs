using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;

namespace ObmeLor.WPF;

/// <summary>
/// Reads the files dropped onto a control.
/// </summary>
public static class DocumentUtils
{
    public static IEnumerable<Tuple<string, Stream?>>? HandleFileDrop(DragEventArgs e) => HandleFileDrop(e.Data);

    /// <summary>
    /// Files from disk come as paths with no stream. A file dragged out of another program (such
    /// as a mail attachment) comes as its name with the stream of its contents. Null when the data
    /// holds no files.
    /// </summary>
    public static IEnumerable<Tuple<string, Stream?>>? HandleFileDrop(IDataObject data)
    {
        if (data.GetDataPresent(DataFormats.FileDrop) && data.GetData(DataFormats.FileDrop) is string[] paths)
            return paths.Select(x => new Tuple<string, Stream?>(x, null)).ToArray();

        // FILEGROUPDESCRIPTORW: a count, then 592-byte descriptors with the UTF-16 name (260
        // characters) at offset 72. Only the first file's contents can be read through WPF.
        if (data.GetDataPresent("FileGroupDescriptorW") && data.GetData("FileGroupDescriptorW") is MemoryStream descriptor
            && data.GetData("FileContents") is MemoryStream contents)
        {
            var bytes = descriptor.ToArray();
            if (bytes.Length < 4 + 592 || BitConverter.ToInt32(bytes, 0) < 1)
                return null;
            var name = Encoding.Unicode.GetString(bytes, 4 + 72, 520).TrimEnd('\0');
            return new[] { new Tuple<string, Stream?>(name, contents) };
        }
        return null;
    }
}

/*
 * Holds a file name and its bytes, and gives static entry points that get a document from a source
 * such as the camera or photo library. Each entry point forwards to a source object, which obtains
 * the file.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;

namespace ObmeLor.Avalonia;

public class MobileDocument(string filename, byte[] data)
{
    public MobileDocument() : this(string.Empty, [])
    {
    }
    
    public string FileName { get; set; } = filename;

    public byte[] Data { get; set; } = data;

    public static async Task<MobileDocument?> From<TSource, TOptions>(TopLevel? window, TSource source)
        where TSource : MobileDocumentSource where TOptions : MobileDocumentOptions<TSource>
    {
        return await source.From(window);
    }

    public static async Task<MobileDocument?> From<T>(TopLevel window, MobileDocumentOptions<T> options)
        where T : MobileDocumentSource
    {
        if (window == null) throw new Exception("Window is null");
        // The source is built by reflection, so T needs a public constructor taking the options
        // object, which is passed as its single argument.
        return await ((T)Activator.CreateInstance(typeof(T), args: options)!).From(window);
    }

    public static Task<MobileDocument[]> FromMany(TopLevel window, MobileDocumentPhotoLibraryOptions options,
        int limit = 0)
    {
        if (window == null) throw new Exception("Window is null");
        return new MobileDocumentPhotoLibrarySource(options).FromMany(window, limit);
    }
}

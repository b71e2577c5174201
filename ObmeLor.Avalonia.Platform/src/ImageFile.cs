/*
 * Pairs a file name, fixed after construction, with optional raw bytes that can be replaced.
 */
using System;
using Avalonia.Controls;

namespace ObmeLor.Avalonia.Platform;

public class ImageFile
{
    public ImageFile(String filename, Byte[]? data=null)
    {
        FileName = filename;
        Data = data;
    }

    public String FileName { get; private set; }
    
    public Byte[]? Data { get; set; }
}

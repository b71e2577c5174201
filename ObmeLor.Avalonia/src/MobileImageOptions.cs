/*
 * Adds the settings shared by image sources: compression, an optional PDF conversion flag and size
 * constraints.
 */
using System.Drawing;

using ObmeLor.Core;

namespace ObmeLor.Avalonia;

public abstract class MobileImageOptions<T> : MobileDocumentOptions<T> where T : MobileDocumentSource
{
    public int? Compression { get; set; }
    
    public bool? PDF { get; set; }
    
    public Size? Constraints { get; set; }
}

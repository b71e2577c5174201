using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace ObmeLor.WPF;

/// <summary>
/// Converts a Guid value to an ImageSource by looking up its associated image data in a specified dictionary.
/// </summary>
/// <remarks>This converter is typically used in WPF data binding scenarios to display images associated with Guid
/// keys. If the Guid does not exist in the dictionary, the converter returns null. The image data is expected to be in
/// a format compatible with the BitmapImageFromBytes utility method.</remarks>
public class GuidToImageSourceConverter : AbstractConverter<Guid,ImageSource>
{
    public Dictionary<Guid, byte[]>? Images { get; init; }
        
    public override ImageSource? Convert(Guid value)
    {
        // A missing dictionary or an unknown key gives null.
        if (Images?.TryGetValue(value, out var array) == true)
        {
            return ImageUtils.BitmapImageFromBytes(array);
        }
        return null;
    }
}

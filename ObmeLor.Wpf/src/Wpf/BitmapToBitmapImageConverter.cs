using System;
using System.Drawing;
using System.Windows.Media.Imaging;

namespace ObmeLor.WPF;

/// <summary>
/// Converts an instance of System.Drawing.Bitmap to a System.Windows.Media.Imaging.BitmapImage for use in WPF
/// applications.
/// </summary>
public class BitmapToBitmapImageConverter : AbstractConverter<System.Drawing.Bitmap, System.Windows.Media.Imaging.BitmapImage>
{
    /// <summary>
    /// Converts a System.Drawing.Bitmap object to a BitmapImage for use in WPF applications.
    /// </summary>
    /// <param name="value">The System.Drawing.Bitmap instance to convert. Can be null.</param>
    /// <returns>A BitmapImage representing the provided bitmap, or null if the input value is null.</returns>
    public override BitmapImage Convert(Bitmap value)
    {
        // Null returns null rather than calling the image utility.
        if (value == null)
            return null;
        return ImageUtils.ToBitmapImage(value);
    }
}

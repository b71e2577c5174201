/*
 * Converts bound byte arrays to a BitmapImage through ImageUtils.LoadImage.
 */
using System;
using System.Windows.Media.Imaging;

namespace ObmeLor.WPF;

public class BytesToBitmapImageConverter : AbstractConverter<byte[], BitmapImage>
{
    public override BitmapImage Convert(byte[] value)
    {
        return ImageUtils.LoadImage(value);
    }
}

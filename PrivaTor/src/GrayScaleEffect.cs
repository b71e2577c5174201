using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace PrivaTor;

public class GrayScaleEffect : BitmapEffect
{
    
    /// <summary>
    /// Creates the Unmanaged Effect
    /// </summary>
    /// <returns></returns>
    protected override System.Runtime.InteropServices.SafeHandle CreateUnmanagedEffect()
    {
        return null;
    }

    /// <summary>
    /// Updates the Unmanaged Property State
    /// </summary>
    /// <param name="unmanagedEffect"></param>
    protected override void UpdateUnmanagedPropertyState(System.Runtime.InteropServices.SafeHandle unmanagedEffect)
    {
    }

    /// <summary>
    /// Creates an instance of the Core
    /// </summary>
    /// <returns></returns>
    protected override Freezable CreateInstanceCore()
    {
        return new GrayScaleEffect();
    }

    /// <summary>
    /// Gets the Output of the Image
    /// </summary>
    /// <param name="inputRect"></param>
    /// <returns></returns>
    public System.Windows.Rect GetOutput(System.Windows.Rect inputRect)
    {
        return inputRect;
    }

    /// <summary>
    /// Renders the Output to the DrawingContext
    /// </summary>
    /// <param name="input"></param>
    /// <param name="dc"></param>
    public void Render(BitmapEffectInput input, DrawingContext dc)
    {
        BitmapSource source = input.Input;
        // With no input image nothing is drawn.
        if (source == null)
            return;
        if (source.Format.BitsPerPixel != 32)
            source = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        WriteableBitmap bmp = new WriteableBitmap(source);
        // Bytes per row, assuming whole-byte pixels; for example, 100 pixels wide at 32 bits per
        // pixel gives 400 bytes per row.
        int stride = bmp.PixelWidth * (bmp.Format.BitsPerPixel / 8);
        byte[] pixels = new byte[stride * bmp.PixelHeight];
        bmp.CopyPixels(pixels, stride, 0);
        // Steps four bytes at a time, so each pixel is treated as four bytes and only the first
        // three are changed; the fourth keeps its value.
        for (int i = 0; i < pixels.Length; i += 4)
        {
            // Integer average truncates; for example, 30, 61 and 90 give 60.
            int average = (pixels[i] + pixels[i + 1] + pixels[i + 2]) / 3;
            pixels[i] = (byte)average;
            pixels[i + 1] = (byte)average;
            pixels[i + 2] = (byte)average;
        }
        bmp.WritePixels(
                new Int32Rect(0, 0, bmp.PixelWidth, bmp.PixelHeight),
                pixels, stride, 0);
        dc.DrawImage(bmp, new System.Windows.Rect(0, 0, bmp.PixelWidth, bmp.PixelHeight));
    }
}

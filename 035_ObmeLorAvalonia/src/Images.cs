using Avalonia;
using Avalonia.Svg.Skia;
using Svg.Model;
using System.Reflection;

namespace ObmeLor.Avalonia;

public static class Images
{
    /// <summary>
    /// The image path is appended straight after the assembly name, so it must start with "/", as
    /// in "/Images/move.svg".
    /// </summary>
    public static SvgImage? LoadSVG(string? image, Assembly? assembly = null)
    {
        SvgImage? result = null;
        if (!string.IsNullOrWhiteSpace(image))
        {
            // Missing resources do not throw; a missing file produces an image with no usable
            // source.
            SvgSource.EnableThrowOnMissingResource = false;
            SvgSource? source = assembly != null
                ? SvgSource.Load($"avares://{assembly.GetName().Name}{image}", null, null)
                : SvgSource.Load($"avares://{Assembly.GetCallingAssembly().GetName().Name}{image}", null, null);

            result = new SvgImage()
            {
                Source = source
            };
        }

        return result;
    }

    /// <summary>
    /// Each read loads a new image from the calling assembly's resources.
    /// </summary>
    public static SvgImage? move => LoadSVG("/Images/move.svg");
    public static SvgImage? search => LoadSVG("/Images/search.svg");
}

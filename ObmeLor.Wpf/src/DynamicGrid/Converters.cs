/*
 * Value converters for grid cells: a bool shown as one of two images, a colour string drawn as a
 * cached swatch bitmap, and a string array joined into multi-line text. Each converter works on
 * its own and they share no state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ObmeLor.Core;
using ObmeLor.WPF;
using Image = System.Drawing.Image;

namespace ObmeLor.DynamicGrid;

public class BoolToImageConverter : AbstractConverter<bool, ImageSource>
{
    public ImageSource TrueValue { get; set; }
    public ImageSource FalseValue { get; set; }

    /// <summary>
    /// TrueValue starts as the check icon, but FalseValue stays null until it is set, so false
    /// values show no image by default.
    /// </summary>
    public BoolToImageConverter() : base()
    {
        TrueValue = Lucide.check;
    }
    public override ImageSource Convert(bool value)
    {
        if (value == false)
            return FalseValue;
        return TrueValue;
    }

    /// <summary>
    /// An image maps back to true only when ImageUtils.IsEqual matches it to TrueValue; a source
    /// that is not a BitmapImage reaches the comparison as null.
    /// </summary>
    public override bool Deconvert(ImageSource value)
    {
        return ImageUtils.IsEqual(value as BitmapImage, TrueValue as BitmapImage);
    }
}

public class StringToColorImageConverter : IValueConverter
{
    /// <summary>
    /// Swatches are keyed by the colour text without its leading '#', so "#FF0000" and "FF0000"
    /// share one bitmap. Width and height are fixed for each instance, so cached entries never need
    /// resizing.
    /// </summary>
    private readonly Dictionary<string, BitmapImage> cache = new();
    private readonly int _height = 50;
    private readonly int _width = 25;

    public StringToColorImageConverter(int width, int height)
    {
        this._width = width;
        this._height = height;
    }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var text = value?.ToString();
        if (text is null) return null;
        var color = text.TrimStart('#');
        if (!cache.ContainsKey(color))
        {
            var img = ImageUtils.BitmapFromColor(ImageUtils.StringToColor(color), _width, _height, System.Drawing.Color.Black);

            cache[color] = ImageUtils.AsBitmapImage(img);
        }
        return cache[color];
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return null;
    }
}

public class StringArrayConverter : IValueConverter
{
    object? IValueConverter.Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Each element becomes its own line, e.g. {"a","b"} gives "a\nb". Any other value,
        // including null, is logged and yields null.
        if (value is string[] values)
            return String.Join("\n", values);

        Logger.Send(LogType.Error, "", $"Attempt to convert an object which is not a string array: {value}.");
        return null;
    }

    object? IValueConverter.ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value;
    }
}

/*
 * Value converters for a rich text editor's toolbar, used from bindings. They convert font sizes
 * between pixels and points and show or hide buttons from a flags value. They also turn highlight
 * colours into display names and brushes. The two highlight converters are one-way: ConvertBack
 * returns Binding.DoNothing, so the bound source is never updated.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Syncfusion.Windows.Controls.RichTextBoxAdv;
using ObmeLor.Core;
using ObmeLor.WPF;

namespace ObmeLor.DynamicGrid
{

    public class FontSizePointConverter : IValueConverter
    {
        /// <summary>
        /// WPF measures in 1/96 inch and points are 1/72 inch, so 16 px is 12 pt.
        /// </summary>
        public const double PointsPerPixel = 0.75;

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {

            // Non-double values pass through untouched; the result is rounded to a whole point, so
            // 18 px gives 13.5 and then 14.
            if (value is not double sizeInPixels)
                return value;
            else
                return Math.Round(sizeInPixels * PointsPerPixel);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // No rounding on the way back: 12 pt gives 16 px.
            if (value is not double sizeInPoints)
                return value;
            else
                return sizeInPoints / PointsPerPixel;
        }
    }

    public class ButtonVisibleConverter : AbstractConverter<RichTextEditorButtons, Visibility>
    {
        /// <summary>
        /// Unless set, this holds Visibility's default value, Visible.
        /// </summary>
        public Visibility Set { get; set; }

        public RichTextEditorButtons Flag { get; set; }

        public Visibility Unset { get; set; } = Visibility.Collapsed; 

        public override Visibility Convert(RichTextEditorButtons value)
        {
            // None is tested on its own because HasFlag with a zero Flag is always true; a Flag
            // made of several bits needs all of them set.
            if(value == RichTextEditorButtons.None || !value.HasFlag(Flag))
            {
                return Unset;
            }
            else
            {
                return Set;
            }
        }

    }

    public class HighlightColorNameConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is not HighlightColor color)
                return "";
            // The regex puts a space wherever a lowercase letter meets a capital or digit, so
            // "BrightGreen" becomes "Bright Green" and "Gray50" becomes "Gray 50". NoColor shows
            // as "None", and any other input type gives an empty string.
            return color != HighlightColor.NoColor ? Regex.Replace(color.ToString(), @"(?<=[a-z])(?=[A-Z0-9])", " ") : "None";
        }

        public object? ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return Binding.DoNothing;
        }

    }

    public class HighlightColorBrushConverter : IValueConverter
    {
        /// <summary>
        /// NoColor maps to transparent, so it draws as no swatch.
        /// </summary>
        private static readonly Dictionary<HighlightColor, Color> Swatches = new()
        {
            {HighlightColor.NoColor, Colors.Transparent},
            {HighlightColor.Yellow, Color.FromRgb(255,255,0)},
            {HighlightColor.BrightGreen, Color.FromRgb(0,255,0)},
            {HighlightColor.Turquoise, Color.FromRgb(0, 255, 255)},
            {HighlightColor.Pink, Color.FromRgb(255, 0, 255)},
            {HighlightColor.Blue, Color.FromRgb(0, 0, 255)},
            {HighlightColor.Red, Color.FromRgb(255, 0, 0)},
            {HighlightColor.DarkBlue, Color.FromRgb(0 ,0, 128)},
            {HighlightColor.Teal, Color.FromRgb(0, 128, 128)},
            {HighlightColor.Green, Color.FromRgb(0, 128, 0)},
            {HighlightColor.Violet, Color.FromRgb(128, 0, 128)},
            {HighlightColor.DarkRed, Color.FromRgb(128, 0, 0)},
            {HighlightColor.DarkYellow, Color.FromRgb(128, 128, 0)},
            {HighlightColor.Gray50, Color.FromRgb(128, 128, 128)},
            {HighlightColor.Gray25, Color.FromRgb(192, 192, 192)},
            {HighlightColor.Black, Colors.Black},
        };

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is not HighlightColor color)
                return Brushes.Transparent;
            // Colours missing from the table fall back to transparent; a new brush is created on
            // each call.
            if (!Swatches.TryGetValue(color, out var brushColor))
                return Brushes.Transparent;

            return new SolidColorBrush(brushColor);
        }

        public object? ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return Binding.DoNothing;
        }

    }

}

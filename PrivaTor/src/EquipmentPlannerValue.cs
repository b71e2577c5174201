/*
 * Holds display data for one planner cell, where setting Color also rebuilds the background and
 * foreground brushes.
 */
using System;
using ObmeLor.WPF;
using System.Windows.Media;

namespace PrivaTor;

public class EquipmentPlannerValue
{
    public Guid ID { get; set; }
    public Brush Background { get; set; }

    private string _color = "";
    public string Color
    {
        get => _color;
        set
        {
            _color = value;
            // Blank text gives transparent. Other text is parsed by ColorConverter, which throws
            // on a string it cannot read.
            var color = string.IsNullOrWhiteSpace(value) ? Colors.Transparent : (Color)ColorConverter.ConvertFromString(value);
            Background = new SolidColorBrush(color) { Opacity = 0.8 };
            Foreground = new SolidColorBrush(ImageUtils.GetForegroundColor(color, 130)) { Opacity = 0.8 };
        }
    }
    public Brush Foreground { get; set; }
    public string Text { get; set; }
}

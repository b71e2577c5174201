/*
 * Masked time-of-day column that edits TimeSpan values through a mask behaviour and converter
 * built from the column definition's format, with a single clear button. The button resets the
 * value to zero and hides itself, and UpdateButtons keeps it hidden whenever the value is zero.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using ObmeLor.Core;
using ObmeLor.WPF;
using Microsoft.Xaml.Behaviors;

namespace ObmeLor.DynamicGrid;

public class DynamicGridTimeOfDayColumn : DynamicGridMaskColumn<TimeOfDayEditor>
{
    protected override Behavior CreateBehaviour()
    {
        return new TextBoxTimeSpanMaskBehavior(Definition?.Format);
    }

    protected override IValueConverter CreateConverter()
    {
        return new TimeSpanToStringConverter(Definition?.Format);
    }


    private readonly ImageSource _clear = Lucide.circle_x;
    

    protected override void UpdateButtons(object? value, DynamicGridMaskColumnButton[]? buttons)
    {
        if (value is TimeSpan span)
        {
            if (buttons != null && buttons.Any())
            {
                foreach (var button in buttons)
                {
                    // Hidden rather than Collapsed keeps the button's space, so the field does not
                    // shift as it appears and disappears; values that are not a TimeSpan leave the
                    // buttons unchanged.
                    button.Visibility =
                        span == TimeSpan.Zero ? Visibility.Hidden : Visibility.Visible;
                }
            }
        }
    }

    protected override DynamicGridMaskColumnButton[] CreateButtons()
    {
        return
        [
            new DynamicGridMaskColumnButton()
            {
                Image = _clear,
                Clicked = (sender, args) =>
                {
                    args.Value = TimeSpan.Zero;
                    sender.Visibility = Visibility.Hidden;
                }
            }
        ];
        
    }

    public DynamicGridTimeOfDayColumn(DynamicGridColumn definition) : base(definition)
    {
    }
}

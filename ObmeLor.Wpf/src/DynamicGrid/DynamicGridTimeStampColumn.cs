/*
 * Masked timestamp column for DateTime values whose mask behaviour and converter use the column
 * definition's format. Its single button toggles the value between empty and now, and both the
 * click handler and UpdateButtons keep its icon in step with the value.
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

public class DynamicGridTimeStampColumn : DynamicGridMaskColumn<TimestampEditor>
{
    protected override Behavior CreateBehaviour()
    {
        return new TextBoxDateTimeMaskBehavior(Definition?.Format, false);
    }

    protected override IValueConverter CreateConverter()
    {
        return new DateTimeToStringConverter(Definition?.Format);
    }
    
    private readonly ImageSource _clear = Lucide.circle_x;
    private readonly ImageSource _set = Lucide.check_circle;
    

    protected override void UpdateButtons(object? value, DynamicGridMaskColumnButton[]? buttons)
    {
        if (value is DateTime time)
        {
            if (buttons != null && buttons.Any())
            {
                foreach (var button in buttons)
                {
                    // IsEmpty picks the icon: the set icon for an empty time, the clear icon
                    // otherwise.
                    button.Image = time.IsEmpty() ? _set : _clear;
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
                Image = _set,
                Clicked = (sender, args) =>
                {
                    if (args.Value is DateTime time)
                    {
                        // An empty value becomes the current local time and any other value is
                        // reset to DateTime.MinValue; the icon is then recomputed from the new
                        // value.
                        time = time.IsEmpty() ? DateTime.Now : DateTime.MinValue;
                        args.Value = time;
                        sender.Image = time.IsEmpty() ? _set : _clear;
                    }
                    
                }
            }
        ];
        
    }
    
    public DynamicGridTimeStampColumn(DynamicGridColumn definition) : base(definition)
    {
    }
}

/*
 * Date column built on the mask column. Typing goes through a date mask behaviour and display goes
 * through a date-to-string converter, both using the column's format. One clear button resets the
 * value, and UpdateButtons shows it only while a date is set.
 */
using ObmeLor.Core;
using ObmeLor.WPF;
using Microsoft.Xaml.Behaviors;
using Syncfusion.UI.Xaml.Grid;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace ObmeLor.DynamicGrid;

public class DynamicGridDateColumn : DynamicGridMaskColumn<DateEditor>
{
    private readonly ImageSource _clear = Lucide.circle_x;
    
    protected override Behavior CreateBehaviour()
    {
        return new TextBoxDateMaskBehavior(Definition.Format);
    }

    protected override IValueConverter CreateConverter()
    {
        return new DateToStringConverter(Definition.Format);
    }
    
    /// <summary>
    /// The button is hidden when CoreUtils.IsEmpty reports the date as empty and shown otherwise. A
    /// value that is not a DateTime leaves the buttons as they are.
    /// </summary>
    protected override void UpdateButtons(object value, DynamicGridMaskColumnButton[] buttons)
    {
        if (value is DateTime)
        {
            var date = (DateTime) value;
            if(buttons != null && buttons.Any())
                foreach (var button in buttons)
                    button.Visibility=(CoreUtils.IsEmpty(date) ? Visibility.Hidden : Visibility.Visible);
        }
    }

    protected override DynamicGridMaskColumnButton[] CreateButtons()
    {
        return new[]
        {
            new DynamicGridMaskColumnButton
            {
                Image = _clear,
                Clicked = (sender, args) =>
                          {
                              // Clearing writes DateTime.MinValue and hides the button at once,
                              // without waiting for UpdateButtons.
                              args.Value = DateTime.MinValue;
                              sender.Visibility = Visibility.Hidden;
                          }
            }
        };
    }

    public DynamicGridDateColumn(DynamicGridColumn definition) : base(definition)
    {
    }
}

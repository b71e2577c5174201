/*
 * Date-and-time column on the mask column. Entry uses a date-time mask behaviour, and display uses
 * a date-time-to-string converter built from the column's format. A single clear button appears
 * only when a value is set.
 */
using ObmeLor.Core;
using ObmeLor.WPF;
using Microsoft.Xaml.Behaviors;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.TreeGrid;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace ObmeLor.DynamicGrid;

public class DynamicGridDateTimeColumn : DynamicGridMaskColumn<DateTimeEditor>
{
    
    private readonly ImageSource _clear = Lucide.circle_x;
    
    protected override Behavior CreateBehaviour()
    {
        return new TextBoxDateTimeMaskBehavior(Definition.Format);
    }

    protected override IValueConverter CreateConverter()
    {
        return new DateTimeToStringConverter(Definition.Format);
    }
    /// <summary>
    /// Buttons are shown for a set DateTime and hidden for one CoreUtils.IsEmpty treats as empty.
    /// Any non-DateTime value leaves their visibility untouched.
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
                                     // The cleared value is DateTime.MinValue, and the button
                                     // hides itself straight away.
                                     args.Value = DateTime.MinValue;
                                     sender.Visibility = Visibility.Hidden;
                                 }
                   }
               };
    }

    public DynamicGridDateTimeColumn(DynamicGridColumn definition) : base(definition)
    {
    }
}

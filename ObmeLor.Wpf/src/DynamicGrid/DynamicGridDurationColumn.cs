/*
 * Provides a grid column for TimeSpan values that are edited as masked text. The column's Format
 * drives both the mask behaviour and the text converter, so what is typed and what is shown follow
 * the same pattern. Two step buttons sit on either side of the text box and move the value down or
 * up by 15 minutes. Each button's handler receives the text already converted back to a value and
 * returns the new value, which the mask column base then formats back into text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using ObmeLor.Core;
using ObmeLor.WPF;
using Microsoft.Xaml.Behaviors;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.TreeGrid;
using Syncfusion.Windows.Controls.Input;

namespace ObmeLor.DynamicGrid;

public class DynamicGridDurationColumn : DynamicGridMaskColumn<DurationEditor>
{
    private readonly ImageSource _less = Lucide.chevron_down;
    private readonly ImageSource _more = Lucide.chevron_up;

    protected override Behavior CreateBehaviour()
    {
        return new TextBoxTimeSpanMaskBehavior(Definition.Format);
    }
    protected override IValueConverter CreateConverter()
    {
        return new TimeSpanToStringConverter(Definition.Format);
    }

    protected override DynamicGridMaskColumnButton[] CreateButtons()
    {
        return new[]
        {
            new DynamicGridMaskColumnButton()
            { 
                Image = _less,
                Clicked = (sender, args) =>
                {
                    // If the text does not convert to a TimeSpan, the value is passed through
                    // unchanged.
                    if (args.Value is TimeSpan timespan)
                    {
                        timespan = timespan.Subtract(TimeSpan.FromMinutes(15));
                        // The result is clamped at zero. For example, 00:10 minus 15 minutes gives
                        // -00:05, which becomes 00:00.
                        if (timespan.Ticks < 0)
                            timespan = TimeSpan.Zero;
                        args.Value = timespan;
                    }
                },
                Position = DynamicGridMaskColumnButtonPosition.Left
            },
            new DynamicGridMaskColumnButton()
            {
                Image = _more,
                Clicked = (sender, args) =>
                {
                    if (args.Value is TimeSpan timespan)
                    {
                        timespan = timespan.Add(TimeSpan.FromMinutes(15));
                        args.Value = timespan;
                    }
                },
                Position = DynamicGridMaskColumnButtonPosition.Right
            }
        };
    }

    public override IDynamicGridSummary Summary()
    {
        // None gives no summary and Sum gives a TimeSpan total. Any other setting falls to the
        // default case and gives a count.
        switch (Definition.Editor.Summary)
        {
            case ObmeLor.Core.Summary.None:
                return null;
            default:
                return new DynamicGridCountSummary();
            case ObmeLor.Core.Summary.Sum:
                // In custom TimeSpan format strings a colon must be quoted to be a literal. So
                // "hh:mm" becomes "hh':'mm", and a blank Format becomes "".
                return new DynamicGridSumSummary<TimeSpan>(Definition.Format.IsNullOrWhiteSpace() ? "" : Definition.Format.Replace(":", "':'"));
        }
    }

    public DynamicGridDurationColumn(DynamicGridColumn definition) : base(definition)
    {
    }
}

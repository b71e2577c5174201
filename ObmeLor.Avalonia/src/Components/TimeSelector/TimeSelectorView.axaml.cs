/*
 * Supplies the view model with a callback that reads the hour, minute and period selections
 * straight from the TimePicker's template panels and builds a 24-hour TimeSpan from them.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;

namespace ObmeLor.Avalonia.Components.TimeSelector;

public partial class TimeSelectorView : UserControl
{
    
    public TimeSelectorView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The callback is attached here, so DataContext must already be a TimeSelectorViewModel;
    /// otherwise the cast yields null and the assignment throws.
    /// </summary>
    protected override void OnInitialized()
    {
        base.OnInitialized();
        (DataContext as TimeSelectorViewModel)!.GetTime = GetTime;
    }

    private TimeSpan? GetTime()
    {
        var hours = TimePicker.GetTemplateChildren().OfType<DateTimePickerPanel>()
            .FirstOrDefault(x => x.Name == "PART_HourSelector");
        var minutes = TimePicker.GetTemplateChildren().OfType<DateTimePickerPanel>()
            .FirstOrDefault(x => x.Name == "PART_MinuteSelector");
        var period = TimePicker.GetTemplateChildren().OfType<DateTimePickerPanel>()
            .FirstOrDefault(x => x.Name == "PART_PeriodSelector");

        var selectedHours = hours!.SelectedValue;
        var selectedMinutes = minutes!.SelectedValue;
        var selectedPeriod = period!.SelectedValue;

        // Period 1 adds 12 (3 becomes 15, while 12 stays 12). Period 0 maps 12 to 0. Any other
        // value leaves the hour as it is.
        selectedHours = selectedPeriod switch
        {
            1 => selectedHours == 12 ? 12 : selectedHours + 12,
            0 => selectedHours == 12 ? 0 : selectedHours,
            _ => selectedHours
        };
        
        return new TimeSpan(selectedHours,selectedMinutes,0);
    }
}

/*
 * Popup view model whose commands close it with a result: null on cancel, TimeSpan.MinValue on
 * clear, the current time of day on now, and on select the view's GetTime callback or, without
 * one, Time.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ObmeLor.Avalonia.Components.TimeSelector;

public partial class TimeSelectorViewModel: BasePopupViewModel<TimeSpan?>
{
    [ObservableProperty] private TimeSpan _timeDisplay;
    [ObservableProperty] private TimeSpan? _time;
    [ObservableProperty] private Func<TimeSpan?>? _getTime;

    [RelayCommand]
    private void Cancel()
    {
        Close(null);
    }

    [RelayCommand]
    private void Clear()
    {
        Close(TimeSpan.MinValue);
    }

    [RelayCommand]
    private void Now()
    {
        Close(DateTime.Now.TimeOfDay);
    }
    
    [RelayCommand]
    private void Select()
    {
        Close(GetTime == null ? Time : GetTime());
    }
    
    /// <summary>
    /// A null Time shows as zero.
    /// </summary>
    partial void OnTimeChanged(TimeSpan? value)
    {
        TimeDisplay = value ?? default; 
    }
}

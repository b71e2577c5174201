/*
 * Each command closes the date popup with one DateTime? result, so cancel, clear, today and a
 * picked date reach the caller as distinct values.
 */
using System;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ObmeLor.Avalonia.Components.DateSelector;

public partial class DateSelectorViewModel : BasePopupViewModel<DateTime?>
{

    [ObservableProperty]
    private DateTime? _date;

    [RelayCommand]
    private void Cancel()
    {
        Close(null);
    }

    [RelayCommand]
    private void Clear()
    {
        // MinValue marks a clear, since null already means cancel.
        Close(DateTime.MinValue);
    }

    [RelayCommand]
    private void Today()
    {
        Close(DateTime.Today);
    }

    [RelayCommand]
    private void Select()
    {
        Close(Date);
    }


}
